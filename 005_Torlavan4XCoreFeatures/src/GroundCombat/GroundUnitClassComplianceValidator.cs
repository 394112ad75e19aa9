using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// Checks a ground unit class against the design rules as the ground combat data stand now, so a
/// class made under other data, or by another designer, shows what no longer holds.
/// </summary>
internal static class GroundUnitClassComplianceValidator
{
    /// <summary>
    /// Where warnings are logged; set by the ground combat feature when it is enabled.
    /// </summary>
    internal static IGameLogger? Logger;

    /// <summary>
    /// The warnings last logged for each class name, so a screen that validates on every refresh
    /// logs a class again only when its warnings change.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> LastLogged = new(StringComparer.Ordinal);

    /// <summary>
    /// The class's warnings, in rule order and empty when it complies: an armour its base type
    /// does not offer, more components than the base type has slots, a component code the data do
    /// not know or one the base type cannot carry, a surface-to-orbit mount without a weapon
    /// design, and a combat unit with no weapon. Changed warnings are logged with the class's name
    /// and <paramref name="componentNames"/>.
    /// </summary>
    public static IReadOnlyList<string> ValidateAndLog(string className, GroundUnitClassDef unitDef, IReadOnlyList<string> componentNames)
    {
        var warnings = new List<string>();
        GroundUnitBaseTypeDefinition baseType = GroundCombatDataRegistry.GetBaseType((int)unitDef.BaseType);
        if (GroundCombatDataRegistry.GetArmourTypesForBaseType(unitDef.BaseType).All(armour => armour.Id != unitDef.ArmourType))
            warnings.Add("Armour not valid for base type");

        int[] componentIds = [.. new[] { unitDef.ComponentA, unitDef.ComponentB, unitDef.ComponentC, unitDef.ComponentD }.Where(id => id > 0)];
        if (componentIds.Length > baseType.ComponentSlots)
            warnings.Add("Too many components");

        var armed = false;
        var stoMount = false;
        foreach (int componentId in componentIds)
        {
            GroundComponentTypeDefinition component = GroundCombatDataRegistry.GetComponentType(componentId);
            if (component.Id < 0)
            {
                warnings.Add("Unknown component " + componentId);
                continue;
            }

            if (!GroundUnitDesignSupport.IsComponentCompatibleWithBaseType(unitDef.BaseType, component))
                warnings.Add(component.Name + " not valid for base type");
            armed |= component.GroundWeapon;
            stoMount |= component.IsSto;
        }

        if (stoMount && unitDef.StoWeaponDesignEntityId == EntityId.Invalid)
            warnings.Add("STO mount without weapon");
        if (!unitDef.NonCombat && !armed && !stoMount)
            warnings.Add("No weapons");

        string logged = string.Join("; ", warnings);
        if (LastLogged.TryGetValue(className, out string? previous) ? previous != logged : warnings.Count > 0)
        {
            LastLogged[className] = logged;
            if (warnings.Count > 0)
            {
                string components = componentNames.Count == 0 ? string.Empty : " (" + string.Join(", ", componentNames) + ")";
                Logger?.Warn("GroundCombat", $"Ground unit class {className}{components}: {logged}");
            }
        }

        return warnings;
    }
}
