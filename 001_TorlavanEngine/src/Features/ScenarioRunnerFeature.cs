/*
 * Runs configured IScenario implementations once, when the first GameStartedEvent arrives after
 * the feature is enabled. On that event it reads scenario names from the Core config section: the
 * key "Scenarios" plus the keys "Scenarios:0" through "Scenarios:9". Each name is resolved to a
 * concrete IScenario type by reflection over the loaded assemblies. An instance is created and run
 * with a context that bundles the event's world with the feature context's registry, catalog,
 * assets and logger. Missing types and failing scenarios are logged, and the remaining names still
 * run.
 */
using System;
using System.Linq;
using System.Threading;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Assets;
using Torlavan.Api.Data;

namespace Torlavan.Engine.Features
{
    [FeatureAttribute("core.scenarios")]
    public class ScenarioRunnerFeature : IFeature
    {
        private IFeatureContext _context = null!;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange on the first GameStartedEvent; it is never reset, so
        /// later starts run nothing.
        /// </summary>
        private int _ranOnce;

        public void OnEnable(IFeatureContext context)
        {
            _context = context;

            // Listen to GameStartedEvent to run scenarios at the correct time against an active game world.
            _context.Events.Subscribe<GameStartedEvent>(OnGameStarted);

            _context.Logger.Debug("Scenarios", "ScenarioRunnerFeature enabled. Listening for GameStarted.");
        }

        public void OnDisable()
        {
        }

        private void OnGameStarted(GameStartedEvent evt)
        {
            // The atomic swap lets exactly one event handler get past this point, even if two
            // events are published at the same time.
            if (Interlocked.Exchange(ref _ranOnce, 1) == 1)
                return;

            // A case-insensitive match of core.lifecycle.driver against this value skips all
            // scenarios for this run, and the run-once flag stays set.
            if (string.Equals(_context.Config.Get<string>("Core", "core.lifecycle.driver"), "torlavan4x.core.driver", StringComparison.OrdinalIgnoreCase))
            {
                _context.Logger.Debug("Scenarios", "Skipping configured scenarios: core driver is configured.");
                return;
            }

            var singleScenarioList = _context.Config.GetSection<string[]>("Core:Scenarios");
            var scenariosToRun = singleScenarioList ?? Array.Empty<string>();

            var legacyScenarioList = new System.Collections.Generic.List<string>();
            // Single and indexed values are collected in order. For example, Scenarios = "A" and
            // Scenarios:1 = "B" give the list [A, B], and empty or missing keys are skipped.
            var single = _context.Config.Get<string>("Core", "Scenarios");
            if (!string.IsNullOrEmpty(single))
                legacyScenarioList.Add(single);

            // Only indexes 0 to 9 are probed, so an entry at Scenarios:10 or above is never read.
            for (int i = 0; i < 10; i++)
            {
                var item = _context.Config.Get<string>("Core", $"Scenarios:{i}");
                if (!string.IsNullOrEmpty(item))
                    legacyScenarioList.Add(item);
            }

            if (legacyScenarioList.Count == 0)
                return;

            _context.Logger.Info("Scenarios", $"Found {legacyScenarioList.Count} configured Scenarios: {string.Join(", ", legacyScenarioList)}");

            // Scenarios run one after another on the event thread, in the order they were
            // collected.
            foreach (var scenarioId in legacyScenarioList)
            {
                RunScenario(scenarioId, evt.World);
            }
        }

        private void RunScenario(string scenarioId, IWorld world)
        {
            // Find the type
            var type = FindScenarioType(scenarioId);
            if (type != null)
            {
                // FindScenarioType only returns concrete IScenario types, and the cast guards the
                // call to Run.
                if (Activator.CreateInstance(type) is IScenario scenario)
                {
                    _context.Logger.Info("Scenarios", $"Running Scenario: {scenarioId}");
                    try
                    {
                        // A new context is built for each scenario, and the world comes from the
                        // GameStartedEvent rather than from the feature context.
                        var scenarioContext = new ScenarioContext(
                            world,
                            _context.Registry,
                            _context.Catalog,
                            _context.Assets,
                            _context.Logger
                        );

                        scenario.Run(scenarioContext);
                        _context.Logger.Info("Scenarios", $"Scenario execution completed.");
                    }
                    catch (Exception ex)
                    {
                        _context.Logger.Error("Scenarios", $"Failed to run scenario {scenarioId}: {ex.Message}");
                        _context.Logger.LogException("Scenarios", ex);
                    }
                }
            }
            else
            {
                _context.Logger.Log("Scenarios", LogLevel.Warning, $"Could not find scenario type with name: {scenarioId}" + "Scenario or " + scenarioId);
            }
        }

        /// <summary>
        /// Resolves a name in two passes and returns null when neither pass finds a match.
        /// </summary>
        private Type? FindScenarioType(string scenarioId)
        {
            // 1. Try exact name
            var type = Type.GetType(scenarioId, throwOnError: false, ignoreCase: true);
            // Type.GetType with ignoreCase succeeds only for a name it can resolve directly, such
            // as an assembly-qualified name. Interfaces and abstract types are rejected so
            // Activator can build the result.
            if (type != null && typeof(IScenario).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
                return type;

            // 2. Try matching full name, or name + "Scenario"
            var possibleNames = new[] { scenarioId, scenarioId + "Scenario" };

            // The scan follows the AppDomain's assembly order and returns the first match. For
            // example, "combat" matches a class whose simple name is CombatScenario, because the
            // "Scenario" suffix is tried and case is ignored.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type?[] types;
                // ReflectionTypeLoadException still carries the types that did load, with nulls
                // for the failures, hence the null check below.
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (var t in types)
                {
                    if (t != null && typeof(IScenario).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                    {
                        if (possibleNames.Contains(t.FullName, StringComparer.OrdinalIgnoreCase) ||
                            possibleNames.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            return t;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Immutable holder handing the five services to IScenario.Run.
        /// </summary>
        private class ScenarioContext : IScenarioContext
        {
            public IWorld World { get; } 
            public IGameRegistry Registry { get; }
            public ICatalog Catalog { get; }
            public IAssetManager Assets { get; }
            public IGameLogger Logger { get; }

            public ScenarioContext(IWorld world, IGameRegistry registry, ICatalog catalog, IAssetManager assets, IGameLogger logger)
            {
                World = world;
                Registry = registry;
                Catalog = catalog;
                Assets = assets;
                Logger = logger;
            }
        }
    }
}
