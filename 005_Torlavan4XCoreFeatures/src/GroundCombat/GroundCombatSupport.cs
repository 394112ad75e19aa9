/*
 * Static helpers that ground combat code calls to read world state and settle combat results. They
 * find a population's colony body and pick a terrain type from its environment, look up a colony
 * leader's bonus, and gather one combat actor per living formation element. They also answer
 * unit-class questions about anti-air, STO capability, logistics cost and which class to produce.
 * Most queries scan a whole component set through world.ForEach rather than using an index.
 * Chance-based outcomes come from a deterministic hash instead of a random generator, so the same
 * inputs always give the same casualties, and the class keeps no mutable state.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Leaders;
using System.ComponentModel;
using System.Reflection;

namespace Torlavan4X.Core.Features.GroundCombat;

internal static class GroundCombatSupport
{
    internal const double FortificationRatePerDay = 0.20;
    internal const int MaximumSupply = 100;

    /// <summary>
    /// These properties read GroundCombatConstants on every access, so a change there is seen here
    /// at once.
    /// </summary>
    internal static double MinGroundCombatPeriodSeconds => GroundCombatConstants.MinGroundCombatPeriod;
    internal static double BaseHitChance => GroundCombatConstants.BaseHitProbability;
    internal static double BreakthroughThreshold => GroundCombatConstants.BreakthroughThreshold;

    public static IEntityRef ResolveBodyEntity(IWorld world, int populationId)
    {
        // Population ids at or below zero mean the population has no colony body, so callers get
        // null rather than a lookup.
        if (populationId <= 0)
            return null;

        return PopulationGrowthRules.ResolveColonyBody(world, new EntityId(populationId, 0));
    }

    public static GroundTerrainTypeDefinition ResolveTerrain(IWorld world, int populationId)
    {
        IEntityRef body = ResolveBodyEntity(world, populationId);
        // A missing body or one without environment data falls back to the same terrain id as an
        // airless world.
        if (body == null || !body.Has<BodyEnvironmentComponent>())
            return GroundCombatDataRegistry.GetTerrainType(1);

        BodyEnvironmentComponent environment = body.Get<BodyEnvironmentComponent>();
        double temperature = environment.SurfaceTemperature - 273.15; // Kelvin to Celsius
        double hydro = environment.HydroExtent;
        double oxygen = environment.OxygenFraction;

        // The branches below are checked in order and the first match wins, so reordering them
        // changes which terrain a world gets. For example, hydro 20 at 15°C takes the dry branch
        // and gets id 10, while hydro 70, oxygen 0.21 at 22°C skips id 5 (below 25°C) and gets id
        // 7.
        if (oxygen <= 0.001)
            return GroundCombatDataRegistry.GetTerrainType(1);

        if (hydro <= 30.0)
        {
            if (temperature < 0.0) return GroundCombatDataRegistry.GetTerrainType(22);
            if (temperature > 30.0) return GroundCombatDataRegistry.GetTerrainType(39);
            return GroundCombatDataRegistry.GetTerrainType(10);
        }

        if (temperature < -50.0)
            return GroundCombatDataRegistry.GetTerrainType(23);
        if (hydro >= 30.0 && oxygen >= 0.03 && temperature >= 25.0)
            return GroundCombatDataRegistry.GetTerrainType(5);

        if (hydro >= 60.0 && temperature >= 20.0)
            return GroundCombatDataRegistry.GetTerrainType(7);

        if (temperature < 0.0)
            return GroundCombatDataRegistry.GetTerrainType(6);

        if (hydro >= 20.0 && oxygen >= 0.02 && temperature >= 5.0 && temperature <= 30.0)
            return GroundCombatDataRegistry.GetTerrainType(4);

        return GroundCombatDataRegistry.GetTerrainType(2);
    }

    public static float ResolveLeaderBonus(IWorld world, EntityId colonyEntityId, int categoryId)
    {
        IEntityRef colony = world.GetEntity(colonyEntityId);
        // The registry default is used whenever the colony, its assignment component or a usable
        // leader is absent, so callers always get a value.
        if (colony == null || !colony.Has<LeaderAssignmentTargetComponent>())
            return LeaderBonusTypeRegistry.GetDefaultValue(categoryId);

        EntityId leaderId = NormalizeEntityId(colony.Get<LeaderAssignmentTargetComponent>().CurrentLeader);
        if (leaderId == EntityId.Invalid)
            return LeaderBonusTypeRegistry.GetDefaultValue(categoryId);

        return LeaderBonusLookup.GetBonus(world, leaderId, categoryId);
    }

    public static void CollectActors(IWorld world, int populationId, Predicate<GroundFormation> formationFilter, List<GroundCombatActor> actors)
    {
        // The list is cleared first, so callers can reuse one buffer across calls.
        actors.Clear();
        world.ForEach<GroundFormation>((EntityId formationEntityId, ref GroundFormation formation) =>
        {
            // Formations tied to a ship entity are skipped, along with those on other populations
            // and those the caller's filter rejects.
            if (formation.PopulationId != populationId || formation.ShipEntityId != EntityId.Invalid || !formationFilter(formation))
                return;

            EntityId raceEntityId = formation.RaceEntityId;
            GroundFieldPosition fieldPosition = formation.FieldPosition;

            // Every formation that passes rescans all elements, so the cost grows with formations
            // times elements. Elements with no units left produce no actor.
            world.ForEach<GroundFormationElement>((EntityId elementEntityId, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != formationEntityId || element.UnitCount <= 0)
                    return;

                actors.Add(new GroundCombatActor(
                    formationEntityId,
                    elementEntityId,
                    element.UnitClassDefEntityId,
                    raceEntityId,
                    element.SpeciesEntityId,
                    fieldPosition,
                    element.UnitCount,
                    element.Morale,
                    (float)element.FortificationLevel));
            });
        });
    }

    /// <summary>
    /// True while any element of the formation has units left. Casualties lower the elements'
    /// UnitCount and leave the formation in place, so a wiped-out formation still exists.
    /// </summary>
    public static bool FormationHasUnits(IWorld world, EntityId formationEntityId)
    {
        bool hasUnits = false;
        // The scan does not stop early, so it always visits every element.
        world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
        {
            if (element.FormationEntityId == formationEntityId && element.UnitCount > 0)
                hasUnits = true;
        });
        return hasUnits;
    }

    public static bool UnitClassHasCapability(IWorld world, EntityId unitClassDefEntityId, int capabilityType)
    {
        bool hasCapability = false;
        // The flag only flips from false to true, so one matching capability row is enough and
        // duplicates are harmless.
        world.ForEach<GroundUnitCapability>((EntityId _, ref GroundUnitCapability capability) =>
        {
            if (!hasCapability && capability.UnitClassDefEntityId == unitClassDefEntityId && capability.CapabilityType == capabilityType)
                hasCapability = true;
        });
        return hasCapability;
    }

    public static int ResolveFormationLogisticsPoints(IWorld world, EntityId formationEntityId)
    {
        int logisticsPoints = 0;
        world.ForEach<GroundFormationElement>((EntityId _, ref GroundFormationElement element) =>
        {
            if (element.FormationEntityId != formationEntityId || element.UnitCount <= 0)
                return;

            IEntityRef unitClass = world.GetEntity(element.UnitClassDefEntityId);
            // Elements whose class entity is gone or lacks a definition add nothing to the total.
            if (unitClass == null || !unitClass.Has<GroundUnitClassDef>())
                return;

            GroundUnitClassDef classDef = unitClass.Get<GroundUnitClassDef>();
            int[] componentIds =
            {
                classDef.ComponentA,
                classDef.ComponentB,
                classDef.ComponentC,
                classDef.ComponentD
            };

            for (int i = 0; i < componentIds.Length; i++)
            {
                // A negative component id marks an empty slot. Example: slots A and C costing 2
                // and 1 points, B and D empty, 4 units: (2 + 1) × 4 = 12.
                if (componentIds[i] < 0)
                    continue;

                var componentType = GroundCombatDataRegistry.GetComponentType(componentIds[i]);
                logisticsPoints += componentType.LogisticsPoints * element.UnitCount;
            }
        });
        return logisticsPoints;
    }

    public static bool UnitClassHasAntiAirCapability(in GroundUnitClassDef unitClass)
    {
        int[] componentIds =
        {
            unitClass.ComponentA,
            unitClass.ComponentB,
            unitClass.ComponentC,
            unitClass.ComponentD
        };

        for (int i = 0; i < componentIds.Length; i++)
        {
            // Any filled slot with an AA level above zero is enough. With none, the class's
            // point-defence flag decides.
            if (componentIds[i] >= 0
                && GroundCombatDataRegistry.GetComponentType(componentIds[i]).AALevel > 0)
            {
                return true;
            }
        }

        return unitClass.PointDefence;
    }

    public static bool UnitClassHasStoCapability(in GroundUnitClassDef unitClass)
    {
        // A linked STO weapon design counts even if no component is flagged as STO.
        if (unitClass.StoWeaponDesignEntityId != EntityId.Invalid)
            return true;

        int[] componentIds =
        {
            unitClass.ComponentA,
            unitClass.ComponentB,
            unitClass.ComponentC,
            unitClass.ComponentD
        };

        for (int i = 0; i < componentIds.Length; i++)
        {
            if (componentIds[i] >= 0 && GroundCombatDataRegistry.GetComponentType(componentIds[i]).IsSto)
                return true;
        }

        return false;
    }

    public static StoTargetingMode DefaultStoTargetingForClass(IWorld world, EntityId unitClassDefEntityId)
    {
        IEntityRef unitClass = world.GetEntity(unitClassDefEntityId);
        // A missing class, a missing definition or no STO capability all map to not firing. Any
        // STO-capable class defaults to random ship targeting.
        if (unitClass == null
            || !unitClass.Has<GroundUnitClassDef>()
            || !UnitClassHasStoCapability(in unitClass.Get<GroundUnitClassDef>()))
        {
            return StoTargetingMode.DoNotFire;
        }

        return StoTargetingMode.RandomShip;
    }

    public static EntityId ResolveClassForProduction(IWorld world, EntityId classDefEntityId)
    {
        EntityId seriesEntityId = EntityId.Invalid;
        // The class's series is taken from the first matching link in iteration order.
        world.ForEach<GroundUnitSeriesClassLink>((EntityId _, ref GroundUnitSeriesClassLink link) =>
        {
            if (seriesEntityId == EntityId.Invalid && link.ClassDefEntityId == classDefEntityId)
                seriesEntityId = link.SeriesEntityId;
        });
        // A class that belongs to no series is produced as it is.
        if (seriesEntityId == EntityId.Invalid)
            return classDefEntityId;

        EntityId bestClass = classDefEntityId;
        int bestPriority = int.MinValue;
        world.ForEach<GroundUnitSeriesClassLink>((EntityId _, ref GroundUnitSeriesClassLink link) =>
        {
            // The comparison is strictly greater, so on tied priorities the first link met in
            // iteration keeps the place.
            if (link.SeriesEntityId == seriesEntityId && link.Priority > bestPriority)
            {
                bestPriority = link.Priority;
                bestClass = link.ClassDefEntityId;
            }
        });

        return bestClass;
    }

    public static string GetStoTargetingModeDescription(StoTargetingMode mode)
    {
        FieldInfo fi = typeof(StoTargetingMode).GetField(mode.ToString());
        if (fi != null)
        {
            // A non-empty Description attribute on the enum member takes precedence over the
            // derived text.
            DescriptionAttribute attr = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
            if (attr != null && !string.IsNullOrEmpty(attr.Description))
                return attr.Description;
        }
        // Fall back to splitting the enum name with spaces
        return string.Concat(mode.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
    }

    public static int ResolveDiscreteOutcome(int attempts, double probability, int salt)
    {
        // No attempts or a non-positive chance gives zero without hashing. A chance above 1 is
        // clamped, so the result never exceeds attempts.
        if (attempts <= 0 || probability <= 0.0)
            return 0;

        // The whole part of the expected count is always granted, and the fraction becomes one
        // extra success when the hash draw falls below it. Example: 7 attempts at 0.3 gives 2.1,
        // so 2 are granted and a third follows when ToUnit(Hash(7, salt, 2)) is below 0.1.
        double expected = attempts * Math.Clamp(probability, 0.0, 1.0);
        int guaranteed = (int)Math.Floor(expected);
        double remainder = expected - guaranteed;
        return guaranteed + (ToUnit(Hash(attempts, salt, guaranteed)) < remainder ? 1 : 0);
    }

    public static void ApplyFormationDamage(in GroundUnitClassDef targetClass, ref GroundFormationElement target, double damage)
    {
        // Damage carries over between calls in DamageAccumulation until it is enough to remove a
        // whole unit.
        float totalDamage = target.DamageAccumulation + (float)damage;
        // Hit points are floored at 0.1 so the division below cannot be by zero.
        float hitPoints = Math.Max(0.1f, targetClass.HitPoints);
        // Example: 10 hit points, 4 carried and 27 new gives 31, so 3 units die, 1 carries over
        // and morale drops by 15.
        int destroyed = (int)Math.Floor(totalDamage / hitPoints);
        if (destroyed > 0)
        {
            target.UnitCount = Math.Max(0, target.UnitCount - destroyed);
            totalDamage -= destroyed * hitPoints;
            target.Morale = Math.Max(0, target.Morale - Math.Max(1, destroyed * 5));
        }

        // A wiped-out element has its carried damage cleared and its fortification set to 1, while
        // the element itself remains in the world.
        if (target.UnitCount <= 0)
        {
            target.DamageAccumulation = 0f;
            target.FortificationLevel = 1f;
        }
        else
        {
            target.DamageAccumulation = totalDamage;
        }
    }

    public static int Hash(long first, int second, int salt)
    {
        // The arithmetic wraps on purpose in an unchecked block, so overflow never throws.
        unchecked
        {
            uint hash = 0x9E3779B9u;
            // The long is split into its low and high 32-bit halves, so both halves affect the
            // result.
            uint firstLow = (uint)first;
            uint firstHigh = (uint)(first >> 32);
            hash ^= firstLow + 0x85EBCA6Bu + (hash << 6) + (hash >> 2);
            hash ^= firstHigh + 0xC2B2AE35u + (hash << 6) + (hash >> 2);
            hash ^= (uint)(second + 0x27D4EB2F) + (hash << 6) + (hash >> 2);
            hash ^= (uint)(salt + 0x165667B1) + (hash << 6) + (hash >> 2);
            // The final shift and multiply rounds spread each input bit across the whole result.
            hash ^= hash >> 16;
            hash *= 0x7FEB352Du;
            hash ^= hash >> 15;
            hash *= 0x846CA68Bu;
            hash ^= hash >> 16;
            return (int)hash;
        }
    }

    /// <summary>
    /// Only the low 24 bits are used, divided by 2^24, giving a value in [0, 1). Example: 0x800000
    /// maps to 0.5.
    /// </summary>
    public static double ToUnit(int hash) => (uint)(hash & 0xFFFFFF) / 16777216.0;

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // An id whose numeric part is zero or below counts as no leader, the same as Invalid.
        if (entityId == EntityId.Invalid || entityId.Id <= 0)
            return EntityId.Invalid;

        return entityId;
    }
}
