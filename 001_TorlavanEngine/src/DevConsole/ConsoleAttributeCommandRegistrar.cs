/*
 * Scans an object's public instance and static methods for ConsoleCommandAttribute, wraps each
 * method whose parameters fit a supported shape into a console handler, and registers it with the
 * console service under the attribute's trimmed name. The names registered for each owner id are
 * kept, so RegisterFromInstance can first drop an owner's earlier commands and UnregisterOwner can
 * remove them all later. BuildInvoker decides which signatures are accepted, and ConvertArgs turns
 * the raw argument list into the declared parameter type.
 */
using System.Reflection;
using System.Collections.Generic;
using Torlavan.Api.Console;

namespace Torlavan.Engine.DevConsole;

public sealed class ConsoleAttributeCommandRegistrar
{
    private readonly IConsoleService _console;
    /// <summary>
    /// Owner ids compare case-insensitively, so "Tools" and "tools" share one command list.
    /// </summary>
    private readonly Dictionary<string, List<string>> _registeredByOwner = new(StringComparer.OrdinalIgnoreCase);

    public ConsoleAttributeCommandRegistrar(IConsoleService console)
    {
        _console = console ?? throw new ArgumentNullException(nameof(console));
    }

    public IReadOnlyList<string> RegisterFromInstance(string ownerId, object instance)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("Owner id is required.", nameof(ownerId));
        }

        if (instance is null)
        {
            throw new ArgumentNullException(nameof(instance));
        }

        // Registering the same owner again first removes its earlier commands, so a second call
        // replaces the old handlers instead of leaving them registered.
        UnregisterOwner(ownerId);

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static;
        var methods = instance.GetType().GetMethods(flags);
        var registered = new List<string>();
        foreach (var method in methods)
        {
            var attribute = method.GetCustomAttribute<ConsoleCommandAttribute>(inherit: false);
            if (attribute is null)
            {
                continue;
            }

            var commandName = (attribute.Name ?? string.Empty).Trim();
            // Names that are null, empty or only whitespace are skipped without error.
            if (string.IsNullOrWhiteSpace(commandName))
            {
                continue;
            }

            var invoker = BuildInvoker(instance, method);
            if (invoker is null)
            {
                // Methods with an unsupported parameter shape are skipped, not reported.
                continue;
            }

            _console.Register(new ConsoleCommand
            {
                Name = commandName,
                Description = attribute.Description,
                Usage = attribute.Usage,
                Handler = invoker,
                RequiredRole = attribute.RequiredRole,
            });
            registered.Add(commandName);
        }

        // An owner that registered nothing gets no entry, so a later UnregisterOwner for it
        // returns early.
        if (registered.Count > 0)
        {
            if (!_registeredByOwner.TryGetValue(ownerId, out var commands))
            {
                commands = new List<string>();
                _registeredByOwner[ownerId] = commands;
            }
            commands.AddRange(registered);
        }

        return registered;
    }

    public void UnregisterOwner(string ownerId)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        // An unknown owner is a no-op, and Remove drops the entry, so a second call does nothing.
        if (!_registeredByOwner.Remove(ownerId, out var commands))
        {
            return;
        }

        foreach (var command in commands)
        {
            _console.Unregister(command);
        }
    }

    private static Func<ConsoleCommandContext, IReadOnlyList<string>, ConsoleExecuteResult>? BuildInvoker(object instance, MethodInfo method)
    {
        // Static methods are invoked with a null target, and instance methods are bound to the
        // given instance.
        var target = method.IsStatic ? null : instance;
        var parameters = method.GetParameters();
        var acceptsContext = parameters.Length >= 1 &&
                             parameters[0].ParameterType == typeof(ConsoleCommandContext);
        var acceptsArgsTail = parameters.Length >= 1 &&
                              (parameters[parameters.Length - 1].ParameterType == typeof(IReadOnlyList<string>) ||
                               parameters[parameters.Length - 1].ParameterType == typeof(string[]));

        // Accepted shapes are no parameters, a lone context, a lone args list
        // (IReadOnlyList<string> or string[]), or a context followed by args. For example,
        // (ConsoleCommandContext, string[]) passes, while (string[], ConsoleCommandContext) or
        // (int) returns null.
        if (parameters.Length != 0 &&
            !(parameters.Length == 1 && acceptsContext) &&
            !(parameters.Length == 1 && acceptsArgsTail) &&
            !(parameters.Length == 2 && acceptsContext && acceptsArgsTail))
        {
            return null;
        }

        return (ctx, args) =>
        {
            try
            {
                // With one parameter, the context is passed when that parameter is the context
                // type, and the converted args otherwise. With two, the context always comes
                // first.
                object?[] invokeArgs = parameters.Length switch
                {
                    0 => Array.Empty<object?>(),
                    1 => new object?[] { acceptsContext ? ctx : ConvertArgs(args, parameters[0].ParameterType) },
                    _ => new object?[] { ctx, ConvertArgs(args, parameters[1].ParameterType) },
                };

                var result = method.Invoke(target, invokeArgs);
                // Void methods report success with empty text, whatever Invoke returned.
                if (method.ReturnType == typeof(void))
                {
                    return ConsoleExecuteResult.Ok(string.Empty);
                }

                if (result is ConsoleExecuteResult typedResult)
                {
                    return typedResult;
                }

                if (result is string text)
                {
                    return ConsoleExecuteResult.Ok(text);
                }

                return ConsoleExecuteResult.Ok(result?.ToString() ?? string.Empty);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                return ConsoleExecuteResult.Error(ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                return ConsoleExecuteResult.Error(ex.Message);
            }
        };
    }

    private static object ConvertArgs(IReadOnlyList<string> args, Type targetType)
    {
        if (targetType == typeof(IReadOnlyList<string>))
        {
            return args;
        }

        if (targetType == typeof(string[]))
        {
            return args.ToArray();
        }

        throw new InvalidOperationException($"Unsupported args parameter type: {targetType.FullName}");
    }
}
