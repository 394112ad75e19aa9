/*
 * Sets up the ruins feature on enable. It initialises the ruin type registry, registers eight
 * ruin-related components under string keys, and then registers three systems. The survey and
 * exploitation systems receive the context's event bus, and the field bonus system does not.
 * Disabling the feature does nothing.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Ruins.Data;
using Torlavan4X.Core.Features.Ruins.Systems;

namespace Torlavan4X.Core.Features.Ruins;

[Feature("torlavan4x.core.ruins")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class RuinsFeature : IFeature
{
    public void OnEnable(IFeatureContext context)
    {
        // Runs before any component or system is registered.
        RuinTypeRegistry.Initialize();

        context.RegisterComponent<RuinComponent>("torlavan4x.core.ruin");
        context.RegisterComponent<AncientConstructComponent>("torlavan4x.core.ancient_construct");
        context.RegisterComponent<RuinRaceRecordComponent>("torlavan4x.core.ruin_race_record");
        context.RegisterComponent<KnownRuinRacesComponent>("torlavan4x.core.known_ruin_races");
        context.RegisterComponent<RuinDiscoveryComponent>("torlavan4x.core.ruin_discovery");
        context.RegisterComponent<ConstructDiscoveryComponent>("torlavan4x.core.construct_discovery");
        context.RegisterComponent<XenoSurveyProgressComponent>("torlavan4x.core.xeno_survey_progress");
        context.RegisterComponent<FactionFieldBonusComponent>("torlavan4x.core.faction_field_bonus");

        context.RegisterSystem(new XenoarchaeologySurveySystem(context.Events));
        context.RegisterSystem(new RuinExploitationSystem(context.Events));
        context.RegisterSystem(new ResearchTickFieldBonusSystem());
    }

    public void OnDisable() { }
}
