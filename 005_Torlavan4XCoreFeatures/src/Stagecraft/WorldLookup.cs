/*
 * Resolves text names, player ids and filtered queries to entity ids by scanning world components
 * with ForEach. The single-name resolvers share one pattern. Each trims the key and collects every
 * case-insensitive match during a full scan. It returns the first match's normalized id, or
 * Invalid when nothing matched, and throws a StageLookupException listing the names when several
 * match. GetPlayerRace chains a numeric player id, then a player name, then a race name. Query
 * walks its kinds in a fixed order, with each helper appending to one shared results list until
 * the limit is reached.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
namespace Torlavan4X.Core.Features.Stagecraft;

/// <summary>
/// Concrete <see cref="IWorldLookup"/>: name / type / spatial resolution over a live
/// <see cref="IWorld"/>. Scans by iterating typed components and resolving the partner data
/// (name, position, owner). Names are compared case-insensitively; the no-match case returns
/// <see cref="EntityId.Invalid"/>, while an ambiguous name throws <see cref="StageLookupException"/>.
/// </summary>
public sealed class WorldLookup : IWorldLookup
{
    /// <summary>Maximum rows returned by <see cref="Query"/> when the caller omits a limit.</summary>
    public const int DefaultQueryLimit = 256;

    /// <summary>
    /// This order is the output order of an unfiltered Query. With the default limit of 256, a
    /// world holding 300 races returns only races.
    /// </summary>
    private static readonly string[] AllQueryableKinds =
        { "race", "colony", "fleet", "ship", "ship_class", "body" };

    private readonly IWorld _world;

    public WorldLookup(IWorld world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>Resolve the race a player owns from a player id or name. Falls back to treating
    /// the input as a race name when no owning player matches.</summary>
    public EntityId GetPlayerRace(string playerIdOrName)
    {
        // Null, empty or whitespace input returns Invalid without scanning the world.
        if (string.IsNullOrWhiteSpace(playerIdOrName)) return EntityId.Invalid;
        var key = playerIdOrName.Trim();

        // Only positive numbers are tried as player ids, so "0" or "-3" go straight to name
        // matching. A number that is no player, or a player owning no race, also falls through, so
        // "42" can still match a player or race named "42".
        if (long.TryParse(key, out var numericId) && numericId > 0)
        {
            // The id is normalized so it compares equal to the normalized race owners in
            // FirstOwnedRace.
            var playerId = Normalize(new EntityId(numericId, 0));
            var playerEntity = SafeGet(playerId);
            // This check keeps a non-player entity with that id from being treated as a player.
            if (playerEntity != null && playerEntity.Has<PlayerComponent>())
            {
                var ownedRace = FirstOwnedRace(playerId);
                if (ownedRace != EntityId.Invalid) return ownedRace;
            }
        }

        // FindPlayerByName throws when several players share the name, so the race-name fallback
        // is not reached in that case.
        var byName = FindPlayerByName(key);
        if (byName != EntityId.Invalid)
        {
            // A matched player that owns no race falls through to race-name lookup.
            var ownedRace = FirstOwnedRace(byName);
            if (ownedRace != EntityId.Invalid) return ownedRace;
        }

        // No player match: treated as a race name, consistent with GetRaceByName.
        return ResolveRaceByName(key);
    }

    /// <inheritdoc />
    public EntityId GetRaceByName(string name)
    {
        return ResolveRaceByName(name);
    }

    /// <inheritdoc />
    public EntityId GetColonyByName(string name)
    {
        return ResolveByMetadataName<ColonyComponent>(name, "colony");
    }

    /// <inheritdoc />
    public EntityId GetShipClassByName(string nameOrHull)
    {
        return ResolveShipClass(nameOrHull);
    }

    /// <inheritdoc />
    public EntityId GetBodyByName(string name)
    {
        return ResolveByMetadataName<CelestialBodyComponent>(name, "body");
    }

    /// <inheritdoc />
    public EntityId GetFleetByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return EntityId.Invalid;
        var key = name.Trim();
        var first = EntityId.Invalid;
        List<string>? names = null;
        // The scan visits every fleet. It keeps the first match's id and collects every matching
        // name so an ambiguity error can list them all.
        _world.ForEach<FleetComponent>((EntityId id, ref FleetComponent fleet) =>
        {
            if (!NameEquals(fleet.Name.ToString(), key)) return;
            names ??= new List<string>();
            if (first == EntityId.Invalid) first = Normalize(id);
            names.Add(fleet.Name.ToString());
        });

        if (names == null) return EntityId.Invalid;
        // For example, fleets named "Home Fleet" and "home fleet " both match "HOME FLEET", so
        // this throws with both names.
        if (names.Count > 1)
        {
            throw new StageLookupException(
                $"Multiple fleets match '{key}': {string.Join(", ", names)}.",
                names, "fleet");
        }
        return first;
    }

    /// <inheritdoc />
    public IReadOnlyList<EntitySummary> Query(EntityQuery query)
    {
        if (query == null)
        {
            // A null query acts as a default one: all kinds, the default limit and no filters.
            query = new EntityQuery();
        }

        // A limit of 0 or below falls back to 256.
        var limit = query.Limit > 0 ? query.Limit : DefaultQueryLimit;
        var hasOwnerFilter = query.OwnerRaceId != EntityId.Invalid;
        var ownerFilter = query.OwnerRaceId;
        // A whitespace-only substring switches the name filter off.
        var nameSubstring = string.IsNullOrWhiteSpace(query.NameSubstring) ? null : query.NameSubstring;
        var box = query.PositionBox;

        var results = new List<EntitySummary>();
        var rawKind = string.IsNullOrWhiteSpace(query.Kind) ? null : query.Kind;
        // An explicit kind narrows the scan to one normalized kind. A kind matching no case below
        // reaches no helper and yields an empty list.
        var kinds = rawKind == null
            ? AllQueryableKinds
            : new[] { NormalizeKind(rawKind) };

        foreach (var kind in kinds)
        {
            // This stops before starting the next kind once the list is full. Each helper also
            // checks the count per entity inside its scan.
            if (results.Count >= limit) break;
            switch (kind)
            {
                case "race":
                    QueryRaces(results, limit, hasOwnerFilter, ownerFilter, nameSubstring, box);
                    break;
                case "colony":
                    QueryColonies(results, limit, hasOwnerFilter, ownerFilter, nameSubstring, box);
                    break;
                case "fleet":
                    QueryFleets(results, limit, hasOwnerFilter, ownerFilter, nameSubstring, box);
                    break;
                case "ship":
                    // Ships and ship classes are not filtered by position and report (0,0).
                    QueryShips(results, limit, hasOwnerFilter, ownerFilter, nameSubstring);
                    break;
                case "ship_class":
                    QueryShipClasses(results, limit, hasOwnerFilter, ownerFilter, nameSubstring);
                    break;
                case "body":
                    // Bodies take no owner filter, so they are returned even when an owner is
                    // requested.
                    QueryBodies(results, limit, nameSubstring, box);
                    break;
            }
        }

        return results;
    }

    /// <summary>
    /// A name counts as ambiguous only when several races match. A single match returns its id, and
    /// no match returns Invalid.
    /// </summary>
    private EntityId ResolveRaceByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return EntityId.Invalid;
        var key = name.Trim();
        var first = EntityId.Invalid;
        List<string>? names = null;
        _world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
        {
            if (!NameEquals(race.Name.ToString(), key)) return;
            names ??= new List<string>();
            if (first == EntityId.Invalid) first = Normalize(id);
            names.Add(race.Name.ToString());
        });

        if (names == null) return EntityId.Invalid;
        if (names.Count > 1)
        {
            throw new StageLookupException(
                $"Multiple races match '{key}': {string.Join(", ", names)}.",
                names, "race");
        }
        return first;
    }

    /// <summary>
    /// Only ClassName is compared against the key.
    /// </summary>
    private EntityId ResolveShipClass(string nameOrHull)
    {
        if (string.IsNullOrWhiteSpace(nameOrHull)) return EntityId.Invalid;
        var key = nameOrHull.Trim();
        var first = EntityId.Invalid;
        List<string>? names = null;
        _world.ForEach<ShipClass>((EntityId id, ref ShipClass cls) =>
        {
            if (!NameEquals(cls.ClassName.ToString(), key)) return;
            names ??= new List<string>();
            if (first == EntityId.Invalid) first = Normalize(id);
            names.Add(cls.ClassName.ToString());
        });

        if (names == null) return EntityId.Invalid;
        if (names.Count > 1)
        {
            throw new StageLookupException(
                $"Multiple ship classes match '{key}': {string.Join(", ", names)}.",
                names, "ship_class");
        }
        return first;
    }

    /// <summary>
    /// Only entities carrying both TKind and MetadataComponent are considered, and the name comes
    /// from the metadata. The kind string labels the exception and is pluralized in its message by
    /// appending "s".
    /// </summary>
    private EntityId ResolveByMetadataName<TKind>(string name, string kind)
        where TKind : unmanaged, IComponent
    {
        if (string.IsNullOrWhiteSpace(name)) return EntityId.Invalid;
        var key = name.Trim();
        var first = EntityId.Invalid;
        List<string>? names = null;
        _world.ForEach<TKind, MetadataComponent>((EntityId id, ref TKind _, ref MetadataComponent meta) =>
        {
            if (!NameEquals(meta.Name.ToString(), key)) return;
            names ??= new List<string>();
            if (first == EntityId.Invalid) first = Normalize(id);
            names.Add(meta.Name.ToString());
        });

        if (names == null) return EntityId.Invalid;
        if (names.Count > 1)
        {
            throw new StageLookupException(
                $"Multiple {kind}s match '{key}': {string.Join(", ", names)}.",
                names, kind);
        }
        return first;
    }

    /// <summary>
    /// The key is not trimmed here, because GetPlayerRace passes an already trimmed key. Ambiguity
    /// throws with kind "player".
    /// </summary>
    private EntityId FindPlayerByName(string name)
    {
        var found = EntityId.Invalid;
        List<string>? names = null;
        _world.ForEach<PlayerComponent>((EntityId id, ref PlayerComponent player) =>
        {
            if (!NameEquals(player.Name.ToString(), name)) return;
            names ??= new List<string>();
            if (found == EntityId.Invalid) found = Normalize(id);
            names.Add(player.Name.ToString());
        });

        if (names == null) return EntityId.Invalid;
        if (names.Count > 1)
        {
            throw new StageLookupException(
                $"Multiple players match '{name}': {string.Join(", ", names)}.",
                names, "player");
        }
        return found;
    }

    /// <summary>
    /// Returns the first race in iteration order whose normalized owner equals playerId. Once one
    /// is found, later races return immediately. playerId must already be normalized for the
    /// comparison to hold.
    /// </summary>
    private EntityId FirstOwnedRace(EntityId playerId)
    {
        var found = EntityId.Invalid;
        _world.ForEach<RaceComponent>((EntityId raceId, ref RaceComponent race) =>
        {
            if (found != EntityId.Invalid) return;
            if (Normalize(race.OwnerPlayerId) == playerId) found = Normalize(raceId);
        });
        return found;
    }

    private void QueryRaces(List<EntitySummary> results, int limit, bool hasOwnerFilter,
        EntityId ownerFilter, string? nameSubstring, PositionBox? box)
    {
        _world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
        {
            if (results.Count >= limit) return;
            var name = race.Name.ToString();
            if (!PassesName(name, nameSubstring)) return;
            // The owner filter compares the race's own id, so filtering by race X yields at most
            // race X. Each race reports itself as owner at (0,0).
            if (hasOwnerFilter && Normalize(id) != ownerFilter) return;
            results.Add(new EntitySummary(Normalize(id), "race", name, Normalize(id), 0, 0));
        });
    }

    private void QueryColonies(List<EntitySummary> results, int limit, bool hasOwnerFilter,
        EntityId ownerFilter, string? nameSubstring, PositionBox? box)
    {
        _world.ForEach<ColonyComponent, MetadataComponent>(
            (EntityId id, ref ColonyComponent colony, ref MetadataComponent meta) =>
            {
                if (results.Count >= limit) return;
                var name = meta.Name.ToString();
                if (!PassesName(name, nameSubstring)) return;
                // The owner is the colony's OwnerRaceId, normalized before filtering and output.
                var owner = Normalize(colony.OwnerRaceId);
                if (hasOwnerFilter && owner != ownerFilter) return;
                // The position comes from a separate entity lookup. A colony without a
                // PositionComponent is placed at (0,0) and box-tested there.
                var (x, y) = ReadPosition(id);
                if (!PassesBox(x, y, box)) return;
                results.Add(new EntitySummary(Normalize(id), "colony", name, owner, x, y));
            });
    }

    private void QueryFleets(List<EntitySummary> results, int limit, bool hasOwnerFilter,
        EntityId ownerFilter, string? nameSubstring, PositionBox? box)
    {
        _world.ForEach<FleetComponent>((EntityId id, ref FleetComponent fleet) =>
        {
            if (results.Count >= limit) return;
            var name = fleet.Name.ToString();
            if (!PassesName(name, nameSubstring)) return;
            // FleetComponent.RaceEntityId is the owner race's raw Id; lift into an EntityId
            // for filtering/output.
            var owner = Normalize(new EntityId(fleet.RaceEntityId, 0));
            if (hasOwnerFilter && owner != ownerFilter) return;
            // Fleets carry their own X and Y, so no entity lookup is needed.
            if (!PassesBox(fleet.X, fleet.Y, box)) return;
            results.Add(new EntitySummary(Normalize(id), "fleet", name, owner, fleet.X, fleet.Y));
        });
    }

    private void QueryShips(List<EntitySummary> results, int limit, bool hasOwnerFilter,
        EntityId ownerFilter, string? nameSubstring)
    {
        _world.ForEach<ShipInstance>((EntityId id, ref ShipInstance ship) =>
        {
            if (results.Count >= limit) return;
            var name = ship.ShipName.ToString();
            if (!PassesName(name, nameSubstring)) return;
            // The raw race id is lifted into an EntityId, the same way as for fleets.
            var owner = Normalize(new EntityId(ship.RaceEntityId, 0));
            if (hasOwnerFilter && owner != ownerFilter) return;
            results.Add(new EntitySummary(Normalize(id), "ship", name, owner, 0, 0));
        });
    }

    private void QueryShipClasses(List<EntitySummary> results, int limit, bool hasOwnerFilter,
        EntityId ownerFilter, string? nameSubstring)
    {
        _world.ForEach<ShipClass>((EntityId id, ref ShipClass cls) =>
        {
            if (results.Count >= limit) return;
            var name = cls.ClassName.ToString();
            if (!PassesName(name, nameSubstring)) return;
            // A ship class's owner comes from OwnerRaceId.
            var owner = Normalize(cls.OwnerRaceId);
            if (hasOwnerFilter && owner != ownerFilter) return;
            results.Add(new EntitySummary(Normalize(id), "ship_class", name, owner, 0, 0));
        });
    }

    private void QueryBodies(List<EntitySummary> results, int limit, string? nameSubstring, PositionBox? box)
    {
        _world.ForEach<CelestialBodyComponent, MetadataComponent>(
            (EntityId id, ref CelestialBodyComponent _, ref MetadataComponent meta) =>
            {
                if (results.Count >= limit) return;
                var name = meta.Name.ToString();
                if (!PassesName(name, nameSubstring)) return;
                // Bodies without a PositionComponent sit at (0,0) for the box test.
                var (x, y) = ReadPosition(id);
                if (!PassesBox(x, y, box)) return;
                // Bodies surface with an EntityId.Invalid owner.
                results.Add(new EntitySummary(Normalize(id), "body", name, EntityId.Invalid, x, y));
            });
    }

    /// <summary>Case-insensitive, trim-normalized name equality.</summary>
    private static bool NameEquals(string? candidate, string key)
    {
        // Only the candidate is trimmed, since every caller passes a key it already trimmed. A
        // null candidate never equals a non-null key.
        return string.Equals(candidate?.Trim(), key, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PassesName(string? candidate, string? substring)
    {
        // A null or empty substring accepts every name. The substring is not trimmed.
        if (string.IsNullOrEmpty(substring)) return true;
        // A null candidate becomes empty, so it fails any non-empty substring.
        return (candidate ?? string.Empty).IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool PassesBox(double x, double y, PositionBox? box)
    {
        // No box means no spatial filter.
        if (!box.HasValue) return true;
        return box.Value.Contains(x, y);
    }

    private (double X, double Y) ReadPosition(EntityId id)
    {
        var entity = SafeGet(id);
        if (entity != null && entity.Has<PositionComponent>())
        {
            var position = entity.Get<PositionComponent>();
            return (position.X, position.Y);
        }

        // A missing entity or missing position both yield (0,0).
        return (0, 0);
    }

    /// <summary>Local GetEntity wrapper that returns null for invalid ids and for lookups
    /// the world rejects.</summary>
    private IEntityRef? SafeGet(EntityId id)
    {
        // Invalid or non-positive ids return null without calling the world.
        if (id == EntityId.Invalid || id.Id <= 0) return null;
        try
        {
            return _world.GetEntity(id);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Keeps only the Id and surfaces an EntityId with a zero second component.</summary>
    private static EntityId Normalize(EntityId entityId)
    {
        // For example, an EntityId with Id 17 and second component 3 becomes (17, 0). The equality
        // checks throughout compare ids in this form.
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>Normalizes loose noun spellings onto the kinds Query accepts, so "class" and
    /// "shipclass" map to <c>ship_class</c>. Unknown spellings pass through unchanged and
    /// Query skips them.</summary>
    private static string NormalizeKind(string kind)
    {
        // Query filters out whitespace kinds before calling, so this guard only passes null or
        // empty through.
        if (string.IsNullOrEmpty(kind)) return kind;
        if (string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "shipclass", StringComparison.OrdinalIgnoreCase))
            return "ship_class";
        // Returning the canonical lowercase spelling lets "Fleet" reach the "fleet" case in
        // Query's switch.
        foreach (var canonical in AllQueryableKinds)
        {
            if (string.Equals(kind, canonical, StringComparison.OrdinalIgnoreCase))
                return canonical;
        }
        // An unknown spelling such as "planet" comes back unchanged and matches no query case.
        return kind;
    }
}
