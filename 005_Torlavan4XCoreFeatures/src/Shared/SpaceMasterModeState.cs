/*
 * Per-connection space-master flag consulted by ActiveRaceResolver when listing and validating
 * selectable races; a connection with no entry counts as off. Two helpers tie the flag to the
 * persisted player profile: EnsureDisabledForNewSession forces it off and clears the saved flag,
 * while TrySeedFromProfile sets it from the profile's role and saved flag.
 */
using System;
using System.Collections.Concurrent;
using Torlavan.Api.Server;

namespace Torlavan4X.Core.Features.Shared;

internal static class SpaceMasterModeState
{
    private static readonly System.Collections.Generic.Dictionary<string, bool> ModeByConnection =
        new(StringComparer.Ordinal);

    internal static bool IsSpaceMasterMode(string connectionId) =>
        ModeByConnection.TryGetValue(connectionId, out var value) && value;

    internal static void Update(string connectionId, bool isActive) =>
        ModeByConnection[connectionId] = isActive;

    internal static void Remove(string connectionId) => ModeByConnection.Remove(connectionId);

    internal static void Clear() => ModeByConnection.Clear();

    internal static bool EnsureDisabledForNewSession(string playerId, string connectionId, IServiceProvider services)
    {
        // The local flag is cleared before any other check, so the connection starts off even when
        // persistence is missing or the call later fails.
        if (!string.IsNullOrWhiteSpace(connectionId))
            Update(connectionId, false);

        if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(connectionId) || services is null)
            return false;

        if (services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;

        try
        {
            // The async profile calls are blocked on synchronously; any exception from loading or
            // saving yields false.
            var profile = persistence.GetProfile<Torlavan.Api.Network.PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile is null)
                return false;

            if (profile.IsSmModeActive)
            {
                profile.IsSmModeActive = false;
                persistence.SaveProfile(playerId, profile).GetAwaiter().GetResult();
            }

            // True means the profile loaded, whether or not a save was needed.
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TrySeedFromProfile(string playerId, string connectionId, IServiceProvider services)
    {
        if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(connectionId))
            return false;

        if (services?.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;

        try
        {
            var profile = persistence.GetProfile<Torlavan.Api.Network.PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile is null)
                return false;

            // Both the SpaceMaster role and the saved active flag are required; the role alone
            // stores false.
            var isSpaceMaster =
                profile.Roles.HasFlag(Torlavan.Api.Network.PlayerRole.SpaceMaster) &&
                profile.IsSmModeActive;

            // The result overwrites any earlier value for the connection, including with false.
            Update(connectionId, isSpaceMaster);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
