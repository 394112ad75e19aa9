using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI;

/// <summary>
/// Discovers <see cref="ModCommandAttribute"/> handlers on a feature and its sibling
/// classes in the same assembly, adapting them to the engine <see cref="ICommandDispatcher"/>.
/// </summary>
public sealed class CommandRegistrationService
{
    private readonly ICommandDispatcher _dispatcher;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Owner ids compare case-insensitively, matching the feature-id comparison used during
    /// scanning.
    /// </summary>
    private readonly Dictionary<string, List<string>> _registeredByOwner = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="CommandRegistrationService"/> class.
    /// </summary>
    public CommandRegistrationService(
        ICommandDispatcher dispatcher,
        IGameLogger logger)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Scans the given feature (and sibling types in its assembly) for <see cref="ModCommandAttribute"/>
    /// methods and registers them as command handlers with the <see cref="ICommandDispatcher"/>.
    /// Re-registration unregisters the old handlers first.
    /// </summary>
    /// <returns>List of registered command IDs.</returns>
    public IReadOnlyList<string> RegisterFromFeature(string ownerId, IFeatureContext featureContext, IFeature feature)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("Owner id is required.", nameof(ownerId));
        }

        if (featureContext is null)
        {
            throw new ArgumentNullException(nameof(featureContext));
        }

        if (feature is null)
        {
            throw new ArgumentNullException(nameof(feature));
        }

        // Unregister old handlers if re-registering from the same owner
        UnregisterOwner(ownerId);

        var registered = new List<string>();
        var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Scan the feature type, then static methods of sibling types marked with the same feature id
        RegisterFromTypeMethods(featureContext, feature, feature.GetType(), flags, registered);
        // GetTypes throws ReflectionTypeLoadException if any type in the mod assembly fails to
        // load, aborting the whole registration.
        foreach (var type in feature.GetType().Assembly.GetTypes())
        {
            if (type != feature.GetType())
            {
                var attr = type.GetCustomAttribute<FeatureAttribute>(false);
                if (attr is not null && string.Equals(attr.Id, ownerId, StringComparison.OrdinalIgnoreCase))
                {
                    // Sibling types get static methods only, since the sole instance available
                    // belongs to the feature type.
                    RegisterFromTypeMethods(featureContext, feature, type, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, registered);
                }
            }
        }

        // An owner with no commands is not tracked, so a later UnregisterOwner for it does
        // nothing.
        if (registered.Count > 0)
        {
            _registeredByOwner[ownerId] = registered;
            _logger.Debug("CommandRegistration", $"Registered {registered.Count} [ModCommand] handlers for '{ownerId}'.");
        }

        return registered;
    }

    private void RegisterFromTypeMethods(IFeatureContext featureContext, IFeature feature, Type type, BindingFlags flags, List<string> registered)
    {
        // Scan the methods selected by the flags for [ModCommand]
        foreach (var method in type.GetMethods(flags))
        {
            var attribute = method.GetCustomAttribute<ModCommandAttribute>(inherit: false);
            if (attribute is null)
            {
                continue;
            }

            // Ids are trimmed, so " save " and "save" register under the same command.
            var commandId = (attribute.Id ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(commandId))
            {
                _logger.Warn("CommandRegistration", $"Ignoring [ModCommand] with empty id on {type.FullName}.{method.Name}().");
                continue;
            }

            // Build a handler that checks permissions and invokes the method
            var handler = BuildInvoker(featureContext, feature, method);
            if (handler is null)
            {
                _logger.Warn("CommandRegistration", $"Invalid [ModCommand] signature on {type.FullName}.{method.Name}() for '{commandId}'.");
                continue;
            }

            // Register with the dispatcher
            _dispatcher.Register(commandId, handler);
            registered.Add(commandId);
        }
    }

    /// <summary>
    /// Unregisters all [ModCommand] handlers registered for the given feature id.
    /// No-op if no handlers are registered for that owner.
    /// </summary>
    public void UnregisterOwner(string ownerId)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        // Removes the record whether or not the dispatcher still holds those ids; a handler later
        // overwritten by another owner is unregistered too.
        if (!_registeredByOwner.Remove(ownerId, out var commandIds))
        {
            return;
        }

        foreach (var commandId in commandIds)
        {
            _dispatcher.Unregister(commandId);
        }
    }

    /// <summary>
    /// Builds an engine-side handler delegate from a <see cref="ModCommandAttribute"/> method.
    /// </summary>
    /// <returns>The invoker delegate, or null if the signature is invalid.</returns>
    private Action<CommandContext, object?>? BuildInvoker(IFeatureContext featureContext, object instance, MethodInfo method)
    {
        var isStatic = method.IsStatic;
        // Static methods are invoked with no target; instance methods run on the supplied feature
        // object.
        var target = isStatic ? null : instance;
        var parameters = method.GetParameters();
        var startIndex = 0;
        var acceptsFeatureContext = false;

        // Parameters must be: optional IFeatureContext, then CommandContext, then an optional payload.
        if (parameters.Length > 0 && parameters[0].ParameterType == typeof(IFeatureContext))
        {
            acceptsFeatureContext = true;
            startIndex++;
        }

        // Accepted shapes: (CommandContext), (CommandContext, T), (IFeatureContext,
        // CommandContext), (IFeatureContext, CommandContext, T).
        if (parameters.Length <= startIndex || parameters[startIndex].ParameterType != typeof(CommandContext))
        {
            return null;
        }

        startIndex++;

        // At most one payload parameter; any extra parameters reject the whole method.
        var hasPayload = parameters.Length > startIndex;
        if (hasPayload && parameters.Length != startIndex + 1)
        {
            return null;
        }

        var returnType = method.ReturnType;
        var isVoid = returnType == typeof(void);
        var isTask = returnType == typeof(Task);
        // Task<T> and other awaitables are rejected because the type test uses exact equality.
        if (!isVoid && !isTask)
        {
            return null;
        }

        var payloadType = hasPayload ? parameters[startIndex].ParameterType : null;
        
        // Extract the required role from the attribute
        var attr = method.GetCustomAttribute<ModCommandAttribute>(false);
        // A missing attribute or unset role defaults to the lowest role.
        var requiredRole = attr?.RequiredRole ?? PlayerRole.Player;

        return (ctx, payload) =>
        {
            // Check the player's permission; commands requiring more than the Player role
            // are refused when the player or the permission service is unknown.
            var permissionService = ctx.Services.GetService(typeof(IPermissionService)) as IPermissionService;
            // Blocks the dispatching thread until the permission check completes.
            if (!string.IsNullOrWhiteSpace(ctx.PlayerId) && permissionService is not null)
            {
                var authorized = permissionService.HasPermissionAsync(ctx.PlayerId, requiredRole).GetAwaiter().GetResult();
                if (!authorized)
                {
                    _logger.Warn("CommandRegistration", $"Permission denied for command '{attr?.Id}': player '{ctx.PlayerId}' lacks required role {requiredRole}");
                    return;
                }
            }
            else if (requiredRole != PlayerRole.Player)
            {
                _logger.Warn("CommandRegistration", $"Permission denied for command '{attr?.Id}': required role {requiredRole} cannot be verified for player '{ctx.PlayerId}'");
                return;
            }

            try
            {
                // Argument order must mirror the signature validated above.
                var args = new List<object?>(parameters.Length);
                if (acceptsFeatureContext)
                {
                    args.Add(featureContext);
                }

                args.Add(ctx);
                if (hasPayload)
                {
                    args.Add(ConvertPayload(payload, payloadType!));
                }

                var result = method.Invoke(target, args.ToArray());
                if (result is Task task)
                {
                    // Fire-and-forget: the dispatcher never waits for async handlers, so their
                    // faults surface only in this continuation.
                    _ = task.ContinueWith(t =>
                    {
                        if (t.Exception is not null)
                        {
                            _logger.Error("CommandRegistration",
                                $"[ModCommand] handler '{method.DeclaringType?.FullName}.{method.Name}' failed: {t.Exception.GetBaseException().Message}");
                        }
                    });
                }
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                _logger.Error("CommandRegistration",
                    $"[ModCommand] handler '{method.DeclaringType?.FullName}.{method.Name}' failed: {ex.InnerException.Message}");
            }
            catch (Exception ex)
            {
                _logger.Error("CommandRegistration",
                    $"[ModCommand] handler '{method.DeclaringType?.FullName}.{method.Name}' failed: {ex.Message}");
            }
        };
    }

    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Converts a raw JSON payload from the event bus to the handler's declared payload type.
    /// </summary>
    /// <param name="payload">Raw payload object from the event.</param>
    /// <param name="targetType">Target parameter type.</param>
    /// <returns>The converted object or null if payload is null.</returns>
    private static object? ConvertPayload(object? payload, Type targetType)
    {
        if (payload is null)
        {
            // For non-nullable value types, return a default instance.
            // For reference types and nullable value types, return null.
            if (targetType.IsValueType && Nullable.GetUnderlyingType(targetType) is null)
            {
                // A missing payload for an int parameter becomes 0, false for bool, never null.
                return Activator.CreateInstance(targetType);
            }
            return null;
        }

        // Payloads already of the parameter type pass through unchanged.
        if (targetType.IsInstanceOfType(payload))
        {
            return payload;
        }

        // Handle JsonElement conversion for primitive types commonly used as payloads
        // (strings, ints, longs, doubles, booleans).
        if (payload is JsonElement element)
        {
            if (targetType == typeof(string))
            {
                // Non-string JSON bound to a string parameter gets its raw text, e.g. the number 5
                // becomes "5".
                return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
            }
            if (targetType == typeof(int) || targetType == typeof(int?))
            {
                // Out-of-range or fractional numbers fall through to the last-resort conversion
                // rather than failing here.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var n))
                {
                    return n;
                }
            }
            if (targetType == typeof(long) || targetType == typeof(long?))
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var n))
                {
                    return n;
                }
            }
            if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    return element.GetBoolean();
                }
            }
            if (targetType == typeof(double) || targetType == typeof(double?))
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var n))
                {
                    return n;
                }
            }

            // Any other declared type (a structured payload, float, decimal, enum) is read from
            // the element by the serializer; a failure falls through to the last resort.
            try
            {
                return element.Deserialize(targetType, PayloadJsonOptions);
            }
            catch
            {
            }
        }

        // Last-resort: let Convert attempt a best-effort conversion
        try
        {
            // Nullable targets convert to their underlying type, e.g. int? uses int.
            return Convert.ChangeType(payload, Nullable.GetUnderlyingType(targetType) ?? targetType);
        }
        catch
        {
            // On failure the original payload is returned; the later Invoke then throws on a type
            // mismatch, and that error is logged.
            return payload;
        }
    }
}
