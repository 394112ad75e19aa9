/*
 * Round-trips an ECS world through SaveGameManager on disk, using two test components registered
 * under string ids. The first test saves a world with a gap in its entity ids and loads it into a
 * world holding other entities. It then checks that only the saved entities remain, with their ids
 * and values, and that a new entity gets a fresh id. The second test loads a missing slot and
 * checks that the exception, the failure event and the untouched world all agree.
 */
using Torlavan.Api;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Serialization;

namespace Torlavan.Tests.Engine;

/// <summary>
/// An int field and a double field, so both kinds are checked after the round trip, including the
/// negative -1.5.
/// </summary>
public struct TestPosition : IComponent
{
    public int X;
    public double Y;
}

public struct TestHealth : IComponent
{
    public long Value;
}

public sealed class SaveGameManagerTests : IDisposable
{
    private readonly string _saveDir = Path.Combine(Path.GetTempPath(), "torlavan-saves-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_saveDir, recursive: true);

    /// <summary>
    /// The same registry goes to the worlds and to the manager, so saved component ids resolve to
    /// the same types on load.
    /// </summary>
    private static ComponentRegistry Components()
    {
        var registry = new ComponentRegistry();
        registry.Register<TestPosition>("test.position");
        registry.Register<TestHealth>("test.health");
        return registry;
    }

    [Fact]
    public void SavedWorldLoadsBackWithTheSameEntitiesAndValues()
    {
        var components = Components();
        var world = new World(components);
        var first = world.CreateEntity();
        first.Set(new TestPosition { X = 3, Y = -1.5 });
        first.Set(new TestHealth { Value = 42 });
        // Destroying this middle entity leaves a gap between the first and last ids, and the saved
        // world holds only those two.
        var deleted = world.CreateEntity();
        var last = world.CreateEntity();
        last.Set(new TestPosition { X = 7, Y = 2.25 });
        world.DestroyEntity(deleted.Id);

        var manager = new SaveGameManager(_saveDir, new Catalog(), componentRegistry: components);
        manager.SaveGame(world, "slot 1");

        // The target world holds other entities; loading replaces them.
        var target = new World(components);
        // Four entities, two of them with health values, so a load that merged instead of
        // replacing would leave extras behind.
        target.CreateEntity().Set(new TestHealth { Value = 1 });
        target.CreateEntity();
        target.CreateEntity();
        target.CreateEntity().Set(new TestHealth { Value = 9 });
        manager.LoadGame(target, "slot 1");

        var found = new Dictionary<long, (TestPosition? Position, TestHealth? Health)>();
        foreach (var entity in target.Store.Entities)
        {
            var handle = target.GetEntity(new EntityId(entity.Id, 0))!;
            found[entity.Id] = (
                handle.Has<TestPosition>() ? handle.Get<TestPosition>() : null,
                handle.Has<TestHealth>() ? handle.Get<TestHealth>() : null);
        }

        // Only the two saved entities remain, under their original ids.
        Assert.Equal(new long[] { first.Id.Id, last.Id.Id }, found.Keys.OrderBy(k => k));
        Assert.Equal((3, -1.5), (found[first.Id.Id].Position!.Value.X, found[first.Id.Id].Position!.Value.Y));
        Assert.Equal(42, found[first.Id.Id].Health!.Value.Value);
        Assert.Equal((7, 2.25), (found[last.Id.Id].Position!.Value.X, found[last.Id.Id].Position!.Value.Y));
        Assert.Null(found[last.Id.Id].Health);

        // A new entity after the load does not reuse a loaded id.
        Assert.DoesNotContain(target.CreateEntity().Id.Id, found.Keys);
    }

    [Fact]
    public void LoadingAMissingSaveFailsAndLeavesTheWorldAlone()
    {
        var components = Components();
        var world = new World(components);
        world.CreateEntity().Set(new TestHealth { Value = 5 });
        var manager = new SaveGameManager(_saveDir, new Catalog(), componentRegistry: components);
        string? error = null;
        // The handler keeps the error message only when the event reports failure.
        manager.LoadCompleted += (_, e) => error = e.Success ? null : e.ErrorMessage;

        // LoadGame throws for the missing slot, and the assert after it shows LoadCompleted was
        // still raised with an error.
        Assert.Throws<FileNotFoundException>(() => manager.LoadGame(world, "nothing here"));

        Assert.NotNull(error);
        // The world still holds its single entity.
        Assert.Single(world.Store.Entities);
    }
}
