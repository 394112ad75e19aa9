/*
 * Command handlers and helpers for editing a star system in the viewer's SM mode. They add moons,
 * either at random for a body or from a five-slot modal; delete a non-primary star with its
 * orbiting bodies; delete a star's asteroids; and open the create-system, modify-star and
 * modify-body modals. Each handler reads the per-connection session state and changes entities or
 * state fields; the ones that edit the world or open an editor first pass GuardSmMode, and on
 * success all of them call ReloadSystemViewer. The moon modal works in order: HandleSmAddMoons
 * seeds the slot arrays, the TypeChanged and DistChanged handlers each edit one slot, and
 * HandleSmAddMoonsConfirm turns every non-"None" slot into a moon through CreateMoon. Both moon
 * paths share the size bands, the mass and orbital-period math and the display-distance clamp, and
 * both end with GenerateBodyEnvironment.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.SystemGeneration.Components;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Adds moons to a body, using the count typed into state.AddBodyNumMoons or a random count by
    /// body type. Each moon gets a size, mass, orbit, position around parentX/parentY, a name, a
    /// system-view link and an environment derived from starEntity.
    /// </summary>
    private static void GenerateMoonsForBody(
        IFeatureContext context,
        SystemViewerSessionState state,
        IEntityRef parentBody,
        CelestialType parentType,
        double parentRadius,
        float parentX,
        float parentY,
        IEntityRef starEntity)
    {
        // An empty, unparsable or non-positive entry ends as 0 and falls through to a random
        // count; e.g. "3" gives exactly three moons.
        int count = int.TryParse(state.AddBodyNumMoons, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numMoons) ? numMoons : 0;
        if (count <= 0)
        {
            // With no requested count, only the four moon-bearing types get a random count; any
            // other type returns with no moons.
            if (parentType is CelestialType.GasGiant or CelestialType.Superjovian)
            {
                // The inner roll gives 5..34, so the exclusive upper bound is 6..35 and the count
                // lands in 1..34.
                count = Random.Shared.Next(1, Math.Max(2, Random.Shared.Next(5, 35) + 1));
            }
            else if (parentType is CelestialType.Planet or CelestialType.DwarfPlanet)
            {
                // The inner roll gives 0..9, so the upper bound is 2..10 and a planet or dwarf
                // planet gets 1..9 moons.
                count = Random.Shared.Next(1, Math.Max(2, Random.Shared.Next(0, 10) + 1));
            }
            else
            {
                return;
            }
        }

        var world = context.World;
        // starRadius is twice the parent's radius, i.e. the parent's diameter, and every orbit
        // below is a multiple of it; e.g. a parent of radius 6,000 km gives 12,000 km.
        var starRadius = parentRadius * 2.0;

        for (int m = 0; m < count; m++)
        {
            // The roll is 0..100 and picks a size band below. Superjovians shift it up to 1..101,
            // and gas giants under 25,000 km radius shift it down to -1..99.
            int moonRoll = Random.Shared.Next(0, 101);
            if (parentType == CelestialType.Superjovian) moonRoll += 1;
            else if (parentType == CelestialType.GasGiant && parentRadius < 25000.0) moonRoll -= 1;
            // These caps keep small parents from getting large moons. A dwarf planet's roll never
            // reaches 65, so its moons are 10..100 km. A planet's roll never reaches 95, so its
            // largest moon is 2,000 km.
            if (parentType == CelestialType.DwarfPlanet && moonRoll > 64) moonRoll = 64;
            if (parentType == CelestialType.Planet && moonRoll > 94) moonRoll = 94;

            int moonSizeKm;
            // Diameter bands in km: a roll under 65 gives 10..100 in steps of 10, under 85 gives
            // 100..1000, under 95 gives 1000..2000, under 99 gives 2000..3000, and the rest give
            // 3000..7000 in steps of 400.
            if (moonRoll < 65) moonSizeKm = Random.Shared.Next(1, 11) * 10;
            else if (moonRoll < 85) moonSizeKm = Random.Shared.Next(1, 11) * 100;
            else if (moonRoll < 95) moonSizeKm = 1000 + Random.Shared.Next(0, 11) * 100;
            else if (moonRoll < 99) moonSizeKm = 2000 + Random.Shared.Next(0, 11) * 100;
            else moonSizeKm = 3000 + Random.Shared.Next(0, 11) * 400;

            double moonRadiusKm = moonSizeKm / 2.0;
            // Mass grows with the cube of the radius; e.g. a 100 km moon has radius 50, so its
            // mass is 125,000 × 2.3e13 = 2.875e18 kg.
            double moonMassKg = moonRadiusKm * moonRadiusKm * moonRadiusKm * 2.3e13;

            // The ten bands are equally likely. Five give a ratio of 1..11, two give 6..16, two
            // give 16..46, and one gives 45..75, so half of all moons orbit close in.
            int distBand = Random.Shared.Next(0, 10);
            double orbitRatio;
            if (distBand < 5) orbitRatio = 1.0 + Random.Shared.Next(0, 1001) / 100.0;
            else if (distBand < 7) orbitRatio = 6.0 + Random.Shared.Next(0, 1001) / 100.0;
            else if (distBand < 9) orbitRatio = 16.0 + Random.Shared.Next(0, 1001) / 100.0 * 3.0;
            else orbitRatio = 45.0 + Random.Shared.Next(0, 1001) / 100.0 * 3.0;

            // E.g. a ratio of 3 with a starRadius of 12,000 km puts the moon at 36,000 km.
            double orbitKm = orbitRatio * starRadius;
            double initialAngle = Random.Shared.NextDouble() * 2.0 * Math.PI;
            double orbitalPeriodSeconds = CalculateMoonOrbitalPeriodSeconds(orbitKm, parentBody.Get<CelestialBodyComponent>().Mass);
            // The distance is divided by 5,000,000, clamped to 0.02..0.12 and scaled by
            // 149,600,000, so the display distance stays between 2,992,000 and 17,952,000. E.g.
            // 36,000 km gives 0.0072, which is clamped to 0.02 and becomes 2,992,000.
            float displayDist = (float)(Math.Clamp(orbitKm / 5_000_000.0, 0.02f, 0.12f) * 149_600_000.0);
            // The offset is computed around origin 0,0 and added to the parent's coordinates when
            // the PositionComponent is set.
            var (mDx, mDy) = Torlavan4X.Core.Systems.OrbitalMath.ComputePosition(displayDist, 0, 0, initialAngle, true);

            string parentName = parentBody.Has<MetadataComponent>() ? parentBody.Get<MetadataComponent>().Name.ToString() : "Body";
            // Names follow the loop index, so one call yields Parent-M1, Parent-M2 and so on; a
            // parent without metadata yields "Body-M1".
            string moonName = $"{parentName}-M{m + 1}";

            var moonEntity = world.CreateEntity();
            moonEntity.Set(new CelestialBodyComponent { Type = CelestialType.Moon, Mass = moonMassKg, Radius = moonRadiusKm });
            moonEntity.Set(new DimensionsComponent { DiameterInKm = moonSizeKm });
            moonEntity.Set(new PositionComponent { X = parentX + (float)mDx, Y = parentY + (float)mDy });
            // The distance stays in km with DistanceInKm set. HandleSmModifyBody reads that same
            // flag to treat the body as a moon.
            moonEntity.Set(new OrbitComponent
            {
                Parent = parentBody.Id,
                Distance = (float)orbitKm,
                DisplayDistance = displayDist,
                OrbitalPeriod = orbitalPeriodSeconds,
                InitialAngle = initialAngle,
                DistanceInKm = true
            });
            moonEntity.Set(new MetadataComponent { Name = (FixedString32)moonName });
            moonEntity.Set(new ReplicationGroup { GroupId = 0 });
            moonEntity.Set(new GeneratedBodyComponent
            {
                Family = GeneratedBodyFamily.Moon,
                MineralProfileId = (FixedString32)"core.standard_rocky"
            });
            // The moon joins the parent's system view only when the parent has visuals; otherwise
            // it gets no SystemViewVisualsComponent.
            if (parentBody.Has<SystemViewVisualsComponent>())
            {
                var parentSvv = parentBody.Get<SystemViewVisualsComponent>();
                moonEntity.Set(new SystemViewVisualsComponent { SystemEntityId = parentSvv.SystemEntityId });
            }

            GenerateBodyEnvironment(context, moonEntity, starEntity);
        }
    }

    /// <summary>
    /// Applies Kepler's third law, T = 2π√(a³ / (G·M)) with G = 6.674e-11 in SI units, so
    /// kilometres are converted to metres first. A parent mass of zero gives an infinite period for
    /// any positive distance.
    /// </summary>
    private static double CalculateMoonOrbitalPeriodSeconds(double distanceKm, double parentMassKg)
    {
        double distanceMeters = distanceKm * 1000.0;
        double periodSeconds = 2.0 * Math.PI * Math.Sqrt(Math.Pow(distanceMeters, 3) / (6.674e-11 * parentMassKg));
        return periodSeconds;
    }

    /// <summary>
    /// A linear blend with t clamped to 0..1, so it never extrapolates; e.g. Lerp(10, 20, 0.25) is
    /// 12.5 and Lerp(10, 20, 1.5) is 20.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * Math.Clamp(t, 0.0, 1.0);

    /// <summary>
    /// Generates the body's environment from the star's generated data. The star must carry
    /// GeneratedSystemComponent and its StellarClassId must be in the StellarClassDefinition
    /// registry; otherwise the method returns silently and the body gets no environment.
    /// </summary>
    private static void GenerateBodyEnvironment(
        IFeatureContext context,
        IEntityRef bodyEntity,
        IEntityRef starEntity)
    {
        if (!starEntity.Has<GeneratedSystemComponent>()) return;

        var gen = starEntity.Get<GeneratedSystemComponent>();
        if (!context.Registry.Get<StellarClassDefinition>().TryGet((string)gen.StellarClassId, out var stellarClassDef)) return;

        BodyEnvironmentGenerator.GenerateEnvironmentRandom(
            context.World,
            bodyEntity,
            starEntity,
            stellarClassDef,
            gen.StarAgeBillionYears,
            context.Registry);
    }

    // --- Add Moons ---

    private void HandleSmAddMoons(IFeatureContext context, CommandContext ctx)
    {
        // Opens the add-moons modal only for a selected body of one of the four moon-bearing
        // types. Any failed check returns without reloading the view.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedBodyId == EntityId.Invalid) return;
        var world = context.World;
        var selectedEntity = world.GetEntity(state.SelectedBodyId);
        if (selectedEntity is null || !selectedEntity.Has<CelestialBodyComponent>()) return;
        var ct = selectedEntity.Get<CelestialBodyComponent>().Type;
        if (ct is not (CelestialType.Planet or CelestialType.DwarfPlanet
            or CelestialType.GasGiant or CelestialType.Superjovian))
            return;

        state.AddMoonsModalVisible = true;
        // The five slots match the five-iteration loop in HandleSmAddMoonsConfirm and the 0..4
        // index check in the slot handlers. Every slot starts at "None", so confirming untouched
        // slots creates nothing; the distances 100..500 are later multiplied by 1000 into km.
        state.AddMoonsTypes = new[] { "None", "None", "None", "None", "None" };
        state.AddMoonsDistances = new[] { "100", "200", "300", "400", "500" };
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    /// <summary>
    /// Hides the modal without touching the slot arrays; the next HandleSmAddMoons resets them.
    /// </summary>
    private void HandleSmAddMoonsCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.AddMoonsModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    private void HandleSmAddMoonsTypeChanged(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The slot index is the number after the last underscore of the control id; e.g.
        // "moon_type_3" gives slot 3. An id with no underscore, a non-numeric tail or an index
        // outside 0..4 is ignored.
        var id = TryGetPayloadString(payload, "id", "Id") ?? "";
        var idx = id.LastIndexOf('_');
        if (idx < 0 || !int.TryParse(id[(idx + 1)..], out var i) || i < 0 || i > 4) return;
        // A missing value sets the slot back to "None", which Confirm skips.
        state.AddMoonsTypes[i] = TryGetPayloadString(payload, "value", "Value") ?? "None";
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    private void HandleSmAddMoonsDistChanged(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var id = TryGetPayloadString(payload, "id", "Id") ?? "";
        var idx = id.LastIndexOf('_');
        if (idx < 0 || !int.TryParse(id[(idx + 1)..], out var i) || i < 0 || i > 4) return;
        // A missing value keeps the previous distance. The text is stored unparsed and is parsed
        // only on confirm.
        state.AddMoonsDistances[i] = TryGetPayloadString(payload, "value", "Value") ?? state.AddMoonsDistances[i];
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    private void HandleSmAddMoonsConfirm(IFeatureContext context, CommandContext ctx)
    {
        // Creates one moon per non-"None" slot around the selected body, in slot order. Any failed
        // check returns early and leaves the modal open.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedBodyId == EntityId.Invalid) return;
        var world = context.World;
        var parentBody = world.GetEntity(state.SelectedBodyId);
        if (parentBody is null || !parentBody.Has<CelestialBodyComponent>()) return;

        // A parent without a position falls back to the default PositionComponent, and its moons
        // are placed around those default coordinates.
        var parentPos = parentBody.Has<PositionComponent>() ? parentBody.Get<PositionComponent>() : default;
        var parentRadius = parentBody.Get<CelestialBodyComponent>().Radius;
        // The star is found by walking orbit parents up from the selected body; if no star is
        // found up the chain, no moons are created.
        var starEntityId = ResolveParentStar(world, state.SelectedBodyId.Id);
        if (starEntityId <= 0) return;
        var starEntity = world.GetEntity(new EntityId(starEntityId));
        if (starEntity is null) return;

        for (int m = 0; m < 5; m++)
        {
            var type = state.AddMoonsTypes[m];
            if (type == "None") continue;
            // Slot distances are in thousands of km: "250" becomes 250,000 km, and an unparsable
            // entry falls back to 100,000 km.
            double orbitKm = double.TryParse(state.AddMoonsDistances[m], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d * 1000.0 : 100.0 * 1000.0;
            CreateMoon(context, world, parentBody, starEntity, parentRadius, parentPos, type, orbitKm);
        }

        state.AddMoonsModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    /// <summary>
    /// Creates one moon of a named size class at a given orbit in km. It repeats the per-moon steps
    /// of GenerateMoonsForBody, but the size comes from the type name and the number from a
    /// world-wide count.
    /// </summary>
    private static void CreateMoon(
        IFeatureContext context,
        IWorld world,
        IEntityRef parentBody,
        IEntityRef starEntity,
        double parentRadius,
        PositionComponent parentPos,
        string moonType,
        double orbitKm)
    {
        // Each type name maps to one of the size bands used by GenerateMoonsForBody; any
        // unrecognised name gets the 100..1000 km band of "Moon".
        int moonSizeKm = moonType switch
        {
            "SmallMoon" => Random.Shared.Next(1, 11) * 10,
            "Moon" => Random.Shared.Next(1, 11) * 100,
            "LargeMoon" => 1000 + Random.Shared.Next(0, 11) * 100,
            "SmallTerrestrial" => 2000 + Random.Shared.Next(0, 11) * 100,
            "TerrestrialMoon" => 3000 + Random.Shared.Next(0, 11) * 400,
            _ => Random.Shared.Next(1, 11) * 100,
        };

        double moonRadiusKm = moonSizeKm / 2.0;
        double moonMassKg = moonRadiusKm * moonRadiusKm * moonRadiusKm * 2.3e13;
        double initialAngle = Random.Shared.NextDouble() * 2.0 * Math.PI;
        double orbitalPeriodSeconds = CalculateMoonOrbitalPeriodSeconds(orbitKm, parentBody.Get<CelestialBodyComponent>().Mass);
        // E.g. a 100,000 km orbit gives 0.02 and a display distance of 2,992,000; any orbit from
        // 600,000 km upward hits the 0.12 cap.
        float displayDist = (float)(Math.Clamp(orbitKm / 5_000_000.0, 0.02f, 0.12f) * 149_600_000.0);
        var (mDx, mDy) = Torlavan4X.Core.Systems.OrbitalMath.ComputePosition(displayDist, 0, 0, initialAngle, true);

        string parentName = parentBody.Has<MetadataComponent>() ? parentBody.Get<MetadataComponent>().Name.ToString() : "Body";
        // Counts every Moon-typed body in the world, not only this parent's; e.g. with three moons
        // anywhere, the new one is named Parent-M4. Within one confirm, each new moon raises the
        // count for the next slot.
        int moonCount = 0;
        world.ForEach<CelestialBodyComponent>((EntityId id, ref CelestialBodyComponent b) =>
        {
            if (b.Type == CelestialType.Moon) moonCount++;
        });
        string moonName = $"{parentName}-M{moonCount + 1}";

        var moonEntity = world.CreateEntity();
        moonEntity.Set(new CelestialBodyComponent { Type = CelestialType.Moon, Mass = moonMassKg, Radius = moonRadiusKm });
        moonEntity.Set(new DimensionsComponent { DiameterInKm = moonSizeKm });
        moonEntity.Set(new PositionComponent { X = parentPos.X + (float)mDx, Y = parentPos.Y + (float)mDy });
        moonEntity.Set(new OrbitComponent
        {
            Parent = parentBody.Id,
            Distance = (float)orbitKm,
            DisplayDistance = displayDist,
            OrbitalPeriod = orbitalPeriodSeconds,
            InitialAngle = initialAngle,
            DistanceInKm = true
        });
        moonEntity.Set(new MetadataComponent { Name = (FixedString32)moonName });
        moonEntity.Set(new ReplicationGroup { GroupId = 0 });
        moonEntity.Set(new GeneratedBodyComponent
        {
            Family = GeneratedBodyFamily.Moon,
            MineralProfileId = (FixedString32)"core.standard_rocky"
        });
        if (parentBody.Has<SystemViewVisualsComponent>())
        {
            var parentSvv = parentBody.Get<SystemViewVisualsComponent>();
            moonEntity.Set(new SystemViewVisualsComponent { SystemEntityId = parentSvv.SystemEntityId });
        }

        GenerateBodyEnvironment(context, moonEntity, starEntity);
    }

    // --- Delete Star ---

    private void HandleSmDeleteStar(IFeatureContext context, CommandContext ctx)
    {
        // Deletes a selected non-primary star together with the bodies that orbit it. The primary
        // is recognised by SelectedStarId equalling SelectedSystemId.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedStarId <= 0) return;
        if (state.SelectedStarId == state.SelectedSystemId) return; // cannot delete the primary star

        var world = context.World;
        var starEntity = world.GetEntity(new EntityId(state.SelectedStarId));
        if (starEntity is null || !starEntity.Has<CelestialBodyComponent>()) return;
        if (starEntity.Get<CelestialBodyComponent>().Type != CelestialType.Star) return;

        // Before destroying the star, destroy bodies that orbit it (planets, asteroids, etc.)
        var doomedIds = new System.Collections.Generic.List<long>();
        // First pass: every body whose orbit parent is the star itself.
        world.ForEach<OrbitComponent>((EntityId id, ref OrbitComponent orbit) =>
        {
            if (orbit.Parent.Id == state.SelectedStarId)
                doomedIds.Add(id.Id);
        });
        var doomedSet = new System.Collections.Generic.HashSet<long>(doomedIds);
        // The second pass adds bodies whose parent is already doomed, such as moons of the star's
        // planets. doomedSet.Add returns false for an id already listed, so no id is listed twice.
        // A body added during this pass also counts as a parent for bodies visited after it.
        world.ForEach<OrbitComponent>((EntityId id, ref OrbitComponent orbit) =>
        {
            if (doomedSet.Contains(orbit.Parent.Id) && doomedSet.Add(id.Id))
                doomedIds.Add(id.Id);
        });
        // Entities are destroyed only after both ForEach passes finish, so the world does not
        // change while it is being iterated.
        foreach (var bodyId in doomedIds)
            world.DestroyEntity(new EntityId(bodyId));

        world.DestroyEntity(starEntity.Id);
        // The selection falls back to the primary star and the body selection is cleared, since
        // the selected body may have been destroyed.
        state.SelectedStarId = state.SelectedSystemId;
        state.SelectedBodyId = EntityId.Invalid;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    /// <summary>Walks orbit parents until a CelestialType.Star is found; returns the star entity id or 0.</summary>
    private static long ResolveParentStar(IWorld world, long entityId)
    {
        // The walk starts at the entity itself, so a star's own id returns that id. The 16-hop cap
        // bounds the walk, so a cycle of orbit parents ends with 0.
        var current = new EntityId(entityId);
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity is null) return 0;
            if (entity.Has<CelestialBodyComponent>() && entity.Get<CelestialBodyComponent>().Type == CelestialType.Star)
                return current.Id;
            if (!entity.Has<OrbitComponent>()) return 0;
            current = entity.Get<OrbitComponent>().Parent;
        }
        return 0;
    }

    // --- Delete Asteroids ---

    private void HandleSmDeleteAsteroids(IFeatureContext context, CommandContext ctx)
    {
        // Removes only asteroids whose orbit parent is the selected star itself; asteroids
        // orbiting other bodies stay.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedStarId <= 0) return;

        var world = context.World;
        var asteroidIds = new System.Collections.Generic.List<long>();
        world.ForEach<CelestialBodyComponent, OrbitComponent>((EntityId id, ref CelestialBodyComponent body, ref OrbitComponent orbit) =>
        {
            if (body.Type == CelestialType.Asteroid && orbit.Parent.Id == state.SelectedStarId)
                asteroidIds.Add(id.Id);
        });
        // As in HandleSmDeleteStar, ids are collected first and destroyed only after the scan.
        foreach (var asteroidId in asteroidIds)
            world.DestroyEntity(new EntityId(asteroidId));

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    // --- Create Swarm ---

    private void HandleSmCreateSwarm(IFeatureContext context, CommandContext ctx)
    {
        // Only checks the mode and reloads the view; no entity or state field changes.
        if (!GuardSmMode(ctx)) return;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    // --- Create Habitable ---

    private void HandleSmCreateHabitable(IFeatureContext context, CommandContext ctx)
    {
        // Opens the create-system modal in habitable mode, with its filters, sorting, selection
        // and paging reset to defaults.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemModalVisible = true;
        state.CreateSystemIsHabitable = true;
        state.CreateSystemMinMass = string.Empty;
        state.CreateSystemIncludeExisting = false;
        state.CreateSystemSortMode = "name";
        state.CreateSystemSelectedSystemId = 0L;
        state.CreateSystemSelectedCatalogId = string.Empty;
        state.CreateSystemSearch = string.Empty;
        state.CreateSystemSortField = "name";
        state.CreateSystemSortAsc = true;
        state.CreateSystemCurrentPage = 1;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    // --- Modify Star ---

    private void HandleSmModifyStar(IFeatureContext context, CommandContext ctx)
    {
        // Puts the add-star modal into edit mode for the selected star and prefills its fields
        // from that star's components.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedStarId <= 0) return;
        var starEntity = context.World.GetEntity(new EntityId(state.SelectedStarId));
        if (starEntity is null || !starEntity.Has<CelestialBodyComponent>()) return;

        state.AddStarIsEditMode = true;
        state.AddStarEditEntityId = state.SelectedStarId;
        state.AddStarModalVisible = true;

        // The class id comes from the generated component first, then from the visuals component,
        // and otherwise is "core.g2_v".
        if (starEntity.Has<GeneratedSystemComponent>())
            state.AddStarSpectralClassId = starEntity.Get<GeneratedSystemComponent>().StellarClassId.ToString();
        else if (starEntity.Has<SystemViewVisualsComponent>())
            state.AddStarSpectralClassId = starEntity.Get<SystemViewVisualsComponent>().StellarClass.ToString();
        else
            state.AddStarSpectralClassId = "core.g2_v";

        if (starEntity.Has<OrbitComponent>())
        {
            var orbit = starEntity.Get<OrbitComponent>();
            // The distance is copied without conversion, while both angles are converted from
            // radians to degrees; e.g. an InitialAngle of π/2 shows as 90.
            state.AddStarOrbitAu = orbit.Distance.ToString("G", CultureInfo.InvariantCulture);
            state.AddStarBearing = (orbit.InitialAngle * 180 / Math.PI).ToString("G", CultureInfo.InvariantCulture);
            state.AddStarEccentricity = orbit.Eccentricity.ToString("G", CultureInfo.InvariantCulture);
            state.AddStarEccBearing = (orbit.ArgumentOfPerihelion * 180 / Math.PI).ToString("G", CultureInfo.InvariantCulture);
            state.AddStarOrbitTargetId = orbit.Parent.Id;
        }
        else
        {
            // A star with no orbit gets zeros and the primary system as its orbit target.
            state.AddStarOrbitAu = "0";
            state.AddStarBearing = "0";
            state.AddStarEccentricity = "0";
            state.AddStarEccBearing = "0";
            state.AddStarOrbitTargetId = state.SelectedSystemId;
        }

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    // --- Modify Body ---

    private void HandleSmModifyBody(IFeatureContext context, CommandContext ctx)
    {
        // Prefills the modify-body modal from the selected body's orbit, body and environment
        // components, using defaults for each missing component.
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (state.SelectedBodyId == EntityId.Invalid || state.SelectedSystemId <= 0) return;
        var body = FindSelectedBody(context.World, state);
        if (body is null) return;

        state.ModifyBodyModalVisible = true;

        if (body.Has<OrbitComponent>())
        {
            var orbit = body.Get<OrbitComponent>();
            // DistanceInKm marks a moon, and its distance is shown in km as stored. Other
            // distances are multiplied by 149,597,870.7 and divided by a million; e.g. 1.0 becomes
            // 149.5978707.
            state.ModifyBodyIsMoon = orbit.DistanceInKm;
            if (orbit.DistanceInKm)
                state.ModifyBodyDistance = orbit.Distance.ToString("G", CultureInfo.InvariantCulture);
            else
            {
                double distMillionKm = orbit.Distance * 149_597_870.7 / 1_000_000.0;
                state.ModifyBodyDistance = distMillionKm.ToString("G", CultureInfo.InvariantCulture);
            }
            state.ModifyBodyBearing = (orbit.InitialAngle * 180 / Math.PI).ToString("G", CultureInfo.InvariantCulture);
            state.ModifyBodyEccentricity = orbit.Eccentricity.ToString("G", CultureInfo.InvariantCulture);
        }
        else
        {
            state.ModifyBodyIsMoon = false;
            state.ModifyBodyDistance = "0";
            state.ModifyBodyBearing = "0";
            state.ModifyBodyEccentricity = "0";
        }

        if (body.Has<CelestialBodyComponent>())
        {
            var bodyComp = body.Get<CelestialBodyComponent>();
            state.ModifyBodyDiameter = (bodyComp.Radius * 2.0).ToString("G", CultureInfo.InvariantCulture);
            // Density is relative to Earth: mass in Earth masses divided by the cube of the radius
            // in Earth radii. A body with Earth's mass and radius gives 1, and one with Earth's
            // mass but twice its radius gives 0.125. A radius of zero or less gives 1 instead of a
            // division by zero.
            double density = bodyComp.Radius > 0
                ? (bodyComp.Mass / EarthMassKg) / Math.Pow(bodyComp.Radius / EarthRadiusKm, 3)
                : 1.0;
            state.ModifyBodyDensity = density.ToString("G", CultureInfo.InvariantCulture);
        }
        else
        {
            state.ModifyBodyDiameter = "0";
            state.ModifyBodyDensity = "1";
        }

        if (body.Has<BodyEnvironmentComponent>())
        {
            var env = body.Get<BodyEnvironmentComponent>();
            state.ModifyBodyHydroExtent = env.HydroExtent.ToString("G", CultureInfo.InvariantCulture);
            state.ModifyBodyAlbedo = env.Albedo.ToString("G", CultureInfo.InvariantCulture);
            state.ModifyBodyDayLength = env.DayLengthHours.ToString("G", CultureInfo.InvariantCulture);
            state.ModifyBodyRadiation = env.RadiationLevel.ToString("G", CultureInfo.InvariantCulture);
            state.ModifyBodyDustLevel = env.DustLevel.ToString("G", CultureInfo.InvariantCulture);
            // Terrain ids of 0 or below fall back to 1.
            state.ModifyBodyTerrainId = env.DominantTerrain > 0 ? env.DominantTerrain : 1;
        }
        else
        {
            state.ModifyBodyHydroExtent = "0";
            state.ModifyBodyAlbedo = "1";
            state.ModifyBodyDayLength = "24";
            state.ModifyBodyRadiation = "0";
            state.ModifyBodyDustLevel = "0";
            state.ModifyBodyTerrainId = 1;
        }

        state.ModifyBodySelectedGasId = "";
        state.ModifyBodyGasAmount = "";

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    /// <summary>
    /// Hides the modal; the edited fields stay in state until the next HandleSmModifyBody
    /// overwrites them.
    /// </summary>
    private void HandleSmModifyBodyCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.ModifyBodyModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }

    /// <summary>
    /// Stores one trimmed text field of the modify-body form, chosen by key. Values are kept
    /// unparsed, and a missing value becomes an empty string. An unknown key changes nothing but
    /// still reloads the view.
    /// </summary>
    private void HandleSmModifyBodySetField(IFeatureContext context, CommandContext ctx, object payload, string field)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var value = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? "";
        switch (field)
        {
            case "distance":      state.ModifyBodyDistance = value; break;
            case "diameter":      state.ModifyBodyDiameter = value; break;
            case "hydro":         state.ModifyBodyHydroExtent = value; break;
            case "albedo":        state.ModifyBodyAlbedo = value; break;
            case "density":       state.ModifyBodyDensity = value; break;
            case "day_length":    state.ModifyBodyDayLength = value; break;
            case "bearing":       state.ModifyBodyBearing = value; break;
            case "radiation":     state.ModifyBodyRadiation = value; break;
            case "dust":          state.ModifyBodyDustLevel = value; break;
            case "eccentricity":  state.ModifyBodyEccentricity = value; break;
        }
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.SystemInformation);
    }
}
