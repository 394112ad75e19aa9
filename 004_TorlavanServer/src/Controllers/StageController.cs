/*
 * Exposes HTTP endpoints that let a SpaceMaster run a stage verb and list the available verbs and
 * fixtures. Invoke checks that the Stagecraft registry exists and authorizes the caller. It then
 * registers a request id with the correlator, maps a fixed gateway connection once, and enqueues a
 * "stage.<verb>" command under that connection. Finally it waits on the correlator for the
 * matching result or a bounded timeout. The caller resolves to an id only in Local mode, where
 * that profile is also granted every role; in any other mode every endpoint answers 403.
 */
using Microsoft.AspNetCore.Mvc;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.World;
using Torlavan.Engine.Network;
using Torlavan.Server.Services;

namespace Torlavan.Server.Controllers;

/// <summary>
/// Gateway endpoints for SpaceMaster Stagecraft: invoke a stage verb and
/// wait for the correlated result.
/// </summary>
[ApiController]
[Route("api/stage")]
public sealed class StageController : ControllerBase
{
    /// <summary>
    /// Connection id under which every gateway command is enqueued.
    /// </summary>
    public const string GatewayConnectionId = "stage-http-gateway";
    /// <summary>
    /// Static members are shared by every controller instance, and ASP.NET creates one instance per
    /// request. The flag below therefore records that the gateway connection has been mapped once
    /// for the whole process.
    /// </summary>
    private static readonly object _connectionMapGate = new();
    private static bool _connectionMapped;

    private readonly NetworkService _network;
    private readonly IPlayerPersistence _playerPersistence;
    private readonly IPermissionService _permissions;
    private readonly StageInvokeCorrelator _correlator;
    private readonly ServerConfig _serverConfig;
    private readonly ILogger<StageController> _logger;

    public StageController(
        NetworkService network,
        IPlayerPersistence playerPersistence,
        IPermissionService permissions,
        StageInvokeCorrelator correlator,
        Microsoft.Extensions.Options.IOptions<ServerConfig> serverConfig,
        ILogger<StageController> logger)
    {
        _network = network;
        _playerPersistence = playerPersistence;
        _permissions = permissions;
        _correlator = correlator;
        _serverConfig = serverConfig.Value;
        _logger = logger;
    }

    /// <summary>Invoke a stage verb and await the result it produces.</summary>
    [HttpPost("invoke")]
    [ProducesResponseType(typeof(StageResultPayload), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(object), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Invoke([FromBody] InvokeRequest request)
    {
        // The registry is checked before the body is validated, so a disabled feature answers 503
        // even to a malformed request.
        if (StagecraftRuntime.Access?.Registry == null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { success = false, error = "Stagecraft feature is not enabled." });

        // request?.Verb also covers a missing body; a verb that is empty or only whitespace is
        // rejected here.
        if (string.IsNullOrWhiteSpace(request?.Verb))
            return BadRequest(new { success = false, error = "Missing required field 'verb'." });

        // For example " spawn " becomes "spawn", which gives the command type "stage.spawn".
        var verb = request.Verb.Trim();

        var playerId = await ResolveCallerAsync().ConfigureAwait(false);
        if (playerId == null)
            return StatusCode(StatusCodes.Status403Forbidden,
                new { success = false, error = "Authentication required." });

        var isSpaceMaster = await _permissions
            .HasPermissionAsync(playerId, PlayerRole.SpaceMaster).ConfigureAwait(false);
        if (!isSpaceMaster)
        {
            _logger.LogWarning(
                "Stage gateway: non-SM caller '{PlayerId}' denied for verb '{Verb}'", playerId, verb);
            return StatusCode(StatusCodes.Status403Forbidden,
                new { success = false, error = "SpaceMaster role required." });
        }

        // A caller-supplied id is used as is; otherwise one is generated as "http-" followed by 32
        // hex digits.
        var requestId = string.IsNullOrWhiteSpace(request.RequestId)
            ? $"http-{Guid.NewGuid():N}"
            : request.RequestId;

        // The id is registered before the command is handed to the network, so the correlator
        // knows the id before the command can be processed.
        _correlator.Register(requestId);
        // Only the first Invoke in the process maps its caller to the gateway connection; later
        // calls skip the mapping whatever playerId they carry.
        EnsureGatewayConnection(playerId);

        var payload = BuildPayload(requestId, request.Args);
        // Each request sends a batch with tick 0 and a single command.
        var batch = new InputBatch
        {
            Tick = 0,
            Commands = new List<object>
            {
                new CommandPayload { Type = "stage." + verb, Payload = payload }
            }
        };

        _network.EnqueueInput(GatewayConnectionId, batch);

        var timeout = ResolveTimeout(request.TimeoutMs);
        var result = await _correlator.AwaitResultAsync(requestId, timeout).ConfigureAwait(false);
        // A null result means the wait ended without a result. The timeout is reported as 200 with
        // success false and stageId "pending", because the command stays enqueued and may still
        // complete.
        if (result == null)
        {
            return Ok(new
            {
                success = false,
                error = "timeout",
                requestId,
                stageId = "pending",
                message = $"Verb '{verb}' did not complete within {timeout.TotalSeconds:F0}s. It may still be running."
            });
        }

        // The correlated result payload is returned unchanged.
        return Ok(result);
    }

    /// <summary>List the registered stage verbs (for the SM palette).</summary>
    [HttpGet("verbs")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> GetVerbs()
    {
        // Unlike Invoke, authorization runs before the feature check, so a caller who is not
        // authorized gets 403 even when Stagecraft is disabled.
        var callerId = await ResolveCallerAsync().ConfigureAwait(false);
        if (callerId == null ||
            !await _permissions.HasPermissionAsync(callerId, PlayerRole.SpaceMaster).ConfigureAwait(false))
            return StatusCode(StatusCodes.Status403Forbidden,
                new { success = false, error = "SpaceMaster role required." });

        var registry = StagecraftRuntime.Access?.Registry;
        if (registry == null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { success = false, error = "Stagecraft feature is not enabled." });

        var verbs = registry.All();
        // The list is presized to the verb count; each entry exposes only the verb name and its
        // parameter schema.
        var list = new List<object>(verbs.Count);
        foreach (var action in verbs)
            list.Add(new { verb = action.Verb, paramSchema = action.ParamSchema });

        return Ok(new { verbs = list, count = list.Count });
    }

    /// <summary>List the stage fixtures a verb may target.</summary>
    [HttpGet("fixtures")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> GetFixtures()
    {
        var callerId = await ResolveCallerAsync().ConfigureAwait(false);
        if (callerId == null ||
            !await _permissions.HasPermissionAsync(callerId, PlayerRole.SpaceMaster).ConfigureAwait(false))
            return StatusCode(StatusCodes.Status403Forbidden,
                new { success = false, error = "SpaceMaster role required." });

        // Fixtures are checked on their own, apart from the registry, so this endpoint can answer
        // 503 while verbs are available.
        var fixtures = StagecraftRuntime.Access?.Fixtures;
        if (fixtures == null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { success = false, error = "Fixtures are not available (Stagecraft feature may be disabled)." });

        var list = fixtures.List();
        return Ok(new { fixtures = list, count = list.Count });
    }

    private Task<string?> ResolveCallerAsync() => ResolveCallerAsync(_playerPersistence, _serverConfig);

    /// <summary>The local player, given every role in Local mode (the external tool dispatchers share this).</summary>
    internal static async Task<string?> ResolveCallerAsync(IPlayerPersistence playerPersistence, ServerConfig serverConfig)
    {
        // The same fixed local player id is used on every call.
        var playerId = "00000000000000000000000000000001";

        if (serverConfig.Mode == GameMode.Local)
        {
            var profile = await playerPersistence
                .GetProfile<PlayerProfile>(playerId).ConfigureAwait(false);
            // The profile is written back only when its roles differ from All, so after the first
            // save later calls normally only read it. An existing display name is kept; a blank
            // one becomes "Local Player".
            if (profile.Roles != PlayerRole.All)
            {
                profile.PlayerId = playerId;
                profile.DisplayName =
                    string.IsNullOrWhiteSpace(profile.DisplayName) ? "Local Player" : profile.DisplayName;
                profile.Roles = PlayerRole.All;
                profile.UpdatedAt = DateTime.UtcNow;
                await playerPersistence.SaveProfile(playerId, profile).ConfigureAwait(false);
            }
        }

        // In non-Local modes the method returns null without touching persistence.
        return serverConfig.Mode == GameMode.Local ? playerId : null;
    }

    private void EnsureGatewayConnection(string playerId)
    {
        // The fast path reads the flag without locking. It is checked again inside the lock so
        // that two concurrent first requests map the connection only once.
        if (_connectionMapped)
            return;

        lock (_connectionMapGate)
        {
            if (_connectionMapped)
                return;

            _network.MapConnection(playerId, GatewayConnectionId);
            _connectionMapped = true;
        }
    }

    private static System.Text.Json.JsonElement BuildPayload(string requestId,
        System.Text.Json.JsonElement? args)
    {
        // Only JSON object args are merged. Arrays, scalars, null or missing args produce a
        // payload that holds only requestId.
        if (args.HasValue && args.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(args.Value.GetRawText());
            return MergeWithRequestId(doc.RootElement, requestId);
        }

        using var empty = System.Text.Json.JsonDocument.Parse(
            $"{{\"requestId\":{System.Text.Json.JsonSerializer.Serialize(requestId)}}}");
        // Clone copies the element out of the document so it stays valid after the using scope
        // disposes that document.
        return empty.RootElement.Clone();
    }

    private static System.Text.Json.JsonElement MergeWithRequestId(
        System.Text.Json.JsonElement source, string requestId)
    {
        // requestId is written as the first property, then each source property is copied
        // verbatim. An args property also named requestId is written after it.
        using var ms = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("requestId", requestId);
            if (source.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in source.EnumerateObject())
                    prop.WriteTo(writer);
            }
            writer.WriteEndObject();
        }

        using var merged = System.Text.Json.JsonDocument.Parse(ms.ToArray());
        return merged.RootElement.Clone();
    }

    private static TimeSpan ResolveTimeout(int? timeoutMs)
    {
        // Examples: null, 0 or -5 give DefaultTimeout; 5000 gives 5s; 45000 is capped at 30000,
        // giving 30s.
        if (timeoutMs == null || timeoutMs.Value <= 0)
            return StageInvokeCorrelator.DefaultTimeout;

        var bounded = Math.Min(timeoutMs.Value, 30000);
        return TimeSpan.FromMilliseconds(bounded);
    }

    /// <summary>
    /// JSON body of the invoke endpoint; Verb is required and every other field is optional.
    /// </summary>
    public sealed class InvokeRequest
    {
        public string? RequestId { get; set; }
        public string Verb { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so that an omitted args field can be told apart from a JSON value.
        /// </summary>
        public System.Text.Json.JsonElement? Args { get; set; }
        public int? TimeoutMs { get; set; }
    }
}
