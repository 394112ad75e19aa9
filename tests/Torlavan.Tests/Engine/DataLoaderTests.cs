/*
 * Builds throwaway modules in a temporary working folder and runs DataLoader.ReloadAll over them.
 * The tests check that registry items load under their module's namespace through a mapping file,
 * that a patch from a dependent module changes them, and that a patch with no base file is
 * skipped. They also check that a cache file broken partway still leaves both items loaded, that
 * two field mappings of one component both reach a blueprint, and that a property of the wrong
 * JSON type is dropped. The constructor moves the process's current directory into the folder and
 * Dispose moves it back.
 */
using Torlavan.Api.Data;
using Torlavan.Engine.Assets;
using Torlavan.Engine.Data;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Logging;

namespace Torlavan.Tests.Engine;

/// <summary>
/// Loaded from JSON through a mapping; the test data's "range_km" key is expected to land in
/// RangeKm.
/// </summary>
public sealed class TestWeapon : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public string Name { get; set; } = string.Empty;
    public int Damage { get; set; }
    public double RangeKm { get; set; }
    public TestMount? Mount { get; set; }
}

public sealed class TestMount
{
    public string Kind { get; set; } = string.Empty;
}

/// <summary>
/// WriteBinary writes Id then Damage, and ReadBinary reads them back in that same order, so the two
/// must change together. Aliases are not written, so a cached item reads back with its default
/// empty array.
/// </summary>
public sealed class TestCachedWeapon : IRegistryItem, IBinaryCacheable<TestCachedWeapon>
{
    public string Id { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public int Damage { get; set; }

    public static void WriteBinary(BinaryWriter writer, TestCachedWeapon item)
    {
        writer.Write(item.Id);
        writer.Write(item.Damage);
    }

    public static TestCachedWeapon? ReadBinary(BinaryReader reader) =>
        new() { Id = reader.ReadString(), Damage = reader.ReadInt32() };
}

/// <summary>
/// Written into blueprints through the "test_hull" field mappings. Speed and Armor are public
/// fields, not properties.
/// </summary>
public struct TestHull : Torlavan.Api.IComponent
{
    public int Speed;
    public int Armor;
}

/// <summary>
/// The DataLoader finds <c>Modules/</c> from the working directory, so these tests run in a
/// folder of their own, one at a time.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class DataLoaderTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "torlavan-data-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor changes the current directory, so Dispose can put back the
    /// directory the test started in.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();

    public DataLoaderTests()
    {
        Directory.CreateDirectory(_root);
        Directory.SetCurrentDirectory(_root);
    }

    public void Dispose()
    {
        // Restoring first means the folder is no longer the process's current directory when it is
        // deleted.
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_root, recursive: true);
    }

    private void Write(string relativePath, string json)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    private static IRegistry<TestWeapon> Load()
    {
        var logger = new GameLogger(writeToConsole: false);
        var registry = new GameRegistry();
        // Each call builds a new registry and loader, so nothing loaded by an earlier call carries
        // over.
        var loader = new DataLoader(registry, new Catalog(logger), logger, new ComponentRegistry(), new AssetManager(logger));
        loader.ReloadAll();
        return registry.Get<TestWeapon>();
    }

    private void WriteBaseModule()
    {
        Write("Modules/Arms/module.json", """{ "id": "Arms", "version": "1.0.0" }""");
        // registryType is the assembly-qualified name so the loader can find a type in the test
        // assembly. In a $$ raw string, {{ }} interpolates while single braces stay literal JSON.
        Write("Modules/Arms/Data/weapons.mapping.json", $$"""
            { "id": "weapons", "registryType": "{{typeof(TestWeapon).AssemblyQualifiedName}}", "targetPath": "weapons.json" }
            """);
        // The items give bare ids, and the registry holds them as "Arms:laser" and "Arms:railgun".
        Write("Modules/Arms/Data/weapons.json", """
            [
              { "id": "laser", "name": "Laser", "damage": 3, "range_km": 120000 },
              { "id": "railgun", "name": "Railgun", "damage": 5, "range_km": 60000 }
            ]
            """);
    }

    [Fact]
    public void ModuleRegistryDataLoadsThroughItsMappingAndAPatchFromALaterModuleChangesIt()
    {
        WriteBaseModule();
        // "Aa" sorts before "Arms": only its dependency makes it load, and patch, after Arms.
        Write("Modules/Aa/module.json", """{ "id": "Aa", "dependencies": [ { "id": "Arms" } ] }""");
        // The op, path and value form follows JSON Patch. "/0/damage" is the first array element's
        // damage, so the laser goes from 3 to 4.
        Write("Modules/Aa/Data/Patcher/weapons.patch.json", """
            [ { "op": "replace", "path": "/0/damage", "value": 4 } ]
            """);

        var weapons = Load();

        Assert.True(weapons.TryGet("Arms:laser", out var laser));
        Assert.Equal(("Laser", 4, 120000.0), (laser.Name, laser.Damage, laser.RangeKm));
        Assert.Equal("Arms:laser", laser.Id);
    }

    [Fact]
    public void WithoutAPatchEveryItemLoadsUnderItsModuleNamespace()
    {
        WriteBaseModule();

        var weapons = Load();

        Assert.Equal(new[] { "Arms:laser", "Arms:railgun" }, weapons.GetAllIds().OrderBy(id => id));
        Assert.Equal(5, weapons.Get("Arms:railgun").Damage);
    }

    [Fact]
    public void APatchWithNoBaseFileInAnyEarlierModuleIsSkipped()
    {
        WriteBaseModule();
        Write("Modules/Zz/module.json", """{ "id": "Zz" }""");
        // No earlier module has a missiles.json, so this patch has nothing to apply to. The laser
        // keeps its damage of 3, and the load does not fail.
        Write("Modules/Zz/Data/missiles.patch.json", """[ { "op": "replace", "path": "/0/damage", "value": 99 } ]""");

        var weapons = Load();

        Assert.Equal(3, weapons.Get("Arms:laser").Damage);
    }

    [Fact]
    public void ACacheFileCorruptPartwayLeavesNoneOfItsItemsBehind()
    {
        Write("Modules/Arms/module.json", """{ "id": "Arms", "version": "1.0.0" }""");
        Write("Modules/Arms/Data/cached.mapping.json", $$"""
            { "id": "cached", "registryType": "{{typeof(TestCachedWeapon).AssemblyQualifiedName}}", "targetPath": "cached.json" }
            """);
        Write("Modules/Arms/Data/cached.json", """[ { "id": "laser", "damage": 3 }, { "id": "railgun", "damage": 5 } ]""");
        var logger = new GameLogger(writeToConsole: false);
        var registry = new GameRegistry();
        var loader = new DataLoader(registry, new Catalog(logger), logger, new ComponentRegistry(), new AssetManager(logger));
        loader.ReloadAll();
        // The cache just written holds both items; a bad byte in the first id and a cut-off last
        // item make a file that fails partway.
        var cacheFile = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets", ".cache"), "*.bin")
            .Single(f => File.ReadAllBytes(f).AsSpan().IndexOf("Arms:laser"u8) >= 0);
        // The cache sits under the test run's base directory in Assets/.cache, not in the
        // temporary folder, so Dispose would not remove it.
        var bytes = File.ReadAllBytes(cacheFile);
        // "Arms:laser" is 10 bytes, so +9 is its last byte and the id becomes "Arms:lasex".
        // Cutting the last two bytes then leaves the railgun entry incomplete.
        bytes[bytes.AsSpan().IndexOf("Arms:laser"u8) + 9] = (byte)'x';
        File.WriteAllBytes(cacheFile, bytes[..^2]);

        // A fresh registry shows only what the second load produced.
        registry = new GameRegistry();
        new DataLoader(registry, new Catalog(logger), logger, new ComponentRegistry(), new AssetManager(logger)).ReloadAll();
        // Deleted before the asserts so a failing assert does not leave the broken cache for later
        // runs.
        File.Delete(cacheFile);

        // Exactly the two right ids: neither the altered "Arms:lasex" nor a registry without the
        // railgun.
        Assert.Equal(new[] { "Arms:laser", "Arms:railgun" }, registry.Get<TestCachedWeapon>().GetAllIds().OrderBy(id => id));
    }

    [Fact]
    public void TwoRulesMappingFieldsOfOneComponentBothReachTheBlueprint()
    {
        Write("Modules/Arms/module.json", """{ "id": "Arms", "version": "1.0.0" }""");
        Write("Modules/Arms/Data/hulls.mapping.json", """
            { "id": "hulls", "targetPath": "hulls.json", "mappings": [
              { "json": "speed", "component": "test_hull", "field": "Speed" },
              { "json": "armor", "component": "test_hull", "field": "Armor" } ] }
            """);
        Write("Modules/Arms/Data/hulls.json", """[ { "id": "scout", "speed": 5, "armor": 2 } ]""");
        var logger = new GameLogger(writeToConsole: false);
        var components = new ComponentRegistry();
        // The component must be registered before the Catalog that receives this registry is
        // built, since the mapping names it by "test_hull".
        components.Register<TestHull>("test_hull");
        var catalog = new Catalog(logger, components);

        new DataLoader(new GameRegistry(), catalog, logger, components, new AssetManager(logger)).ReloadAll();

        // The blueprint is looked up by the bare item id "scout", with no module prefix.
        var hull = catalog.GetBlueprint("scout").Get<TestHull>();
        Assert.Equal((5, 2), (hull.Speed, hull.Armor));
    }

    [Fact]
    public void AnItemThatGivesAnObjectPropertyAsAStringLoadsWithoutIt()
    {
        WriteBaseModule();
        // Overwrites the base weapons.json with an item that gives "mount" as a string where
        // TestMount is an object.
        Write("Modules/Arms/Data/weapons.json", """
            [ { "id": "laser", "name": "Laser", "damage": 3, "mount": "turret" } ]
            """);

        var laser = Load().Get("Arms:laser");

        Assert.Equal(("Laser", 3), (laser.Name, laser.Damage));
        Assert.Null(laser.Mount);
    }
}

/// <summary>
/// Both DataLoaderTests and ModuleDataTests use this collection name, so they never run alongside
/// each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class WorkingDirectoryCollection
{
    public const string Name = "Working directory";
}
