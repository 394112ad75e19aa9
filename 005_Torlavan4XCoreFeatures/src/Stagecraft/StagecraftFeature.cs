using System;
using System.IO;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Stagecraft.Verbs;

namespace Torlavan4X.Core.Features.Stagecraft;

/// <summary>
/// Stagecraft integration tier — singleton-root host for the action
/// registry, the fixture store, and the default verb set.
/// <para>
/// The feature class is the process singleton; scripts get
/// per-invocation <c>StageContext</c>s built by the caller
/// (e.g. StagecraftCommands) and handed in as arguments.
/// </para>
/// </summary>
[Feature(FeatureId)]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class StagecraftFeature : IFeature
{
    /// <summary>
    /// Shared by this class's Feature attribute and StagecraftCommands, tying the command surface
    /// to this feature.
    /// </summary>
    public const string FeatureId = "torlavan4x.core.stagecraft";

    /// Process-singleton registry. Created in OnEnable, cleared in
    /// OnDisable.
    public static StageActionRegistry Registry { get; private set; } = null!;

    /// Process-singleton fixture store. Created with its default
    /// location in OnEnable when nothing configured one earlier.
    public static FixtureStore Fixtures { get; set; } = null!;

    /// <summary>
    /// The registry is filled before it is published to the static, so readers never see a
    /// half-built one.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        var registry = new StageActionRegistry();
        RegisterBuiltInVerbs(registry);
        Registry = registry;
        // A store assigned before enable is kept. OnDisable leaves Fixtures in place, so it also
        // survives a disable/enable cycle.
        if (Fixtures == null)
        {
            Fixtures = new FixtureStore(null);
        }

        // Set after Registry and Fixtures are assigned, so RuntimeAccess reads populated values.
        StagecraftRuntime.Access = new RuntimeAccess();

        // Logged relative to the application base directory to keep the message short.
        var relative = Path.GetRelativePath(AppContext.BaseDirectory, Fixtures.DirectoryPath);
        context.Logger.Debug("Stagecraft", $"Stagecraft feature enabled ({registry.All().Count} verbs registered). Fixtures: {relative}");
    }

    /// <summary>
    /// After this, Invoke reports every verb as unknown and CreateStageContext throws. The fixture
    /// store is left alone.
    /// </summary>
    public void OnDisable()
    {
        if (Registry != null)
        {
            Registry.Clear();
            Registry = null!;
        }
        StagecraftRuntime.Access = null;
    }

    /// <summary>
    /// Creates a fresh <see cref="WorldLookup"/> bound to the
    /// supplied world.
    /// </summary>
    public static WorldLookup CreateLookup(IWorld world)
    {
        return new WorldLookup(world);
    }

    /// <summary>
    /// The verb names these register under must match the strings the wrappers in
    /// StagecraftCommands pass to Dispatch.
    /// </summary>
    private static void RegisterBuiltInVerbs(StageActionRegistry registry)
    {
        registry.Register(new SpawnFleetVerb());
        registry.Register(new SpawnShipVerb());
        registry.Register(new SpawnFromBlueprintVerb());
        registry.Register(new DestroyVerb());
        registry.Register(new LookupVerb());
        registry.Register(new DescribeVerb());
        registry.Register(new ExternalSystemsQueryVerb());
        registry.Register(new ExternalSystemDetailVerb());
        registry.Register(new ExternalFleetMoveVerb());
        registry.Register(new ExternalFleetCreateTaskVerb());
        registry.Register(new ExternalProductionQueueVerb());
        registry.Register(new ExternalResearchSetVerb());
        registry.Register(new AdvanceTimeVerb());
        registry.Register(new SetStockpileVerb());
        registry.Register(new SetWealthVerb());
        registry.Register(new GrantTechnologyVerb());
        registry.Register(new TeleportVerb());

        registry.Register(new SaveFixtureVerb());
        registry.Register(new LoadFixtureVerb());
        registry.Register(new ListFixturesVerb());
        registry.Register(new SnapshotVerb());
        registry.Register(new RestoreVerb());
        registry.Register(new ResetVerb());

        registry.Register(new InspectResearchVerb());
        registry.Register(new InspectNprVerb());
        registry.Register(new InspectSurveyVerb());
        registry.Register(new SetRelationVerb());
        registry.Register(new ImportAuroraVerb());
        registry.Register(new ExportAuroraIrVerb());
        registry.Register(new SpawnNprVerb());
    }

    /// <summary>
    /// Builds a fresh <see cref="StageContext"/> for one script
    /// invocation, with a fresh <see cref="WorldLookup"/>; the game
    /// time and services are supplied by the caller.
    /// </summary>
    public static StageContext CreateStageContext(IFeatureContext featureContext, GameTime gameTime, IServiceProvider services)
    {
        // A disabled feature surfaces as InvalidOperationException, which Invoke converts into a
        // failure result.
        if (Registry == null)
        {
            throw new InvalidOperationException("Stagecraft feature is not enabled; cannot build a StageContext.");
        }

        return new StageContext(
            featureContext.World,
            CreateLookup(featureContext.World),
            featureContext.Registry,
            featureContext.Catalog,
            featureContext.Logger,
            gameTime,
            services,
            Fixtures);
    }

    /// <summary>
    /// Reads the world's GameTimeComponent and returns it as a
    /// <see cref="GameTime"/> value. If no GameTime entity exists,
    /// returns a zero GameTime.
    /// </summary>
    public static GameTime ReadGameTime(IWorld world)
    {
        // With several clock entities the last one visited wins. With none, both values stay 0.
        var totalTime = 0d;
        var speedFactor = 0d;
        world.ForEach((EntityId _, ref GameTimeComponent clock) =>
        {
            totalTime = clock.TotalTime;
            speedFactor = clock.SpeedFactor;
        });
        // The middle GameTime argument is always 0 here.
        return new GameTime(totalTime, 0, speedFactor);
    }

    /// <summary>
    /// The runtime seam that exposes the registry and fixture store
    /// through <see cref="StagecraftRuntime"/>.
    /// </summary>
    private sealed class RuntimeAccess : IStagecraftRuntimeAccess
    {
        /// <summary>
        /// Both properties read the statics on every access, so they follow enable and disable
        /// without being rebuilt.
        /// </summary>
        public IStageActionRegistry Registry => StagecraftFeature.Registry;
        public IFixtureStore? Fixtures => StagecraftFeature.Fixtures;
    }
}
