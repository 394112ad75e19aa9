/*
 * Turns queued beam hits and missile impacts into ship damage on each update: shields absorb
 * first, then armour columns, and whatever gets through is rolled against the ship's internal
 * components. Update snapshots the PendingBeamHit and MissileImpactEvent entities, resolves every
 * beam hit before any missile impact, and destroys each event entity once it has been handled.
 * Both paths go through ResolveDamage, which chains ApplyShieldAbsorption, ApplyArmourDamage and
 * ApplyInternalDamage and returns what each layer took. Callers use that breakdown to fill attack
 * reports and to feed CombatDiplomacyEscalationService. Destroyed magazines, engines and power
 * plants may explode and recurse into ApplyInternalDamage one chain level deeper, and chaining
 * stops once the depth reaches three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

[RunOrder(-15)]
public sealed class DamageResolutionSystem : ISystem
{
    /// <summary>
    /// Every roll in this class draws from this source: missile impact rolls, component picks,
    /// destroy chances, damage control saves, spall and explosions. It defaults to
    /// Random.Shared.NextDouble, which yields values in [0, 1). Supplying a fixed sequence makes a
    /// whole resolution reproducible.
    /// </summary>
    private readonly Func<double> _nextDouble;
    /// <summary>
    /// Optional, and only ever handed on to
    /// CombatDiplomacyEscalationService.ApplyCombatDamagePenalty.
    /// </summary>
    private readonly IEventBus? _eventBus;

    /// <summary>
    /// Per-layer tally for one resolution: what the shield absorbed, what armour absorbed, and what
    /// reached internal components. Multi-warhead impacts sum their tallies with Add before a
    /// single diplomacy penalty is applied.
    /// </summary>
    private struct DamageBreakdown
    {
        public double Shield;
        public double Armour;
        public double Penetrating;

        public void Add(in DamageBreakdown other)
        {
            Shield += other.Shield;
            Armour += other.Armour;
            Penetrating += other.Penetrating;
        }
    }

    public DamageResolutionSystem(
        Func<double>? nextDouble = null,
        IEventBus? eventBus = null)
    {
        _nextDouble = nextDouble ?? Random.Shared.NextDouble;
        _eventBus = eventBus;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Event components are copied into lists before anything is resolved. Destroying event
        // entities, creating reports and removing ship components then happen outside the ForEach
        // over those stores.
        var pendingHits = new List<(EntityId EntityId, PendingBeamHit Hit)>();
        world.ForEach<PendingBeamHit>((entityId, ref hit) => pendingHits.Add((entityId, hit)));
        var missileImpacts = new List<(EntityId EntityId, MissileImpactEvent Impact)>();
        world.ForEach<MissileImpactEvent>((entityId, ref impact) => missileImpacts.Add((entityId, impact)));

        // All beam hits resolve before any missile impact. A ship that a beam kills this tick
        // makes later impacts against it return early.
        foreach (var entry in pendingHits)
        {
            ResolveBeamHit(world, entry.Hit, chainDepth: 0);
            // The event entity is removed whether or not the hit did anything, so it is not
            // resolved again on a later update.
            world.DestroyEntity(entry.EntityId);
        }

        foreach (var entry in missileImpacts)
        {
            ResolveMissileImpact(world, entry.Impact, chainDepth: 0);
            world.DestroyEntity(entry.EntityId);
        }
    }

    /// <summary>
    /// Resolves one beam hit against its target ship. It records the attacker and looks up the
    /// weapon's component type and parsed stats, which drive the anti-shield check and the
    /// penetration depth. It then runs ResolveDamage with the hit's bypass flags, applies the
    /// diplomacy penalty and updates the beam report. Missing, non-ship or already destroyed
    /// targets are skipped without any effect.
    /// </summary>
    private void ResolveBeamHit(IWorld world, PendingBeamHit hit, int chainDepth)
    {
        // Update always passes 0 here; the guard matches the depth limit used in ResolveDamage.
        if (chainDepth > 3) return;

        var targetEntity = world.GetEntity(hit.TargetEntityId);
        if (targetEntity is null || !targetEntity.Has<ShipInstance>()) return;

        var targetShip = targetEntity.Get<ShipInstance>();
        if (targetShip.Destroyed) return;

        // Written before damage is applied, so if this hit kills the ship, DestroyShip names this
        // attacker in its ShipDestroyedReport.
        targetShip.LastAttackerShipId = hit.AttackerShipEntityId;
        targetEntity.Set(targetShip);

        var weaponDesignEntity = world.GetEntity(hit.WeaponComponentDesignEntityId);
        // If the weapon design entity is gone, componentType stays empty and stats stays null.
        // That means no anti-shield multiplier and a penetration depth of 1.
        var componentType = string.Empty;
        Dictionary<string, double>? stats = null;
        if (weaponDesignEntity is not null && weaponDesignEntity.Has<ComponentDesign>())
        {
            var weaponDesign = weaponDesignEntity.Get<ComponentDesign>();
            componentType = weaponDesign.ComponentType.ToString();
            stats = ShipClassCalculator.ParseStatsJson(weaponDesign.StatsJson.ToString());
        }

        var breakdown = ResolveDamage(
            world,
            hit.TargetEntityId,
            hit.Damage,
            componentType,
            weaponStats: stats,
            ignoresArmour: hit.IgnoresArmour,
            ignoresShields: hit.IgnoresShields,
            isElectronic: hit.IsElectronic,
            destructionCause: CombatDestructionCause.Energy,
            chainDepth: chainDepth);

        // The penalty gets the same per-layer totals that AttributeBeamHit uses for the report.
        CombatDiplomacyEscalationService.ApplyCombatDamagePenalty(
            world,
            hit.AttackerShipEntityId,
            hit.TargetEntityId,
            breakdown.Shield,
            breakdown.Armour,
            breakdown.Penetrating,
            scale: 1,
            eventBus: _eventBus);

        AttributeBeamHit(world, hit, breakdown);
    }

    /// <summary>
    /// Records one outcome per hit on the shared BeamAttackReport, choosing the deepest effect:
    /// destroyed target, then penetrating, then armour, then shield. A hit split as 3 shield and 2
    /// armour counts only as an armour hit. A hit that changed nothing increments no counter but
    /// still refreshes the target speed.
    /// </summary>
    private void AttributeBeamHit(IWorld world, PendingBeamHit hit, in DamageBreakdown breakdown)
    {
        var reportEntity = world.GetEntity(hit.BeamReportEntityId);
        if (reportEntity is null || !reportEntity.Has<BeamAttackReport>()) return;

        var report = reportEntity.Get<BeamAttackReport>();
        var targetEntity = world.GetEntity(hit.TargetEntityId);
        // The target is re-read here, so a kill caused by this hit, including through chained
        // explosions, is seen.
        if (targetEntity is not null
            && targetEntity.Has<ShipInstance>()
            && targetEntity.Get<ShipInstance>().Destroyed)
        {
            report.TargetDestroyed = true;
        }
        else if (breakdown.Penetrating > 0)
        {
            report.PenetratingHits++;
        }
        else if (breakdown.Armour > 0)
        {
            report.ArmourHits++;
        }
        else if (breakdown.Shield > 0)
        {
            report.ShieldHits++;
        }

        // Overwritten on every attributed hit, so the report keeps the speed seen at the latest
        // one.
        report.NewTargetSpeedKmPerSec = ResolveTargetSpeed(world, hit.TargetEntityId);
        reportEntity.Set(report);
    }

    /// <summary>
    /// Rolls how many missiles in the impact hit and writes a MissileAttackReport. Each hit is then
    /// applied either as a laser-warhead blast or as a set of warhead hits plus optional
    /// enhanced-radiation damage. The layers are summed so that one diplomacy penalty is applied
    /// per impact.
    /// </summary>
    private void ResolveMissileImpact(IWorld world, MissileImpactEvent impact, int chainDepth)
    {
        if (chainDepth > 3) return;

        var targetEntity = world.GetEntity(impact.TargetEntityId);
        // Checked before any roll, so impacts on missing or already destroyed ships produce
        // neither a report nor a draw from the random source.
        if (targetEntity is null || !targetEntity.Has<ShipInstance>() || targetEntity.Get<ShipInstance>().Destroyed) return;

        var targetShip = targetEntity.Get<ShipInstance>();
        targetShip.LastAttackerShipId = impact.LaunchShipEntityId;
        targetEntity.Set(targetShip);

        // An Invalid ordnance id skips the lookup entirely. A missing or non-ordnance design falls
        // back to the default value.
        var designEntity = impact.OrdnanceDesignEntityId == EntityId.Invalid
            ? null
            : world.GetEntity(impact.OrdnanceDesignEntityId);
        var design = designEntity is not null && designEntity.Has<OrdnanceDesign>()
            ? designEntity.Get<OrdnanceDesign>()
            : default;

        // Laser warheads get a hit chance of 1. Other missiles get a chance from missile speed
        // against the target's fleet speed, the design's agility modifier and the impact's
        // HitModifier as the ECCM factor, with crew grade fixed at 1.
        var hitChance = impact.IsLaserWarhead
            ? 1d
            : MissileHitProbability.ResolveHitChance(
                impact.MissileSpeed,
                ResolveTargetSpeed(world, impact.TargetEntityId),
                crewGrade: 1d,
                agilityMod: MissileHitProbability.ResolveAgilityModifier(design),
                eccmFactor: impact.HitModifier);
        // Missile count, decoy count, the chance and the random source all go into the roll; only
        // roll.Hits is used below.
        var roll = MissileHitProbability.ResolveImpactRolls(
            impact.MissileCount,
            impact.DecoyCount,
            hitChance,
            _nextDouble);

        // The report is created before the hit check, so impacts that land no hits still leave a
        // record whose MissilesHit is the rolled count.
        var reportEntity = world.CreateEntity();
        var report = new MissileAttackReport
        {
            AttackerShipEntityId = impact.LaunchShipEntityId,
            TargetEntityId = impact.TargetEntityId,
            OrdnanceDesignEntityId = impact.OrdnanceDesignEntityId,
            HitChance = hitChance,
            MissilesFired = impact.MissileCount,
            MissilesHit = roll.Hits,
            MissilesDestroyedByPd = 0
        };
        reportEntity.Set(report);

        if (roll.Hits <= 0) return;

        if (impact.IsLaserWarhead)
        {
            // The design's laser strength takes precedence. The impact's own value is used only
            // when the design's is zero or less.
            var strength = design.LaserWarheadStrength > 0
                ? design.LaserWarheadStrength
                : impact.LaserWarheadStrength;
            // One damage value, derived from strength and detonation range, is used for every
            // laser hit.
            var damage = MissileWarheadResolution.ResolveLaserWarheadDamage(
                strength,
                impact.DetonationRangeKm);
            var laserBreakdown = default(DamageBreakdown);

            // Each hit resolves separately as componentType missile, which gives armour a
            // penetration depth of 3. Shields and armour therefore wear down between hits.
            for (var i = 0; i < roll.Hits; i++)
            {
                var breakdown = ResolveDamage(
                    world,
                    impact.TargetEntityId,
                    damage,
                    componentType: "missile",
                    weaponStats: null,
                    ignoresArmour: false,
                    ignoresShields: false,
                    isElectronic: false,
                    destructionCause: CombatDestructionCause.Missile,
                    chainDepth: chainDepth);
                laserBreakdown.Add(breakdown);
            }

            // Laser warheads return here and never take the warhead-count or enhanced-radiation
            // path below.
            ApplyMissileDiplomacyPenalty(world, impact, laserBreakdown);
            return;
        }

        var warheadCount = MissileWarheadResolution.ResolveWarheadHitCount(design);
        var perWarheadDamage = MissileWarheadResolution.ResolvePerWarheadDamage(design);
        // If the design yields no per-warhead damage, the impact's WarheadStrength is applied as
        // one warhead. For example, WarheadStrength 6 on 3 hits gives three resolutions of 6.
        if (perWarheadDamage <= 0)
        {
            perWarheadDamage = impact.WarheadStrength;
            warheadCount = 1;
        }

        var totalBreakdown = default(DamageBreakdown);
        // Each missile hit resolves warheadCount separate hits. With 2 hits and 4 warheads of 3,
        // ResolveDamage runs 8 times at 3 each rather than once at 24, so shields and armour
        // columns take each small hit on its own.
        for (var i = 0; i < roll.Hits; i++)
        {
            for (var warheadIndex = 0; warheadIndex < warheadCount; warheadIndex++)
            {
                var breakdown = ResolveDamage(
                    world,
                    impact.TargetEntityId,
                    perWarheadDamage,
                    componentType: "missile",
                    weaponStats: null,
                    ignoresArmour: false,
                    ignoresShields: false,
                    isElectronic: false,
                    destructionCause: CombatDestructionCause.Missile,
                    chainDepth: chainDepth);
                totalBreakdown.Add(breakdown);
            }

            // Enhanced radiation adds one extra hit per missile that ignores armour, so
            // ResolveDamage floors RadDamage straight into internal damage once shields are
            // passed. ignoresShields stays false, so mesonBypass is false and a ship with no
            // components left is still destroyed.
            if (design.HasEnhancedRadiation && design.RadDamage > 0)
            {
                var breakdown = ResolveDamage(
                    world,
                    impact.TargetEntityId,
                    design.RadDamage,
                    componentType: "missile",
                    weaponStats: null,
                    ignoresArmour: true,
                    ignoresShields: false,
                    isElectronic: false,
                    destructionCause: CombatDestructionCause.Missile,
                    chainDepth: chainDepth);
                totalBreakdown.Add(breakdown);
            }
        }

        ApplyMissileDiplomacyPenalty(world, impact, totalBreakdown);
    }

    /// <summary>
    /// The penalty needs a launching ship. The impact's own id is preferred, then the salvo's
    /// MissileSalvo.LaunchShipEntityId. When neither resolves, no penalty applies, although the
    /// damage has already been dealt.
    /// </summary>
    private void ApplyMissileDiplomacyPenalty(IWorld world, MissileImpactEvent impact, in DamageBreakdown breakdown)
    {
        var launchingShipId = impact.LaunchShipEntityId;
        if (launchingShipId == EntityId.Invalid)
        {
            launchingShipId = ResolveLaunchingShipId(world, impact.SalvoEntityId);
        }

        if (launchingShipId == EntityId.Invalid) return;

        CombatDiplomacyEscalationService.ApplyCombatDamagePenalty(
            world,
            launchingShipId,
            impact.TargetEntityId,
            breakdown.Shield,
            breakdown.Armour,
            breakdown.Penetrating,
            scale: 1,
            eventBus: _eventBus);
    }

    /// <summary>
    /// Applies one hit through shield, armour and internals in that order and returns what each
    /// absorbed. For example, 12 damage against a raised shield of 8 leaves 4 for armour. If armour
    /// lets nothing through, the result holds Shield 8 and the armour share, and internals are
    /// untouched.
    /// </summary>
    private DamageBreakdown ResolveDamage(
        IWorld world,
        EntityId targetShipId,
        double damage,
        string componentType,
        Dictionary<string, double>? weaponStats,
        bool ignoresArmour,
        bool ignoresShields,
        bool isElectronic,
        CombatDestructionCause destructionCause,
        int chainDepth)
    {
        // Returns an empty breakdown for depth beyond 3, missing or non-ship targets and already
        // destroyed ships.
        if (chainDepth > 3) return default;

        var targetEntity = world.GetEntity(targetShipId);
        if (targetEntity is null || !targetEntity.Has<ShipInstance>()) return default;

        var ship = targetEntity.Get<ShipInstance>();
        if (ship.Destroyed) return default;

        var incomingDamage = damage;
        damage = ApplyShieldAbsorption(targetEntity, componentType, weaponStats, ignoresShields, isElectronic, damage);
        // Measured against the damage as passed in, before any anti-shield tripling inside
        // ApplyShieldAbsorption, and clamped at 0.
        var shieldAbsorbed = Math.Max(0, incomingDamage - damage);

        // Electronic hits never stop here. ApplyShieldAbsorption returns their damage unchanged,
        // and they continue even at zero.
        if (damage <= 0 && !isElectronic)
        {
            return new DamageBreakdown { Shield = shieldAbsorbed };
        }

        var armourAbsorbed = 0d;
        // Armour-ignoring and electronic hits skip ApplyArmourDamage entirely. armourAbsorbed
        // stays 0 and the floored damage is carried through.
        var penetratingDamage = ignoresArmour || isElectronic
            ? Math.Floor(damage)
            : ApplyArmourDamage(world, targetShipId, componentType, out armourAbsorbed, damage);
        // A non-electronic hit that armour stops completely ends here without touching internal
        // components.
        if (penetratingDamage <= 0 && !isElectronic)
        {
            return new DamageBreakdown
            {
                Shield = shieldAbsorbed,
                Armour = armourAbsorbed
            };
        }

        // Only the penetrating damage is carried internally. An electronic hit can have
        // zero penetration but still carries its damage internally.
        ApplyInternalDamage(
            world,
            targetShipId,
            penetratingDamage,
            mesonBypass: ignoresArmour && ignoresShields && !isElectronic,
            destructionCause: destructionCause,
            chainDepth: chainDepth);

        return new DamageBreakdown
        {
            Shield = shieldAbsorbed,
            Armour = armourAbsorbed,
            Penetrating = penetratingDamage
        };
    }

    /// <summary>
    /// Returns the damage left after the shield and drains the shield's CurrentStrength, writing it
    /// back to the entity. Shields act only when raised and above zero; ignoresShields and
    /// electronic hits pass untouched. For example, shield 10 and damage 14 leave the shield at 0
    /// and return 4. An anti-shield hit of 3 becomes 9, leaves the shield at 1 and returns 0.
    /// </summary>
    private double ApplyShieldAbsorption(
        IEntityRef targetEntity,
        string componentType,
        Dictionary<string, double>? weaponStats,
        bool ignoresShields,
        bool isElectronic,
        double damage)
    {
        if (damage <= 0 || ignoresShields || isElectronic) return damage;
        if (!targetEntity.Has<ShipShieldState>()) return damage;

        var shield = targetEntity.Get<ShipShieldState>();
        if (!shield.ShieldsRaised || shield.CurrentStrength <= 0) return damage;
        if (IsAntiShieldWeapon(componentType, weaponStats))
            damage *= 3.0;

        if (shield.CurrentStrength >= damage)
        {
            shield.CurrentStrength -= damage;
            targetEntity.Set(shield);
            return 0;
        }

        var remainingDamage = damage - shield.CurrentStrength;
        shield.CurrentStrength = 0;
        targetEntity.Set(shield);
        return remainingDamage;
    }

    /// <summary>
    /// Spreads one hit over up to depth armour columns. Each column independently faces the full
    /// damage against its remaining armour. The method returns the floored sum of what got past
    /// every column, plus spall. For example, with 8 fresh columns, rating 5, laser depth 3 and
    /// damage 7, columns 4, 3 and 5 each absorb 5 and pass 2. armourAbsorbed is then 15 and the
    /// return is 6 plus spall.
    /// </summary>
    internal double ApplyArmourDamage(IWorld world, EntityId targetShipId, string componentType, out double armourAbsorbed, double damage)
    {
        armourAbsorbed = 0;

        var targetEntity = world.GetEntity(targetShipId);
        // Ships with no armour state, a class rating of zero or no columns take the whole hit,
        // floored, as penetrating damage.
        if (targetEntity is null || !targetEntity.Has<ShipArmourDamage>())
            return Math.Floor(damage);

        var armourRating = ResolveArmourRating(world, targetEntity);
        if (armourRating <= 0) return Math.Floor(damage);

        var state = targetEntity.Get<ShipArmourDamage>();
        if (state.ColumnCount <= 0) return Math.Floor(damage);

        var depth = ResolvePenetrationDepth(componentType);
        // Centre of the armour belt, where every hit starts: 4 for 8 columns, 0 for a single
        // column.
        var centerColumn = Math.Clamp(state.ColumnCount / 2, 0, Math.Max(0, state.ColumnCount - 1));
        var selectedColumns = new List<int>();
        var remainingDamage = 0d;
        var absorbed = 0d;

        for (var i = 0; i < depth; i++)
        {
            // A result of -1 means no unselected neighbour is left. For example, a 2-column belt
            // hit at depth 3 stops after two columns.
            var columnIndex = SelectColumnForDepth(state, centerColumn, selectedColumns);
            if (columnIndex < 0) break;

            selectedColumns.Add(columnIndex);

            var currentColumnDamage = state.GetDamageAt(columnIndex);
            // Armour left in this column. A column already at or past the rating absorbs nothing
            // and passes the full damage.
            var columnRemaining = Math.Max(0d, armourRating - currentColumnDamage);
            var columnAbsorbed = Math.Min(columnRemaining, damage);
            // Column damage is stored as a whole number, rounded half away from zero, while
            // absorbed keeps the fraction.
            state.SetDamageAt(columnIndex, currentColumnDamage + (int)Math.Round(columnAbsorbed, MidpointRounding.AwayFromZero));
            absorbed += columnAbsorbed;
            // Overflow adds up across columns: three columns each passing 2 give 6.
            remainingDamage += Math.Max(0d, damage - columnRemaining);
        }

        targetEntity.Set(state);

        // Spall is rolled on the full hit size against the rating, whether or not any column was
        // breached.
        var spall = ResolveSpallDamage(damage, armourRating);
        armourAbsorbed = absorbed;
        return Math.Floor(remainingDamage + spall);
    }

    /// <summary>
    /// Distributes penetrating damage to random surviving components of the ship, for up to 20
    /// cycles. Each cycle picks a component, offers a damage control save, then rolls to destroy it
    /// with chance damage over HTK. A destroyed component passes on any damage above its HTK.
    /// Running out of components or cycles destroys the ship, unless mesonBypass is set.
    /// </summary>
    private void ApplyInternalDamage(
        IWorld world,
        EntityId targetShipId,
        double damage,
        bool mesonBypass,
        CombatDestructionCause destructionCause,
        int chainDepth)
    {
        var remainingDamage = Math.Floor(damage);
        if (remainingDamage <= 0) return;

        // Every cycle counts whether or not it destroyed anything. After 20 cycles the loop falls
        // through to the ship-destruction step below.
        for (var cycle = 0; cycle < 20; cycle++)
        {
            // Queried again each cycle, because destroyed components are removed and only those
            // with HTK above 0 are returned.
            var components = GetInternalComponents(world, targetShipId);
            if (components.Count == 0)
            {
                if (!mesonBypass)
                    DestroyShip(world, targetShipId, destructionCause);
                return;
            }

            // A uniform pick over the list ordered by ComponentIndex. Math.Min keeps a draw of
            // exactly 1.0 from indexing past the end.
            var selected = components[Math.Min(
                components.Count - 1,
                (int)Math.Floor(_nextDouble() * components.Count))];
            var componentEntity = world.GetEntity(selected.EntityId);
            if (componentEntity is null || !componentEntity.Has<ShipInternalComponentInstance>())
                continue;

            // A successful save cancels all damage still left from this hit, not just this cycle.
            if (TryDamageControlSave(world, targetShipId, remainingDamage))
                return;

            // Percent chance of remaining damage over current HTK, with HTK below 1 treated as 1.
            // For example, 3 damage against HTK 6 gives 50, and 3 against HTK 2 gives 150, clamped
            // to 100.
            var destroyChance = Math.Clamp(remainingDamage / Math.Max(1, selected.Component.CurrentHTK) * 100.0, 0, 100);
            var roll = _nextDouble() * 100.0;
            if (roll >= destroyChance) continue;

            // Damage beyond the component's HTK carries on. 3 damage on HTK 2 carries 1 into the
            // next cycle, while damage at or below the HTK ends resolution once the component is
            // destroyed.
            var overflow = Math.Max(0, remainingDamage - selected.Component.CurrentHTK);
            HandleDestroyedInternalComponent(world, componentEntity, selected.Component, chainDepth);

            if (overflow <= 0) return;
            remainingDamage = Math.Floor(overflow);
        }

        if (!mesonBypass)
            DestroyShip(world, targetShipId, destructionCause);
    }

    /// <summary>
    /// Zeroes the component's HTK, removes its entity, then applies consequences by type. Magazines
    /// lose ordnance and may explode. Fire controls, magazines and weapons lose their combat
    /// instance. Shields trigger a recompute of ship totals. Engines and power plants may explode.
    /// The design's type and stats are read first because every branch depends on them.
    /// </summary>
    private void HandleDestroyedInternalComponent(
        IWorld world,
        IEntityRef componentEntity,
        ShipInternalComponentInstance component,
        int chainDepth)
    {
        var componentDesign = world.GetEntity(component.ComponentDesignEntityId);
        var componentType = string.Empty;
        Dictionary<string, double>? stats = null;
        if (componentDesign is not null && componentDesign.Has<ComponentDesign>())
        {
            var design = componentDesign.Get<ComponentDesign>();
            componentType = design.ComponentType.ToString();
            stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
        }

        componentEntity.Set(new ShipInternalComponentInstance
        {
            ShipEntityId = component.ShipEntityId,
            ClassComponentEntityId = component.ClassComponentEntityId,
            ComponentDesignEntityId = component.ComponentDesignEntityId,
            ComponentIndex = component.ComponentIndex,
            CurrentHTK = 0,
            MaxHTK = component.MaxHTK
        });
        var destroyedComponent = componentEntity.Get<ShipInternalComponentInstance>();
        world.DestroyEntity(componentEntity.Id);

        // The magazine explosion runs before its ShipMagazineInstance is destroyed, because the
        // destroyed and total capacity lookups both read that instance.
        if (string.Equals(componentType, "magazine", StringComparison.OrdinalIgnoreCase))
        {
            ResolveMagazineExplosion(world, component.ShipEntityId, component.ClassComponentEntityId, stats, chainDepth);
            DestroyLinkedCombatInstance(world, component.ShipEntityId, component.ClassComponentEntityId, componentType);
            return;
        }

        // For fire controls this removes the fire control instance; for every other type it
        // removes a matching weapon instance, if one exists.
        DestroyLinkedCombatInstance(world, component.ShipEntityId, component.ClassComponentEntityId, componentType);

        if (string.Equals(componentType, "shield", StringComparison.OrdinalIgnoreCase))
            RecomputeShieldState(world, component.ShipEntityId);

        if (string.Equals(componentType, "engine", StringComparison.OrdinalIgnoreCase)
            || string.Equals(componentType, "power_plant", StringComparison.OrdinalIgnoreCase))
        {
            ResolveSecondaryExplosion(world, component.ShipEntityId, stats, chainDepth);
        }
    }

    /// <summary>
    /// Removes the same share of carried ordnance as the destroyed magazine's share of total
    /// capacity and sums the warhead strength of what was lost. With a chance of explosion_chance
    /// percent, that strength is then applied as catastrophic internal damage one chain level
    /// deeper. For example, 20 of 80 capacity gives 0.25, so a stock of 6 missiles loses ceil(1.5)
    /// = 2. A warhead of 4 plus 2 second stages of 3 is 10 each, giving a strength of 20.
    /// </summary>
    private void ResolveMagazineExplosion(
        IWorld world,
        EntityId shipId,
        EntityId classComponentId,
        Dictionary<string, double>? stats,
        int chainDepth)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipOrdnanceCargo>()) return;

        var destroyedCapacity = ResolveDestroyedMagazineCapacity(world, shipId, classComponentId, stats);
        var totalCapacity = ResolveTotalMagazineCapacity(world, shipId);
        if (destroyedCapacity <= 0 || totalCapacity <= 0) return;

        var destroyedFraction = Math.Clamp(destroyedCapacity / totalCapacity, 0, 1);
        if (destroyedFraction <= 0) return;

        var cargo = shipEntity.Get<ShipOrdnanceCargo>();
        var explosionStrength = 0.0;
        for (var entryIndex = 0; entryIndex < cargo.Count; entryIndex++)
        {
            if (!cargo.TryGetEntry(entryIndex, out var designId, out var quantity) || quantity <= 0)
                continue;

            // Rounded up, so any positive fraction destroys at least one round of each type held.
            var destroyedQuantity = (int)Math.Ceiling(quantity * destroyedFraction);
            if (destroyedQuantity <= 0) continue;

            cargo.RemoveOrdnance(designId, destroyedQuantity);

            var designEntity = world.GetEntity(new EntityId(designId, 0));
            double warheadStrength = 0;
            if (designEntity is not null && designEntity.Has<OrdnanceDesign>())
            {
                var design = designEntity.Get<OrdnanceDesign>();
                warheadStrength = design.WarheadStrength;
                if (design.SecondStageDesignEntityId > 0 && design.SecondStageCount > 0)
                {
                    var secondStageDesign = world.GetEntity(new EntityId(design.SecondStageDesignEntityId, 0));
                    if (secondStageDesign is not null && secondStageDesign.Has<OrdnanceDesign>())
                    {
                        warheadStrength += design.SecondStageCount * secondStageDesign.Get<OrdnanceDesign>().WarheadStrength;
                    }
                }
            }

            // Floored for each entry before it is added.
            explosionStrength += Math.Floor(destroyedQuantity * warheadStrength);
        }

        // The ordnance loss is saved even when no explosion follows.
        shipEntity.Set(cargo);

        var explosionChance = GetStat(stats, "explosion_chance", 0);
        // No explosion at chain depth 3 or more, when nothing with warheads was lost, or when the
        // percent roll misses. A missing explosion_chance stat counts as 0, so such a magazine
        // never explodes.
        if (chainDepth >= 3 || explosionStrength <= 0 || _nextDouble() * 100.0 >= explosionChance) return;

        // The report records the chain depth the blast will resolve at.
        var reportEntity = world.CreateEntity();
        reportEntity.Set(new MagazineExplosionReport
        {
            ShipEntityId = shipId,
            ExplosionStrength = explosionStrength,
            ChainDepth = chainDepth + 1
        });
        ApplyInternalDamage(
            world,
            shipId,
            explosionStrength,
            mesonBypass: false,
            destructionCause: CombatDestructionCause.Catastrophic,
            chainDepth: chainDepth + 1);
    }

    /// <summary>
    /// Engines and power plants explode with a chance of explosion_chance percent and deal their
    /// full max_explosion_size as catastrophic internal damage one chain level deeper. If either
    /// stat is missing or zero, or depth 3 has been reached, there is no explosion and no random
    /// draw.
    /// </summary>
    private void ResolveSecondaryExplosion(IWorld world, EntityId shipId, Dictionary<string, double>? stats, int chainDepth)
    {
        var chance = GetStat(stats, "explosion_chance", 0);
        var maxSize = GetStat(stats, "max_explosion_size", 0);
        if (chainDepth >= 3 || chance <= 0 || maxSize <= 0) return;

        var roll = _nextDouble() * 100.0;
        if (roll >= chance) return;

        ApplyInternalDamage(
            world,
            shipId,
            maxSize,
            mesonBypass: false,
            destructionCause: CombatDestructionCause.Catastrophic,
            chainDepth: chainDepth + 1);
    }

    /// <summary>
    /// Rolls a percent save against the ship's DCRating. On success it spends MSPRemaining equal to
    /// the damage, at least 1 and at most what remains. For example, with 10 remaining, DCRating 40
    /// and damage 3, a roll under 40 saves the hit and leaves 7. An empty pool or a zero rating
    /// never saves.
    /// </summary>
    private bool TryDamageControlSave(IWorld world, EntityId shipId, double damage)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipDamageControlPool>()) return false;

        var pool = shipEntity.Get<ShipDamageControlPool>();
        if (pool.MSPRemaining <= 0 || pool.DCRating <= 0) return false;

        var save = _nextDouble() * 100.0;
        if (save >= pool.DCRating) return false;

        pool.MSPRemaining = Math.Max(0, pool.MSPRemaining - Math.Max(1, Math.Min(damage, pool.MSPRemaining)));
        shipEntity.Set(pool);
        return true;
    }

    /// <summary>
    /// Reads the class ArmourRating through ShipClassRef. Ships with no class reference or no class
    /// stats count as unarmoured (0), and negative ratings clamp to 0.
    /// </summary>
    private static double ResolveArmourRating(IWorld world, IEntityRef shipEntity)
    {
        if (!shipEntity.Has<ShipClassRef>()) return 0;

        var classEntity = world.GetEntity(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
        if (classEntity is null || !classEntity.Has<ShipClassStats>()) return 0;

        return Math.Max(0, classEntity.Get<ShipClassStats>().ArmourRating);
    }

    /// <summary>
    /// Grows a contiguous run of columns outward from the centre. The first pick is the centre;
    /// each later pick is an unselected neighbour of the run, preferring the least damaged, then
    /// the one nearest the centre, then the lower index. For example, after 4 on a fresh belt, 3
    /// and 5 tie and 3 wins; then 5, at distance 1, beats 2, at distance 2.
    /// </summary>
    private int SelectColumnForDepth(ShipArmourDamage armour, int centerColumn, List<int> selectedColumns)
    {
        if (armour.ColumnCount <= 0) return -1;
        if (selectedColumns.Count == 0) return centerColumn;

        var candidates = new List<int>();
        foreach (var selectedColumn in selectedColumns)
        {
            if (selectedColumn > 0 && !selectedColumns.Contains(selectedColumn - 1))
                candidates.Add(selectedColumn - 1);

            if (selectedColumn + 1 < armour.ColumnCount && !selectedColumns.Contains(selectedColumn + 1))
                candidates.Add(selectedColumn + 1);
        }

        if (candidates.Count == 0) return -1;

        return candidates
            .Distinct()
            .OrderBy(index => armour.GetDamageAt(index))
            .ThenBy(index => Math.Abs(index - centerColumn))
            .ThenBy(index => index)
            .First();
    }

    /// <summary>
    /// The chance is counted per thousand: damage over armour rating times 1000, capped at 1000,
    /// with no spall below 50. When spall occurs, it is a uniform whole number from 0 to
    /// floor(damage / 5). For example, damage 7 against rating 5 gives a chance of 1000, so spall
    /// always occurs and adds 0 or 1. Damage 1 against rating 25 gives 40, so there is no spall.
    /// </summary>
    private double ResolveSpallDamage(double damage, double armourRating)
    {
        if (damage <= 0 || armourRating <= 0) return 0;

        var spallChance = Math.Min(1000, (int)Math.Floor(damage / armourRating * 1000.0));
        if (spallChance < 50 || _nextDouble() * 1000.0 >= spallChance) return 0;

        var maxSpallDamage = (int)Math.Floor(damage / 5.0);
        if (maxSpallDamage <= 0) return 0;

        var damageRoll = (int)Math.Floor(_nextDouble() * (maxSpallDamage + 1));
        return Math.Floor((double)damageRoll);
    }

    /// <summary>
    /// Number of armour columns a hit spreads over, matched on the lowercased type. Unlisted and
    /// empty types use 1.
    /// </summary>
    private static int ResolvePenetrationDepth(string componentType)
    {
        return componentType.ToLowerInvariant() switch
        {
            "laser" => 3,
            "missile" => 3,
            "missile_launcher" => 3,
            "railgun" => 2,
            "particle_beam" => 2,
            "plasma_carronade" => 1,
            _ => 1
        };
    }

    /// <summary>
    /// A weapon counts as anti-shield if its component type says so or its stats carry a positive
    /// anti_shield value. Its damage is then tripled against shields.
    /// </summary>
    private static bool IsAntiShieldWeapon(string componentType, Dictionary<string, double>? stats)
    {
        return string.Equals(componentType, "anti_shield", StringComparison.OrdinalIgnoreCase)
               || GetStat(stats, "anti_shield", 0) > 0;
    }

    /// <summary>
    /// Returns only live components (HTK above 0). They are sorted by ComponentIndex so the same
    /// random draws select the same component regardless of ForEach order.
    /// </summary>
    private static List<(EntityId EntityId, ShipInternalComponentInstance Component)> GetInternalComponents(
        IWorld world,
        EntityId shipId)
    {
        var components = new List<(EntityId EntityId, ShipInternalComponentInstance Component)>();
        world.ForEach<ShipInternalComponentInstance>((entityId, ref component) =>
        {
            if (component.ShipEntityId == shipId && component.CurrentHTK > 0)
                components.Add((entityId, component));
        });

        components.Sort((left, right) => left.Component.ComponentIndex.CompareTo(right.Component.ComponentIndex));
        return components;
    }

    /// <summary>
    /// Removes the first combat instance tied to a destroyed class component. That is a fire
    /// control for fire_control_beam and sensor_missile_fire_control, a magazine instance for
    /// magazine, and a weapon instance for every other type. Types with no such instance find
    /// nothing and change nothing.
    /// </summary>
    private static void DestroyLinkedCombatInstance(IWorld world, EntityId shipId, EntityId classComponentId, string componentType)
    {
        if (string.Equals(componentType, "fire_control_beam", StringComparison.OrdinalIgnoreCase)
            || string.Equals(componentType, "sensor_missile_fire_control", StringComparison.OrdinalIgnoreCase))
        {
            var fireControlId = EntityId.Invalid;
            world.ForEach<ShipFireControlInstance>((entityId, ref fireControl) =>
            {
                if (fireControlId == EntityId.Invalid
                    && fireControl.ShipEntityId == shipId
                    && fireControl.ClassComponentEntityId == classComponentId)
                {
                    fireControlId = entityId;
                }
            });

            if (fireControlId != EntityId.Invalid)
            {
                // Weapon assignments that point at this fire control are reset to Invalid before
                // it is destroyed, so no assignment keeps a removed id.
                world.ForEach<WeaponAssignment>((entityId, ref assignment) =>
                {
                    if (assignment.AssignedFCId == fireControlId)
                        assignment.AssignedFCId = EntityId.Invalid;
                });
                world.DestroyEntity(fireControlId);
            }
            return;
        }

        if (string.Equals(componentType, "magazine", StringComparison.OrdinalIgnoreCase))
        {
            var magazineId = EntityId.Invalid;
            world.ForEach<ShipMagazineInstance>((entityId, ref magazine) =>
            {
                if (magazineId == EntityId.Invalid
                    && magazine.ShipEntityId == shipId
                    && magazine.ClassComponentEntityId == classComponentId)
                {
                    magazineId = entityId;
                }
            });

            if (magazineId != EntityId.Invalid)
                world.DestroyEntity(magazineId);
            return;
        }

        var weaponId = EntityId.Invalid;
        world.ForEach<ShipWeaponInstance>((entityId, ref weapon) =>
        {
            if (weaponId == EntityId.Invalid
                && weapon.ShipEntityId == shipId
                && weapon.ClassComponentEntityId == classComponentId)
            {
                weaponId = entityId;
            }
        });

        if (weaponId != EntityId.Invalid)
            world.DestroyEntity(weaponId);
    }

    /// <summary>
    /// Rebuilds shield totals from the ship's surviving shield components. MaxStrength is the sum
    /// of shield_strength, RechargeRate adds each component's strength over its recharge_time, and
    /// CurrentStrength is cut to the new maximum. For example, two surviving shields of strength 10
    /// and recharge time 5 give a maximum of 20 and a rate of 4.
    /// </summary>
    private static void RecomputeShieldState(IWorld world, EntityId shipId)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipShieldState>()) return;

        var maxStrength = 0.0;
        var rechargeRate = 0.0;
        world.ForEach<ShipInternalComponentInstance>((entityId, ref component) =>
        {
            if (component.ShipEntityId != shipId || component.CurrentHTK <= 0) return;

            var designEntity = world.GetEntity(component.ComponentDesignEntityId);
            if (designEntity is null || !designEntity.Has<ComponentDesign>()) return;

            var design = designEntity.Get<ComponentDesign>();
            if (!string.Equals(design.ComponentType.ToString(), "shield", StringComparison.OrdinalIgnoreCase)) return;

            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            maxStrength += GetStat(stats, "shield_strength", 0);
            var rechargeTime = GetStat(stats, "recharge_time", 0);
            if (rechargeTime > 0)
                rechargeRate += maxStrength <= 0 ? 0 : GetStat(stats, "shield_strength", 0) / rechargeTime;
        });

        var shield = shipEntity.Get<ShipShieldState>();
        shield.MaxStrength = maxStrength;
        shield.CurrentStrength = Math.Min(shield.CurrentStrength, maxStrength);
        shield.RechargeRate = rechargeRate;
        shipEntity.Set(shield);
    }

    /// <summary>
    /// Returns defaultValue when the dictionary is null or lacks the key.
    /// </summary>
    private static double GetStat(Dictionary<string, double>? stats, string key, double defaultValue = 0)
    {
        return stats is not null && stats.TryGetValue(key, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Uses the capacity of the first magazine instance matching the class component. If no
    /// instance has a positive capacity, the design's magazine_capacity stat is used instead.
    /// </summary>
    private static double ResolveDestroyedMagazineCapacity(
        IWorld world,
        EntityId shipId,
        EntityId classComponentId,
        Dictionary<string, double>? stats)
    {
        var capacity = 0.0;
        world.ForEach<ShipMagazineInstance>((entityId, ref magazine) =>
        {
            if (capacity <= 0
                && magazine.ShipEntityId == shipId
                && magazine.ClassComponentEntityId == classComponentId)
            {
                capacity = magazine.Capacity;
            }
        });

        return capacity > 0 ? capacity : GetStat(stats, "magazine_capacity", 0);
    }

    /// <summary>
    /// Sums every magazine capacity on the ship, counting negatives as 0. The destroyed magazine is
    /// included, because its instance still exists when this runs.
    /// </summary>
    private static double ResolveTotalMagazineCapacity(IWorld world, EntityId shipId)
    {
        var capacity = 0.0;
        world.ForEach<ShipMagazineInstance>((entityId, ref magazine) =>
        {
            if (magazine.ShipEntityId == shipId)
                capacity += Math.Max(0, magazine.Capacity);
        });

        return capacity;
    }

    /// <summary>
    /// The target may itself be a fleet, or a ship linked through ShipFleetRef. Anything else, or a
    /// negative speed, gives 0.
    /// </summary>
    private static double ResolveTargetSpeed(IWorld world, EntityId targetId)
    {
        var entity = world.GetEntity(targetId);
        if (entity is null) return 0;

        if (entity.Has<FleetComponent>())
            return Math.Max(0, entity.Get<FleetComponent>().Speed);

        if (!entity.Has<ShipFleetRef>()) return 0;

        var fleetEntity = world.GetEntity(new EntityId(entity.Get<ShipFleetRef>().FleetEntityId, 0));
        return fleetEntity is not null && fleetEntity.Has<FleetComponent>()
            ? Math.Max(0, fleetEntity.Get<FleetComponent>().Speed)
            : 0;
    }

    /// <summary>
    /// Returns Invalid when the salvo entity is gone or is not a MissileSalvo.
    /// </summary>
    private static EntityId ResolveLaunchingShipId(IWorld world, EntityId salvoEntityId)
    {
        var salvoEntity = world.GetEntity(salvoEntityId);
        return salvoEntity is not null && salvoEntity.Has<MissileSalvo>()
            ? salvoEntity.Get<MissileSalvo>().LaunchShipEntityId
            : EntityId.Invalid;
    }

    /// <summary>
    /// Marks the ship destroyed and files a ShipDestroyedReport naming LastAttackerShipId. It
    /// removes every weapon, fire control, magazine and internal component instance tied to the
    /// ship, then decrements its fleet's ShipCount, never below 0. The ship entity itself remains,
    /// flagged as Destroyed.
    /// </summary>
    private static void DestroyShip(IWorld world, EntityId shipId, CombatDestructionCause cause)
    {
        var shipEntity = world.GetEntity(shipId);
        if (shipEntity is null || !shipEntity.Has<ShipInstance>()) return;

        var ship = shipEntity.Get<ShipInstance>();
        // A second call for the same ship returns here, so chained destruction never files a
        // duplicate report or decrements the fleet twice.
        if (ship.Destroyed) return;

        ship.Destroyed = true;
        shipEntity.Set(ship);

        var report = world.CreateEntity();
        report.Set(new ShipDestroyedReport
        {
            ShipEntityId = shipId,
            Cause = cause,
            AttackerShipEntityId = ship.LastAttackerShipId
        });

        // Ids are gathered across all four ForEach passes and destroyed only afterwards.
        var toDestroy = new List<EntityId>();
        world.ForEach<ShipWeaponInstance>((entityId, ref weapon) =>
        {
            if (weapon.ShipEntityId == shipId)
                toDestroy.Add(entityId);
        });

        world.ForEach<ShipFireControlInstance>((entityId, ref fireControl) =>
        {
            if (fireControl.ShipEntityId == shipId)
                toDestroy.Add(entityId);
        });

        world.ForEach<ShipMagazineInstance>((entityId, ref magazine) =>
        {
            if (magazine.ShipEntityId == shipId)
                toDestroy.Add(entityId);
        });

        world.ForEach<ShipInternalComponentInstance>((entityId, ref component) =>
        {
            if (component.ShipEntityId == shipId)
                toDestroy.Add(entityId);
        });

        foreach (var entityId in toDestroy.Distinct())
            world.DestroyEntity(entityId);

        if (!shipEntity.Has<ShipFleetRef>()) return;

        var fleetEntity = world.GetEntity(new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;

        var fleet = fleetEntity.Get<FleetComponent>();
        fleet.ShipCount = Math.Max(0, fleet.ShipCount - 1);
        fleetEntity.Set(fleet);
    }
}
