using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.GroundCombat.Data;

/// <summary>
/// Tuning values of ground combat and orbital bombardment, loaded lazily from
/// ground_combat_constants.json on first use.
/// </summary>
public static class GroundCombatConstants
{
    private static readonly object SyncRoot = new();
    private static bool _isLoaded;
    private static GroundCombatConstantsAsset _values = new();

    /// <summary>
    /// Game seconds that one ground combat round takes.
    /// </summary>
    public static double MinGroundCombatPeriod
    {
        get
        {
            EnsureLoaded();
            return _values.MinGroundCombatPeriod;
        }
    }

    /// <summary>
    /// Chance that one shot hits before terrain and morale are applied, on the 0 to 10000 scale of
    /// the hit roll (2000 is 20%).
    /// </summary>
    public static double BaseHitProbability
    {
        get
        {
            EnsureLoaded();
            return _values.BaseHitProbability;
        }
    }

    /// <summary>
    /// A side whose strength ratio × casualty rate × morale bonus falls below this breaks.
    /// </summary>
    public static double BreakthroughThreshold
    {
        get
        {
            EnsureLoaded();
            return _values.BreakthroughThreshold;
        }
    }

    /// <summary>
    /// Exponent applied to the damage of each bombardment hit on a population.
    /// </summary>
    public static double PopulationDamageExponent
    {
        get
        {
            EnsureLoaded();
            return _values.PopulationDamageExponent;
        }
    }

    /// <summary>
    /// Accumulated bombardment damage per population casualty.
    /// </summary>
    public static double PopulationCasualtyDivisor
    {
        get
        {
            EnsureLoaded();
            return _values.PopulationCasualtyDivisor;
        }
    }

    public static void Initialize() => EnsureLoaded();

    private static void EnsureLoaded()
    {
        if (_isLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_isLoaded)
            {
                return;
            }

            _values = GroundCombatDataAssets.Load<GroundCombatConstantsAsset>("ground_combat_constants.json");
            _isLoaded = true;
        }
    }

    private sealed class GroundCombatConstantsAsset
    {
        [JsonPropertyName("min_ground_combat_period")]
        public double MinGroundCombatPeriod { get; init; }

        [JsonPropertyName("base_hit_probability")]
        public double BaseHitProbability { get; init; }

        [JsonPropertyName("breakthrough_threshold")]
        public double BreakthroughThreshold { get; init; }

        [JsonPropertyName("population_damage_exponent")]
        public double PopulationDamageExponent { get; init; }

        [JsonPropertyName("population_casualty_divisor")]
        public double PopulationCasualtyDivisor { get; init; }
    }
}
