/*
 * Handles the space-master bottom-bar actions in the system viewer for one connection: renaming
 * bodies and systems, banning bodies for the viewer's race, restricting jump points to military
 * traffic, regenerating a system's jump points or mineral deposits, and the opening steps of
 * deleting a system. Every handler starts from the per-connection session state from
 * SystemViewerFeature.GetOrCreateSessionState. Most actions come in two steps: an Open handler
 * fills an input or warning and sets a modal flag, and a Confirm handler changes the world,
 * broadcasts a named mutation with the affected entity ids, and reloads the viewer. Cancel
 * handlers clear the flags and reload. Lookups scan components with world.ForEach and small scope
 * objects that collect matches into their fields.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using SM = Torlavan4X.Core.Features.SpaceMaster;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// The modal is closed before any check, so an empty name or a missing body still dismisses it
    /// with a reload. Whitespace-only input trims to empty and leaves the name unchanged; input
    /// such as "  Vesta II " is stored as "Vesta II".
    /// </summary>
    private void HandleSmRenameBodyConfirm(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var newName = state.RenameBodyInput.Trim();
        state.RenameBodyModalVisible = false;
        if (string.IsNullOrEmpty(newName))
        {
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
            return;
        }

        var body = FindSelectedBody(world, state);
        if (body is null)
        {
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
            return;
        }

        // The trimmed text is cast to FixedString32 and written through MetadataComponent on the
        // body. The broadcast lists only the renamed body's id.
        body.Get<MetadataComponent>().Name = (FixedString32)newName;
        SM.SpaceMasterCommandSupport.BroadcastMutation(context.Network, ConsoleCommandContext.FromUiCommand(ctx), "sm_rename_body", new[] { body.Id });
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Fills the rename-all input with the system's current name so the modal opens showing it. If
    /// the selected system no longer resolves, it returns without a reload, so the modal never
    /// appears.
    /// </summary>
    private void HandleSmRenameSysAllOpen(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var system = context.World.GetEntity(NormalizeEntityId(state.SelectedSystemId));
        if (system is null)
        {
            return;
        }

        ref var m = ref system.Get<MetadataComponent>();
        state.RenameSysAllInput = m.Name.ToString();
        state.RenameSysAllModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRenameSysAllCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).RenameSysAllModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Copying the rename-all text replaces anything typed in the single rename input. The shared
    /// confirm then does the rename, broadcast and reload, so this method does not reload itself.
    /// </summary>
    private void HandleSmRenameSysAllConfirm(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RenameSysAllModalVisible = false;
        // The rename-all window keeps its own text; the shared confirm reads the single rename's.
        state.RenameSystemInput = state.RenameSysAllInput;
        HandleSmRenameSystemConfirm(context, ctx);
    }

    /// <summary>
    /// Works like the system version: if there is no selected body it returns without a reload;
    /// otherwise the input starts from the body's current name.
    /// </summary>
    private void HandleSmRenameBodyAllOpen(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body is null)
        {
            return;
        }

        ref var m = ref body.Get<MetadataComponent>();
        state.RenameBodyAllInput = m.Name.ToString();
        state.RenameBodyAllModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRenameBodyAllCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).RenameBodyAllModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// HandleSmRenameBodyConfirm trims the copied text and clears the single rename modal flag as
    /// well, then reloads. An empty rename-all input therefore closes both modals and changes
    /// nothing.
    /// </summary>
    private void HandleSmRenameBodyAllConfirm(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RenameBodyAllModalVisible = false;
        // The rename-all window keeps its own text; the shared confirm reads the single rename's.
        state.RenameBodyInput = state.RenameBodyAllInput;
        HandleSmRenameBodyConfirm(context, ctx);
    }

    /// <summary>
    /// Stores typed text for one of four modal inputs, chosen by field. An unknown field is
    /// ignored, and a null payload value is stored as an empty string. There is no reload here, so
    /// typing does not re-render the viewer.
    /// </summary>
    private void HandleSmRenameSetInput(IFeatureContext context, CommandContext ctx, object? payload, string field)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var value = TryGetPayloadValue(payload) ?? string.Empty;
        switch (field)
        {
            case "system":
                state.RenameSystemInput = value;
                break;
            case "body":
                state.RenameBodyInput = value;
                break;
            case "sys_all":
                state.RenameSysAllInput = value;
                break;
            case "body_all":
                state.RenameBodyAllInput = value;
                break;
        }
    }

    /// <summary>
    /// Acts as a toggle for the viewer's race. An existing ban record is destroyed and broadcast as
    /// an unban. A planet with moons opens the cascade modal instead of creating a record. Anything
    /// else is banned at once. With no selected body, or a race that resolves to EntityId.Invalid,
    /// it returns without a reload.
    /// </summary>
    private void HandleSmBanBody(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        var body = FindSelectedBody(world, state);
        if (body is null || raceId == EntityId.Invalid)
            return;

        // Ban records are keyed by the raw long ids of the race and the body, not by EntityId
        // values.
        var factionId = raceId.Id;
        var bodyId = body.Id.Id;
        var existing = FindBannedBodyRecord(world, factionId, bodyId);
        if (existing is not null)
        {
            world.DestroyEntity(existing.Id);
            SM.SpaceMasterCommandSupport.BroadcastMutation(context.Network, ConsoleCommandContext.FromUiCommand(ctx), "sm_unban_body", [NormalizeEntityId(bodyId)]);
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
            return;
        }

        // Only planets are checked for moons. Bodies of any other type are banned alone, even if
        // something orbits them.
        var isPlanet = body.Get<CelestialBodyComponent>().Type == CelestialType.Planet;
        if (isPlanet && HasMoons(world, bodyId))
        {
            state.BanBodyCascadeModalVisible = true;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
            return;
        }

        CreateBanRecord(world, factionId, bodyId);
        SM.SpaceMasterCommandSupport.BroadcastMutation(context.Network, ConsoleCommandContext.FromUiCommand(ctx), "sm_ban_body", [NormalizeEntityId(bodyId)]);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmBanBodyCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).BanBodyCascadeModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Applies the choice made in the cascade modal. HandleSmBanBody has already found that the
    /// planet is not banned, so the planet's record is created without a new lookup. With cascade
    /// false, only the planet is banned.
    /// </summary>
    private void HandleSmBanBodyConfirm(IFeatureContext context, CommandContext ctx, bool cascade)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        var body = FindSelectedBody(world, state);
        if (body is null || raceId == EntityId.Invalid)
            return;

        // The modal flag is cleared only after the body and race checks pass. If either check
        // fails, the modal stays open.
        state.BanBodyCascadeModalVisible = false;

        var factionId = raceId.Id;
        var bodyId = body.Id.Id;
        var bannedIds = new List<EntityId>();

        CreateBanRecord(world, factionId, bodyId);
        bannedIds.Add(NormalizeEntityId(bodyId));

        if (cascade)
        {
            // Moons that already have a ban record are skipped, so the scan creates no duplicates.
            // For example, a planet with three moons, one already banned, broadcasts three ids:
            // the planet and two moons.
            foreach (var moonId in CollectMoons(world, bodyId))
            {
                if (FindBannedBodyRecord(world, factionId, moonId) is null)
                {
                    CreateBanRecord(world, factionId, moonId);
                    bannedIds.Add(NormalizeEntityId(moonId));
                }
            }
        }

        SM.SpaceMasterCommandSupport.BroadcastMutation(
            context.Network, ConsoleCommandContext.FromUiCommand(ctx), "sm_ban_body", bannedIds);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Acts as a toggle. If this race's survey state already marks the jump point restricted, the
    /// restriction is lifted at once with no modal. Otherwise the confirmation modal opens with a
    /// warning.
    /// </summary>
    private void HandleSmRestrictJpOpen(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        var jp = FindSelectedJumpPoint(world, state);
        if (jp is null || raceId == EntityId.Invalid)
            return;

        var factionId = raceId.Id;
        var jpState = FindJpSurveyState(world, factionId, jp.Id.Id);

        if (jpState is not null && jpState.Value.State.MilitaryRestricted)
        {
            // Unrestricting changes only survey states that already exist. For the linked jump
            // point no state is created; it is cleared only if found. The broadcast names just the
            // selected jump point.
            jpState.Value.Entity.Get<JumpPointSurveyState>().MilitaryRestricted = false;

            ref var jpComp = ref jp.Get<JumpPointComponent>();
            // A LinkedJumpPointEntityId of zero or below is treated as no link.
            if (jpComp.LinkedJumpPointEntityId > 0)
            {
                var linkedState = FindJpSurveyState(world, factionId, jpComp.LinkedJumpPointEntityId);
                if (linkedState is not null)
                {
                    linkedState.Value.Entity.Get<JumpPointSurveyState>().MilitaryRestricted = false;
                }
            }

            SM.SpaceMasterCommandSupport.BroadcastMutation(
                context.Network,
                ConsoleCommandContext.FromUiCommand(ctx),
                "sm_unrestrict_jp",
                [jp.Id]);
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
            return;
        }

        // The warning text is built here and kept in session state, so the modal shows the name as
        // it was when opened.
        var jpDisplayName = BuildJpDisplayName(world, jp);
        state.RestrictJpModalVisible = true;
        state.RestrictJpWarningText = $"Are you sure you want to restrict {jpDisplayName} to military traffic? " +
                                      "Any civilian freighters scheduled to enter this jump point will abandon their cargo and seek new trade runs. " +
                                      "Colony ships will be diverted.";
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRestrictJpCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).RestrictJpModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// FindOrCreate gives the race a survey state for both ends even if it has none yet. The linked
    /// end is restricted too, but restrictedIds holds only the selected jump point's id.
    /// </summary>
    private void HandleSmRestrictJpConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        var jp = FindSelectedJumpPoint(world, state);
        if (jp is null || raceId == EntityId.Invalid)
            return;

        state.RestrictJpModalVisible = false;

        var factionId = raceId.Id;
        var restrictedIds = new List<EntityId>();

        var jpState = FindOrCreateJpSurveyState(world, factionId, jp.Id.Id);
        jpState.Get<JumpPointSurveyState>().MilitaryRestricted = true;
        restrictedIds.Add(jp.Id);

        ref var jpComp = ref jp.Get<JumpPointComponent>();
        if (jpComp.LinkedJumpPointEntityId > 0)
        {
            var linkedState = FindOrCreateJpSurveyState(world, factionId, jpComp.LinkedJumpPointEntityId);
            linkedState.Get<JumpPointSurveyState>().MilitaryRestricted = true;
        }

        SM.SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_restrict_jp",
            restrictedIds);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Builds a label such as "JP2: --". The index starts at 1 and is advanced by
    /// JumpPointIndexScope.CountJumpPoint during a scan over every JumpPointComponent in the world.
    /// The system name stays "--" when the jump point is unlinked or the linked system has no
    /// MetadataComponent.
    /// </summary>
    private static string BuildJpDisplayName(IWorld world, IEntityRef jpEntity)
    {
        var jp = jpEntity.Get<JumpPointComponent>();
        var indexScope = new JumpPointIndexScope { jp = jp, index = 1 };
        world.ForEach<JumpPointComponent>(indexScope.CountJumpPoint);
        var index = indexScope.index;

        var linkedSystemName = "--";
        if (jp.LinkedSystemEntityId > 0)
        {
            // The EntityId is built from the stored raw id with 0 as its second argument.
            var linkedSystem = world.GetEntity(new EntityId(jp.LinkedSystemEntityId, 0));
            if (linkedSystem is not null && linkedSystem.Has<MetadataComponent>())
            {
                linkedSystemName = linkedSystem.Get<MetadataComponent>().Name.ToString();
            }
        }

        return $"JP{index}: {linkedSystemName}";
    }

    /// <summary>
    /// Scans every BannedBodyRecordComponent, so the cost grows with the number of ban records. The
    /// result stays null when the scope finds no record matching both the race and the body.
    /// </summary>
    private static IEntityRef? FindBannedBodyRecord(IWorld world, long factionId, long bodyId)
    {
        var lookup = new BannedBodyLookupScope { factionId = factionId, bodyId = bodyId, world = world };
        world.ForEach<BannedBodyRecordComponent>(lookup.MatchBannedBody);
        return lookup.result;
    }

    /// <summary>
    /// No duplicate check is made here. Callers look up an existing record first.
    /// </summary>
    private static void CreateBanRecord(IWorld world, long factionId, long bodyId)
    {
        var e = world.CreateEntity();
        e.Set(new BannedBodyRecordComponent { FactionEntityId = factionId, BodyEntityId = bodyId });
    }

    /// <summary>
    /// Scans every OrbitComponent. The result is whatever the scope's found flag holds after the
    /// scan.
    /// </summary>
    private static bool HasMoons(IWorld world, long bodyId)
    {
        var childOrbit = new ChildOrbitScope { bodyId = bodyId };
        world.ForEach<OrbitComponent>(childOrbit.CheckOrbitParent);
        return childOrbit.found;
    }

    /// <summary>
    /// Returns raw long ids, the same form FindBannedBodyRecord and CreateBanRecord take.
    /// </summary>
    private static List<long> CollectMoons(IWorld world, long bodyId)
    {
        var moons = new List<long>();
        world.ForEach<OrbitComponent, CelestialBodyComponent>(new MoonCollectionScope { bodyId = bodyId, moons = moons }.CollectMoon);
        return moons;
    }

    private static JpSurveyStateRef? FindJpSurveyState(IWorld world, long factionId, long jpEntityId)
    {
        var lookup = new JumpPointSurveyLookupScope { factionId = factionId, jpEntityId = jpEntityId, world = world };
        world.ForEach<JumpPointSurveyState>(lookup.MatchJumpPointSurvey);
        return lookup.result;
    }

    /// <summary>
    /// A new survey state starts explored and charted but unrestricted. Callers set
    /// MilitaryRestricted themselves after this returns.
    /// </summary>
    private static IEntityRef FindOrCreateJpSurveyState(IWorld world, long factionId, long jpEntityId)
    {
        var existing = FindJpSurveyState(world, factionId, jpEntityId);
        if (existing is not null)
        {
            return existing.Value.Entity;
        }

        var entity = world.CreateEntity();
        entity.Set(new JumpPointSurveyState
        {
            FactionEntityId = factionId,
            JumpPointEntityId = jpEntityId,
            Explored = true,
            Charted = true,
            MilitaryRestricted = false
        });
        return entity;
    }

    /// <summary>
    /// Resets the count text to "0" each time the modal opens, so an earlier entry is not carried
    /// over.
    /// </summary>
    private void HandleSmRegenJpOpen(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RegenJpMinCount = "0";
        state.RegenJpModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRegenJpCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).RegenJpModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Keeps the count as raw text and parses it only on confirm. A null payload value falls back
    /// to "0".
    /// </summary>
    private void HandleSmRegenJpSetCount(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RegenJpMinCount = TryGetPayloadValue(payload) ?? "0";
    }

    /// <summary>
    /// With no selected system it only closes the modal, without a broadcast or reload. Otherwise
    /// it collects the system's jump points, destroys them and their linked partners, removes
    /// matching survey states, and creates fresh unlinked jump points.
    /// </summary>
    private void HandleSmRegenJpConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        if (state.SelectedSystemId <= 0)
        {
            state.RegenJpModalVisible = false;
            return;
        }

        state.RegenJpModalVisible = false;
        var systemId = state.SelectedSystemId;
        var changedIds = new List<EntityId>();
        var jpEntities = new List<EntityId>();
        var linkedJpEntities = new List<EntityId>();
        var jpSurveyToRemove = new List<EntityId>();
        var jpRemoval = new JumpPointSurveyRemovalScope
        {
            systemId = systemId,
            jpEntities = jpEntities,
            linkedJpEntities = linkedJpEntities,
            jpSurveyToRemove = jpSurveyToRemove
        };
        world.ForEach<JumpPointComponent>(jpRemoval.CollectSystemJumpPoint);

        // Partner ids are read before anything is destroyed, because the link fields are gone once
        // the entities are. changedIds lists only this system's old jump points; partners and new
        // jump points are not included.
        foreach (var jpId in jpEntities)
        {
            var jpEntity = world.GetEntity(jpId);
            if (jpEntity is null)
                continue;

            ref var jp = ref jpEntity.Get<JumpPointComponent>();
            if (jp.LinkedJumpPointEntityId > 0)
                linkedJpEntities.Add(NormalizeEntityId(jp.LinkedJumpPointEntityId));

            changedIds.Add(NormalizeEntityId(jpId.Id));
        }

        // The null check skips ids whose entity is already gone. This covers an id destroyed
        // earlier in this loop, as when two jump points in the same system link to each other.
        foreach (var jpId in jpEntities.Concat(linkedJpEntities))
        {
            var jpEntity = world.GetEntity(jpId);
            if (jpEntity is not null)
                world.DestroyEntity(jpEntity.Id);
        }

        // The same scope runs again, now holding the lists of destroyed jump point ids, to gather
        // the survey states to remove.
        world.ForEach<JumpPointSurveyState>(jpRemoval.CollectJumpPointSurvey);
        foreach (var id in jpSurveyToRemove)
        {
            var se = world.GetEntity(id);
            if (se is not null)
                world.DestroyEntity(se.Id);
        }

        // Text that does not parse, or a negative count, becomes 0. For example, "abc" and "-3"
        // both become 0, and "2" creates two jump points.
        if (!int.TryParse(state.RegenJpMinCount, out var count))
            count = 0;

        count = Math.Max(0, count);
        for (var i = 0; i < count; i++)
        {
            CreateUnlinkedJumpPoint(world, NormalizeEntityId(systemId));
        }

        // A count of 0 still creates one jump point, so the system always ends with at least one.
        if (count == 0)
        {
            CreateUnlinkedJumpPoint(world, NormalizeEntityId(systemId));
        }

        SM.SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_regen_jp",
            changedIds);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRegenMinOpen(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RegenMinModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    private void HandleSmRegenMinCancel(IFeatureContext context, CommandContext ctx)
    {
        SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId).RegenMinModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Clears and regenerates deposits on every body in the selected system that has no
    /// ColonyComponent. Colonised bodies keep their deposits and are left out of the broadcast.
    /// With no selected system it only closes the modal.
    /// </summary>
    private void HandleSmRegenMinConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        if (state.SelectedSystemId <= 0)
        {
            state.RegenMinModalVisible = false;
            return;
        }

        state.RegenMinModalVisible = false;
        var systemId = state.SelectedSystemId;
        var changedIds = new List<EntityId>();

        var bodies = new List<EntityId>();
        world.ForEach<CelestialBodyComponent, OrbitComponent>(new SystemBodiesScope { world = world, systemId = systemId, bodies = bodies }.CollectBody);
        foreach (var bodyId in bodies)
        {
            var body = world.GetEntity(bodyId);
            if (body is not null && !body.Has<ColonyComponent>())
            {
                var depositIds = new List<EntityId>();
                DestroyAllDepositsForBody(world, bodyId, depositIds);
                // Removing the generated marker makes the body count as pending for the generation
                // pass below.
                if (body.Has<MineralDepositsGeneratedComponent>())
                    body.Remove<MineralDepositsGeneratedComponent>();
                changedIds.Add(bodyId);
            }
        }

        // One generation pass runs after all bodies are cleared, rather than one pass per body.
        MineralGenerationRules.GenerateAllPendingDeposits(world, context.Registry);

        SM.SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_regen_min",
            changedIds);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// First of two delete confirmations. It saves the system's current name in session state for
    /// the modal to show. With no valid selection it returns without a reload.
    /// </summary>
    private void HandleSmDeleteSystemConfirm1(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedSystemId <= 0)
            return;

        var system = context.World.GetEntity(NormalizeEntityId(state.SelectedSystemId));
        if (system is null)
            return;

        ref var meta = ref system.Get<MetadataComponent>();
        state._pendingDeleteSystemName = meta.Name.ToString();
        state.DeleteSystemConfirm1ModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Collects the system's primary star and the bodies orbiting in it, then each body's mineral
    /// deposits. Deposits are destroyed before the bodies that own them. Deposits are scanned once
    /// per body, so the cost grows with bodies times deposits.
    /// </summary>
    private static void DestroySystemEntities(IWorld world, long systemId)
    {
        var toDestroy = new List<EntityId>();
        var removal = new SystemBodyRemovalScope { systemId = systemId, toDestroy = toDestroy, world = world, depositIds = new List<EntityId>() };
        world.ForEach<CelestialBodyComponent>(removal.CollectPrimaryStar);
        world.ForEach<CelestialBodyComponent, OrbitComponent>(removal.CollectOrbitingBody);

        var depositIds = removal.depositIds;
        foreach (var bodyId in toDestroy)
        {
            world.ForEach<MineralDepositComponent>(new BodyDepositScope { bodyId = bodyId, removal = removal }.CollectDeposit);
        }

        foreach (var id in depositIds)
            world.DestroyEntity(id);

        foreach (var id in toDestroy)
            world.DestroyEntity(id);
    }

    /// <summary>
    /// Clears both confirmation flags and the saved name, so the next delete attempt starts again
    /// from step one.
    /// </summary>
    private void HandleSmDeleteSystemCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.DeleteSystemConfirm1ModalVisible = false;
        state.DeleteSystemConfirm2ModalVisible = false;
        state._pendingDeleteSystemName = null;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }

    /// <summary>
    /// Only moves from the first confirmation modal to the second. Nothing in the world is changed
    /// here.
    /// </summary>
    private void HandleSmDeleteSystemConfirm2(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx))
            return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.DeleteSystemConfirm1ModalVisible = false;
        state.DeleteSystemConfirm2ModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.None);
    }
}
