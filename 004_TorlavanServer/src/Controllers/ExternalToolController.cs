/*
 * Serves the external tool HTTP API under api/external/v1. Every action first resolves a caller
 * principal from the Bearer pairing token through ExternalToolPairingService, and returns 401 when
 * none comes back. Query requests are checked here against the capability catalog, which must hold
 * a matching non-command verb, and against the principal's scopes before they go to the query
 * dispatcher. Command requests go straight to the command dispatcher, and CommandResult turns its
 * result code into an HTTP status. The capabilities action lists the principal's scopes and
 * allowed verbs, and the audit action returns recorded command calls filtered to the caller unless
 * they hold the AppAdmin role.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Server.Services;

namespace Torlavan.Server.Controllers;

/// <summary>
/// External tool API. Reads go through query, mutations through command;
/// every call is authenticated by a pairing token.
/// </summary>
[ApiController]
[Route("api/external/v1")]
[EnableCors("ExternalApi")]
public sealed class ExternalToolController : ControllerBase
{
    private readonly ExternalToolPairingService _pairing;
    private readonly IExternalQueryDispatcher _query;
    private readonly IExternalCommandDispatcher _command;
    private readonly ExternalCommandAudit _audit;

    public ExternalToolController(
        ExternalToolPairingService pairing,
        IExternalQueryDispatcher query,
        IExternalCommandDispatcher command,
        ExternalCommandAudit audit)
    {
        _pairing = pairing;
        _query = query;
        _command = command;
        _audit = audit;
    }

    /// <summary>Everything this pairing may do (v1 contract).</summary>
    [HttpGet("capabilities")]
    public IActionResult GetCapabilities()
    {
        var principal = ResolvePrincipal();
        if (principal is null)
            return Unauthorized(new ExternalError { Code = "auth_required", Message = "Missing or invalid pairing token (Authorization: Bearer <token>)." });

        // ExternalCapabilityCatalog.For narrows the catalog to this principal. Only the verb names
        // are returned, alongside the principal's own scopes.
        var verbs = ExternalCapabilityCatalog.For(principal);
        return Ok(new CapabilitiesResponse
        {
            ApiVersion = "v1",
            Scopes = principal.Scopes.ToArray(),
            Verbs = verbs.Select(c => c.Verb).ToArray(),
        });
    }

    /// <summary>Any registered read verb.</summary>
    [HttpPost("query/{verb}")]
    public async Task<IActionResult> Query(string verb, [FromBody] System.Text.Json.JsonElement? args)
    {
        var principal = ResolvePrincipal();
        if (principal is null)
            return Unauthorized(new ExternalError { Code = "auth_required", Message = "Missing or invalid pairing token." });

        // Only non-command catalog entries are searched, so a command verb posted here yields 404
        // unknown_verb instead of reaching the query dispatcher. A null scope therefore means
        // there is no such query verb.
        var scope = ExternalCapabilityCatalog.All.FirstOrDefault(c => c.Verb == verb && !c.IsCommand)?.Scope;
        if (scope is null)
            return NotFound(new ExternalError { Code = "unknown_verb", Message = $"Unknown query verb '{verb}'." });
        // The scope check runs before dispatch, so a caller without the scope never reaches
        // QueryAsync.
        if (!principal.HasScope(scope))
            return StatusCode(StatusCodes.Status403Forbidden, new ExternalError { Code = "forbidden", Message = $"Missing scope: {scope}." });

        var resp = await _query.QueryAsync(principal, verb, args);
        // Any failure reported by the dispatcher becomes a 502 carrying its error text, because
        // unknown verbs and missing scopes were already answered above.
        return resp.Ok ? Ok(new { ok = true, data = resp.Data }) : StatusCode(502, new { ok = false, error = resp.Error });
    }

    /// <summary>Any registered mutating verb.</summary>
    [HttpPost("command/{verb}")]
    public async Task<IActionResult> Command(string verb, [FromBody] System.Text.Json.JsonElement? args, [FromQuery] string? commandId)
    {
        var principal = ResolvePrincipal();
        if (principal is null)
            return Unauthorized(new ExternalError { Code = "auth_required", Message = "Missing or invalid pairing token." });

        // No catalog or scope check is done here. The dispatcher receives the principal and the
        // optional commandId, reports problems through its response code, and CommandResult maps
        // that code to a status. The last argument is passed as null.
        var resp = await _command.CommandAsync(principal, verb, args, commandId, null);
        return CommandResult(resp);
    }

    /// <summary>Recent external command calls. Own calls, or everything for AppAdmin.</summary>
    [HttpGet("audit")]
    public IActionResult Audit([FromQuery] int limit = 200)
    {
        var principal = ResolvePrincipal();
        if (principal is null)
            return Unauthorized(new ExternalError { Code = "auth_required", Message = "Missing or invalid pairing token." });

        // A null filter asks the audit store for every player's calls. Other callers see only
        // entries for their own PlayerId. limit is passed through unchanged and is 200 when
        // omitted.
        var filterPid = principal.HasRole(Torlavan.Api.Network.PlayerRole.AppAdmin) ? null : principal.PlayerId;
        return Ok(new { data = _audit.Query(filterPid, limit) });
    }

    private IActionResult CommandResult(ExternalCommandResponse resp)
    {
        if (resp.Ok)
            return Ok(new { ok = true, data = resp.Result, cached = resp.Cached });

        // unknown_verb maps to 404, forbidden to 403 and rate_limited to 429. Any other code, a
        // null one included, becomes 502. The cached flag is echoed on failure as well as on
        // success.
        var status = resp.Code switch
        {
            "unknown_verb" => StatusCodes.Status404NotFound,
            "forbidden" => StatusCodes.Status403Forbidden,
            "rate_limited" => StatusCodes.Status429TooManyRequests,
            _ => StatusCodes.Status502BadGateway,
        };
        return StatusCode(status, new { ok = false, code = resp.Code, error = resp.Error, cached = resp.Cached });
    }

    private ConnectionPrincipal? ResolvePrincipal()
    {
        var auth = Request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        // The prefix match ignores case, so "bearer abc" is accepted. A missing header gives an
        // empty string and returns null. The rest of the header is trimmed, so "Bearer  abc "
        // validates "abc", and Validate decides whether a principal comes back.
        if (!auth.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return _pairing.Validate(auth[prefix.Length..].Trim());
    }
}
