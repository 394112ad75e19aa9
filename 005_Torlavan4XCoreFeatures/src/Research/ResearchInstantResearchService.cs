/*
 * Handles an instant-research command, but only for a connection in space-master mode, and acts on
 * the project selected in the colony-management UI state entity. If the selected entity carries
 * one of four design-status components, that design becomes available and is detached from its
 * research project. Otherwise the selection's numeric id is read as a technology handle and
 * recorded as completed for the colony's owning race. A completed technology then moves the
 * selection to the next viable technology in its branch through FindNextTechInBranch, while a
 * design resets it. Finally the colony session is refreshed and a toast naming the project is sent
 * back to the caller.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.TurretDesigner.Components;

namespace Torlavan4X.Core.Features.Research;

internal static class ResearchInstantResearchService
{
    internal static void InstantResearch(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Connections outside space-master mode return here before any state is read or changed.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId)) { return; }
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity is null) { return; }
        // Bound by ref so the selection changes further down write into the stored component, not
        // a local copy.
        ref ColonyManagementUiStateComponent s = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        // A colony and an available project must both be selected; if either is Invalid, nothing
        // is changed and no toast is sent.
        if (s.SelectedColonyId == EntityId.Invalid || s.SelectedAvailableProjectId == EntityId.Invalid)
        {
            return;
        }

        // The name is resolved before the selection is overwritten below, so the toast names the
        // project that was just completed.
        string techName = ResearchProjectFactory.ResolveSelectedProjectName(world, featureContext.Registry, in s);

        // Mark design/component as available, or record tech unlock
        IEntityRef? selectedEntity = world.GetEntity(s.SelectedAvailableProjectId);
        // The four design checks run in a fixed order, so an entity with more than one status
        // component only has the first matching one updated.
        if (selectedEntity is not null && selectedEntity.Has<OrdnanceDesignStatus>())
        {
            ref OrdnanceDesignStatus os = ref selectedEntity.Get<OrdnanceDesignStatus>();
            os.State = DesignState.Available;
            // Zero detaches the design from the research project that was producing it.
            os.LinkedResearchProjectEntityId = 0;
        }
        else if (selectedEntity is not null && selectedEntity.Has<ComponentDesignStatus>())
        {
            ref ComponentDesignStatus cs = ref selectedEntity.Get<ComponentDesignStatus>();
            cs.State = DesignState.Available;
            cs.LinkedResearchProjectEntityId = 0;
        }
        else if (selectedEntity is not null && selectedEntity.Has<GroundUnitClassDesignStatus>())
        {
            ref GroundUnitClassDesignStatus gs2 = ref selectedEntity.Get<GroundUnitClassDesignStatus>();
            gs2.State = DesignState.Available;
            gs2.LinkedResearchProjectEntityId = 0;
        }
        else if (selectedEntity is not null && selectedEntity.Has<TurretDesignStatus>())
        {
            ref TurretDesignStatus ts = ref selectedEntity.Get<TurretDesignStatus>();
            ts.State = DesignState.Available;
            ts.LinkedResearchProjectEntityId = 0;
        }
        else
        {
            // No design matched, including when the id resolves to no entity, so only the numeric
            // Id part is used as a technology handle: a selection with Id 42 becomes handle 42 and
            // the generation is ignored.
            int completedTechHandle = (int)s.SelectedAvailableProjectId.Id;
            string techId = TechnologyRegistry.GetTechId(featureContext.Registry, completedTechHandle);
            // A handle the registry cannot map to a tech id records nothing, but the selection
            // below still advances or resets.
            if (!string.IsNullOrEmpty(techId))
            {
                TechnologyUnlockState.RecordCompletedTechnology(
                    world,
                    techId,
                    raceId: ResolveColonyRaceId(world, s.SelectedColonyId),
                    gameId: 0);
            }
        }

        // Technologies advance to the next one in their branch; designs clear the selection
        bool isDesignOrComponent = selectedEntity is not null
            && (selectedEntity.Has<OrdnanceDesignStatus>()
                || selectedEntity.Has<ComponentDesignStatus>()
                || selectedEntity.Has<GroundUnitClassDesignStatus>()
                || selectedEntity.Has<TurretDesignStatus>());

        // Only technologies look for a follow-up; designs and unknown handles that hit an entity
        // with a status component take the else branch.
        if (!isDesignOrComponent)
        {
            int completedHandle = (int)s.SelectedAvailableProjectId.Id;
            int nextTechHandle = FindNextTechInBranch(featureContext.Registry, world, completedHandle, s.SelectedColonyId);
            if (nextTechHandle >= 0)
            {
                // The next technology is selected with generation 0, and all four design flags are
                // cleared so the UI treats it as a technology.
                s.Research.SelectedAvailableProjectId = new EntityId(nextTechHandle, 0);
                s.Research.AvailableProjectSelected = true;
                s.Research.SelectedAvailableProjectIsComponentDesign = false;
                s.Research.SelectedAvailableProjectIsOrdnanceDesign = false;
                s.Research.SelectedAvailableProjectIsTurretDesign = false;
                s.Research.SelectedAvailableProjectIsGroundUnitDesign = false;
            }
            else
            {
                // With no viable follow-up, the selection falls back to the same null-payload call
                // used for designs.
                ResearchUiStateMutations.SelectAvailableProject(ref s, payload: null!);
            }
        }
        else
        {
            ResearchUiStateMutations.SelectAvailableProject(ref s, payload: null!);
        }

        // Refresh runs after every mutation so the client receives the updated selection and
        // unlock state.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);

        // No toast is sent when the resolved name is blank.
        if (!string.IsNullOrWhiteSpace(techName))
        {
            // The "N" Guid format gives each toast a unique id of 32 hex digits with no hyphens;
            // the timestamp is Unix milliseconds.
            featureContext.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"research_instant_{Guid.NewGuid():N}",
                Severity = "spacemaster",
                Title = "Instantly Researched",
                Message = techName,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
    }

    /// <summary>
    /// Finds the first available (not yet unlocked, prerequisites met, not already assigned)
    /// technology in the same upgrade branch as <paramref name="completedTechHandle"/>. Preference
    /// is given to dependents whose name shares the same base prefix (e.g. "Beam Weapons 2" after
    /// "Beam Weapons 1"). Returns -1 when no viable candidate exists.
    /// </summary>
    private static int FindNextTechInBranch(
        IGameRegistry registry,
        IWorld world,
        int completedTechHandle,
        EntityId colonyId)
    {
        // A technology with no dependents has no branch to continue, so -1 is returned without
        // reading any unlock state.
        int[] dependents = TechnologyRegistry.GetDependentTechHandles(registry, completedTechHandle);
        if (dependents.Length == 0)
        {
            return -1;
        }

        // Unlock state is resolved for the colony owner's race with game id 0, matching the values
        // used when the completion was recorded.
        HashSet<int> unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(
            world, registry, ResolveColonyRaceId(world, colonyId), 0);

        // Active assignments are keyed by string tech ids, so each candidate handle is converted
        // before it is checked against this set.
        HashSet<string> assignedTechIds = ResearchUiController.GetAssignedTechnologyIdsForColony(world, colonyId);

        // Collect viable candidates (unlocked-state + prerequisites + not already active).
        var candidates = new List<int>();
        foreach (int techHandle in dependents)
        {
            if (unlocked.Contains(techHandle))
            {
                continue;
            }

            if (!TechnologyRegistry.ArePrerequisitesSatisfied(registry, techHandle, unlocked))
            {
                continue;
            }

            string depTechId = TechnologyRegistry.GetTechId(registry, techHandle);
            // A handle with an empty tech id cannot match an assignment and stays a candidate.
            if (!string.IsNullOrEmpty(depTechId) && assignedTechIds.Contains(depTechId))
            {
                continue;
            }

            candidates.Add(techHandle);
        }

        if (candidates.Count == 0)
        {
            return -1;
        }

        // A single candidate is returned directly, without comparing names.
        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        // Multiple candidates: prefer a dependent whose name shares the same base as the
        // completed technology (same branch, "1→2" style progression).
        string completedBase = StripTrailingLevel(
            TechnologyRegistry.GetTechName(registry, completedTechHandle));

        foreach (int candidate in candidates)
        {
            // This is a plain prefix test, so "Beam Weapons 2" matches, and so would any other
            // name starting with "Beam Weapons"; the first match wins.
            if (TechnologyRegistry.GetTechName(registry, candidate)
                    .StartsWith(completedBase, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        // If no name shares the base, the first viable dependent is chosen.
        return candidates[0];
    }

    /// <summary>Strips a trailing space followed by one or more digits (e.g. "Beam Weapons 2" → "Beam Weapons").</summary>
    private static string StripTrailingLevel(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        // Trailing whitespace is removed first, so "Beam Weapons 2 " is handled like "Beam Weapons
        // 2".
        ReadOnlySpan<char> span = name.AsSpan().TrimEnd();
        // Every trailing digit is dropped whether or not a space comes before it, e.g. "Laser10"
        // becomes "Laser".
        while (span.Length > 0 && char.IsDigit(span[span.Length - 1]))
        {
            span = span[..^1];
        }

        // The final trim removes the space that separated the level: "Beam Weapons 2" becomes
        // "Beam Weapons".
        return span.TrimEnd().ToString();
    }

    /// <summary>
    /// Looks up the colony by its exact id, then by the same Id with generation 0, and returns its
    /// owner race Id, or 0 when no colony component is found.
    /// </summary>
    internal static int ResolveColonyRaceId(IWorld world, EntityId colonyId)
    {
        IEntityRef? colonyEntity =
            world.GetEntity(colonyId)
            ?? world.GetEntity(new EntityId(colonyId.Id, 0));

        if (colonyEntity is not null && colonyEntity.Has<ColonyComponent>())
        {
            return (int)colonyEntity.Get<ColonyComponent>().OwnerRaceId.Id;
        }

        return 0;
    }
}
