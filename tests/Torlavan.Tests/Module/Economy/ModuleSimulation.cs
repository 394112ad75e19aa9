using Torlavan.Api;
using Torlavan.Engine.Core;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;

namespace Torlavan.Tests.Module.Economy;

/// <summary>
/// The engine's world, game registry and game loop with a feature's systems registered in the
/// feature's order; each step runs one frame that advances the game clock by whole days. The loop
/// logs a system's exception and goes on, so a step fails on any error logged.
/// </summary>
internal sealed class ModuleSimulation
{
    private readonly GameLogger _logger = new(writeToConsole: false);
    private readonly SystemRegistry _systems = new();
    private readonly List<string> _errors = new();
    private GameLoop? _loop;

    public World World { get; } = new();

    public GameRegistry Registry { get; } = new();

    public EventBus Events { get; }

    public Catalog Catalog { get; }

    public ModuleSimulation()
    {
        Events = new EventBus(_logger);
        Catalog = new Catalog(_logger);
        _logger.AddSink(line =>
        {
            if (line.Contains("[Error]", StringComparison.Ordinal))
                _errors.Add(line);
        });
    }

    public void Register(params ISystem[] systems)
    {
        foreach (var system in systems)
            _systems.Register(system);
    }

    public void RunDays(double days)
    {
        _loop ??= new GameLoop(World, _logger, Events, _systems);
        _loop.TimeScale = days * 86400.0;
        _loop.RunSingleFrame(1.0);
        Assert.Empty(_errors);
    }

    public IEntityRef Entity(EntityId id) => World.GetEntity(id)!;
}
