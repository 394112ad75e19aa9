/*
 * Prepares a planet to serve as a homeworld: a criteria check, a rewrite of atmosphere and
 * surface, species generation from the planet's conditions, and seeding of mineral deposits and a
 * colony stockpile. Atmosphere gases are separate entities carrying a GasEntry and an
 * AtmosphereBodyLink keyed by the body's raw id, which is why removal, creation and the oxygen
 * lookup all match on that link. CreateSpeciesFromPlanet takes the oxygen partial pressure as its
 * own argument, such as the value GetOxygenPartialPressure returns. The mineral and stockpile
 * steps skip resources the body already has, so running them again adds nothing for those.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Scenarios;

public static class NprHomeworldTerraformer
{
    private const int NitrogenGasId = 7;
    private const int OxygenGasId = 10;
    
    /// <summary>
    /// Bounds used by MeetsHomeworldCriteria: gravity and temperature in kelvin are inclusive
    /// ranges, hydro extent is a lower bound and radiation an upper bound.
    /// </summary>
    public const double MinGravity = 0.5;
    public const double MaxGravity = 2.5;
    public const double MinTemperatureK = 225.0;
    public const double MaxTemperatureK = 340.0;
    public const double MinHydroExtent = 20.0;
    public const double MaxRadiation = 0.1;
    
    /// <summary>
    /// Fails on the first unmet test; gravity 1.0, 290 K, hydro 40, radiation 0.05 and no tidal
    /// lock passes, while the same body at 345 K fails.
    /// </summary>
    public static bool MeetsHomeworldCriteria(in BodyEnvironmentComponent env)
    {
        if (env.SurfaceGravity < MinGravity || env.SurfaceGravity > MaxGravity)
            return false;
        
        if (env.SurfaceTemperature < MinTemperatureK || env.SurfaceTemperature > MaxTemperatureK)
            return false;
        
        if (env.HydroExtent < MinHydroExtent)
            return false;

        if (env.RadiationLevel > MaxRadiation)
            return false;

        if (env.TidalLocked)
            return false;

        return true;
    }
    
    /// <summary>
    /// Does nothing for an unknown id; otherwise replaces the atmosphere with nitrogen and oxygen
    /// and rewrites pressure, oxygen, hydro extent and temperature into the homeworld ranges.
    /// Gravity and radiation are left unchanged, so a body outside those bounds still fails
    /// MeetsHomeworldCriteria afterwards.
    /// </summary>
    public static void TerraformForHomeworld(IWorld world, EntityId planetId, Random random)
    {
        var planet = world.GetEntity(planetId);
        if (planet == null) return;

        planet.Get<BodyEnvironmentComponent>();

        // Pressure is 0.75 to 1.25 atm in steps of 0.01; nitrogen takes 70 to 85 percent and
        // oxygen the rest, 15 to 30.
        var targetPressureAtm = 0.75 + random.Next(51) / 100.0;
        var targetNitrogenPercent = 70 + random.Next(16);
        var targetOxygenPercent = 100 - targetNitrogenPercent;

        // Partial pressures split the total by percentage: 1.0 atm with 78% nitrogen gives 0.78
        // atm nitrogen and 0.22 atm oxygen.
        var nitrogenPartialPressure = targetPressureAtm * (targetNitrogenPercent / 100.0);
        var oxygenPartialPressure = targetPressureAtm * (targetOxygenPercent / 100.0);

        // Old gas entries for the body are destroyed first, so the two added below are the only
        // gases linked to it.
        RemoveAllAtmosphere(world, planetId.Id);

        AddGas(world, planetId.Id, NitrogenGasId, nitrogenPartialPressure, targetNitrogenPercent);
        AddGas(world, planetId.Id, OxygenGasId, oxygenPartialPressure, targetOxygenPercent);

        // Hydro extent lands at 20 to 70 and temperature at 275 to 305 K, both inside the bounds
        // MeetsHomeworldCriteria checks.
        var targetHydroExtent = MinHydroExtent + random.Next(51);
        var targetTempK = 275.0 + random.Next(31);

        // Taken by ref, so the assignments below write into the stored component rather than a
        // copy.
        ref var env = ref planet.Get<BodyEnvironmentComponent>();
        env.AtmosphericPressure = targetPressureAtm;
        // OxygenFraction receives the oxygen partial pressure in atm, the value
        // GetOxygenPartialPressure falls back to when no oxygen gas entry matches.
        env.OxygenFraction = oxygenPartialPressure;

        env.HydroExtent = targetHydroExtent;

        env.SurfaceTemperature = targetTempK;
        env.BaseTemperature = targetTempK;

        env.TidalLocked = false;

        // A missing AtmosphereComponent is created with only the total pressure set; an existing
        // one is updated in place, keeping its other fields.
        if (!planet.Has<Torlavan4X.Core.Features.Terraforming.Components.AtmosphereComponent>())
        {
            planet.Set(new Torlavan4X.Core.Features.Terraforming.Components.AtmosphereComponent
            {
                TotalPressureAtm = targetPressureAtm
            });
        }
        else
        {
            ref var atmo = ref planet.Get<Torlavan4X.Core.Features.Terraforming.Components.AtmosphereComponent>();
            atmo.TotalPressureAtm = targetPressureAtm;
        }
    }

    /// <summary>
    /// Ideals come from the planet, tolerances and behaviour traits are rolled, then a randomly
    /// picked government type and the hostility modifier shift the traits, each clamped to 1 to
    /// 100.
    /// </summary>
    public static SpeciesComponent CreateSpeciesFromPlanet(
        in BodyEnvironmentComponent env,
        double oxygenPartialPressure,
        Random random,
        double hostilityModifier)
    {
        var species = SpeciesComponent.CreateDefault();

        species.IdealGravity = env.SurfaceGravity;
        species.IdealTemperature = env.SurfaceTemperature;
        // A non-positive oxygen argument falls back to 0.21.
        species.IdealOxygen = oxygenPartialPressure > 0 ? oxygenPartialPressure : 0.21;

        // The roll is 0 to 9, so the tolerance is 45% to 90% of ideal gravity; ideal 1.0 with roll
        // 4 gives 0.65, a range of 0.35 to 1.65.
        var gravityRange = species.IdealGravity * (random.Next(OxygenGasId) * 0.05 + 0.45);
        species.GravityTolerance = gravityRange;
        species.MinGravity = species.IdealGravity - gravityRange;
        species.MaxGravity = species.IdealGravity + gravityRange;

        var tempTolerance = 14 + random.Next(17);
        species.TemperatureTolerance = tempTolerance;

        // Oxygen tolerance is 30% to 60% of the ideal; ideal 0.22 with roll 2 gives 0.22 × 0.40 =
        // 0.088.
        var oxygenTolerance = species.IdealOxygen * (random.Next(7) * 0.05 + 0.30);
        species.OxygenTolerance = oxygenTolerance;

        // The factor is 1.9 to 4.0 in steps of 0.1, so 1.0 atm with roll 5 gives 2.4 atm; the 1.5
        // times floor is applied afterwards.
        var maxPressureAtm = env.AtmosphericPressure * (random.Next(22) * 0.1 + 1.9);
        if (maxPressureAtm < env.AtmosphericPressure * 1.5)
            maxPressureAtm = env.AtmosphericPressure * 1.5;
        species.MaxPressure = maxPressureAtm;

        species.Determination = RandomTrait(random);
        species.Diplomacy = RandomTrait(random);
        species.Militancy = RandomTrait(random);
        species.Expansionism = RandomTrait(random);
        species.Xenophobia = RandomTrait(random);
        species.Trade = RandomTrait(random);

        // Apply random government type trait modifiers
        var govTypes = Features.Government.Data.GovernmentTypeRegistry.GetAll();
        // The index is 0 to count minus 1; with an empty registry ElementAtOrDefault yields null
        // and the government shift is skipped.
        var govType = govTypes?.ElementAtOrDefault(random.Next(Features.Government.Data.GovernmentTypeRegistry.GetAll().Count));
        if (govType != null)
        {
            // Each trait is clamped right after its shift, so 95 with a +10 modifier becomes 100
            // before the hostility step.
            species.Xenophobia = Math.Clamp(species.Xenophobia + govType.XenophobiaMod, 1, 100);
            species.Diplomacy = Math.Clamp(species.Diplomacy + govType.DiplomacyMod, 1, 100);
            species.Militancy = Math.Clamp(species.Militancy + govType.MilitancyMod, 1, 100);
            species.Expansionism = Math.Clamp(species.Expansionism + govType.ExpansionismMod, 1, 100);
            species.Determination = Math.Clamp(species.Determination + govType.DeterminationMod, 1, 100);
            species.Trade = Math.Clamp(species.Trade + govType.TradeMod, 1, 100);
        }

        // Apply hostility modifier
        species.Xenophobia = Math.Clamp(species.Xenophobia + (int)hostilityModifier, 1, 100);
        // The hostility value is truncated toward zero, so 7.9 shifts by 7 and -2.5 by 2 the other
        // way; xenophobia and militancy rise while trade and diplomacy fall.
        species.Militancy = Math.Clamp(species.Militancy + (int)hostilityModifier, 1, 100);
        species.Trade = Math.Clamp(species.Trade - (int)hostilityModifier, 1, 100);
        species.Diplomacy = Math.Clamp(species.Diplomacy - (int)hostilityModifier, 1, 100);

        // Density: 25% chance of 2.0 to 5.0, else 10% of 1.0 to 2.0, else 10% of 0.5 to 1.0, else
        // 1.0; growth below differs only with a high tier of 2.0 to 3.0.
        species.DensityModifier = RandomModifier(random,
            highChance: 25, highBase: 2.0, highRange: 30,
            midChance: 10, midRange: 10,
            lowChance: 10, lowRange: 5);

        species.GrowthModifier = RandomModifier(random,
            highChance: 25, highBase: 2.0, highRange: 10,
            midChance: 10, midRange: 10,
            lowChance: 10, lowRange: 5);

        // Research and production: 10% chance of 1.0 to 2.0, else 20% of 0.5 to 1.0, else 1.0.
        species.ResearchRateModifier = RandomModifierSimple(random,
            highChance: 10, highRange: 10,
            lowChance: 20, lowRange: 5);

        species.ProductionRateModifier = RandomModifierSimple(random,
            highChance: 10, highRange: 10,
            lowChance: 20, lowRange: 5);

        species.BreathableGasId = OxygenGasId;

        return species;
    }

    /// <summary>
    /// Sums four rolls of 1 to 25, so the result is 4 to 100; the clamps that follow keep it
    /// within 1 to 100.
    /// </summary>
    private static int RandomTrait(Random random)
    {
        var sum = 0;
        for (var i = 0; i < 4; i++)
        {
            sum += random.Next(25) + 1;
        }
        return sum;
    }

    /// <summary>
    /// Three-tier modifier roll: high (base + random*0.1), medium-high (1.0 + random*0.1),
    /// low (1.0 - random*0.1), otherwise 1.0.
    /// </summary>
    private static double RandomModifier(
        Random random,
        int highChance, double highBase, int highRange,
        int midChance, int midRange,
        int lowChance, int lowRange)
    {
        // Each tier makes a fresh roll reached only when earlier tiers miss, so chances compound:
        // with 25, 10 and 10 the tiers hit 25%, 7.5% and 6.75%, leaving 1.0 for 60.75%.
        if (random.Next(100) < highChance)
            return highBase + random.Next(highRange + 1) * 0.1;
        if (random.Next(100) < midChance)
            return 1.0 + random.Next(midRange + 1) * 0.1;
        if (random.Next(100) < lowChance)
            return 1.0 - random.Next(lowRange + 1) * 0.1;
        return 1.0;
    }

    /// <summary>
    /// Two-tier form with the high tier based at 1.0; chances of 10 and 20 hit 10% and 18%, leaving
    /// 72% at 1.0.
    /// </summary>
    private static double RandomModifierSimple(
        Random random,
        int highChance, int highRange,
        int lowChance, int lowRange)
    {
        if (random.Next(100) < highChance)
            return 1.0 + random.Next(highRange + 1) * 0.1;
        if (random.Next(100) < lowChance)
            return 1.0 - random.Next(lowRange + 1) * 0.1;
        return 1.0;
    }

    /// <summary>
    /// Starts from the environment's OxygenFraction, or 0 without one, and replaces it with the
    /// partial pressure of any linked, non-frozen oxygen GasEntry; with several matches the last
    /// visited wins. An unknown planet gives 0.
    /// </summary>
    public static double GetOxygenPartialPressure(IWorld world, EntityId planetId)
    {
        double oxygen = 0.0;
        var planet = world.GetEntity(planetId);
        if (planet == null)
            return 0.0;
        if (planet.Has<BodyEnvironmentComponent>())
            oxygen = planet.Get<BodyEnvironmentComponent>().OxygenFraction;

        var bodyId = planetId.Id;
        world.ForEach<GasEntry, AtmosphereBodyLink>((_, ref gas, ref link) =>
        {
            if (link.BodyEntityId == bodyId && gas.GasId == OxygenGasId && !gas.FrozenOut)
            {
                oxygen = gas.PartialPressureAtm;
            }
        });

        return oxygen;
    }

    /// <summary>
    /// Adds a hidden deposit for each listed mineral that the registry knows and the body lacks;
    /// unknown names and minerals already deposited on this body are skipped.
    /// </summary>
    public static void EnsureHomeworldMinerals(IWorld world, EntityId planetId, IRegistry<GameResource> resources, Random random)
    {
        var HomeworldMinerals = new[]
        {
            "p4x.duranium", "p4x.neutronium", "p4x.corbomite", "p4x.tritanium",
            "p4x.boronide", "p4x.mercassium", "p4x.vendarite", "p4x.sorium",
            "p4x.uridium", "p4x.corundium", "p4x.gallicite"
        };
        
        var existingHandles = new HashSet<int>();
        var bodyId = planetId.Id;

        world.ForEach<MineralDepositComponent>((_, ref dep) =>
        {
            if (dep.BodyId.Id == bodyId)
                existingHandles.Add(dep.MineralId);
        });

        var duraniumHandle = resources.GetIndex("p4x.duranium");
        foreach (var mineralId in HomeworldMinerals)
        {
            var handle = resources.GetIndex(mineralId);
            if (handle < 0 || existingHandles.Contains(handle)) continue;

            // Amounts are 50,000 to 300,000; duranium is tripled to 150,000 to 900,000.
            var baseAmount = random.Next(50000, 300001);
            if (handle == duraniumHandle)
                baseAmount *= 3; // Duranium 3x for home planet

            // Accessibility is 0.4 to 1.0 in steps of 0.1; duranium below 0.8 is re-rolled to 0.8,
            // 0.9 or 1.0.
            var accessibility = Math.Round(random.Next(4, 11) * 0.1, 1);
            if (handle == duraniumHandle && accessibility < 0.8)
                accessibility = 0.8 + Math.Round(random.Next(3) * 0.1, 1);

            CreateDeposit(world, planetId, handle, baseAmount, accessibility);
        }
    }

    /// <summary>
    /// The colony is matched by comparing ColonyId.Id with the planet id; listed minerals it
    /// already stocks or the registry lacks are skipped.
    /// </summary>
    public static void SeedHomeworldStockpile(IWorld world, EntityId planetId, IRegistry<GameResource> resources, Random random)
    {
        var HomeworldMinerals = new[]
        {
            "p4x.duranium", "p4x.neutronium", "p4x.corbomite", "p4x.tritanium",
            "p4x.boronide", "p4x.mercassium", "p4x.vendarite", "p4x.sorium",
            "p4x.uridium", "p4x.corundium", "p4x.gallicite"
        };

        var duraniumHandle = resources.GetIndex("p4x.duranium");
        var existingHandles = new HashSet<int>();
        var colonyId = planetId.Id;

        world.ForEach<ColonyStockpileComponent>((_, ref stock) =>
        {
            if (stock.ColonyId.Id == colonyId)
                existingHandles.Add(stock.ResourceHandle);
        });

        foreach (var mineralId in HomeworldMinerals)
        {
            var handle = resources.GetIndex(mineralId);
            if (handle < 0 || existingHandles.Contains(handle)) continue;

            // Amount is at least 4,000 and below 5,000, plus 1,500 for duranium; a draw of 0.5
            // gives 4,500, or 6,000 for duranium.
            var amount = 4000.0 + random.NextDouble() * 1000.0;
            if (handle == duraniumHandle)
                amount += 1500.0;

            CreateStockpile(world, planetId, handle, amount);
        }
    }

    private static void CreateStockpile(IWorld world, EntityId colonyBodyId, int mineralHandle, double amount)
    {
        var mineral = world.CreateEntity();
        mineral.Set(new ColonyStockpileComponent
        {
            ColonyId = colonyBodyId,
            ResourceHandle = mineralHandle,
            Amount = amount,
            LastAmount = amount,
            Reserve = 0.0
        });
    }

    private static void CreateDeposit(IWorld world, EntityId bodyId, int mineralHandle, double amount, double accessibility)
    {
        // Accessibility is clamped to 0.1 to 1.0 and stored as both current and original
        // accessibility.
        var mineralAccessibility = Math.Clamp(accessibility, 0.1, 1.0);
        var mineral = world.CreateEntity();
        mineral.Set(new MineralDepositComponent
        {
            BodyId = bodyId,
            MineralId = mineralHandle,
            OriginalAmount = amount,
            CurrentAmount = amount,
            Accessibility = mineralAccessibility,
            OriginalAccessibility = mineralAccessibility
        });
        mineral.Set(new MineralHiddenComponent());
    }

    /// <summary>
    /// Linked gas entities are collected first and destroyed after the ForEach, so none is
    /// destroyed while the iteration runs.
    /// </summary>
    private static void RemoveAllAtmosphere(IWorld world, long bodyId)
    {
        var toRemove = new List<EntityId>();
        
        world.ForEach<GasEntry, AtmosphereBodyLink>((childId, ref gas, ref link) =>
        {
            if (link.BodyEntityId == bodyId)
            {
                toRemove.Add(childId);
            }
        });
        
        foreach (var childId in toRemove)
        {
            world.GetEntity(childId);
            world.DestroyEntity(childId);
        }
    }

    private static void AddGas(IWorld world, long bodyId, int gasId, double partialPressure, double percentage)
    {
        var gasEntity = world.CreateEntity();
        gasEntity.Set(new GasEntry
        {
            GasId = gasId,
            PartialPressureAtm = partialPressure,
            Percentage = percentage,
            FrozenOut = false
        });
        // The link holds the body's raw id, which RemoveAllAtmosphere and GetOxygenPartialPressure
        // compare against.
        gasEntity.Set(new AtmosphereBodyLink
        {
            BodyEntityId = bodyId
        });
        gasEntity.Set(new ReplicationGroup
        {
            GroupId = 0
        });
    }
}
