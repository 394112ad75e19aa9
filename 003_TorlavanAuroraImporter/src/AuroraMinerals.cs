namespace Torlavan.AuroraImporter;

/// <summary>Aurora 4x canonical mineral id → name (11 minerals).</summary>
public static class AuroraMinerals
{
    /// <summary>Canonical mineral id (1-11) → Aurora name.</summary>
    public static readonly IReadOnlyDictionary<int, string> ById = new Dictionary<int, string>
    {
        [1] = "Duranium",
        [2] = "Neutronium",
        [3] = "Corbomite",
        [4] = "Tritanium",
        [5] = "Boronide",
        [6] = "Mercassium",
        [7] = "Vendarite",
        [8] = "Sorium",
        [9] = "Uridium",
        [10] = "Corundium",
        [11] = "Gallicite",
    };

    /// <summary>Resolves a mineral name from a 1-indexed id, falling back to "MineralID#N" for unknown ids.</summary>
    public static string Name(int mineralId) => ById.TryGetValue(mineralId, out var name) ? name : $"MineralID#{mineralId}";
}
