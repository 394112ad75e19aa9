/*
 * Issues and revokes the local pairing that lets an external tool call the external API, but only
 * when the server runs in SinglePlayer mode; in any other mode both actions return 501. Both
 * actions use the same fixed player id string. Issue creates a pairing for that player with four
 * roles and the TierADefault scopes, and Revoke removes pairings for that same id through
 * ExternalToolPairingService.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Torlavan.Api.Configuration;
using Torlavan.Api.External;
using Torlavan.Api.Network;
using Torlavan.Server.Services;

namespace Torlavan.Server.Controllers;

/// <summary>
/// Pairs a local external tool with the game's external tool API.
/// Only available in SinglePlayer mode.
/// </summary>
[ApiController]
[Route("api/externaltools/pairing")]
public sealed class ExternalToolPairingController : ControllerBase
{
    private readonly ExternalToolPairingService _pairing;
    private readonly IOptions<ServerConfig> _serverConfig;

    public ExternalToolPairingController(
        ExternalToolPairingService pairing,
        IOptions<ServerConfig> serverConfig)
    {
        _pairing = pairing;
        _serverConfig = serverConfig;
    }

    /// <summary>Issues a pairing code and token for the SinglePlayer player.</summary>
    [HttpGet]
    public IActionResult Issue()
    {
        if (_serverConfig.Value.Mode != GameMode.SinglePlayer)
            return Problem("Local pairing is a Tier A (SinglePlayer) feature. Hosted OAuth pairing arrives in Phase 4.", statusCode: 501);

        // The roles are combined as flags, giving this one player AppAdmin, World, Plugin and User
        // together. Because of AppAdmin, the external audit endpoint returns every player's calls
        // for a token issued here.
        var result = _pairing.Issue(
            "00000000000000000000000000000001",
            PlayerRole.AppAdmin | PlayerRole.World | PlayerRole.Plugin | PlayerRole.User,
            ExternalScopes.TierADefault);

        // expiresInSeconds is recomputed from the current UTC time and truncated by the int cast,
        // so an expiry 299.8 s away is reported as 299.
        return Ok(new
        {
            pairingCode = result.Code,
            token = result.Token,
            expiresAt = result.ExpiresAt,
            expiresInSeconds = (int)(result.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds,
        });
    }

    /// <summary>Revokes the SinglePlayer external tool pairing.</summary>
    [HttpDelete]
    public IActionResult Revoke()
    {
        if (_serverConfig.Value.Mode != GameMode.SinglePlayer)
            return Problem("Local pairing is a Tier A (SinglePlayer) feature.", statusCode: 501);

        // The id must match the one used in Issue for revocation to find that pairing. The
        // response echoes whatever RevokeForPlayer returned.
        var removed = _pairing.RevokeForPlayer("00000000000000000000000000000001");
        return Ok(new { revoked = removed });
    }
}
