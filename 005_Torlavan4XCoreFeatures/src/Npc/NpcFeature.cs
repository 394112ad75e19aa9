/*
 * Enables the NPC AI. It first ensures basic system designs exist and logs how many jump engine
 * designs the world holds. It then registers the NPC component types under their string keys,
 * creates one brain registry that is shared both as a service and with the decision systems, and
 * registers the AI systems. A failure while seeding designs is logged and does not stop the
 * registrations, and disabling does nothing.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Npc.Systems;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// The industry dependency matters here because IndustryFeature.Templates is read during OnEnable.
/// </summary>
[Feature("torlavan4x.core.npc")]
[FeatureDependency(typeof(Torlavan4X.Core.Features.Driver.CoreDriverFeature))]
[FeatureDependency(typeof(Torlavan4X.Core.Features.Industry.IndustryFeature))]
public sealed class NpcFeature : IFeature
{
    public void OnEnable(IFeatureContext context)
    {
        // Incremented by the lambda below. It stays 0 if seeding throws before the scan runs.
        int jumpDesignCount = 0;
        try
        {
            EntityId bridgeId = StartingDesignSeeding.EnsureBasicSystemDesigns(context);
            // Scans every ComponentDesign and counts those whose category text equals the jump
            // engine category exactly. The count only changes the debug message.
            context.World.ForEach<ComponentDesign>((EntityId _, ref ComponentDesign d) =>
            {
                if (d.CategoryId.ToString() == "Core:JumpEngines")
                    jumpDesignCount++;
            });
            context.Logger.Debug("Npc", $"EnsureBasicSystemDesigns: bridge={bridgeId.Id}. " +
                $"Jump drive designs found: {jumpDesignCount}. " +
                (jumpDesignCount == 0 ? "WARNING: no jump drive designs — NPR fleets will be stranded (cross-system stall)." : "jump drives available."));
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace. Execution continues
            // to the registrations below.
            context.Logger.Error("Npc", $"EnsureBasicSystemDesigns FAILED: {ex.Message}. " +
                $"NPR ship designer will have no components — all fleets will be componentless.");
        }
        // Each string key is the identifier the type is registered under, so renaming a key
        // changes that identifier.
        context.RegisterComponent<NpcDesignPhilosophyComponent>("npc.design_philosophy");
        context.RegisterComponent<NpcTechProgressionStateComponent>("npc.tech_progression_state");
        context.RegisterComponent<NpcColonyCycleTrackerComponent>("torlavan4x.core.npc_colony_cycle_tracker");
        context.RegisterComponent<NpcShipyardCycleTrackerComponent>("torlavan4x.core.npc_shipyard_cycle_tracker");
        context.RegisterComponent<NpcFleetAssignmentComponent>("npc.fleet_assignment");
        context.RegisterComponent<NpcDesignedClassComponent>("npc.designed_class");
        context.RegisterComponent<NpcExplorationStateComponent>("npc.exploration_state");
        context.RegisterComponent<NpcColonyExpansionStateComponent>("torlavan4x.core.npc_colony_expansion_state");
        context.RegisterComponent<NpcColonizationMissionComponent>("torlavan4x.core.npc_colonization_mission");
        context.RegisterComponent<StrategicDirectiveComponent>("npc.strategic_directive");

        // One instance is registered as the service and passed to every system that takes a
        // registry, so all of them read and write the same brains.
        var brainRegistry = new NpcBrainRegistry();
        context.RegisterService<INpcBrainRegistry>(brainRegistry);

        context.RegisterSystem(new NpcStrategicDirectorSystem(brainRegistry));
        context.RegisterSystem(new NprCombatReadinessSystem());
        context.RegisterSystem(new NpcResearchDecisionSystem(context.Registry, context.Logger, brainRegistry));
        context.RegisterSystem(new NprResearchCompletionSystem(context.Registry));
        context.RegisterSystem(new NpcColonyDecisionSystem(brainRegistry, IndustryFeature.Templates));
        context.RegisterSystem(new NpcShipConstructionSystem(context.Registry, brainRegistry));
        context.RegisterSystem(new NpcFleetDecisionSystem(brainRegistry));
        context.RegisterSystem(new NpcFleetOrderSystem());
        context.RegisterSystem(new NpcExplorationSystem(brainRegistry));
        context.RegisterSystem(new NpcColonyExpansionSystem(brainRegistry));
        context.RegisterSystem(new Systems.NpcDiplomaticAiSystem(null, null, null, brainRegistry));
        context.RegisterSystem(new NpcCombatResponseSystem(null, context.Events, brainRegistry));
    }

    public void OnDisable()
    {
    }
}
