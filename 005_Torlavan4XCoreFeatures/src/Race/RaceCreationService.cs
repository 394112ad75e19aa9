/*
 * Validates a RaceCreationRequest and creates a single race entity from it. The race, metadata,
 * species, production-rate, auto-assign, wealth-tracking, starting-resource and replication
 * components are attached in turn. Validation runs before any entity exists, so an invalid request
 * throws without leaving a partial race behind. The new entity's id is returned.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Race;

/// <summary>
/// Bootstrap-only race creation (Aurora <c>AuroraDB.CreateRace</c> parity).
/// </summary>
public static class RaceCreationService
{
    public static EntityId CreateRace(IWorld world, RaceCreationRequest request)
    {
        ValidateRequest(request);

        var raceEntity = world.CreateEntity();
        // The names are converted to FixedString32. OwnerPlayerId starts invalid, so no player
        // owns the race yet. ResolvePlayerViewRaceId matches races to the human player through
        // this field.
        raceEntity.Set(new RaceComponent
        {
            Name = (FixedString32)request.RaceName,
            PluralName = (FixedString32)request.ShortName,
            OwnerPlayerId = EntityId.Invalid,
            StartingLevel = request.StartingLevel,
            SpecialNPR = SpecialNPRType.None,
            GovTypeID = 1,
            ColonizationSkill = 1d,
        });
        // The metadata name repeats the race name.
        raceEntity.Set(new MetadataComponent { Name = (FixedString32)request.RaceName });

        // Request fields map onto species fields of similar name. For example, Gravity becomes
        // IdealGravity, and ResearchModifier becomes ResearchRateModifier.
        raceEntity.Set(new SpeciesComponent
        {
            BreathableGasId = 10,
            Determination = request.Determination,
            MaxPressure = request.MaxPressure,
            IdealGravity = request.Gravity,
            GravityTolerance = request.GravityTolerance,
            IdealTemperature = request.IdealTemperatureKelvin,
            TemperatureTolerance = request.TemperatureTolerance,
            IdealOxygen = request.IdealOxygen,
            OxygenTolerance = request.OxygenTolerance,
            Militancy = request.Militancy,
            GrowthModifier = request.GrowthModifier,
            DensityModifier = request.DensityModifier,
            ResearchRateModifier = request.ResearchModifier,
            ProductionRateModifier = request.ProductionModifier,
            Xenophobia = request.Xenophobia,
            Diplomacy = request.Diplomacy,
            Expansionism = request.Expansionism,
            Trade = request.Trade,
            Translation = request.Translation,
            OfficerGraduationAge = request.OfficerGraduationAge,
        });

        raceEntity.Set(RaceProductionRates.CreateDefault());
        // Automatic commander assignment starts switched off.
        raceEntity.Set(new RaceAutoAssignComponent
        {
            AutoAssignCommanders = false,
        });
        // Wealth tracking is set up through WealthLedger on the race entity itself rather than
        // through a component written here.
        WealthLedger.EnsureTracking(raceEntity);
        raceEntity.Set(new RaceStartingResourcesComponent
        {
            TechPoints = request.TechPoints,
            ShipBuildPoints = request.ShipBuildPoints,
            FuelStockpile = request.FuelStockpile,
            MspStockpile = request.MspStockpile,
        });
        raceEntity.Set(new ReplicationGroup { GroupId = 0 });

        return raceEntity.Id;
    }

    private static void ValidateRequest(RaceCreationRequest request)
    {
        // A name containing only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(request.RaceName))
        {
            throw new System.ArgumentException("Race name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ShortName))
        {
            throw new System.ArgumentException("Short name is required.", nameof(request));
        }

        // Population is only checked here; this method does not copy it onto the race entity.
        if (request.PopulationMillions <= 0d)
        {
            throw new System.ArgumentException("Population must be greater than 0.", nameof(request));
        }
    }
}
