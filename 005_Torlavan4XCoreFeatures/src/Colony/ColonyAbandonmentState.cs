/*
 * Keeps the AbandonedTag in step with population. The tag is added when PopulationStatus reports
 * no population and removed when it reports some. Null entities, or entities lacking
 * ColonyComponent or PopulationComponent, are left untouched.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonyAbandonmentState
{
    public static void SyncAbandonedTag(IEntityRef? colonyEntity)
    {
        if (colonyEntity is null
            || !colonyEntity.Has<ColonyComponent>()
            || !colonyEntity.Has<PopulationComponent>())
        {
            return;
        }

        var hasPopulation = PopulationStatus.HasPopulation(
            colonyEntity.Get<PopulationComponent>());
        var isAbandoned = colonyEntity.Has<AbandonedTag>();

        if (!hasPopulation)
        {
            if (!isAbandoned)
            {
                colonyEntity.Set(new AbandonedTag());
            }

            return;
        }

        if (isAbandoned)
        {
            colonyEntity.Remove<AbandonedTag>();
        }
    }
}
