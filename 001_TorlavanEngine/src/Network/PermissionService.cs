using Torlavan.Api.Network;
using Torlavan.Api.Server;

namespace Torlavan.Engine.Network;

/// <summary>
/// Implementace služby pro kontrolu oprávnění a rolí hráčů.
/// Používá IPlayerPersistence pro získání role hráče.
/// </summary>
public sealed class PermissionService : IPermissionService
{
    private readonly IPlayerPersistence _playerPersistence;

    public PermissionService(IPlayerPersistence playerPersistence)
    {
        _playerPersistence = playerPersistence ?? throw new ArgumentNullException(nameof(playerPersistence));
    }

    /// <summary>
    /// A blank player id or a missing profile is always denied, except that PlayerRole.None allows
    /// any non-blank id without loading a profile.
    /// </summary>
    public async Task<bool> HasPermissionAsync(string playerId, PlayerRole requiredRole)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        // Pokud požadovaná role je None, všichni mají oprávnění
        if (requiredRole == PlayerRole.None)
        {
            return true;
        }

        // Získat profil hráče
        var profile = await _playerPersistence.GetProfile<PlayerProfile>(playerId);
        if (profile is null)
        {
            return false;
        }

        // Server role má oprávnění ke všemu
        if (profile.Roles.HasRole(PlayerRole.Server))
        {
            return true;
        }

        // Kontrola, zda profil má požadovanou roli
        return profile.Roles.HasRole(requiredRole);
    }
}
