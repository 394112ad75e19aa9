/*
 * Turns a leader skill roll into a bonus from JSON-loaded tiers: rolls up to the no-bonus cap give
 * null, otherwise the value of the first tier whose max roll covers the roll.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Leaders;

internal sealed class LeaderSkillTierDefinition
{
    [JsonPropertyName("category_id")]
    public int CategoryId { get; set; }

    [JsonPropertyName("no_bonus_max_roll")]
    public int NoBonusMaxRoll { get; set; }

    [JsonPropertyName("tier_max_rolls")]
    public List<int> TierMaxRolls { get; set; } = new();

    [JsonPropertyName("tier_values")]
    public List<float> TierValues { get; set; } = new();

    internal float? ResolveValue(int roll)
    {
        if (roll <= NoBonusMaxRoll)
        {
            return null;
        }

        // Only indexes present in both lists are scanned, and the first matching tier wins.
        var tierCount = Math.Min(TierMaxRolls.Count, TierValues.Count);
        for (var i = 0; i < tierCount; i++)
        {
            if (roll <= TierMaxRolls[i])
            {
                return TierValues[i];
            }
        }

        // Rolls past every threshold take the last value; for example, with max rolls [5,10], a
        // roll of 12 does.
        return TierValues.Count == 0
            ? null
            : TierValues[^1];
    }
}
