/*
 * Renames a colony only after a fixed series of checks, and each check returns a failure result
 * with a message at the first problem. The colony must exist, must not be abandoned and must
 * belong to the requesting player. The trimmed name must be non-blank, at most 32 characters,
 * convertible to FixedString32 and different from the current name. The metadata name is written
 * only after every check passes, so a failed call leaves the entity unchanged.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonyRenameCommand
{
    public static ColonyRenameResult TryRenameColony(
        IWorld world,
        EntityId colonyId,
        string newName,
        string playerId)
    {
        var colonyEntity = ColonyValidation.ResolveEntity(world, colonyId);

        if (colonyEntity is null || !colonyEntity.Has<Core.Components.ColonyComponent>())
            return ColonyRenameResult.Fail($"Colony {colonyId.Id} was not found.");

        if (colonyEntity.Has<AbandonedTag>())
            return ColonyRenameResult.Fail("Abandoned colonies cannot be renamed.");

        if (!PlayerOwnsColony(world, colonyEntity, playerId))
            return ColonyRenameResult.Fail("Player does not own this colony.");

        // A null name is treated as empty and surrounding whitespace is removed, so "  Alpha " is
        // checked and stored as "Alpha".
        var normalizedName = (newName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
            return ColonyRenameResult.Fail("Colony name cannot be empty.");

        if (normalizedName.Length > 32)
            return ColonyRenameResult.Fail("Colony name must be 32 characters or fewer.");

        if (!TryToFixedString32(normalizedName, out var fixedName))
            return ColonyRenameResult.Fail("Colony name must be 32 characters or fewer.");

        // An unnamed colony is compared against its fallback text, so renaming colony 7 with no
        // stored name to "Colony 7" fails as already having that name.
        var currentName = ColonyValidation.GetEntityName(colonyEntity, $"Colony {colonyEntity.Id.Id}");
        if (string.Equals(currentName, normalizedName, StringComparison.Ordinal))
            return ColonyRenameResult.Fail("Colony already has that name.");

        // An existing metadata component has only its name replaced; otherwise a new component is
        // added holding just the name.
        if (colonyEntity.Has<MetadataComponent>())
        {
            colonyEntity.Get<MetadataComponent>().Name = fixedName;
        }
        else
        {
            colonyEntity.Set(new MetadataComponent { Name = fixedName });
        }

        return ColonyRenameResult.Ok(fixedName, $"Colony renamed to {normalizedName}.");
    }

    private static bool PlayerOwnsColony(IWorld world, IEntityRef colonyEntity, string playerId)
    {
        // A blank player id skips the ownership check and counts as owning the colony.
        if (string.IsNullOrWhiteSpace(playerId))
            return true;

        // Ownership follows the colony to its owner race, then to that race's owner player. A
        // missing link at any step means not owned, and the final match compares the player's name
        // case-insensitively with the given id.
        var colony = colonyEntity.Get<Core.Components.ColonyComponent>();
        var raceId = colony.OwnerRaceId;
        var raceEntity = ColonyValidation.ResolveEntity(world, raceId);

        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
            return false;

        var race = raceEntity.Get<RaceComponent>();
        var ownerPlayerId = race.OwnerPlayerId;

        var playerEntity = ColonyValidation.ResolveEntity(world, ownerPlayerId);

        if (playerEntity is null || !playerEntity.Has<PlayerComponent>())
            return false;

        return string.Equals(
            playerEntity.Get<PlayerComponent>().Name.ToString(),
            playerId,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryToFixedString32(string value, out FixedString32 result)
    {
        try
        {
            // An ArgumentException from the conversion becomes false with a default value, which
            // the caller reports with the same length message.
            result = (FixedString32)value;
            return true;
        }
        catch (ArgumentException)
        {
            result = default;
            return false;
        }
    }
}
