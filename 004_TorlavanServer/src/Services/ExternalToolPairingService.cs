using System.Collections.Concurrent;
using System.Security.Cryptography;
using Torlavan.Api.External.V1;
using Torlavan.Api.Network;

namespace Torlavan.Server.Services;

/// <summary>
/// Pairs local external tools with a player: issues a bearer token (and a short code to show the
/// user), validates tokens into a <see cref="ConnectionPrincipal"/>, and revokes them. A player
/// holds one pairing at a time; issuing again replaces it. Pairings live in memory and expire
/// after <see cref="Lifetime"/>.
/// </summary>
public sealed class ExternalToolPairingService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    private readonly ConcurrentDictionary<string, Pairing> _byToken = new(StringComparer.Ordinal);

    public sealed record PairingResult(string Code, string Token, DateTimeOffset ExpiresAt);

    private sealed record Pairing(ConnectionPrincipal Principal, DateTimeOffset ExpiresAt);

    public PairingResult Issue(string playerId, PlayerRole roles, IReadOnlyList<string> scopes)
    {
        RevokeForPlayer(playerId);

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var expiresAt = DateTimeOffset.UtcNow + Lifetime;
        _byToken[token] = new Pairing(new ConnectionPrincipal { PlayerId = playerId, Roles = roles, Scopes = scopes.ToArray() }, expiresAt);
        return new PairingResult(code, token, expiresAt);
    }

    /// <summary>The principal of a live token; null for a missing, unknown, revoked or expired one.</summary>
    public ConnectionPrincipal? Validate(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_byToken.TryGetValue(token, out var pairing))
            return null;

        if (pairing.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _byToken.TryRemove(token, out _);
            return null;
        }

        return pairing.Principal;
    }

    /// <summary>Drops the player's pairing; false when there was none.</summary>
    public bool RevokeForPlayer(string playerId)
    {
        var removed = false;
        foreach (var (token, pairing) in _byToken)
        {
            if (pairing.Principal.PlayerId == playerId)
                removed |= _byToken.TryRemove(token, out _);
        }

        return removed;
    }
}
