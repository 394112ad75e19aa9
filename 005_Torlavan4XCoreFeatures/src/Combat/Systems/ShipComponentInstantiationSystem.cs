/*
 * Update collects ships that are not destroyed, have a positive class id and lack
 * ShipArmourDamage, then calls InitializeShip for each one after the scan ends. InitializeShip
 * walks the class's components and creates separate entities for each installed unit, each
 * pointing back to the ship by its id. It then sets shield, armour and damage control components
 * on the ship itself. Because ShipArmourDamage is among them, a ship that has been through
 * InitializeShip no longer matches the test in Update.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Gives a ship the combat state of its class. Every installed component unit becomes an internal
/// component instance with the design's hits to kill; weapons, fire controls and magazines also get
/// their weapon, fire control or magazine instance. The ship gets its shield state (raised and
/// full), its armour columns and its damage control pool. The ship factory calls
/// <see cref="InitializeShip"/> for each new ship; each update does the same for any live ship that
/// has a class but no combat state yet.
/// </summary>
[RunOrder(-90)]
public sealed class ShipComponentInstantiationSystem : ISystem
{
    /// <summary>
    /// This set is matched case-insensitively against the design's component type. Types that are
    /// in it, or that match the fire control, magazine or shield strings below, get extra handling;
    /// every other type gets only the internal component instance.
    /// </summary>
    private static readonly HashSet<string> WeaponComponentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "laser", "railgun", "particle_beam", "plasma_carronade", "meson_cannon", "gauss_cannon", "hpm",
        "missile_launcher", "ciws"
    };

    public void Update(IWorld world, GameTime time)
    {
        // Each entry holds the ship id and its raw class id, which is turned into an EntityId only
        // when the entry is processed.
        var pending = new List<(EntityId ShipId, long ClassEntityId)>();
        world.ForEach((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            // The null-forgiving operator assumes the entity being iterated can always be fetched.
            if (!ship.Destroyed && classRef.ClassEntityId > 0 && !world.GetEntity(shipId)!.Has<ShipArmourDamage>())
                pending.Add((shipId, classRef.ClassEntityId));
        });

        // Instances are created after the scan, so no entity is added while the world is iterated.
        foreach (var (shipId, classEntityId) in pending)
            InitializeShip(world, shipId, new EntityId(classEntityId, 0));
    }

    /// <summary>
    /// If the ship does not exist, nothing is created. A missing class entity is tolerated and
    /// leads to zero armour columns and an empty damage control pool.
    /// </summary>
    public static void InitializeShip(IWorld world, EntityId shipId, EntityId classEntityId)
    {
        IEntityRef? ship = world.GetEntity(shipId);
        if (ship is null)
            return;

        // These counters run across all class components of the ship, not per component: a class
        // with 2 lasers then 3 railguns numbers its weapons 0 to 4, and componentIndex counts
        // every unit of every type.
        int weaponIndex = 0, fireControlIndex = 0, magazineIndex = 0, componentIndex = 0;
        double shieldStrength = 0d, shieldRechargeRate = 0d;
        foreach (var (classComponentId, classComponent) in ClassComponentRegistry.GetClassComponents(world, classEntityId))
        {
            // A missing design, or one without ComponentDesign, is skipped whole, so its units get
            // no instances and the counters do not advance.
            IEntityRef? designEntity = world.GetEntity(new EntityId(classComponent.ComponentDesignEntityId, 0));
            if (designEntity is null || !designEntity.Has<ComponentDesign>())
                continue;

            ComponentDesign design = designEntity.Get<ComponentDesign>();
            string componentType = design.ComponentType.ToString();
            // Stats are parsed once per class component and shared by its units; any missing key
            // reads 0.
            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            // A quantity of 0 or less creates nothing for this component.
            for (int unit = 0; unit < classComponent.Quantity; unit++)
            {
                // Each unit starts undamaged, with current hits equal to its maximum.
                double htk = stats.GetValueOrDefault("htk");
                world.CreateEntity().Set(new ShipInternalComponentInstance
                {
                    ShipEntityId = shipId,
                    ClassComponentEntityId = classComponentId,
                    ComponentDesignEntityId = designEntity.Id,
                    ComponentIndex = componentIndex++,
                    CurrentHTK = htk,
                    MaxHTK = htk
                });

                if (WeaponComponentTypes.Contains(componentType))
                {
                    IEntityRef weapon = world.CreateEntity();
                    weapon.Set(new ShipWeaponInstance
                    {
                        ShipEntityId = shipId,
                        ClassComponentEntityId = classComponentId,
                        ComponentDesignEntityId = designEntity.Id,
                        WeaponIndex = weaponIndex++
                    });
                    // Weapons start with a default recharge and no fire control;
                    // TargetCleanupSystem also resets assignments to Invalid when their fire
                    // control disappears.
                    weapon.Set(new WeaponRecharge());
                    weapon.Set(new WeaponAssignment { AssignedFCId = EntityId.Invalid });
                }
                else if (componentType.Equals("fire_control_beam", StringComparison.OrdinalIgnoreCase)
                    || componentType.Equals("sensor_missile_fire_control", StringComparison.OrdinalIgnoreCase))
                {
                    // Any type other than fire_control_beam that reaches here is the missile fire
                    // control; each fire control starts with no target.
                    world.CreateEntity().Set(new ShipFireControlInstance
                    {
                        ShipEntityId = shipId,
                        ClassComponentEntityId = classComponentId,
                        ComponentDesignEntityId = designEntity.Id,
                        FireControlType = componentType.Equals("fire_control_beam", StringComparison.OrdinalIgnoreCase)
                            ? FireControlType.Beam
                            : FireControlType.Missile,
                        FCIndex = fireControlIndex++,
                        TargetEntityId = EntityId.Invalid
                    });
                }
                else if (componentType.Equals("magazine", StringComparison.OrdinalIgnoreCase))
                {
                    // The "capacity" stat is preferred, then "magazine_capacity", then 0.
                    world.CreateEntity().Set(new ShipMagazineInstance
                    {
                        ShipEntityId = shipId,
                        ClassComponentEntityId = classComponentId,
                        ComponentDesignEntityId = designEntity.Id,
                        MagazineIndex = magazineIndex++,
                        Capacity = stats.TryGetValue("capacity", out double capacity) ? capacity : stats.GetValueOrDefault("magazine_capacity")
                    });
                }
                else if (componentType.Equals("shield", StringComparison.OrdinalIgnoreCase))
                {
                    // Each generator restores its own strength over its recharge time.
                    double strength = stats.GetValueOrDefault("shield_strength");
                    // For example, a generator of strength 30 with a recharge_time of 300 adds 0.1
                    // per second, and one of strength 20 with 100 adds 0.2, giving a total of 50
                    // at 0.3 per second. A recharge_time of 0 still adds strength but no rate.
                    double rechargeTime = stats.GetValueOrDefault("recharge_time");
                    shieldStrength += strength;
                    if (rechargeTime > 0d)
                        shieldRechargeRate += strength / rechargeTime;
                }
            }
        }

        // A missing class entity, or one without ShipClassStats, yields default stats with every
        // value zero.
        IEntityRef? classEntity = world.GetEntity(classEntityId);
        ShipClassStats classStats = classEntity is not null && classEntity.Has<ShipClassStats>()
            ? classEntity.Get<ShipClassStats>()
            : default;
        // Shields start raised at their full combined strength, which is 0 for a ship with no
        // shield generators.
        ship.Set(new ShipShieldState
        {
            CurrentStrength = shieldStrength,
            MaxStrength = shieldStrength,
            RechargeRate = shieldRechargeRate,
            ShieldsRaised = true
        });
        // ArmourWidth is truncated to an int and clamped to the range 0 to MaxColumns, so 3.7
        // becomes 3 and a negative width becomes 0.
        ship.Set(new ShipArmourDamage
        {
            ColumnCount = Math.Clamp((int)classStats.ArmourWidth, 0, ShipArmourDamage.MaxColumns)
        });
        // The damage control pool starts with the class's stored maintenance supplies and its
        // damage control rating.
        ship.Set(new ShipDamageControlPool
        {
            MSPRemaining = classStats.MSPStored,
            DCRating = classStats.DamageControlRating
        });
    }
}
