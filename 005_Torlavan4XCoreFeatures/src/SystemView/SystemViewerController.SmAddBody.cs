/*
 * Handles confirmation of the add-body modal for one connection's system viewer session. It checks
 * the selected star, parses the requested body type from the session's form fields, and creates
 * orbiting entities under that star. Asteroid and comet types branch to their own creators. Other
 * types produce a single body with generated size, mass, eccentricity and orbit, optionally
 * followed by moons and trojans. Each entity created here gets celestial, dimension, position,
 * orbit, name, replication and generated-body components, plus visuals copied from its parent when
 * the parent has them, and then environment generation. Each creating path ends by hiding the
 * modal and reloading the viewer in Replace mode.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Systems;
using System;
using System.Globalization;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Entry point for the modal's confirm command; every failed check returns silently, leaving
    /// the modal open and the world unchanged.
    /// </summary>
    private void HandleSmAddBodyConfirm(
        IFeatureContext context,
        CommandContext ctx)
    {
        // Nothing happens unless GuardSmMode accepts the command, and that check runs before the
        // session state is fetched.
        if (!GuardSmMode(ctx))
            return;

        // Selections and form fields are read from the session state looked up by this
        // connection's id.
        SystemViewerSessionState state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);

        // Zero or negative ids mean nothing is selected; the system id is only checked here, while
        // the star id drives everything below.
        if (state.SelectedSystemId <= 0 || state.SelectedStarId <= 0)
            return;

        IWorld world = context.World;

        IEntityRef? starEntity = world.GetEntity(new EntityId(state.SelectedStarId, 0));
        // The star needs a CelestialBodyComponent because its Mass feeds every orbital period
        // computed below.
        if (starEntity is null || !starEntity.Has<CelestialBodyComponent>())
            return;

        // Enum.TryParse is case-sensitive here and also accepts numeric strings; any text that
        // fails to parse ends the command.
        if (!Enum.TryParse<CelestialType>(state.AddBodyBodyType, out CelestialType bodyType))
            return;

        bool isAsteroidBelt = bodyType == CelestialType.Asteroid;
        bool isComet = bodyType == CelestialType.Comet;

        // These branches return immediately because each creator hides the modal and reloads the
        // viewer itself.
        if (isAsteroidBelt)
        {
            CreateAsteroidBelt(context, ctx, state, world, starEntity);
            return;
        }
        if (isComet)
        {
            CreateComet(context, ctx, state, world, starEntity);
            return;
        }

        double orbitDistanceInAu;
        // Invariant culture means "5.5" parses the same on every machine locale; zero, negative,
        // empty or unparseable input falls back to a random value.
        if (double.TryParse(state.AddBodyOrbitDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) && dist > 0)
        {
            orbitDistanceInAu = dist;
        }
        else
        {
            // The upper bound of Next is exclusive, so the fallback is a whole number from 50 to
            // 4999.
            orbitDistanceInAu = Random.Shared.Next(50, 5000);
        }

        // User input and the random fallback are both divided by 149.6 before being stored as the
        // orbit distance, so 748 becomes 5.0 and the fallback range 50..4999 becomes about
        // 0.33..33.4. The stored value is in AU, the unit the orbit and period helpers receive for
        // a planet.
        double orbitDistance = orbitDistanceInAu / 149.6;

        // Only Mass is read through this ref.
        ref CelestialBodyComponent parentBody = ref starEntity.Get<CelestialBodyComponent>();
        // A star without a position is treated as sitting at a default-constructed
        // PositionComponent.
        PositionComponent parentPos = starEntity.Has<PositionComponent>() ? starEntity.Get<PositionComponent>() : new PositionComponent();

        (double diameterInKm, double massInKg) = GenerateBodyProperties(bodyType);
        // Eccentricity depends on the body type; for example, a gas giant draws from 0.01 to 0.09.
        double eccentricity = GenerateEccentricity(bodyType);
        // The start angle and perihelion direction are each drawn uniformly from 0 up to 2π
        // radians.
        double initialAngle = Random.Shared.NextDouble() * 2.0 * Math.PI;
        double argPeri = Random.Shared.NextDouble() * 2.0 * Math.PI;

        (double posX, double posY) = OrbitalMath.ComputePosition(orbitDistance, eccentricity, argPeri, initialAngle);

        // The period uses the AU-scale distance and the star's mass, the same pair the asteroid
        // and comet paths pass.
        double orbitalPeriodSeconds = CalculateOrbitalPeriodSeconds(orbitDistance, parentBody.Mass);

        IEntityRef body = world.CreateEntity();

        body.Set(new CelestialBodyComponent
        {
            Type = bodyType,
            Mass = massInKg,
            Radius = diameterInKm
        });

        // DiameterInKm receives twice the value stored as Radius above.
        body.Set(new DimensionsComponent
        {
            DiameterInKm = diameterInKm * 2.0
        });

        // OrbitalMath returns an offset from the parent, so the star's position is added before
        // narrowing to float.
        body.Set(new PositionComponent
        {
            X = parentPos.X + (float)posX,
            Y = parentPos.Y + (float)posY
        });

        // DistanceInKm is false for bodies placed around a star; GenerateTrojansForBody reads this
        // flag to pick a period formula.
        body.Set(new OrbitComponent
        {
            Parent = new EntityId(state.SelectedStarId, 0),
            Distance = (float)orbitDistance,
            OrbitalPeriod = orbitalPeriodSeconds,
            InitialAngle = initialAngle,
            Eccentricity = (float)eccentricity,
            ArgumentOfPerihelion = argPeri,
            DistanceInKm = false
        });

        // The number in the name comes from counting bodies already registered as orbiting this
        // star.
        string bodyName = GenerateBodyName(world, state.SelectedStarId, bodyType);
        body.Set(new MetadataComponent
        {
            Name = (FixedString32)bodyName
        });

        body.Set(new ReplicationGroup { GroupId = 0 });

        // The family picks the mineral profile; Planet and DwarfPlanet both map to RockyBody.
        GeneratedBodyFamily family = MapCelestialTypeToFamily(bodyType);

        body.Set(new GeneratedBodyComponent
        {
            Family = family,
            MineralProfileId = ResolveMineralProfile(family)
        });

        // Visuals are copied only when the star has them, so the body joins the star's
        // SystemEntityId.
        if (starEntity.Has<SystemViewVisualsComponent>())
        {
            SystemViewVisualsComponent parentVisuals = starEntity.Get<SystemViewVisualsComponent>();

            body.Set(new SystemViewVisualsComponent
            {
                SystemEntityId = parentVisuals.SystemEntityId,
            });
        }

        GenerateBodyEnvironment(context, body, starEntity);

        // Moons are placed around the body's absolute position, computed with the same expression
        // used for its PositionComponent.
        if (state.AddBodyGenerateMoons)
            GenerateMoonsForBody(context, state, body, bodyType, diameterInKm, parentPos.X + (float)posX, parentPos.Y + (float)posY, starEntity);

        // Trojans are added only for gas giants and superjovians, even when the trojan option is
        // ticked for other types.
        bool isOuterSystemBody = bodyType is CelestialType.GasGiant or CelestialType.Superjovian;

        if (state.AddBodyGenerateTrojans && isOuterSystemBody)
            GenerateTrojansForBody(context, body, state, parentPos.X + (float)posX, parentPos.Y + (float)posY, starEntity);

        // The modal is hidden only after a successful creation, so every early return above leaves
        // it visible.
        state.AddBodyModalVisible = false;

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Spreads a band of small asteroids around the star. The band's centre, width and count come
    /// from form fields, with random fallbacks, and the method ends by closing the modal and
    /// reloading the viewer.
    /// </summary>
    private void CreateAsteroidBelt(
        IFeatureContext context,
        CommandContext ctx,
        SystemViewerSessionState state,
        IWorld world,
        IEntityRef starEntity)
    {
        ref CelestialBodyComponent parentStar = ref starEntity.Get<CelestialBodyComponent>();
        PositionComponent parentPos = starEntity.Has<PositionComponent>() ? starEntity.Get<PositionComponent>() : new PositionComponent();

        double beltCenterAu;
        if (double.TryParse(state.AddBodyOrbitDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) && dist > 0)
        {
            beltCenterAu = dist;
        }
        else
        {
            // The fallback of 200 to 599 becomes roughly 1.34 to 4.0 after the division below.
            beltCenterAu = Random.Shared.Next(200, 600);
        }

        double beltCenter = beltCenterAu / 149.6;

        double beltWidthAu;
        if (double.TryParse(state.AddBodyBeltWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) && width > 0)
        {
            beltWidthAu = width;
        }
        else
        {
            // The fallback width is 50 to 299, which is roughly 0.33 to 2.0 after division.
            beltWidthAu = Random.Shared.Next(50, 300);
        }

        double beltWidth = beltWidthAu / 149.6;

        int numAsteroids;
        if (int.TryParse(state.AddBodyNumAsteroids, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num) && num > 0)
        {
            numAsteroids = num;
        }
        else
        {
            // The fallback count is 20 to 99 asteroids.
            numAsteroids = Random.Shared.Next(20, 100);
        }
        // User input is also capped, so a request for 10000 creates 500.
        numAsteroids = Math.Clamp(numAsteroids, 1, 500);

        for (int i = 0; i < numAsteroids; i++)
        {
            // Stratified jitter places asteroid i in the slice from i/n up to (i+1)/n, spreading t
            // evenly over 0 to 1 with no clumping.
            double t = (i + Random.Shared.NextDouble()) / numAsteroids;
            // Maps t onto centre ± width/2; with centre 2.0, width 1.0 and n=4, asteroid 0 lands
            // between 1.5 and 1.75.
            double distance = beltCenter + ((t - 0.5) * beltWidth);
            // A belt reaching the star would give zero or negative distances, so those asteroids
            // are moved to 0.01 to 0.11 instead.
            if (distance <= 0.01)
                distance = 0.01 + (Random.Shared.NextDouble() * 0.1);

            double diameterInKm = Lerp(1.0, 500.0, Random.Shared.NextDouble());
            // Mass grows with diameter cubed; a 100 km asteroid gets 1e6 × 3.1e10 = 3.1e16 kg.
            double massInKg = diameterInKm * diameterInKm * diameterInKm * 3.1e10;

            // Belt asteroids use their own 0 to 0.12 eccentricity range rather than
            // GenerateEccentricity.
            double eccentricity = Lerp(0.0, 0.12, Random.Shared.NextDouble());
            double initialAngle = Random.Shared.NextDouble() * 2.0 * Math.PI;
            double argPeri = Random.Shared.NextDouble() * 2.0 * Math.PI;

            (double posX, double posY) = OrbitalMath.ComputePosition(distance, eccentricity, argPeri, initialAngle);

            double orbitalPeriodSeconds = CalculateOrbitalPeriodSeconds(distance, parentStar.Mass);

            IEntityRef asteroid = world.CreateEntity();

            asteroid.Set(new CelestialBodyComponent
            {
                Type = CelestialType.Asteroid,
                Mass = massInKg,
                Radius = diameterInKm
            });

            asteroid.Set(new DimensionsComponent
            {
                DiameterInKm = diameterInKm * 2.0
            });

            asteroid.Set(new PositionComponent
            {
                X = parentPos.X + (float)posX,
                Y = parentPos.Y + (float)posY
            });

            asteroid.Set(new OrbitComponent
            {
                Parent = new EntityId(state.SelectedStarId, 0),
                Distance = (float)distance,
                OrbitalPeriod = orbitalPeriodSeconds,
                InitialAngle = initialAngle,
                Eccentricity = (float)eccentricity,
                ArgumentOfPerihelion = argPeri,
                DistanceInKm = false
            });

            // Each asteroid gets its own counted name, using the Ast prefix.
            string bodyName = GenerateBodyName(world, state.SelectedStarId, CelestialType.Asteroid);
            asteroid.Set(new MetadataComponent
            {
                Name = (FixedString32)bodyName
            });

            asteroid.Set(new ReplicationGroup { GroupId = 0 });

            asteroid.Set(new GeneratedBodyComponent
            {
                Family = GeneratedBodyFamily.Asteroid,
                MineralProfileId = (FixedString32)"core.asteroid"
            });

            if (starEntity.Has<SystemViewVisualsComponent>())
            {
                SystemViewVisualsComponent parentVisuals = starEntity.Get<SystemViewVisualsComponent>();

                asteroid.Set(new SystemViewVisualsComponent
                {
                    SystemEntityId = parentVisuals.SystemEntityId,
                });
            }

            // Environment generation runs once per asteroid, after all its components are set.
            GenerateBodyEnvironment(context, asteroid, starEntity);
        }

        // The modal is hidden once, after the whole belt has been created.
        state.AddBodyModalVisible = false;

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Creates one comet on a strongly eccentric orbit around the star. It can start from a
    /// separate distance, and the method ends by closing the modal and reloading the viewer.
    /// </summary>
    private void CreateComet(
        IFeatureContext context,
        CommandContext ctx,
        SystemViewerSessionState state,
        IWorld world,
        IEntityRef starEntity)
    {
        ref CelestialBodyComponent parentStar = ref starEntity.Get<CelestialBodyComponent>();
        PositionComponent parentPos = starEntity.Has<PositionComponent>() ? starEntity.Get<PositionComponent>() : new PositionComponent();

        double orbitDistanceAu;
        if (double.TryParse(state.AddBodyOrbitDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) && dist > 0)
        {
            orbitDistanceAu = dist;
        }
        else
        {
            // Without valid input the comet distance defaults to 100, which is about 0.67 after
            // division.
            orbitDistanceAu = 100;
        }

        double orbitDistance = orbitDistanceAu / 149.6;

        double startDistance;
        // A valid start distance replaces the orbit distance for the position, the stored Distance
        // and the period; orbitDistance only serves as this field's fallback.
        if (double.TryParse(state.AddBodyCometStartDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out double startDist) && startDist > 0)
        {
            startDistance = startDist / 149.6;
        }
        else
        {
            startDistance = orbitDistance;
        }

        double diameterInKm = Lerp(8.0, 45.0, Random.Shared.NextDouble());
        // Diameters from 8 to 45 use a lower mass factor than asteroids; for example, 20 gives
        // 8000 × 6.5e9 = 5.2e13 kg.
        double massInKg = diameterInKm * diameterInKm * diameterInKm * 6.5e9;

        // This range of 0.4 to 0.97 is independent of the comet range in GenerateEccentricity,
        // which this path does not call.
        double eccentricity = Lerp(0.4, 0.97, Random.Shared.NextDouble());
        double initialAngle = Random.Shared.NextDouble() * 2.0 * Math.PI;
        double argPeri = Random.Shared.NextDouble() * 2.0 * Math.PI;

        (double posX, double posY) = OrbitalMath.ComputePosition(startDistance, eccentricity, argPeri, initialAngle);

        // The period comes from the start distance, not from orbitDistance.
        double orbitalPeriodSeconds = CalculateOrbitalPeriodSeconds(startDistance, parentStar.Mass);

        IEntityRef comet = world.CreateEntity();

        comet.Set(new CelestialBodyComponent
        {
            Type = CelestialType.Comet,
            Mass = massInKg,
            Radius = diameterInKm
        });

        comet.Set(new DimensionsComponent
        {
            DiameterInKm = diameterInKm * 2.0
        });

        comet.Set(new PositionComponent
        {
            X = parentPos.X + (float)posX,
            Y = parentPos.Y + (float)posY
        });

        comet.Set(new OrbitComponent
        {
            Parent = new EntityId(state.SelectedStarId, 0),
            Distance = (float)startDistance,
            OrbitalPeriod = orbitalPeriodSeconds,
            InitialAngle = initialAngle,
            Eccentricity = (float)eccentricity,
            ArgumentOfPerihelion = argPeri,
            DistanceInKm = false
        });

        string bodyName = GenerateBodyName(world, state.SelectedStarId, CelestialType.Comet);
        comet.Set(new MetadataComponent
        {
            Name = (FixedString32)bodyName
        });

        comet.Set(new ReplicationGroup { GroupId = 0 });

        comet.Set(new GeneratedBodyComponent
        {
            Family = GeneratedBodyFamily.Comet,
            MineralProfileId = (FixedString32)"core.comet"
        });

        if (starEntity.Has<SystemViewVisualsComponent>())
        {
            SystemViewVisualsComponent parentVisuals = starEntity.Get<SystemViewVisualsComponent>();

            comet.Set(new SystemViewVisualsComponent
            {
                SystemEntityId = parentVisuals.SystemEntityId,
            });
        }

        GenerateBodyEnvironment(context, comet, starEntity);

        state.AddBodyModalVisible = false;

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Places trojan asteroids near the leading and trailing 60° points of a body's orbit. They
    /// share that body's orbit distance and its parent, so they orbit the star, not the body.
    /// </summary>
    private void GenerateTrojansForBody(
        IFeatureContext context,
        IEntityRef parentBody,
        SystemViewerSessionState state,
        float parentX,
        float parentY,
        IEntityRef starEntity)
    {
        int numTrojans;
        if (int.TryParse(state.AddBodyNumTrojans, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num) && num > 0)
        {
            numTrojans = num;
        }
        else
        {
            // The fallback count is 3 to 19, and any count is then clamped to 1 to 100.
            numTrojans = Random.Shared.Next(3, 20);
        }

        numTrojans = Math.Clamp(numTrojans, 1, 100);

        // Trojan names are based on the parent body's name, or on "Body" when it has none.
        string parentName = parentBody.Has<MetadataComponent>() ? parentBody.Get<MetadataComponent>().Name.ToString() : "Body";
        IWorld world = context.World;

        for (int i = 0; i < numTrojans; i++)
        {
            double diameterInKm = Lerp(1.0, 200.0, Random.Shared.NextDouble());
            double massInKg = diameterInKm * diameterInKm * diameterInKm * 3.1e10;

            // Even indices lead at +60° and odd ones trail at −60°, each jittered within ±2.5°;
            // i=1 with a draw of 0.2 gives −60 + 1 − 2.5 = −61.5°.
            double offsetDeg = ((i % 2 == 0) ? 60.0 : -60.0) + (Random.Shared.NextDouble() * 5.0) - 2.5;

            // The parent must already have an OrbitComponent, as the confirm handler sets one
            // before calling this.
            ref OrbitComponent parentOrbit = ref parentBody.Get<OrbitComponent>();
            // Offsets are measured from the parent's starting angle, so the trojans lead and trail
            // the parent's initial position.
            double angle = parentOrbit.InitialAngle + (offsetDeg * Math.PI / 180.0);
            float distance = parentOrbit.Distance;

            (double posX, double posY) = OrbitalMath.ComputePosition(distance, 0.0, 0.0, angle, parentOrbit.DistanceInKm);

            // Trojan positions are offsets from the star, because the parent's orbit is centred on
            // it.
            PositionComponent starPos = starEntity.Has<PositionComponent>() ? starEntity.Get<PositionComponent>() : new PositionComponent();

            IEntityRef trojan = world.CreateEntity();

            trojan.Set(new CelestialBodyComponent
            {
                Type = CelestialType.Asteroid,
                Mass = massInKg,
                Radius = diameterInKm
            });

            trojan.Set(new DimensionsComponent
            {
                DiameterInKm = diameterInKm * 2.0
            });

            trojan.Set(new PositionComponent
            {
                X = starPos.X + (float)posX,
                Y = starPos.Y + (float)posY
            });

            // The Sun-mass fallback applies only to stars without a CelestialBodyComponent; stars
            // reaching here from the confirm handler have already passed that check.
            double parentMass = starEntity.Has<CelestialBodyComponent>()
                ? starEntity.Get<CelestialBodyComponent>().Mass
                : 1.989e30;

            // The parent's DistanceInKm flag selects the moon period formula for kilometre
            // distances and the planet formula otherwise; both receive the same distance.
            double trojanPeriod = parentOrbit.DistanceInKm
                ? CalculateMoonOrbitalPeriodSeconds(parentOrbit.Distance, parentMass)
                : CalculateOrbitalPeriodSeconds(distance, parentMass);

            // Trojan orbits are circular, and ArgumentOfPerihelion keeps its default value.
            trojan.Set(new OrbitComponent
            {
                Parent = parentOrbit.Parent,
                Distance = distance,
                OrbitalPeriod = trojanPeriod,
                InitialAngle = angle,
                Eccentricity = 0f,
                DistanceInKm = parentOrbit.DistanceInKm
            });

            // Names are numbered from 1 in creation order, for example "X-Trojan1", "X-Trojan2".
            string trojanName = $"{parentName}-Trojan{i + 1}";
            trojan.Set(new MetadataComponent
            {
                Name = (FixedString32)trojanName
            });

            trojan.Set(new ReplicationGroup { GroupId = 0 });

            trojan.Set(new GeneratedBodyComponent
            {
                Family = GeneratedBodyFamily.Asteroid,
                MineralProfileId = (FixedString32)"core.asteroid"
            });

            // Unlike the other creators, visuals are copied from the parent body rather than from
            // the star.
            if (parentBody.Has<SystemViewVisualsComponent>())
            {
                SystemViewVisualsComponent parentVisuals = parentBody.Get<SystemViewVisualsComponent>();

                trojan.Set(new SystemViewVisualsComponent
                {
                    SystemEntityId = parentVisuals.SystemEntityId,
                });
            }

            GenerateBodyEnvironment(context, trojan, starEntity);
        }
    }

    /// <summary>
    /// Draws a diameter from a range chosen by the body's family, then derives mass as diameter
    /// cubed times a per-family factor. For example, a rocky body of 5000 gets 1.25e11 × 2.3e13 ≈
    /// 2.9e24 kg, and a gas giant of 50000 gets 1.25e14 × 5.2e12 = 6.5e26 kg.
    /// </summary>
    private static (double diameterInKm, double massInKg) GenerateBodyProperties(CelestialType bodyType)
    {
        GeneratedBodyFamily family = MapCelestialTypeToFamily(bodyType);

        double diameterInKm = family switch
        {
            GeneratedBodyFamily.RockyBody => Lerp(1000.0, 7200.0, Random.Shared.NextDouble()),
            GeneratedBodyFamily.GasGiant => Lerp(34000.0, 74000.0, Random.Shared.NextDouble()),
            GeneratedBodyFamily.Superjovian => Lerp(76000.0, 118000.0, Random.Shared.NextDouble()),
            GeneratedBodyFamily.Asteroid => Lerp(180.0, 1000.0, Random.Shared.NextDouble()),
            GeneratedBodyFamily.Comet => Lerp(8.0, 45.0, Random.Shared.NextDouble()),
            _ => Lerp(1000.0, 7000.0, Random.Shared.NextDouble()),
        };

        double cube = diameterInKm * diameterInKm * diameterInKm;

        double massInKg = family switch
        {
            GeneratedBodyFamily.RockyBody => cube * 2.3e13,
            GeneratedBodyFamily.GasGiant or GeneratedBodyFamily.Superjovian => cube * 5.2e12,
            GeneratedBodyFamily.Asteroid => cube * 3.1e10,
            GeneratedBodyFamily.Comet => cube * 6.5e9,
            _ => cube * 2.3e13,
        };

        return (diameterInKm, massInKg);
    }

    /// <summary>
    /// Draws eccentricity from a range chosen directly by CelestialType; types not listed,
    /// including Planet and DwarfPlanet, use 0 to 0.12.
    /// </summary>
    private static double GenerateEccentricity(CelestialType bodyType)
    {
        return bodyType switch
        {
            CelestialType.Comet => Lerp(0.15, 0.55, Random.Shared.NextDouble()),
            CelestialType.Asteroid => Lerp(0.02, 0.16, Random.Shared.NextDouble()),
            CelestialType.GasGiant or CelestialType.Superjovian => Lerp(0.01, 0.09, Random.Shared.NextDouble()),
            _ => Lerp(0.0, 0.12, Random.Shared.NextDouble()),
        };
    }

    /// <summary>
    /// Types not listed fall back to RockyBody, so they receive rocky sizes, masses and mineral
    /// profiles.
    /// </summary>
    private static GeneratedBodyFamily MapCelestialTypeToFamily(CelestialType bodyType)
    {
        return bodyType switch
        {
            CelestialType.Planet => GeneratedBodyFamily.RockyBody,
            CelestialType.DwarfPlanet => GeneratedBodyFamily.RockyBody,
            CelestialType.GasGiant => GeneratedBodyFamily.GasGiant,
            CelestialType.Superjovian => GeneratedBodyFamily.Superjovian,
            CelestialType.Asteroid => GeneratedBodyFamily.Asteroid,
            CelestialType.Comet => GeneratedBodyFamily.Comet,
            _ => GeneratedBodyFamily.RockyBody,
        };
    }

    /// <summary>
    /// RockyBody and any other unlisted family resolve to the standard rocky profile.
    /// </summary>
    private static FixedString32 ResolveMineralProfile(GeneratedBodyFamily family)
    {
        return family switch
        {
            GeneratedBodyFamily.GasGiant or GeneratedBodyFamily.Superjovian => (FixedString32)"core.gas_giant",
            GeneratedBodyFamily.Asteroid => (FixedString32)"core.asteroid",
            GeneratedBodyFamily.Comet => (FixedString32)"core.comet",
            _ => (FixedString32)"core.standard_rocky",
        };
    }

    /// <summary>
    /// Builds a name of the form starName-prefixN, using "Star" plus the id when the star is
    /// missing or unnamed. N is one more than the number of bodies orbiting the star, counted
    /// across all types.
    /// </summary>
    private static string GenerateBodyName(IWorld world, long starId, CelestialType bodyType)
    {
        IEntityRef? star = world.GetEntity(new EntityId(starId, 0));
        string starName = star is not null && star.Has<MetadataComponent>()
             ? star.Get<MetadataComponent>().Name.ToString()
             : $"Star {starId}";

        string prefix = bodyType switch
        {
            CelestialType.Asteroid => "Ast",
            CelestialType.Comet => "Comet",
            _ => "BP",
        };

        int existingCount = 0;
        // Only entities with both an orbit and a celestial body component are counted, so moons
        // orbiting planets do not raise the number.
        world.ForEach<OrbitComponent, CelestialBodyComponent>((EntityId entityId, ref OrbitComponent orbit, ref CelestialBodyComponent body) =>
        {
            // Only the Value part of the parent id is compared with starId.
            if (orbit.Parent.Value == starId)
            {
                existingCount++;
            }
        });

        // The count is shared across prefixes; with four bodies already orbiting, a new comet is
        // named starName-Comet5.
        return $"{starName}-{prefix}{existingCount + 1}";
    }
}
