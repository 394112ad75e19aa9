/*
 * Turns a design philosophy definition into a per-race component. Most fields are copied
 * unchanged, while warship hull size, warship armour and warship engine count are rolled within
 * optional min/max ranges from the definition. Each call draws zero to three values from the given
 * Random in that field order, so the same seed and definition give the same instance.
 */
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Npc;

public static class NpcDesignPhilosophyRandomizer
{
    /// <summary>
    /// Two races built from the same definition share every copied value and can differ only in the
    /// three rolled fields.
    /// </summary>
    public static NpcDesignPhilosophyComponent CreateInstance(NpcDesignPhilosophyDefinition definition, System.Random random)
    {
        return new NpcDesignPhilosophyComponent
        {
            PhilosophyId = definition.Id,
            ProgressionType = definition.ProgressionType,
            PrimaryBeamPreference = definition.PrimaryBeamPreference,
            AlternativeBeamPreference = definition.AlternativeBeamPreference,
            PointDefencePreference = definition.PointDefencePreference,
            MissileStrategy = definition.MissileStrategy,
            EngineSizeMilitary = definition.EngineSizeMilitary,
            EngineSizeCommercial = definition.EngineSizeCommercial,
            EngineSizeFac = definition.EngineSizeFac,
            EngineSizeFighter = definition.EngineSizeFighter,
            EngineSizeSurvey = definition.EngineSizeSurvey,
            MilitaryEngineBoost = definition.MilitaryEngineBoost,
            SurveyEngineBoost = definition.SurveyEngineBoost,
            WarshipHullSize = RollInt(random, definition.WarshipHullSizeMin, definition.WarshipHullSizeMax, definition.WarshipHullSize),
            WarshipArmour = RollInt(random, definition.WarshipArmourMin, definition.WarshipArmourMax, definition.WarshipArmour),
            WarshipEngineeringProportion = definition.WarshipEngineeringProportion,
            WarshipEngineProportion = definition.WarshipEngineProportion,
            NumWarshipEngines = RollInt(random, definition.NumWarshipEnginesMin, definition.NumWarshipEnginesMax, definition.NumWarshipEngines),
            ArmourMultiplier = definition.ArmourMultiplier,
            ShieldProportion = definition.ShieldProportion,
            LauncherSize = definition.LauncherSize,
            LauncherDecoySize = definition.LauncherDecoySize,
            LauncherAmmSize = definition.LauncherAmmSize,
            NumSalvos = definition.NumSalvos,
            NumSalvosAmm = definition.NumSalvosAmm,
            UseJumpDrives = definition.UseJumpDrives,
            UseCloak = definition.UseCloak,
            HybridCarriers = definition.HybridCarriers,
            MaintenanceModules = definition.MaintenanceModules,
            TerraformModules = definition.TerraformModules,
            HarvesterModules = definition.HarvesterModules,
            MiningModules = definition.MiningModules,
            OrdnanceFactories = definition.OrdnanceFactories,
            FighterFactories = definition.FighterFactories,
            GroundForceDeploymentThemeId = definition.GroundForceDeploymentThemeId,
            ResearchBonusYearOffset = definition.ResearchBonusYearOffset,
            ResearchBonusMultiplier = definition.ResearchBonusMultiplier
        };
    }

    /// <summary>
    /// Rolls only when both bounds are set, and the upper bound is inclusive: min 3 and max 5
    /// returns 3, 4 or 5, while min 4 and max 4 always returns 4. If either bound is missing,
    /// fixedValue is returned and no random number is consumed, which shifts every later roll on
    /// the same Random. A max below min makes Random.Next throw.
    /// </summary>
    private static int RollInt(System.Random random, int? min, int? max, int fixedValue)
    {
        if (min.HasValue && max.HasValue)
            return random.Next(min.Value, max.Value + 1);
        return fixedValue;
    }
}
