/*
 * These are the Space Master edit actions for the system viewer, each a handler driven by a UI
 * command for one connection. Each handler reads the per-connection session state, applies or
 * stages its change against the selected system or body in the ECS world, and ends by reloading
 * the viewer in Browse mode so the client sees the result. Modal dialogs are driven by visibility
 * flags on that state: open handlers fill inputs and set a flag, cancel handlers clear it, and
 * confirm handlers apply the edit. Survey and rename edits also broadcast a mutation event naming
 * the affected entities, and deletion passes through two confirmation steps before anything is
 * destroyed.
 */
namespace Torlavan4X.Core.Features.SystemView;

using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan.Api.Console;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SpaceMaster;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Applies the Modify Body form to the selected body, writing orbit, size and mass, and
    /// environment values from the string inputs held in session state.
    /// </summary>
    private void HandleSmModifyBodyUpdate(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body == null) return;

        // Each input parses with the invariant culture, so "1.5" works whatever the locale. An
        // unparseable field falls back to a fixed default, for example 0.3 albedo, 1 density or 24
        // hour days, and most fields are also floored or clamped so a bad entry cannot write a
        // zero or negative physical value.
        double distance = double.TryParse(state.ModifyBodyDistance, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        double diameter = double.TryParse(state.ModifyBodyDiameter, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dm) ? dm : 0;
        double hydroExtent = double.TryParse(state.ModifyBodyHydroExtent, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var he) ? Math.Max(0, he) : 0;
        double albedo = double.TryParse(state.ModifyBodyAlbedo, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ab) ? Math.Max(0.001, ab) : 0.3;
        double density = double.TryParse(state.ModifyBodyDensity, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var den) ? Math.Max(0.001, den) : 1;
        double dayLength = double.TryParse(state.ModifyBodyDayLength, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dl) ? Math.Max(1, dl) : 24;
        double bearing = double.TryParse(state.ModifyBodyBearing, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var br) ? br : 0;
        double radiation = double.TryParse(state.ModifyBodyRadiation, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ri) ? Math.Max(0, ri) : 0;
        double dustLevel = double.TryParse(state.ModifyBodyDustLevel, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var du) ? Math.Max(0, du) : 0;
        // Eccentricity is clamped to 0..0.95, so an entry of 1.2 is stored as 0.95 and -0.1 as 0.
        double eccentricity = double.TryParse(state.ModifyBodyEccentricity, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ec) ? Math.Clamp(ec, 0.0, 0.95) : 0;

        if (body.Has<OrbitComponent>())
        {
            ref var orbit = ref body.Get<OrbitComponent>();
            // Orbits flagged in km take the input directly, with a floor of 1 km. The other orbits
            // read the input as millions of km and convert it to AU.
            if (orbit.DistanceInKm)
            {
                orbit.Distance = (float)Math.Max(1, distance);
            }
            else
            {
                // Example: an input of 150 gives 150,000,000 / 149,597,870.7, about 1.0027 AU. The
                // 0.001 AU floor stops a zero or negative input from collapsing the orbit.
                double au = (distance * 1_000_000.0) / 149_597_870.7;
                orbit.Distance = (float)Math.Max(0.001, au);
            }
            // The bearing is entered in degrees and stored in radians, so 90 becomes π/2.
            orbit.InitialAngle = bearing * Math.PI / 180.0;
            // Moons keep their existing eccentricity; only bodies not flagged as moons in the form
            // take the new value.
            if (!state.ModifyBodyIsMoon)
            {
                orbit.Eccentricity = (float)eccentricity;
            }
        }
        if (body.Has<CelestialBodyComponent>())
        {
            // The gas giant check runs before the ref to the celestial component is taken, and its
            // result is used only for the hydro extent further down.
            bool isGasGiant = IsGasGiantOrSuperjovian(body);
            ref var celestial = ref body.Get<CelestialBodyComponent>();
            // A diameter of 0 or an unparsed one gives a radius of 1 km, never 0, which keeps the
            // gravity division below well defined.
            double radiusKm = Math.Max(1, diameter / 2);
            celestial.Radius = radiusKm;
            double radiusEarthRadii = radiusKm / EarthRadiusKm;
            // Mass scales as density times volume in Earth radii. Example: a diameter of twice
            // EarthRadiusKm with density 1 gives 1 × 2³ = 8 Earth masses.
            celestial.Mass = density * Math.Pow(radiusEarthRadii, 3) * EarthMassKg;
            // The viewer reads the diameter from DimensionsComponent first, as Modify Star writes it.
            body.Set(new DimensionsComponent { DiameterInKm = radiusKm * 2 });
        }
        if (body.Has<BodyEnvironmentComponent>())
        {
            ref var env = ref body.Get<BodyEnvironmentComponent>();
            // Gas giants and superjovians keep their stored hydro extent; the form value is
            // ignored for them.
            if (!IsGasGiantOrSuperjovian(body)) env.HydroExtent = hydroExtent;
            env.Albedo = albedo;
            env.DayLengthHours = dayLength;
            env.RadiationLevel = radiation;
            env.DustLevel = dustLevel;
            env.DominantTerrain = state.ModifyBodyTerrainId;
            // Surface gravity is recomputed from the mass and radius just written above, so the
            // celestial block must run first. Continuing the example, 8 Earth masses over 2² Earth
            // radii gives 2 g. Bodies without a celestial component keep their old gravity.
            if (body.Has<CelestialBodyComponent>())
            {
                var cb = body.Get<CelestialBodyComponent>();
                double massEarth = cb.Mass / EarthMassKg;
                double radiusEarthRadii = cb.Radius / EarthRadiusKm;
                env.SurfaceGravity = radiusEarthRadii > 0 ? massEarth / (radiusEarthRadii * radiusEarthRadii) : 0;
            }
        }

        // The modal closes only after every component has been written; the early returns above
        // leave it open.
        state.ModifyBodyModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Stores the terrain chosen in the Modify Body form. Input that is not an integer leaves the
    /// previous terrain id in place, but the viewer still reloads.
    /// </summary>
    private void HandleSmModifyBodyTerrainChanged(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var raw = TryGetPayloadValue(payload)?.Trim() ?? string.Empty;
        if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var terrainId))
            state.ModifyBodyTerrainId = terrainId;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Records gas form input without touching the world. The raw text is stored unparsed, and
    /// parsing happens only when the gas is applied.
    /// </summary>
    private void HandleSmModifyBodyGasChanged(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var raw = TryGetPayloadValue(payload)?.Trim() ?? string.Empty;
        // The gas amount input sends this command too; its id tells its value from the gas chosen.
        if (TryGetPayloadString(payload, "id", "Id") == "sv_modify_body_gas_amount")
            state.ModifyBodyGasAmount = raw;
        else
            state.ModifyBodySelectedGasId = raw;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Adds or updates one gas on the selected body's atmosphere from the staged gas id and amount,
    /// then recalculates total pressure.
    /// </summary>
    private void HandleSmModifyBodySetGas(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body == null) return;

        // The gas id must parse as a positive integer and the amount must be above zero; otherwise
        // nothing changes and the viewer is not reloaded.
        if (!int.TryParse(state.ModifyBodySelectedGasId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var gasId) || gasId <= 0)
            return;
        double amount = double.TryParse(state.ModifyBodyGasAmount, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 0;
        if (amount <= 0) return;

        // The entry is written with a 0 percentage and pressure given in atm, and the
        // recalculation runs right after the upsert so the total includes the new pressure.
        AtmosphereUtility.UpsertGasEntry(world, body, new GasEntry
        {
            GasId = gasId,
            PartialPressureAtm = amount,
            Percentage = 0,
            FrozenOut = false
        });
        AtmosphereUtility.RecalculateTotalPressure(world, body.Id);
        // Only the amount is cleared, so the same gas stays selected for another entry.
        state.ModifyBodyGasAmount = string.Empty;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Creates L4 and L5 Lagrange point entities for the selected non-star body, placed ±60° around
    /// its orbit parent at the body's current orbit radius.
    /// </summary>
    private void HandleSmAddLagrange(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0) return;

        var world = context.World;
        var sel = world.GetEntity(state.SelectedBodyId);
        if (sel == null || !sel.Has<CelestialBodyComponent>()) return;
        if (sel.Get<CelestialBodyComponent>().Type == CelestialType.Star) return;
        // A body that already has Lagrange points is left alone, so repeated clicks create no
        // duplicates.
        if (BodyHasLagrangePoint(world, state.SelectedBodyId.Id)) return;

        // A missing position component reads as the default (0,0). The radius and angle come from
        // present positions, not from the stored orbit distance.
        var selPos = sel.Has<PositionComponent>() ? sel.Get<PositionComponent>() : default;
        double parentX, parentY;
        double orbitRadius, stationAngle;
        if (sel.Has<OrbitComponent>())
        {
            var orbit = sel.Get<OrbitComponent>();
            var parentEntity = world.GetEntity(orbit.Parent);
            var parentPos = parentEntity != null && parentEntity.Has<PositionComponent>() ? parentEntity.Get<PositionComponent>() : default;
            parentX = parentPos.X;
            parentY = parentPos.Y;
            float dx = selPos.X - parentPos.X;
            float dy = selPos.Y - parentPos.Y;
            orbitRadius = Math.Sqrt(dx * dx + dy * dy);
            stationAngle = Math.Atan2(dy, dx);
        }
        else
        {
            // A body without an orbit has no parent to rotate around, so no points are created.
            return;
        }

        // A zero radius, where the body sits on its parent, gives no usable angle and is rejected.
        if (orbitRadius <= 0) return;

        // L4 leads the body by 60° and L5 trails it by 60°. Example: with the parent at (0,0),
        // radius 100 and angle 0, L4 is at (50, 86.6) and L5 at (50, -86.6).
        double lp4Angle = stationAngle + (Math.PI / 3.0);
        double lp5Angle = stationAngle - (Math.PI / 3.0);
        double lp4X = parentX + orbitRadius * Math.Cos(lp4Angle);
        double lp4Y = parentY + orbitRadius * Math.Sin(lp4Angle);
        double lp5X = parentX + orbitRadius * Math.Cos(lp5Angle);
        double lp5Y = parentY + orbitRadius * Math.Sin(lp5Angle);

        var selName = sel.Has<MetadataComponent>() ? sel.Get<MetadataComponent>().Name.ToString() : "Body";

        // The two points reference each other. L4 is created first with counterpart 0, because
        // L5's id does not exist yet.
        var lp4 = world.CreateEntity();
        lp4.Set(new LagrangePointComponent
        {
            SystemEntityId = state.SelectedSystemId,
            BodyEntityId = state.SelectedBodyId.Id,
            CounterpartEntityId = 0,
            X = lp4X,
            Y = lp4Y,
        });
        lp4.Set(new MetadataComponent { Name = (FixedString32)$"LP-4 {selName}" });
        lp4.Set(new PositionComponent { X = (float)lp4X, Y = (float)lp4Y });
        // Group 0 is set on both points as their replication group.
        lp4.Set(new ReplicationGroup { GroupId = 0 });

        var lp5 = world.CreateEntity();
        lp5.Set(new LagrangePointComponent
        {
            SystemEntityId = state.SelectedSystemId,
            BodyEntityId = state.SelectedBodyId.Id,
            CounterpartEntityId = lp4.Id.Id,
            X = lp5X,
            Y = lp5Y,
        });
        lp5.Set(new MetadataComponent { Name = (FixedString32)$"LP-5 {selName}" });
        lp5.Set(new PositionComponent { X = (float)lp5X, Y = (float)lp5Y });
        lp5.Set(new ReplicationGroup { GroupId = 0 });

        // The component is read into a local copy, given L5's id, and written back with Set to
        // complete the mutual link.
        var lp4Comp = lp4.Get<LagrangePointComponent>();
        lp4Comp.CounterpartEntityId = lp5.Id.Id;
        lp4.Set(lp4Comp);

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// First step of deleting a body: it only records the name and opens the first confirmation
    /// modal, and nothing is destroyed here.
    /// </summary>
    private void HandleSmDeleteBody(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body == null) return;
        var bodyName = body.Get<MetadataComponent>().Name.ToString();
        state.DeleteBodyConfirm1ModalVisible = true;
        state.DeleteBodyConfirm2ModalVisible = false;
        state._pendingDeleteBodyName = bodyName;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Cancelling at either confirmation step closes both modals and forgets the pending name.
    /// </summary>
    private void HandleSmDeleteBodyCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.DeleteBodyConfirm1ModalVisible = false;
        state.DeleteBodyConfirm2ModalVisible = false;
        state._pendingDeleteBodyName = null;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Second step: it swaps the first confirmation modal for the second. Deletion happens only in
    /// Confirm2.
    /// </summary>
    private void HandleSmDeleteBodyConfirm1(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.DeleteBodyConfirm1ModalVisible = false;
        state.DeleteBodyConfirm2ModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Destroys the selected body together with its direct moons and, for each of these, their
    /// mineral deposits and Lagrange points.
    /// </summary>
    private void HandleSmDeleteBodyConfirm2(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        // If the body vanished between steps, the modals close without deleting anything.
        if (body == null)
        {
            state.DeleteBodyConfirm1ModalVisible = false;
            state.DeleteBodyConfirm2ModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
            return;
        }

        var bodyId = body.Id;
        var collected = new List<long>();
        var moonIds = new List<long>();
        // Only bodies orbiting this body directly count as moons, and the self-check skips a body
        // listed as its own parent. Deeper descendants are not collected.
        world.ForEach<OrbitComponent>((EntityId orbitEntityId, ref OrbitComponent orbit) =>
        {
            if (orbit.Parent.Id == bodyId.Id && orbitEntityId != bodyId) moonIds.Add(orbitEntityId.Id);
        });
        foreach (var moonId in moonIds)
        {
            CollectSubEntitiesForBody(world, new EntityId(moonId, 0), collected);
            collected.Add(moonId);
        }
        CollectSubEntitiesForBody(world, bodyId, collected);
        collected.Add(bodyId.Id);

        // Ids are gathered across all passes first and destroyed afterwards, so no entity is
        // removed while a ForEach is iterating. Each id is rebuilt with a zero second field.
        foreach (var id in collected)
            world.DestroyEntity(new EntityId(id, 0));

        // The selection is cleared so the viewer does not point at a destroyed entity.
        state.SelectedBodyId = EntityId.Invalid;
        state.DeleteBodyConfirm1ModalVisible = false;
        state.DeleteBodyConfirm2ModalVisible = false;
        state._pendingDeleteBodyName = null;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// This adds the ids of the mineral deposit entities located on the body and of the Lagrange
    /// point entities attached to it.
    /// </summary>
    private static void CollectSubEntitiesForBody(IWorld world, EntityId bodyId, List<long> collected)
    {
        // This is a full scan of every deposit and every Lagrange point, matching on the body's id
        // field only.
        world.ForEach<MineralDepositComponent>((depositId, ref d) =>
        {
            if (d.BodyId.Id == bodyId.Id) collected.Add(depositId.Id);
        });
        world.ForEach<LagrangePointComponent>((lagrangeId, ref lp) =>
        {
            if (lp.BodyEntityId == bodyId.Id) collected.Add(lagrangeId.Id);
        });
    }

    /// <summary>
    /// Removes every Lagrange point tied to the selected body in the selected system, which covers
    /// both L4 and L5.
    /// </summary>
    private void HandleSmDeleteLagrange(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0) return;

        var world = context.World;

        var lpEntityIds = new List<long>();
        world.ForEach<LagrangePointComponent>((entityId, ref lp) =>
        {
            if (lp.SystemEntityId == state.SelectedSystemId &&
                lp.BodyEntityId == state.SelectedBodyId.Id)
                lpEntityIds.Add(entityId.Id);
        });

        // When there are no points, the handler returns without reloading the viewer.
        if (lpEntityIds.Count == 0) return;

        foreach (var lpId in lpEntityIds)
        {
            // Each id is looked up before destroying it, so an entity already gone is skipped.
            var lpEntity = world.GetEntity(new EntityId(lpId, 0));
            if (lpEntity != null)
                world.DestroyEntity(lpEntity.Id);
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Marks every survey location in the selected system as grav-surveyed for the viewer's race,
    /// then broadcasts the touched locations.
    /// </summary>
    private void HandleSmFullGravSurvey(
        IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        if (state.SelectedSystemId <= 0 || raceId == EntityId.Invalid) return;

        var factionId = raceId.Id;
        var affected = new List<EntityId>();

        // Survey locations in the system with no grav record get a completed record.
        world.ForEach<SurveyLocationComponent>((EntityId locId, ref SurveyLocationComponent loc) =>
        {
            if (loc.SystemEntityId != state.SelectedSystemId) return;
            var existing = FindGravProgressForFaction(world, factionId, locId.Id);
            // Locations already completed for this faction are skipped entirely,
            // so running this twice creates no duplicates.
            if (existing != null && existing.Get<GravSurveyProgressComponent>().Completed) return;

            // The requirement is recomputed for each location, and the existing or new progress is
            // filled to exactly that amount.
            double pointsRequired = ResolveGravPointsRequired(world, NormalizeEntityId(state.SelectedSystemId));

            if (existing != null)
            {
                ref var prog = ref existing.Get<GravSurveyProgressComponent>();
                prog.PointsAccumulated = pointsRequired;
                prog.Completed         = true;
            }
            else
            {
                var progress = world.CreateEntity();
                progress.Set(new GravSurveyProgressComponent
                {
                    FactionEntityId      = factionId,
                    LocationEntityId     = locId.Id,
                    PointsAccumulated    = pointsRequired,
                    Completed            = true,
                });
            }

            // The surveyed-location record is created only if missing, so a location with
            // incomplete progress but an existing record gets no second record.
            if (!HasSurveyedLocationRecord(world, factionId, locId.Id))
            {
                var record = world.CreateEntity();
                record.Set(new SurveyedLocationRecordComponent
                {
                    FactionEntityId    = factionId,
                    LocationEntityId   = locId.Id,
                });
            }

            affected.Add(locId);
        });

        // The affected list holds only locations changed by this run; locations that were already
        // complete are absent from it.
        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_full_grav_survey",
            affected);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Undoes grav survey for the viewer's race in the selected system: progress is zeroed and
    /// surveyed-location records are destroyed.
    /// </summary>
    private void HandleSmNoGravSurvey(
        IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        if (state.SelectedSystemId <= 0 || raceId == EntityId.Invalid) return;

        var factionId = raceId.Id;
        var affected   = new List<EntityId>();

        world.ForEach<GravSurveyProgressComponent>((EntityId pid, ref GravSurveyProgressComponent prog) =>
        {
            if (prog.FactionEntityId != factionId) return;
            if (!IsLocationInSelectedSystem(world, prog.LocationEntityId, state.SelectedSystemId)) return;
            // Progress entities are reset rather than destroyed; a later full survey completes the
            // existing record again.
            prog.PointsAccumulated = 0;
            prog.Completed         = false;
            // The affected id is rebuilt from the stored location id with a zero second field.
            affected.Add(new EntityId(prog.LocationEntityId, 0));
        });

        // Records are collected in one pass and destroyed after it ends.
        var toDestroy = new List<EntityId>();
        world.ForEach<SurveyedLocationRecordComponent>((EntityId recId, ref SurveyedLocationRecordComponent rec) =>
        {
            if (rec.FactionEntityId != factionId) return;
            if (!IsLocationInSelectedSystem(world, rec.LocationEntityId, state.SelectedSystemId)) return;
            toDestroy.Add(recId);
        });

        foreach (var lid in toDestroy)
        {
            var ent = world.GetEntity(lid);
            if (ent != null) world.DestroyEntity(ent.Id);
        }

        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_no_grav_survey",
            affected);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    // ------------------------------------------------------------------
    // Geo survey
    // ------------------------------------------------------------------

    private void HandleSmFullGeoSurvey(
        IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        if (state.SelectedSystemId <= 0 || raceId == EntityId.Invalid) return;

        var factionId = raceId.Id;
        var affected = new List<EntityId>();

        // Only entities that have both a celestial and an orbit component are visited, so bodies
        // without an orbit are never surveyed.
        world.ForEach<CelestialBodyComponent, OrbitComponent>((EntityId bodyId, ref CelestialBodyComponent body, ref OrbitComponent orbit) =>
        {
            if (body.Type == CelestialType.Star) return;
            // Only bodies whose orbit parent is the system itself are covered; moons are not. A
            // body's existing progress is completed and an existing record kept, so a re-run adds
            // nothing.
            if (orbit.Parent.Id != state.SelectedSystemId) return;

            var existing = FindGeoProgressForFaction(world, factionId, bodyId.Id);
            if (existing != null)
            {
                ref var prog = ref existing.Get<GeoSurveyProgressComponent>();
                // Geo progress is always set to 100 points, unlike the grav survey, which reads
                // the system's requirement.
                prog.PointsAccumulated = 100.0;
                prog.Completed         = true;
            }
            else
            {
                var progress = world.CreateEntity();
                progress.Set(new GeoSurveyProgressComponent
                {
                    FactionEntityId      = factionId,
                    BodyEntityId         = bodyId.Id,
                    PointsAccumulated    = 100.0,
                    Completed            = true,
                });
            }

            // Checking for a record before creating one keeps a re-run from adding a duplicate.
            if (!HasSurveyedBodyRecord(world, factionId, bodyId.Id))
            {
                var record = world.CreateEntity();
                record.Set(new SurveyedBodyRecordComponent
                {
                    FactionEntityId    = factionId,
                    BodyEntityId       = bodyId.Id,
                });
            }

            affected.Add(bodyId);
        });

        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_full_geo_survey",
            affected);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Undoes geo survey for the viewer's race in the selected system, using the same
    /// reset-then-destroy order as the grav version.
    /// </summary>
    private void HandleSmNoGeoSurvey(
        IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var raceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        if (state.SelectedSystemId <= 0 || raceId == EntityId.Invalid) return;

        var factionId = raceId.Id;
        var affected   = new List<EntityId>();

        var toDestroy = new List<EntityId>();
        // The scope object carries the world, state, faction and both lists into the two ForEach
        // callbacks. The entities it queues in toDestroy are destroyed only after both passes.
        var reset = new SystemSurveyResetScope { world = world, state = state, factionId = factionId, affected = affected, toDestroy = toDestroy };
        world.ForEach<GeoSurveyProgressComponent>(reset.ResetGeoSurveyProgress);
        world.ForEach<SurveyedBodyRecordComponent>(reset.CollectSurveyedBodyRecord);

        foreach (var bodyId in toDestroy)
        {
            var ent = world.GetEntity(bodyId);
            if (ent != null) world.DestroyEntity(ent.Id);
        }

        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_no_geo_survey",
            affected);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    // --- Survey helpers ---

    private static bool BelongsToSystem(IWorld world, EntityId bodyId, long systemId)
    {
        // Returns true when the body orbits the system directly or orbits a body that does, which
        // covers one moon level. Anything without an orbit returns false.
        var ent = world.GetEntity(bodyId);
        if (ent == null) return false;
        if (!ent.Has<OrbitComponent>()) return false;
        ref var orbit = ref ent.Get<OrbitComponent>();
        if (orbit.Parent.Id == systemId) return true;
        var parent = world.GetEntity(orbit.Parent);
        return parent != null && parent.Has<OrbitComponent>() && parent.Get<OrbitComponent>().Parent.Id == systemId;
    }

    private static bool IsLocationInSelectedSystem(IWorld world, long locationId, long systemId)
    {
        // A location counts as in the system only if it still exists, carries a survey location
        // component, and names that system.
        var location = world.GetEntity(NormalizeEntityId(locationId));
        return location != null
            && location.Has<SurveyLocationComponent>()
            && location.Get<SurveyLocationComponent>().SystemEntityId == systemId;
    }

    /// <summary>
    /// The grav points required come from the system's geo survey state, floored at 1. A missing
    /// system or missing component gives 100.
    /// </summary>
    private static double ResolveGravPointsRequired(IWorld world, EntityId systemId)
    {
        var sysEnt = world.GetEntity(systemId);
        if (sysEnt == null) return 100.0;

        if (sysEnt.Has<GeoSurveyStateComponent>())
            return Math.Max(1.0, sysEnt.Get<GeoSurveyStateComponent>().PointsRequired);

        return 100;
    }

    /// <summary>
    /// When more than one progress entity matches, the last one visited is returned, because each
    /// match overwrites the result.
    /// </summary>
    private static IEntityRef? FindGravProgressForFaction(IWorld world, long factionId, long locationId)
    {
        IEntityRef? result = null;
        world.ForEach<GravSurveyProgressComponent>((EntityId id, ref GravSurveyProgressComponent prog) =>
        {
            if (prog.FactionEntityId != factionId) return;
            if (prog.LocationEntityId != locationId) return;
            result = world.GetEntity(id);
        });
        return result;
    }

    /// <summary>
    /// Unlike the grav lookup, this one keeps the first match and ignores later ones.
    /// </summary>
    private static IEntityRef? FindGeoProgressForFaction(IWorld world, long factionId, long bodyId)
    {
        IEntityRef? result = null;
        world.ForEach<GeoSurveyProgressComponent>((EntityId id, ref GeoSurveyProgressComponent prog) =>
        {
            if (result == null && prog.FactionEntityId == factionId && prog.BodyEntityId == bodyId)
                result = world.GetEntity(id);
        });
        return result;
    }

    /// <summary>
    /// The scan does not stop early, so its cost grows with the total number of records, matched or
    /// not.
    /// </summary>
    private static bool HasSurveyedBodyRecord(IWorld world, long factionId, long bodyId)
    {
        var found = false;
        world.ForEach<SurveyedBodyRecordComponent>((EntityId _, ref SurveyedBodyRecordComponent rec) =>
        {
            if (rec.FactionEntityId == factionId && rec.BodyEntityId == bodyId)
                found = true;
        });
        return found;
    }

    private static bool HasSurveyedLocationRecord(IWorld world, long factionId, long locationId)
    {
        var found = false;
        world.ForEach<SurveyedLocationRecordComponent>((EntityId _, ref SurveyedLocationRecordComponent rec) =>
        {
            if (rec.FactionEntityId == factionId && rec.LocationEntityId == locationId)
                found = true;
        });
        return found;
    }

    /// <summary>
    /// Opens the rename modal with the system's current name pre-filled. An unresolved system
    /// leaves the modal closed and does not reload.
    /// </summary>
    private void HandleSmRenameSystemOpen(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var sys = context.World.GetEntity(NormalizeEntityId(state.SelectedSystemId));
        if (sys == null) return;
        ref var meta = ref sys.Get<MetadataComponent>();
        state.RenameSystemInput = meta.Name.ToString();
        state.RenameSystemModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    private void HandleSmRenameSystemCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RenameSystemModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Renames the selected system from the trimmed input. The modal closes first, so an empty name
    /// or a missing system ends with it closed and the name unchanged.
    /// </summary>
    private void HandleSmRenameSystemConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var newName = state.RenameSystemInput.Trim();
        state.RenameSystemModalVisible = false;

        if (string.IsNullOrEmpty(newName))
        {
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
            return;
        }

        var sys = world.GetEntity(NormalizeEntityId(state.SelectedSystemId));
        if (sys == null)
        {
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
            return;
        }

        ref var meta = ref sys.Get<MetadataComponent>();
        // The new name is written through the ref, so it lands in the stored component without a
        // separate Set.
        meta.Name = (FixedString32)newName;

        // Only a successful rename broadcasts, naming the system entity as the single affected id.
        SpaceMasterCommandSupport.BroadcastMutation(
            context.Network,
            ConsoleCommandContext.FromUiCommand(ctx),
            "sm_rename_system",
            [NormalizeEntityId(state.SelectedSystemId)]);

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Pre-fills the body rename modal with the selected body's current name. Without a selected
    /// body, nothing opens.
    /// </summary>
    private void HandleSmRenameBodyOpen(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body == null) return;
        ref var meta = ref body.Get<MetadataComponent>();
        state.RenameBodyInput = meta.Name.ToString();
        state.RenameBodyModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }

    /// <summary>
    /// Closes the body rename modal and keeps the typed input in session state.
    /// </summary>
    private void HandleSmRenameBodyCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RenameBodyModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Browse);
    }
}
