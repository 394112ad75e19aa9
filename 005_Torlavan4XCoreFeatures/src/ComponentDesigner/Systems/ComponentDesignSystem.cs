/*
 * Moves component designs from InDevelopment to Available once their linked research project is
 * finished. Update makes two passes over every ComponentDesignStatus. The first only reads each
 * linked project's ResearchProjectAssignment and records the finished project ids. The second
 * rewrites the statuses whose project is in that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.ComponentDesigner.Systems
{
    // Transitions: InDevelopment -> Available (when the linked research project completes).
    [ModSystem(SystemGroup.Simulation)]
    [RunPhase(SystemRunPhase.FixedUpdate)]
    public sealed class ComponentDesignSystem : ISystem
    {
        public void Update(IWorld world, GameTime time)
        {
            var completedProjectIds = new List<EntityId>();
            world.ForEach<ComponentDesignStatus>((designId, ref status) =>
            {
                if (status.State != DesignState.InDevelopment) return;
                // A link of zero or less means no project, so the design stays in development.
                if (status.LinkedResearchProjectEntityId <= 0) return;
                // The stored number is used as the entity index, with generation 0.
                var piId = new EntityId(status.LinkedResearchProjectEntityId, 0);
                var pi   = world.GetEntity(piId);
                // If the project entity is missing or has no assignment, the design is left as it
                // is for this tick.
                if (pi is null || !pi.Has<ResearchProjectAssignment>()) return;
                ref var assignment = ref pi.Get<ResearchProjectAssignment>();
                // A total cost of zero or less counts as complete. So does reaching the cost, for
                // example ProgressRP 500 against TotalCostRP 500.
                if (assignment.TotalCostRP <= 0 || assignment.ProgressRP >= assignment.TotalCostRP)
                    completedProjectIds.Add(piId);
            });

            // If nothing finished, the second pass is skipped.
            if (completedProjectIds.Count == 0) return;

            // Designs that share one project add the same id more than once; the set collapses
            // these duplicates.
            var completedProjectSet = new HashSet<EntityId>(completedProjectIds);

            world.ForEach<ComponentDesignStatus>((id, ref status) =>
            {
                if (status.State != DesignState.InDevelopment) return;
                if (status.LinkedResearchProjectEntityId <= 0) return;
                var piId = new EntityId(status.LinkedResearchProjectEntityId, 0);
                if (!completedProjectSet.Contains(piId)) return;

                // The link is set to 0 as well as the state changing, so later ticks skip this
                // design on either check.
                status.State = DesignState.Available;
                status.LinkedResearchProjectEntityId = 0;
            });
        }
    }
}
