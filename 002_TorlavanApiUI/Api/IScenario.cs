using Torlavan.Api.Assets;
using Torlavan.Api.Data;

namespace Torlavan.Api;

/// <summary>
/// A scripted setup that populates a world.
/// </summary>
public interface IScenario
{
    void Run(IScenarioContext context);
}

/// <summary>
/// What a scenario is handed: the world to fill and the data to fill it from.
/// </summary>
public interface IScenarioContext
{
    IWorld World { get; }

    IGameRegistry Registry { get; }

    ICatalog Catalog { get; }

    IAssetManager Assets { get; }

    IGameLogger Logger { get; }
}
