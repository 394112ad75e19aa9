using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Government.Data;

namespace Torlavan4X.Core.Features.Government;

/// <summary>
/// Finds the government type of a race from the race's GovTypeID.
/// </summary>
public static class GovernmentTypeLookup
{
    /// <summary>
    /// Null when the entity is missing, is not a race, or names an unknown government type.
    /// </summary>
    public static GovernmentTypeDefinition? GetGovernmentType(IEntityRef? raceEntity)
    {
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
        {
            return null;
        }

        return GovernmentTypeRegistry.TryGetById(raceEntity.Get<RaceComponent>().GovTypeID, out var definition)
            ? definition
            : null;
    }
}
