using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Validation;

/// <summary>
/// Whether a colony can train ground forces: it must exist and hold at least one ground force
/// construction complex.
/// </summary>
internal static class GroundTrainingValidation
{
    public static GroundUnitDesignResult ValidateColonyForTraining(IEntityRef? colony)
    {
        if (colony is null || !colony.Has<ColonyComponent>())
            return GroundUnitDesignResult.Invalid("Select a colony before starting ground unit training.");

        if (!colony.Has<ColonyIndustryCapacityComponent>()
            || colony.Get<ColonyIndustryCapacityComponent>().GroundForceConstructionComplexCount <= 0)
        {
            return GroundUnitDesignResult.Invalid("The colony has no ground force construction complex to train ground units.");
        }

        return GroundUnitDesignResult.Valid(colony.Id);
    }
}
