/*
 * Decides whether a colony may queue a template. NoBuild templates are never allowed and
 * non-conversion templates always are. A conversion template is allowed only when the colony has
 * an industry capacity component holding at least one installation of its source type.
 */
namespace Torlavan4X.Core.Features.Industry;

using Torlavan.Api;
using Torlavan4X.Core.Features.Industry.Components;

internal static class IndustryTemplateAvailability
{
    public static bool IsAvailableForColony(IndustryTemplateDefinition template, IEntityRef? colonyEntity)
    {
        if (template.NoBuild)
        {
            return false;
        }

        if (template.ConversionSource == InstallationType.None)
        {
            return true;
        }

        if (colonyEntity is null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return false;
        }

        ref var capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        return IndustryInstallationCounter.GetInstallationCount(in capacity, template.ConversionSource) > 0;
    }
}
