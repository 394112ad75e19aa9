/*
 * Reads selection values from UI data-grid payloads and maps a selected entity id onto an existing
 * research project entity. Id comparisons tolerate a generation mismatch: ColonyIdsMatch and both
 * resolve methods fall back to comparing only the Id part. ResolveResearchProjectEntityId and
 * ResolveResearchProjectEntityIdStatic follow identical steps: exact lookup, then a generation-0
 * lookup, then a scan of project entities. TryGetEntitySafe turns an ArgumentException from a
 * lookup into null.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Research;

internal static class ResearchPayloadReader
{
    internal static int? TryParseSelectedTechnologyHandleFromDataGridPayload(object? payload)
    {
        // The "id" property is tried first and may be a numeric string; "selectedKey" is tried
        // next without that allowance, and null is returned if neither yields an int.
        int? rowKey = UiPayloadParser.TryGetInt32Property(payload, "id", allowNumericString: true);
        if (!rowKey.HasValue)
        {
            rowKey = UiPayloadParser.TryGetInt32Property(payload, "selectedKey");
        }

        return rowKey;
    }

    internal static bool? TryParseRowBoolean(object? payload, string propertyName)
    {
        // allowNumericOrLiteral lets UiPayloadParser accept representations other than a JSON
        // boolean.
        return UiPayloadParser.TryGetBooleanProperty(payload, propertyName, allowNumericOrLiteral: true);
    }

    internal static EntityId? TryParseSelectedEntityIdFromDataGridPayload(object? payload)
    {
        return UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
    }

    /// <summary>Compares the full entity ids first; falls back to <see cref="EntityId.Id"/> alone when they differ.</summary>
    internal static bool ColonyIdsMatch(EntityId projectColonyId, EntityId selectedColonyId)
    {
        if (projectColonyId == selectedColonyId)
        {
            return true;
        }

        // Once exact equality has failed, an Invalid id on either side never matches by Id alone.
        if (projectColonyId == EntityId.Invalid || selectedColonyId == EntityId.Invalid)
        {
            return false;
        }

        // Generation is ignored here: Id 7 with generation 2 matches Id 7 with generation 0.
        return projectColonyId.Id == selectedColonyId.Id;
    }

    internal static EntityId ResolveResearchProjectEntityId(IWorld world, EntityId selected)
    {
        if (selected == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        // A direct hit returns the entity's own Id, which is the same id that was looked up.
        IEntityRef? direct = TryGetEntitySafe(world, selected);
        if (direct is not null)
        {
            return direct.Id;
        }

        // A selection with a nonzero generation is retried at generation 0; a generation-0
        // selection goes straight to the scan.
        if (selected.Generation != 0)
        {
            direct = TryGetEntitySafe(world, new EntityId(selected.Id, 0));
            if (direct is not null)
            {
                return direct.Id;
            }
        }

        EntityId found = EntityId.Invalid;
        // Visits every entity with a ResearchProjectAssignment; the first one whose Id matches is
        // kept, later visits return early, and Invalid is returned if none match.
        world.ForEach((EntityId id, ref ResearchProjectAssignment _) =>
        {
            if (found != EntityId.Invalid)
            {
                return;
            }

            if (id.Id == selected.Id)
            {
                found = id;
            }
        });

        return found;
    }

    /// <summary>
    /// Follows the same three lookup steps as ResolveResearchProjectEntityId.
    /// </summary>
    internal static EntityId ResolveResearchProjectEntityIdStatic(IWorld world, EntityId selected)
    {
        if (selected == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        IEntityRef? direct = TryGetEntitySafe(world, selected);
        if (direct is not null)
        {
            return direct.Id;
        }

        if (selected.Generation != 0)
        {
            direct = TryGetEntitySafe(world, new EntityId(selected.Id, 0));
            if (direct is not null)
            {
                return direct.Id;
            }
        }

        EntityId found = EntityId.Invalid;
        world.ForEach((EntityId id, ref ResearchProjectAssignment _) =>
        {
            if (found != EntityId.Invalid)
            {
                return;
            }

            if (id.Id == selected.Id)
            {
                found = id;
            }
        });

        return found;
    }

    internal static IEntityRef? TryGetEntitySafe(IWorld world, EntityId id)
    {
        if (id == EntityId.Invalid)
        {
            return null;
        }

        // Only ArgumentException is turned into null; any other exception from GetEntity
        // propagates to the caller.
        try
        {
            return world.GetEntity(id);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
