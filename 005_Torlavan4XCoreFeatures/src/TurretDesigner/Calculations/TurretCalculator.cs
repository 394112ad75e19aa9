namespace Torlavan4X.Core.Features.TurretDesigner.Calculations;

public static class TurretCalculator
{
    private const double HsToTons = 50.0;
    private const double GearCostRate = 5.0;

    // Per weapon count (1..4): gear size modifier and crew multiplier.
    public static readonly double[] CountGearModifiers = { 1.0, 0.9, 0.85, 0.8 };
    /// <summary>
    /// Crew grows less than linearly: four weapons need 3.2 times the crew of one.
    /// </summary>
    public static readonly double[] CountCrewMultipliers = { 1.0, 1.8, 2.55, 3.2 };
    private const double DefaultTrackingSpeed = 10000.0;      // km/s
    private const double FiringIntervalBase = 5.0;             // seconds

    // Label for the number of mounted weapons.
    public static string CountLabel(int count) => count switch
    {
        1 => "Single",
        2 => "Twin",
        3 => "Triple",
        4 => "Quad",
        _ => $"x{count}",
    };

    public static TurretDesignOutput Calculate(TurretDesignInput input)
    {
        // Out-of-range counts are clamped so idx always stays inside the four-entry modifier
        // tables.
        int count = Math.Clamp(input.WeaponCount, 1, 4);
        int idx = count - 1;
        double gearModifier = CountGearModifiers[idx];
        double crewMultiplier = CountCrewMultipliers[idx];

        // Base weapon size & cost across all mounted weapons.
        double baseSize = Math.Round(input.BaseWeaponSize * count, 4);
        double weaponCost = Math.Round(input.BaseWeaponCost * count, 4);

        // Gear size:
        //   GSize = (DesiredTS / (GearSpeed * 10)) * gearModifier
        //   gear size = weapon size * GSize, rounded to 2 places.
        double tsGearSize = input.TurretGearSpeed > 0 ? input.TurretGearSpeed : 1250.0;
        // Zero or negative inputs fall back to 1250 gear speed and 10000 km/s, so the division
        // below never divides by zero.
        double desiredTs = input.DesiredTrackingSpeed > 0 ? input.DesiredTrackingSpeed : DefaultTrackingSpeed;
        // Example: 10000 km/s at gear speed 1250 with a twin mount gives (10000 / 12500) × 0.9 =
        // 0.72.
        double gSize = (desiredTs / (tsGearSize * 10.0)) * gearModifier;
        double gearBP = Math.Round(baseSize * gSize, 2);

        double turretSize = baseSize + gearBP;
        double armourSize = 0.0, armourCost = 0.0;
        if (input.TurretArmourStrength > 0 && input.ArmourTypeStrength > 0)
        {
            double armourTotalBase = turretSize * 0.75;          // ((TS*0.75)*1)
            // Scales 0.75 of the turret size by a two-thirds power, so armour grows more slowly
            // than volume.
            double armourTon = 4.0 * Math.PI * Math.Pow(armourTotalBase / Math.PI, 2.0 / 3.0);
            double armourTotal = input.TurretArmourStrength * (armourTon / 4.0);
            armourSize = Math.Round(armourTotal / input.ArmourTypeStrength, 2);
            armourCost = Math.Round(armourTotal * input.ArmourTypeCost, 2);
        }

        // Rounded turret size in HS (TurretSize), then tons (×50).
        double totalSize = Math.Max(1.0, Math.Round(baseSize + gearBP + armourSize, 2));
        double sizeTons = Math.Round(totalSize * HsToTons);

        // HTK: (weapon HTK + armour strength) per mounted weapon.
        double totalHtk = (input.BaseWeaponHtk + input.TurretArmourStrength) * count;

        // Crew, rounded to the nearest whole crew member.
        int crew = (int)Math.Round(input.BaseWeaponCrew * crewMultiplier);

        // Cost: weapon cost + armour cost + gear BP (×5).
        double totalCost = Math.Round(weaponCost + armourCost + gearBP * GearCostRate, 2);

        // Combat stats across all mounted weapons.
        double power = input.BaseWeaponPower * count;
        double recharge = input.BaseWeaponRecharge * count;

        // FiringInterval: power / recharge * 5, rounded up to the next 5 s.
        double firingInterval;
        if (power > 0 && recharge > 0)
        {
            double raw = (power / recharge) * FiringIntervalBase;
            // Example: raw 12 gives 12 % 5 = 2, so the interval becomes 12 + 3 = 15 s; raw 10
            // stays 10 s.
            firingInterval = raw % FiringIntervalBase > 0
                ? raw + (FiringIntervalBase - raw % FiringIntervalBase)
                : raw;
        }
        else
        {
            // Without positive power and recharge, the interval falls back to a flat 5 s.
            firingInterval = FiringIntervalBase;
        }

        // Max range = base range modifier × power (or the modifier alone without power).
        double maxRange;
        // Range scales with the single base weapon's power, not the combined power, so mounting
        // more weapons does not add range.
        if (input.BaseWeaponRangeModifier > 0)
            maxRange = input.BaseWeaponPower > 0
                ? input.BaseWeaponRangeModifier * input.BaseWeaponPower
                : input.BaseWeaponRangeModifier;
        else
            maxRange = 0;

        // Material costs: count weapon materials, plus gear BP (×5) into Duranium (index 0).
        var materialCosts = new double[11];
        // BaseWeaponMaterials must hold at least 11 entries, or this loop throws.
        for (int i = 0; i < 11; i++)
            materialCosts[i] = input.BaseWeaponMaterials[i] * count;
        // The gear's build cost of gearBP × 5 is charged as Duranium, matching its share in
        // totalCost.
        materialCosts[0] += gearBP * GearCostRate;

        // Armour cost is counted into the second mineral (index 1).
        if (armourCost > 0)
            materialCosts[1] += armourCost;

        // Research cost: square root of (cost × 5000), rounded down.
        double developmentCost = Math.Floor(Math.Sqrt(Math.Round(totalCost, 2) * 5000));

        return new TurretDesignOutput(
            input.BaseWeaponSize,
            input.BaseWeaponCost,
            baseSize,
            weaponCost,
            Math.Round(gSize * 100.0, 2),
            gearBP,
            armourSize,
            armourCost,
            totalSize,
            sizeTons,
            totalCost,
            crew,
            totalHtk,
            desiredTs,
            power,
            recharge,
            firingInterval,
            maxRange,
            input.BaseWeaponRangeModifier,
            input.BaseWeaponDamage,
            developmentCost,
            materialCosts,
            CountLabel(count));
    }
}
