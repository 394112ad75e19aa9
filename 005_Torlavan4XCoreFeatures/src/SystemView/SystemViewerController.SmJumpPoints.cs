/*
 * Space-master editing commands for the system viewer. Each handler reads the connection's session
 * state, acts on the jump point or body selected there, and usually rebuilds the view through
 * ReloadSystemViewer in Overwrite mode. Jump point handlers take their target from
 * SelectedJumpPointEntityId, which a row payload's entity id can set. Exploring an unlinked jump
 * point generates a fresh system a few AU away, creates a partner jump point there and links the
 * pair both ways. Position edits go through a modal whose distance and bearing text lives in
 * session state between the open, field-change and confirm commands. Body handlers complete a
 * geological survey for the viewer's race and open the ruins modal, and static helpers do
 * upsert-style lookups over world.ForEach queries, including for mineral deposits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Systems;

using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Features.Ruins.Data;
using Torlavan4X.Core.Features.Ruins.Systems;

namespace Torlavan4X.Core.Features.SystemView
{
    internal sealed partial class SystemViewerController
    {
        /// <summary>
        /// Links an unlinked jump point to a newly generated system, or hands off to
        /// HandleSmEnterJp when the point already has a linked jump point id.
        /// </summary>
        private void HandleSmExploreJp(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            // Handlers that change the world return silently unless this connection is in
            // space-master mode.
            if(!GuardSmMode(ctx))
            {
                return;
            }

            // Session state is fetched by connection id, so selections and modal text belong to
            // one client.
            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;
            // The session selection is tried first; only when it does not resolve to a jump point
            // entity is the payload's entity id applied and the lookup repeated.
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                ApplyPayloadEntityId(payload, state);
                source = FindSelectedJumpPoint(world, state);
            }

            if(source == null)
            {
                return;
            }

            ref JumpPointComponent sourceJp = ref source.Get<JumpPointComponent>();
            // A positive partner id counts as already linked, so the command becomes an enter
            // instead of creating a second link.
            if(sourceJp.LinkedJumpPointEntityId > 0)
            {
                HandleSmEnterJp(context, ctx, payload);
                return;
            }

            // Both ids are copied into locals here; after new entities are created, the source
            // component is fetched again by ref before it is written.
            long sourceSystemId = sourceJp.SystemEntityId;
            long sourceJpId = source.Id.Id;

            // GenerateNewSystem places the new system 3.00 to 5.99 AU from the source system
            // centre; a null result leaves the source jump point unlinked and only logs a warning.
            EntityId? destinationSystem = GenerateNewSystem(world, context, sourceSystemId);
            if(destinationSystem == null)
            {
                context.Logger.Warn("SystemViewer.SM", "No available system to link JP to.");
                return;
            }

            EntityId destinationSystemId = destinationSystem.Value;
            // The partner starts with a random bearing and distance inside the new system and all
            // link fields zero; the two blocks below then point each side at the other.
            IEntityRef destinationJp = CreateUnlinkedJumpPoint(world, destinationSystemId);
            long destinationJpId = destinationJp.Id.Id;

            ref JumpPointComponent destinationJpData = ref destinationJp.Get<JumpPointComponent>();
            destinationJpData.LinkedSystemEntityId = sourceSystemId;
            destinationJpData.LinkedJumpPointEntityId = sourceJpId;

            ref JumpPointComponent sourceJpData = ref source.Get<JumpPointComponent>();
            sourceJpData.LinkedSystemEntityId = destinationSystemId.Id;
            sourceJpData.LinkedJumpPointEntityId = destinationJpId;

            // Both ends get explored and charted survey state for the race resolved from this
            // connection, with state entities created where none exist.
            EntityId viewerFactionId = ResolveViewerRaceId(world, ctx.ConnectionId);
            MarkJpExplored(world, sourceJpId, viewerFactionId);
            MarkJpExplored(world, destinationJpId, viewerFactionId);

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Moves the viewer into the system on the other side of the selected jump point, or falls
        /// back to HandleSmExploreJp when no linked system id is set.
        /// </summary>
        private void HandleSmEnterJp(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                ApplyPayloadEntityId(payload, state);
                source = FindSelectedJumpPoint(world, state);
            }

            if(source == null)
            {
                return;
            }

            ref JumpPointComponent sourceJp = ref source.Get<JumpPointComponent>();
            if(sourceJp.LinkedSystemEntityId <= 0)
            {
                HandleSmExploreJp(context, ctx, payload);
                return;
            }

            // The selection switches to the destination system, and the body and star selections
            // are reset because they belonged to the system being left.
            state.SelectedSystemId = sourceJp.LinkedSystemEntityId;
            state.SelectedBodyId = EntityId.Invalid;
            state.SelectedStarId = 0;

            // If the base widget asset is missing, nothing is shown, but the selection changes
            // above have already been stored.
            WidgetDefinition? baseDef = context.Assets.Get<WidgetDefinition>(AssetId);
            if(baseDef == null)
            {
                return;
            }

            // The asset is cloned before PopulateLayout fills it, so the definition held by the
            // asset store is not modified.
            WidgetDefinition cloned = WidgetUtils.CloneWidget(baseDef);
            PopulateLayout(cloned, context, ctx.ConnectionId, false);

            // Unlike the other handlers, this one navigates with TabPreferred rather than
            // reloading with Overwrite.
            context.Navigation.NavigateTo(
                ctx.ConnectionId,
                AssetId,
                ViewType.Layout,
                cloned,
                NavMode.TabPreferred);
        }

        /// <summary>
        /// Adds one unlinked jump point at a random bearing and distance to the currently selected
        /// system; nothing happens when no system is selected.
        /// </summary>
        private void HandleSmAddJp(
            IFeatureContext context,
            CommandContext ctx)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;
            if(state.SelectedSystemId <= 0)
            {
                return;
            }

            // The raw system id is wrapped with 0 as the second EntityId argument, the same form
            // NormalizeEntityId builds.
            CreateUnlinkedJumpPoint(world, new EntityId(state.SelectedSystemId, 0));
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        private void HandleSmDelJp(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            // The payload id is applied before the lookup here, so a clicked row overrides any
            // earlier selection.
            ApplyPayloadEntityId(payload, state);

            IWorld world = context.World;
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                return;
            }

            ref JumpPointComponent sourceJp = ref source.Get<JumpPointComponent>();
            // The partner's link fields are zeroed first so it no longer points at the entity
            // about to be destroyed; a missing partner, or one without the component, is skipped.
            if(sourceJp.LinkedJumpPointEntityId > 0)
            {
                EntityId linkedJpId = NormalizeEntityId(sourceJp.LinkedJumpPointEntityId);
                IEntityRef? linkedJp = world.GetEntity(linkedJpId);
                if(linkedJp != null && linkedJp.Has<JumpPointComponent>())
                {
                    ref JumpPointComponent linkedComp = ref linkedJp.Get<JumpPointComponent>();
                    linkedComp.LinkedSystemEntityId = 0;
                    linkedComp.LinkedJumpPointEntityId = 0;
                }
            }

            context.World.DestroyEntity(source.Id);
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Opens the position modal for the jump point named by the payload or, failing that, the
        /// current selection.
        /// </summary>
        private void HandleSmChangePosOpen(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            ApplyPayloadEntityId(payload, state);

            IWorld world = context.World;
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                return;
            }

            ref JumpPointComponent jp = ref source.Get<JumpPointComponent>();
            // Distance is shown in millions of km with at most two decimals in invariant culture,
            // so a stored 1,234,567 km shows as "1.23".
            state.ChangePosDistance = (jp.Distance / 1_000_000d).ToString("0.##", CultureInfo.InvariantCulture);
            state.ChangePosBearing = jp.Bearing.ToString(CultureInfo.InvariantCulture);
            // The modal's text fields are filled from the component each time it opens, discarding
            // any unconfirmed edits.
            state.ChangePosModalVisible = true;

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Hides the position modal without touching the jump point; it has no space-master guard.
        /// </summary>
        private void HandleSmChangePosCancel(
            IFeatureContext context,
            CommandContext ctx)
        {
            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            state.ChangePosModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Stores the raw text typed into the position modal; nothing is parsed or reloaded until
        /// confirm.
        /// </summary>
        private void HandleSmChangePosSetField(
            IFeatureContext context,
            CommandContext ctx,
            object? payload,
            string field)
        {
            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            // A missing payload value becomes an empty string, which fails to parse at confirm and
            // leaves that coordinate unchanged.
            string value = TryGetPayloadValue(payload) ?? string.Empty;
            // Only the exact string "distance" selects the distance field; any other field name
            // writes to the bearing.
            if(field == "distance")
            {
                state.ChangePosDistance = value;
                return;
            }

            state.ChangePosBearing = value;
        }

        private void HandleSmChangePosConfirm(
            IFeatureContext context,
            CommandContext ctx)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;
            // The jump point comes from the session selection set when the modal opened; no
            // payload is read here.
            IEntityRef? jpEntity = FindSelectedJumpPoint(world, state);
            if(jpEntity == null)
            {
                return;
            }

            ref JumpPointComponent jp = ref jpEntity.Get<JumpPointComponent>();

            // Text that does not parse leaves the existing value, and the modal still closes
            // below.
            if(double.TryParse(state.ChangePosDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double distMs))
            {
                // Input is in millions of km, so "2.5" becomes 2,500,000 km; zero or negative
                // input is raised to 0.1.
                jp.Distance = Math.Max(0.1, distMs * 1_000_000d);
            }

            if(int.TryParse(state.ChangePosBearing, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bearing))
            {
                // The double modulo wraps any integer into 0..359, negatives included: -90 gives
                // 270 and 725 gives 5.
                jp.Bearing = ((bearing % 360) + 360) % 360;
            }

            // X and Y have to be rebuilt from the new distance and bearing, otherwise the stored
            // position would stay where it was.
            RecomputeJpPosition(world, ref jp);

            state.ChangePosModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Sets the selected jump point's gate strength to 1000 and leaves links and position
        /// alone.
        /// </summary>
        private void HandleSmStabilizeJp(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            ApplyPayloadEntityId(payload, state);

            IWorld world = context.World;
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                return;
            }

            ref JumpPointComponent jp = ref source.Get<JumpPointComponent>();
            jp.JumpGateStrength = 1000;

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Resets gate strength to 0, the value a newly created jump point starts with.
        /// </summary>
        private void HandleSmDestabilizeJp(
            IFeatureContext context,
            CommandContext ctx,
            object? payload)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            ApplyPayloadEntityId(payload, state);

            IWorld world = context.World;
            IEntityRef? source = FindSelectedJumpPoint(world, state);
            if(source == null)
            {
                return;
            }

            ref JumpPointComponent jp = ref source.Get<JumpPointComponent>();
            jp.JumpGateStrength = 0;

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Only a positive parsed id replaces SelectedJumpPointEntityId; zero or negative leaves
        /// the previous selection in place.
        /// </summary>
        private static void ApplyPayloadEntityId(object? payload, SystemViewerSessionState state)
        {
            long entityId = ParseEntityIdFromRowPayload(payload);
            if(entityId > 0)
            {
                state.SelectedJumpPointEntityId = entityId;
            }
        }

        private static bool GuardSmMode(CommandContext ctx)
            => SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId);

        /// <summary>
        /// Returns null for a non-positive selection, an entity that no longer exists, or one
        /// without JumpPointComponent, so callers need only one null check.
        /// </summary>
        private static IEntityRef? FindSelectedJumpPoint(IWorld world, SystemViewerSessionState state)
        {
            if(state.SelectedJumpPointEntityId <= 0)
            {
                return null;
            }

            IEntityRef? jp = world.GetEntity(NormalizeEntityId(state.SelectedJumpPointEntityId));
            return jp != null && jp.Has<JumpPointComponent>() ? jp : null;
        }

        /// <summary>
        /// Returns the first jump point, in iteration order, that belongs to systemId and has no
        /// linked jump point; once result is set, the remaining callbacks return at once because
        /// the callback cannot stop the iteration.
        /// </summary>
        private static IEntityRef? FindFirstUnlinkedJumpPoint(IWorld world, long systemId)
        {
            if(systemId <= 0)
            {
                return null;
            }

            IEntityRef? result = null;

            world.ForEach<JumpPointComponent>((EntityId entity, ref JumpPointComponent jp) =>
            {
                if(result != null)
                {
                    return;
                }

                if(jp.SystemEntityId != systemId)
                {
                    return;
                }

                bool isLinked = jp.LinkedJumpPointEntityId > 0;
                if(isLinked)
                {
                    return;
                }

                result = world.GetEntity(entity);
            });

            return result;
        }

        /// <summary>
        /// Creates a jump point offset from the system centre at a random bearing and a distance
        /// rolled from the system's star, in replication group 0, with no link and no gate.
        /// </summary>
        private static IEntityRef CreateUnlinkedJumpPoint(IWorld world, EntityId systemId)
        {
            Random rng = Random.Shared;
            // Random.Next(360) yields 0 to 359, already inside the range that
            // HandleSmChangePosConfirm wraps bearings into.
            int bearing = rng.Next(360);
            (double sysX, double sysY) = GetSystemCenter(world, systemId);
            double distance = ComputeJumpPointDistance(world, systemId, rng);
            (double dx, double dy) = OrbitalMath.BearingToDeltaKm(distance, bearing);

            IEntityRef jumpPointEntity = world.CreateEntity();
            jumpPointEntity.Set<ReplicationGroup>(new ReplicationGroup { GroupId = 0 });
            jumpPointEntity.Set<JumpPointComponent>(new JumpPointComponent
            {
                SystemEntityId = systemId.Id,
                X = sysX + dx,
                Y = sysY + dy,
                Distance = distance,
                Bearing = bearing,
                LinkedSystemEntityId = 0,
                LinkedJumpPointEntityId = 0,
                JumpGateStrength = 0,
                JumpGateBuilderFactionId = 0
            });
            return jumpPointEntity;
        }

        /// <summary>
        /// Picks a random system other than excludeSystemId, preferring systems with no jump point
        /// link from it; if every other system is already linked, any other system is allowed, and
        /// null means there is no other system at all.
        /// </summary>
        private static EntityId? FindUnlinkedSystem(IWorld world, long excludeSystemId)
        {
            HashSet<long> directlyConnected = new();

            // Only jump points located in the excluded system count, so links leading into it from
            // elsewhere do not remove a candidate.
            world.ForEach<JumpPointComponent>((EntityId _, ref JumpPointComponent jp) =>
            {
                if(jp.LinkedSystemEntityId > 0 && jp.SystemEntityId == excludeSystemId)
                {
                    directlyConnected.Add(jp.LinkedSystemEntityId);
                }
            });

            List<EntityId> allSystems = new();
            // Entities with both CelestialBodyComponent and MetadataComponent are treated as
            // systems here; the Contains check drops repeats at a linear cost per entity.
            world.ForEach<CelestialBodyComponent, MetadataComponent>((EntityId entity, ref CelestialBodyComponent body, ref MetadataComponent metadata) =>
            {
                if(!allSystems.Contains(entity))
                {
                    allSystems.Add(entity);
                }
            });

            List<EntityId> candidates = new();

            foreach(EntityId sys in allSystems)
            {
                if(sys.Id == excludeSystemId)
                {
                    continue;
                }

                if(directlyConnected.Contains(sys.Id))
                {
                    continue;
                }

                candidates.Add(sys);
            }

            // When every other system is already linked, a second link to one of them is accepted
            // instead of returning nothing.
            if(candidates.Count == 0)
            {
                foreach(EntityId sys in allSystems)
                {
                    if(sys.Id != excludeSystemId)
                    {
                        candidates.Add(sys);
                    }
                }
            }

            if(candidates.Count == 0)
            {
                return null;
            }

            int pick = Random.Shared.Next(candidates.Count);
            return candidates[pick];
        }

        /// <summary>
        /// Upserts the survey state for one faction and jump point: the first match is flagged
        /// explored and charted in place through the ref parameter, and a new state entity is
        /// created only when none matched.
        /// </summary>
        private static void MarkJpExplored(
            IWorld world,
            long jumpPointEntityId,
            EntityId factionId)
        {
            bool found = false;

            world.ForEach<JumpPointSurveyState>((EntityId entity, ref JumpPointSurveyState state) =>
            {
                // Later matches are skipped, so if duplicates exist only the first one is updated.
                if(found)
                {
                    return;
                }

                bool match = state.FactionEntityId == factionId.Id &&
                             state.JumpPointEntityId == jumpPointEntityId;
                if(match)
                {
                    state.Explored = true;
                    state.Charted = true;
                    found = true;
                }
            });

            if(!found)
            {
                IEntityRef newState = world.CreateEntity();
                newState.Set<JumpPointSurveyState>(new JumpPointSurveyState
                {
                    FactionEntityId = factionId.Id,
                    JumpPointEntityId = jumpPointEntityId,
                    Explored = true,
                    Charted = true
                });
            }
        }

        /// <summary>
        /// Repeats the placement used at creation: system centre plus the
        /// OrbitalMath.BearingToDeltaKm offset for the stored distance and bearing.
        /// </summary>
        private static void RecomputeJpPosition(IWorld world, ref JumpPointComponent jp)
        {
            (double sysX, double sysY) = GetSystemCenter(world, new EntityId(jp.SystemEntityId, 0));
            (double dx, double dy) = OrbitalMath.BearingToDeltaKm(jp.Distance, jp.Bearing);
            jp.X = sysX + dx;
            jp.Y = sysY + dy;
        }

        /// <summary>
        /// A missing system, or one without PositionComponent, yields (0, 0), so jump points are
        /// then placed around the origin.
        /// </summary>
        private static (double x, double y) GetSystemCenter(IWorld world, EntityId systemId)
        {
            IEntityRef? sys = world.GetEntity(systemId);
            if(sys != null && sys.Has<PositionComponent>())
            {
                PositionComponent pos = sys.Get<PositionComponent>();
                return (pos.X, pos.Y);
            }

            return (0, 0);
        }

        /// <summary>
        /// Uses a fixed default mass and SolarRadiusKm when the system entity has no
        /// CelestialBodyComponent, and falls back to SolarRadiusKm when the stored radius is not
        /// positive.
        /// </summary>
        private static double ComputeJumpPointDistance(IWorld world, EntityId systemId, Random rng)
        {
            IEntityRef? star = world.GetEntity(systemId);
            double mass = 1.989e30;
            double radius = SolarRadiusKm;
            if(star != null && star.Has<CelestialBodyComponent>())
            {
                CelestialBodyComponent body = star.Get<CelestialBodyComponent>();
                mass = body.Mass;
                radius = body.Radius > 0 ? body.Radius : SolarRadiusKm;
            }

            double starMassMsun = JumpPointGenerationSystem.NormalizeStarMass(mass);
            // Random.Next's upper bound is exclusive, so d10k is 1..4000 and d100 is 1..10 before
            // both are passed to JumpPointGenerationSystem.RollDistanceKm.
            int d10k = rng.Next(1, 4001);
            int d100 = rng.Next(1, 11);
            return JumpPointGenerationSystem.RollDistanceKm(starMassMsun, radius, d10k, d100);
        }

        private static EntityId? GenerateNewSystem(
            IWorld world,
            IFeatureContext context,
            long sourceSystemId)
        {
            (double sourceX, double sourceY) = GetSystemCenter(world, new EntityId(sourceSystemId, 0));

            const double AU_KM = 1.496e8;
            // Next(300, 600) returns 300..599, so the offset runs from 3.00 to 5.99 AU; a roll of
            // 450 at 90 degrees puts the system 6.732e8 km along +Y from the source centre.
            double offsetDist = Random.Shared.Next(300, 600) / 100.0 * AU_KM;
            // The angle is a whole degree from 0 to 359, converted to radians.
            double offsetAngle = (double)Random.Shared.Next(360) * Math.PI / 180.0;
            double targetX = sourceX + offsetDist * Math.Cos(offsetAngle);
            double targetY = sourceY + offsetDist * Math.Sin(offsetAngle);

            // The generated system's id is returned, or null when the generator returns nothing.
            var system = ProceduralScenarioGenerator.GenerateSingleSystem(
                world,
                context.Registry,
                targetX,
                targetY,
                null);

            return system?.Id;
        }

        /// <summary>
        /// Sends a SystemView.CenterOn message with the system's position; nothing is sent when the
        /// system or its PositionComponent is missing.
        /// </summary>
        private static void SendCenterOnSystem(IFeatureContext context, string connectionId, long systemId)
        {
            IEntityRef? system = context.World.GetEntity(new EntityId(systemId, 0));
            if(system == null || !system.Has<PositionComponent>())
            {
                return;
            }

            PositionComponent pos = system.Get<PositionComponent>();
            // Each axis is scaled on its own: a coordinate of magnitude 1000 or more is divided by
            // OrbitalMath.AU_KM, and a smaller one passes through unchanged.
            double cx = Math.Abs(pos.X) >= 1000f ? pos.X / OrbitalMath.AU_KM : (double)pos.X;
            double cy = Math.Abs(pos.Y) >= 1000f ? pos.Y / OrbitalMath.AU_KM : (double)pos.Y;
            context.Network.SendToConnection(
                connectionId,
                "SystemView.CenterOn",
                new { x = cx, y = cy });
        }

        /// <summary>
        /// Positive raw ids become EntityId(id, 0); zero and negative ids map to EntityId.Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(long entityId)
        {
            if(entityId > 0)
            {
                return new EntityId(entityId, 0);
            }

            return EntityId.Invalid;
        }

        /// <summary>
        /// Returns the selected body only if it still exists, carries CelestialBodyComponent and is
        /// not a star.
        /// </summary>
        private static IEntityRef? FindSelectedBody(IWorld world, SystemViewerSessionState state)
        {
            if(state.SelectedBodyId == EntityId.Invalid)
            {
                return null;
            }

            IEntityRef? body = world.GetEntity(state.SelectedBodyId);
            if(body == null || !body.Has<CelestialBodyComponent>())
            {
                return null;
            }

            if(body.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                return null;
            }

            return body;
        }

        /// <summary>
        /// Requires CelestialBodyComponent on the entity; callers must check for it first, as
        /// FindSelectedBody does.
        /// </summary>
        private static bool IsGasGiantOrSuperjovian(IEntityRef bodyEntity)
        {
            CelestialType t = bodyEntity.Get<CelestialBodyComponent>().Type;
            return t == CelestialType.GasGiant || t == CelestialType.Superjovian;
        }

        /// <summary>
        /// Collects matching deposit ids during ForEach and destroys them afterwards, so the world
        /// is not changed while it is being iterated; each destroyed id is appended to destroyed.
        /// </summary>
        private static void DestroyAllDepositsForBody(
            IWorld world,
            EntityId bodyId,
            List<EntityId> destroyed)
        {
            List<EntityId> toDestroy = new();

            world.ForEach<MineralDepositComponent>((EntityId entity, ref MineralDepositComponent comp) =>
            {
                if(comp.BodyId == bodyId)
                {
                    toDestroy.Add(entity);
                }
            });

            for(int i = 0; i < toDestroy.Count; i++)
            {
                world.DestroyEntity(toDestroy[i]);
                destroyed.Add(toDestroy[i]);
            }
        }

        /// <summary>
        /// Leaves at most one deposit of mineralId on bodyId: the first one found is overwritten,
        /// or a new one is created, and any further matches are destroyed.
        /// </summary>
        private static void UpsertDepositForBody(
            IWorld world,
            EntityId bodyId,
            int mineralId,
            double amount,
            double accessibility,
            List<EntityId> affected)
        {
            EntityId primaryId = EntityId.Invalid;
            List<EntityId> duplicates = new();

            world.ForEach<MineralDepositComponent>((EntityId entity, ref MineralDepositComponent comp) =>
            {
                if(comp.BodyId != bodyId)
                {
                    return;
                }

                if(comp.MineralId != mineralId)
                {
                    return;
                }

                if(primaryId == EntityId.Invalid)
                {
                    primaryId = entity;
                    return;
                }

                duplicates.Add(entity);
            });

            if(primaryId == EntityId.Invalid)
            {
                IEntityRef newDeposit = world.CreateEntity();
                // Original and current values start equal, and the new deposit is marked hidden.
                newDeposit.Set<MineralDepositComponent>(new MineralDepositComponent
                {
                    BodyId = bodyId,
                    MineralId = mineralId,
                    OriginalAmount = amount,
                    CurrentAmount = amount,
                    Accessibility = accessibility,
                    OriginalAccessibility = accessibility
                });

                newDeposit.Set<MineralHiddenComponent>(new MineralHiddenComponent());
                affected.Add(NormalizeEntityId(newDeposit.Id));
            }
            else
            {
                IEntityRef? primary = world.GetEntity(primaryId);
                if(primary != null && primary.Has<MineralDepositComponent>())
                {
                    // Amounts and accessibility are overwritten as a whole, discarding any
                    // depletion recorded in CurrentAmount.
                    ref MineralDepositComponent existing = ref primary.Get<MineralDepositComponent>();
                    existing.OriginalAmount = amount;
                    existing.CurrentAmount = amount;
                    existing.Accessibility = accessibility;
                    existing.OriginalAccessibility = accessibility;

                    // The hidden marker is added if absent, so an edited deposit is hidden again
                    // just like a new one.
                    if(!primary.Has<MineralHiddenComponent>())
                    {
                        primary.Set<MineralHiddenComponent>(new MineralHiddenComponent());
                    }

                    affected.Add(primaryId);
                }
            }

            // Duplicates are destroyed even when the primary could not be updated, and each one is
            // still reported in affected.
            for(int i = 0; i < duplicates.Count; i++)
            {
                world.DestroyEntity(duplicates[i]);
                affected.Add(duplicates[i]);
            }
        }

        /// <summary>
        /// Adds the generated-deposits marker and a geo survey state to a body that lacks them, and
        /// reports the body id once if either was added.
        /// </summary>
        private static void EnsureBodyMineralState(IEntityRef bodyEntity, List<EntityId> affected)
        {
            bool changed = false;

            if(!bodyEntity.Has<MineralDepositsGeneratedComponent>())
            {
                bodyEntity.Set<MineralDepositsGeneratedComponent>(new MineralDepositsGeneratedComponent());
                changed = true;
            }

            if(!bodyEntity.Has<GeoSurveyStateComponent>())
            {
                CelestialBodyComponent body = bodyEntity.Get<CelestialBodyComponent>();
                // Gas giants and superjovians need a hundredth of their radius in points, other
                // bodies a tenth, with a floor of 1: radius 6371 needs 637.1, a gas giant of
                // radius 70000 needs 700, and radius 5 needs 1.
                double divisor = body.Type == CelestialType.GasGiant ||
                                 body.Type == CelestialType.Superjovian ? 100.0 : 10.0;

                bodyEntity.Set<GeoSurveyStateComponent>(new GeoSurveyStateComponent
                {
                    PointsRequired = Math.Max(1.0, body.Radius / divisor)
                });
                changed = true;
            }

            if(changed)
            {
                affected.Add(NormalizeEntityId(bodyEntity.Id));
            }
        }

        /// <summary>
        /// Completes the geological survey of the selected non-star body for the viewer's race: the
        /// progress entry is created or set to the full required points and marked completed, and a
        /// surveyed-body record is added if missing.
        /// </summary>
        private void HandleSmSurveyBody(IFeatureContext context, CommandContext ctx)
        {
            if(!GuardSmMode(ctx))
            {
                return;
            }

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;
            IEntityRef? body = FindSelectedBody(world, state);
            if(body == null)
            {
                return;
            }

            EntityId bodyId = body.Id;
            EntityId factionId = ResolveViewerRaceId(world, ctx.ConnectionId);
            List<EntityId> affectedEntityIds = new();

            CelestialBodyComponent bodyComp = body.Get<CelestialBodyComponent>();
            // Uses the same points formula as EnsureBodyMineralState, so the stored progress
            // equals the body's required amount.
            double divisor = bodyComp.Type == CelestialType.GasGiant ||
                             bodyComp.Type == CelestialType.Superjovian ? 100.0 : 10.0;
            double requiredPoints = Math.Max(1.0, bodyComp.Radius / divisor);

            bool foundProgress = false;

            world.ForEach<GeoSurveyProgressComponent>((EntityId entity, ref GeoSurveyProgressComponent comp) =>
            {
                if(foundProgress)
                {
                    return;
                }

                if(comp.FactionEntityId != factionId.Id)
                {
                    return;
                }

                if(comp.BodyEntityId != bodyId.Id)
                {
                    return;
                }

                // Only the first progress entry for this faction and body is completed; later
                // duplicates are skipped.
                comp.PointsAccumulated = requiredPoints;
                comp.Completed = true;
                foundProgress = true;
            });

            if(!foundProgress)
            {
                IEntityRef progressEntity = world.CreateEntity();
                progressEntity.Set<GeoSurveyProgressComponent>(new GeoSurveyProgressComponent
                {
                    FactionEntityId = factionId.Id,
                    BodyEntityId = bodyId.Id,
                    PointsAccumulated = requiredPoints,
                    Completed = true
                });
                affectedEntityIds.Add(NormalizeEntityId(progressEntity.Id));
            }

            bool foundRecord = false;

            // This scan only checks whether a record already exists; matching records are not
            // modified.
            world.ForEach<SurveyedBodyRecordComponent>((EntityId entity, ref SurveyedBodyRecordComponent comp) =>
            {
                if(foundRecord)
                {
                    return;
                }

                if(comp.FactionEntityId != factionId.Id)
                {
                    return;
                }

                if(comp.BodyEntityId != bodyId.Id)
                {
                    return;
                }

                foundRecord = true;
            });

            if(!foundRecord)
            {
                IEntityRef record = world.CreateEntity();
                record.Set<SurveyedBodyRecordComponent>(new SurveyedBodyRecordComponent
                {
                    FactionEntityId = factionId.Id,
                    BodyEntityId = bodyId.Id
                });
                affectedEntityIds.Add(NormalizeEntityId(record.Id));
            }

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Opens the create-ruins modal for a selected solid body, with the type defaulting to the
        /// first registered ruin type; gas giants, superjovians and an empty registry leave the
        /// modal closed.
        /// </summary>
        private void HandleSmCreateRuinsOpen(IFeatureContext context, CommandContext ctx)
        {
            if(!GuardSmMode(ctx)) return;

            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            IWorld world = context.World;

            IEntityRef? body = FindSelectedBody(world, state);
            if(body == null || IsGasGiantOrSuperjovian(body)) return;

            IReadOnlyList<RuinTypeDefinition> types = RuinTypeRegistry.GetAll();
            if(types.Count == 0) return;

            state.SelectedRuinTypeId = types[0].Id;
            state.CreateRuinsModalVisible = true;

            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }

        /// <summary>
        /// Records the chosen ruin type id from the payload text; input that does not parse keeps
        /// the previous choice, and the view is not reloaded.
        /// </summary>
        private void HandleSmCreateRuinsTypeChanged(IFeatureContext context, CommandContext ctx, object? payload)
        {
            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            string? value = TryGetPayloadValue(payload);
            if(int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int typeId))
            {
                state.SelectedRuinTypeId = typeId;
            }
        }

        /// <summary>
        /// Hides the ruins modal; like the position-modal cancel, it skips the space-master guard.
        /// </summary>
        private void HandleSmCreateRuinsCancel(IFeatureContext context, CommandContext ctx)
        {
            SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
            state.CreateRuinsModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Overwrite);
        }
    }
}
