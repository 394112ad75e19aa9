using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Data;
using Torlavan4X.Core.Features.Scenarios;

namespace Torlavan4X.Core.Features.CivilianShipping;

/// <summary>
/// Founds a race's civilian shipping line and gives a new line its first ships.
/// </summary>
public static class CivilianShippingBootstrap
{
    private static readonly CivilianShipRole[] StarterRoles = { CivilianShipRole.Freighter, CivilianShipRole.ColonyShip };

    /// <summary>
    /// Founds the scenario race's shipping line, based at its capital, with the given starting
    /// wealth and tax rate. Its ships are built by CivilianShipBuildSystem.
    /// </summary>
    public static void SeedScenarioShipping(
        IScenarioContext context,
        IEntityRef raceEntity,
        EntityId capitalBodyId,
        int initialWealth,
        double taxRate)
    {
        // The line's classes are built from the component designs CivilianClassDesignService
        // looks up by name, so the start creates them as it creates the scenario's own designs.
        ScenarioStartingDesignSeeder.Seed(context, CivilianClassDesignService.ResolveRequiredDesignNames());

        string raceName = raceEntity.Has<RaceComponent>() ? raceEntity.Get<RaceComponent>().Name.ToString().Trim() : string.Empty;
        string companyName = string.IsNullOrWhiteSpace(raceName) ? "Civilian Shipping Lines" : $"{raceName} Shipping Lines";

        context.World.CreateEntity().Set(new ShippingLine
        {
            RaceEntityId = raceEntity.Id.Id,
            HomeColonyEntityId = capitalBodyId.Id,
            ShortName = BuildShortName(companyName),
            CompanyName = companyName,
            WealthBalance = initialWealth,
            TaxRate = taxRate,
            EstablishedGameTime = 0,
        });
    }

    /// <summary>
    /// Gives a shipping line that has no ships yet one tier 1 freighter and one tier 1 colony ship at
    /// its home colony, free of charge. A line that has ships is left alone.
    /// </summary>
    public static void EnsureStarterFleet(
        IWorld world,
        IGameRegistry registry,
        EntityId raceEntityId,
        EntityId shippingLineId,
        EntityId homeColonyId,
        double gameTime)
    {
        IEntityRef? lineEntity = world.GetEntity(shippingLineId);
        if (lineEntity is null || !lineEntity.Has<ShippingLine>())
        {
            return;
        }

        bool hasShips = false;
        world.ForEach((EntityId _, ref CivilianShip ship) =>
        {
            if (ship.ShippingLineEntityId == shippingLineId.Id)
            {
                hasShips = true;
            }
        });
        if (hasShips)
        {
            return;
        }

        var templates = CivilianShipTemplateCatalog.Load().Templates;
        var designService = new CivilianClassDesignService(world, registry);
        ref ShippingLine shippingLine = ref lineEntity.Get<ShippingLine>();
        foreach (var role in StarterRoles)
        {
            var template = templates.FirstOrDefault(candidate => candidate.Role == role && candidate.Tier == 1);
            if (template is not null)
            {
                designService.CreateShip(lineEntity, ref shippingLine, template, raceEntityId, homeColonyId, gameTime, deductWealth: false);
            }
        }
    }

    /// <summary>
    /// The initials of the company name, e.g. "Terran Shipping Lines" gives "TSL".
    /// </summary>
    private static string BuildShortName(string companyName) =>
        string.Concat(companyName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0])));
}
