using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Multiplicative bonuses and penalties applied during colony resource production.
///
/// All fields are multipliers where 1.0 = no modifier (neutral).
/// Values greater than 1.0 are bonuses; values between 0 and 1.0 are penalties.
/// Fields set to 0 or below (default struct fill) are treated as neutral (1.0) to
/// ensure colonies that were not explicitly initialised run at baseline output.
///
/// Multiplier composition by activity:
///   Industry     = GovernorIndustryBonus      * SectorIndustryBonus      * ColonyEfficiency * EconomicProdModifier * PoliticalStatusProdMod * RadiationModifier * UnrestModifier
///   Research     = ColonyEfficiency            * EconomicProdModifier    * RadiationModifier * UnrestModifier
///   Mining       = GovernorMiningBonus         * SectorMiningBonus       * ColonyEfficiency * PoliticalStatusProdMod * RadiationModifier * UnrestModifier
///   Automated Mining = GovernorMiningBonus   * SectorMiningBonus       * RadiationModifier
///   Shipbuilding = GovernorShipbuildingBonus  * SectorShipbuildingBonus  * ColonyEfficiency * EconomicProdModifier * PoliticalStatusProdMod * RadiationModifier * UnrestModifier
///   Wealth       = GovernorWealthBonus        * SectorWealthBonus        * ColonyEfficiency * EconomicProdModifier * PoliticalStatusWealthMod * RadiationModifier
///   PopulationGrowth = GovernorPopulationGrowthBonus * SectorPopulationGrowthBonus
///   Terraforming = GovernorTerraformingBonus  * SectorTerraformingBonus  * PoliticalStatusProdMod * RadiationModifier * UnrestModifier
///   GroundConstruction = GovernorGroundConstructionBonus * SectorGroundConstructionBonus * ColonyEfficiency * EconomicProdModifier * PoliticalStatusProdMod * RadiationModifier * UnrestModifier
///     (ground construction uses the same production penalty curve as fleet shipbuilding.)
/// </summary>
[ModComponent("torlavan4x.core.colony_production_modifiers")]
public struct ColonyProductionModifiers : IComponent
{
    /// <summary>Neutral default for the governor industry bonus.</summary>
    public const float DefaultGovernorIndustryBonus = 1.0f;

    /// <summary>Neutral default for the governor shipbuilding bonus.</summary>
    public const float DefaultGovernorShipbuildingBonus = 1.0f;

    /// <summary>Neutral default for the governor mining bonus.</summary>
    public const float DefaultGovernorMiningBonus = 1.0f;

    /// <summary>Neutral default for the governor wealth bonus.</summary>
    public const float DefaultGovernorWealthBonus = 1.0f;

    /// <summary>Neutral default for the governor population growth bonus.</summary>
    public const float DefaultGovernorPopulationGrowthBonus = 1.0f;

    /// <summary>Neutral default for the governor terraforming bonus.</summary>
    public const float DefaultGovernorTerraformingBonus = 1.0f;

    /// <summary>Neutral default for the governor ground construction bonus.</summary>
    public const float DefaultGovernorGroundConstructionBonus = 1.0f;

    /// <summary>Sector-level industry bonus.</summary>
    public const float DefaultSectorIndustryBonus = 1.0f;

    /// <summary>Sector-level shipbuilding bonus.</summary>
    public const float DefaultSectorShipbuildingBonus = 1.0f;

    /// <summary>Sector-level mining bonus.</summary>
    public const float DefaultSectorMiningBonus = 1.0f;

    /// <summary>Sector-level wealth bonus.</summary>
    public const float DefaultSectorWealthBonus = 1.0f;

    /// <summary>Sector-level population growth bonus.</summary>
    public const float DefaultSectorPopulationGrowthBonus = 1.0f;

    /// <summary>Sector-level terraforming bonus.</summary>
    public const float DefaultSectorTerraformingBonus = 1.0f;

    /// <summary>Sector-level ground construction bonus.</summary>
    public const float DefaultSectorGroundConstructionBonus = 1.0f;

    /// <summary>
    /// Composite colony efficiency multiplier.
    /// 1.0 = baseline colony, &gt;1.0 = efficient, &lt;1.0 = struggling.
    /// </summary>
    public const float DefaultColonyEfficiency = 1.0f;

    /// <summary>Economic-system-wide production multiplier.</summary>
    public const float DefaultEconomicProdModifier = 1.0f;

    /// <summary>Government political status production penalty multiplier.</summary>
    public const float DefaultPoliticalStatusProdMod = 1.0f;

    /// <summary>Government political status wealth penalty multiplier (applied only to wealth).</summary>
    public const float DefaultPoliticalStatusWealthMod = 1.0f;

    /// <summary>Radiation exposure production penalty multiplier.</summary>
    public const float DefaultRadiationModifier = 1.0f;

    /// <summary>Unrest / strike / productivity penalty multiplier.</summary>
    public const float DefaultUnrestModifier = 1.0f;

    /// <summary>Governor industry bonus multiplier.</summary>
    public float GovernorIndustryBonus;

    /// <summary>Governor shipbuilding bonus multiplier.</summary>
    public float GovernorShipbuildingBonus;

    /// <summary>Governor mining bonus multiplier.</summary>
    public float GovernorMiningBonus;

    /// <summary>Governor wealth bonus multiplier.</summary>
    public float GovernorWealthBonus;

    /// <summary>Governor population growth bonus multiplier.</summary>
    public float GovernorPopulationGrowthBonus;

    /// <summary>Governor terraforming bonus multiplier.</summary>
    public float GovernorTerraformingBonus;

    /// <summary>Governor ground construction bonus multiplier.</summary>
    public float GovernorGroundConstructionBonus;

    /// <summary>Sector-level industry bonus multiplier.</summary>
    public float SectorIndustryBonus;

    /// <summary>Sector-level shipbuilding bonus multiplier.</summary>
    public float SectorShipbuildingBonus;

    /// <summary>Sector-level mining bonus multiplier.</summary>
    public float SectorMiningBonus;

    /// <summary>Sector-level wealth bonus multiplier.</summary>
    public float SectorWealthBonus;

    /// <summary>Sector-level population growth bonus multiplier.</summary>
    public float SectorPopulationGrowthBonus;

    /// <summary>Sector-level terraforming bonus multiplier.</summary>
    public float SectorTerraformingBonus;

    /// <summary>Sector-level ground construction bonus multiplier.</summary>
    public float SectorGroundConstructionBonus;

    /// <summary>
    /// Composite colony efficiency multiplier.
    /// 1.0 = baseline colony, &gt;1.0 = efficient, &lt;1.0 = struggling.
    /// </summary>
    public float ColonyEfficiency;

    /// <summary>Economic-system-wide production multiplier.</summary>
    public float EconomicProdModifier;

    /// <summary>Government political status production penalty multiplier.</summary>
    public float PoliticalStatusProdMod;

    /// <summary>Government political status wealth penalty multiplier (applied only to wealth output).</summary>
    public float PoliticalStatusWealthMod;

    /// <summary>Radiation exposure production penalty multiplier.</summary>
    public float RadiationModifier;

    /// <summary>Unrest / strike / productivity penalty multiplier.</summary>
    public float UnrestModifier;

    /// <summary>
    /// Returns the combined Industry activity multiplier.
    /// </summary>
    public readonly double GetIndustryMultiplier() =>
        GetMultiplier(GovernorIndustryBonus, DefaultGovernorIndustryBonus) *
        GetMultiplier(SectorIndustryBonus, DefaultSectorIndustryBonus) *
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(EconomicProdModifier, DefaultEconomicProdModifier) *
        GetMultiplier(PoliticalStatusProdMod, DefaultPoliticalStatusProdMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    /// <summary>
    /// Returns the combined Research activity multiplier.
    /// Research does not receive governor or sector skill bonuses; it is
    /// modified by raw colony productivity factors only.
    /// </summary>
    public readonly double GetResearchMultiplier() =>
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(EconomicProdModifier, DefaultEconomicProdModifier) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    /// <summary>
    /// Returns the combined Manual Mining activity multiplier.
    /// </summary>
    public readonly double GetMiningMultiplier() =>
        GetMultiplier(GovernorMiningBonus, DefaultGovernorMiningBonus) *
        GetMultiplier(SectorMiningBonus, DefaultSectorMiningBonus) *
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(PoliticalStatusProdMod, DefaultPoliticalStatusProdMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    /// <summary>
    /// Returns the combined Automated Mining activity multiplier.
    /// Deliberately omits ColonyEfficiency, political status and unrest penalties,
    /// but is still suppressed by physical radiation exposure.
    /// </summary>
    public readonly double GetAutomatedMiningMultiplier() =>
        GetMultiplier(GovernorMiningBonus, DefaultGovernorMiningBonus) *
        GetMultiplier(SectorMiningBonus, DefaultSectorMiningBonus) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier);

    /// <summary>
    /// Returns the combined Shipbuilding activity multiplier.
    /// </summary>
    public readonly double GetShipbuildingMultiplier() =>
        GetMultiplier(GovernorShipbuildingBonus, DefaultGovernorShipbuildingBonus) *
        GetMultiplier(SectorShipbuildingBonus, DefaultSectorShipbuildingBonus) *
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(EconomicProdModifier, DefaultEconomicProdModifier) *
        GetMultiplier(PoliticalStatusProdMod, DefaultPoliticalStatusProdMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    /// <summary>
    /// Returns the combined Wealth activity multiplier.
    /// Uses PoliticalStatusWealthMod, which penalises poor government status affecting wealth production.
    /// </summary>
    public readonly double GetWealthMultiplier() =>
        GetMultiplier(GovernorWealthBonus, DefaultGovernorWealthBonus) *
        GetMultiplier(SectorWealthBonus, DefaultSectorWealthBonus) *
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(EconomicProdModifier, DefaultEconomicProdModifier) *
        GetMultiplier(PoliticalStatusWealthMod, DefaultPoliticalStatusWealthMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier);

    /// <summary>
    /// Returns the combined Population Growth activity multiplier.
    /// </summary>
    public readonly double GetPopulationGrowthMultiplier() =>
        GetMultiplier(GovernorPopulationGrowthBonus, DefaultGovernorPopulationGrowthBonus) *
        GetMultiplier(SectorPopulationGrowthBonus, DefaultSectorPopulationGrowthBonus);

    /// <summary>
    /// Returns the combined Terraforming activity multiplier.
    /// </summary>
    public readonly double GetTerraformingMultiplier() =>
        GetMultiplier(GovernorTerraformingBonus, DefaultGovernorTerraformingBonus) *
        GetMultiplier(SectorTerraformingBonus, DefaultSectorTerraformingBonus) *
        GetMultiplier(PoliticalStatusProdMod, DefaultPoliticalStatusProdMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    /// <summary>
    /// Returns the combined Ground Force Construction activity multiplier.
    /// Ground construction shares the production penalty curve of fleet shipbuilding,
    /// but uses governor and sector ground construction skill bonuses.
    /// </summary>
    public readonly double GetGroundConstructionMultiplier() =>
        GetMultiplier(GovernorGroundConstructionBonus, DefaultGovernorGroundConstructionBonus) *
        GetMultiplier(SectorGroundConstructionBonus, DefaultSectorGroundConstructionBonus) *
        GetMultiplier(ColonyEfficiency, DefaultColonyEfficiency) *
        GetMultiplier(EconomicProdModifier, DefaultEconomicProdModifier) *
        GetMultiplier(PoliticalStatusProdMod, DefaultPoliticalStatusProdMod) *
        GetMultiplier(RadiationModifier, DefaultRadiationModifier) *
        GetMultiplier(UnrestModifier, DefaultUnrestModifier);

    private static float GetMultiplier(float value, float defaultValue) =>
        value > 0 ? value : defaultValue;

    /// <summary>
    /// Creates component data with all bonuses at neutral baseline.
    /// </summary>
    public static ColonyProductionModifiers CreateDefault() =>
        new()
        {
            GovernorIndustryBonus = DefaultGovernorIndustryBonus,
            GovernorShipbuildingBonus = DefaultGovernorShipbuildingBonus,
            GovernorMiningBonus = DefaultGovernorMiningBonus,
            GovernorWealthBonus = DefaultGovernorWealthBonus,
            GovernorPopulationGrowthBonus = DefaultGovernorPopulationGrowthBonus,
            GovernorTerraformingBonus = DefaultGovernorTerraformingBonus,
            GovernorGroundConstructionBonus = DefaultGovernorGroundConstructionBonus,
            SectorIndustryBonus = DefaultSectorIndustryBonus,
            SectorShipbuildingBonus = DefaultSectorShipbuildingBonus,
            SectorMiningBonus = DefaultSectorMiningBonus,
            SectorWealthBonus = DefaultSectorWealthBonus,
            SectorPopulationGrowthBonus = DefaultSectorPopulationGrowthBonus,
            SectorTerraformingBonus = DefaultSectorTerraformingBonus,
            SectorGroundConstructionBonus = DefaultSectorGroundConstructionBonus,
            ColonyEfficiency = DefaultColonyEfficiency,
            EconomicProdModifier = DefaultEconomicProdModifier,
            PoliticalStatusProdMod = DefaultPoliticalStatusProdMod,
            PoliticalStatusWealthMod = DefaultPoliticalStatusWealthMod,
            RadiationModifier = DefaultRadiationModifier,
            UnrestModifier = DefaultUnrestModifier
        };

    /// <summary>
    /// Resolves the effective production modifiers from an entity reference, or returns default if the component is not present.
    /// </summary>
    public static ColonyProductionModifiers FromEntity(IEntityRef? colonyEntity) =>
        colonyEntity is not null && colonyEntity.Has<ColonyProductionModifiers>()
            ? colonyEntity.Get<ColonyProductionModifiers>()
            : CreateDefault();
}

/// <summary>
/// Realized daily production rates for a colony body.
/// </summary>
[ModComponent("torlavan4x.core.colony_production_rates")]
public struct ColonyProductionRates : IComponent
{
    /// <summary>
    /// The latest persisted industry production rate in industry points per day.
    /// </summary>
    public float IndustryRate;

    /// <summary>
    /// The latest persisted mining production rate in resource units per day.
    /// </summary>
    public float MiningRate;

    /// <summary>
    /// Total research points generated per day at this colony.
    /// </summary>
    public float ResearchRate;

    /// <summary>
    /// Total ground force training points generated per day at this colony.
    /// </summary>
    public float GroundTrainingRate;

    /// <summary>
    /// Creates component data with all production rates at zero.
    /// </summary>
    public static ColonyProductionRates CreateDefault() =>
        new();

    /// <summary>
    /// Resolves the current production rates from an entity reference, or returns default if the component is not present.
    /// </summary>
    public static ColonyProductionRates FromEntity(IEntityRef? colonyEntity) =>
        colonyEntity is not null && colonyEntity.Has<ColonyProductionRates>()
            ? colonyEntity.Get<ColonyProductionRates>()
            : CreateDefault();
}
