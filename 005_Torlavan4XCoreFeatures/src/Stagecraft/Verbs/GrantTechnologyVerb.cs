/*
 * Marks technologies as completed without creating research projects. The tech argument may be one
 * string or an array. Each entry is resolved on its own and recorded through TechnologyUnlockState
 * with raceId 0 and gameId 0. Unresolved entries are collected rather than failing the call, so a
 * partial grant succeeds and reports both lists; the call fails only when none resolve, and in
 * that case nothing has been recorded.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api.Data;
using Torlavan.Api.World;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>grant_technology</c>: mark one or more technologies as already known,
/// bypassing research projects, via
/// <see cref="TechnologyUnlockState.RecordCompletedTechnology"/>.
/// Grants are universal (RaceId=0), so they are effective for every race;
/// the optional <c>race</c> argument is accepted but ignored.
/// </summary>
public sealed class GrantTechnologyVerb : IStageAction
{
    public string Verb => "grant_technology";

    /// <summary>
    /// Unlike the external verbs, additionalProperties is false here, so the schema allows only
    /// tech, race and requestId.
    /// </summary>
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["tech"],
          "properties": {
            "tech": {
              "description": "Technology id/name, or an array of them.",
              "oneOf": [
                { "type": "string" },
                { "type": "array", "items": { "type": "string" } }
              ]
            },
            "race": { "type": "string", "description": "Optional. v1 ignores this — grants are universal (RaceId=0). Accepted for forward-compatibility." },
            "requestId": { "type": "string" }
          }
        }
        """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Empty when tech is absent, not a string or array, or contains only blank or non-string
        // items.
        var ids = ReadTechList(args);
        if (ids.Count == 0)
            return StageResult.Failure("Missing required argument 'tech' (id/name string or array).");

        var resolved = new List<object>();
        var unknown = new List<string>();
        foreach (var input in ids)
        {
            var (techId, techName) = ResolveTech(ctx.Registry, input);
            // An unknown entry is skipped and listed, and does not stop the remaining grants.
            if (techId is null) { unknown.Add(input); continue; }
            TechnologyUnlockState.RecordCompletedTechnology(ctx.World, techId, raceId: 0, gameId: 0);
            resolved.Add(new { tech = techId, techName });
        }

        // The failure message lists every input that failed to resolve.
        if (resolved.Count == 0)
            return StageResult.Failure(
                "No technologies resolved. Unknown: " + string.Join(", ", unknown) + ".");

        ctx.Logger?.Info("Stagecraft",
            $"grant_technology: granted {resolved.Count} tech(s)." +
            (unknown.Count > 0
                ? $" Skipped {unknown.Count} unknown: {string.Join(", ", unknown)}."
                : ""));

        return StageResult.Success(data: new
        {
            granted = resolved,
            unknown,
            scope = "v1 grants universally (RaceId=0); effective for all races."
        });
    }

    /// <summary>
    /// Non-string array items and blank strings are dropped silently: ["Lasers", 5, " "] yields
    /// ["Lasers"]. Duplicates are kept, so the same tech is recorded once per occurrence.
    /// </summary>
    private static List<string> ReadTechList(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty("tech", out var el))
            return new List<string>();
        switch (el.ValueKind)
        {
            case JsonValueKind.Array:
            {
                var list = new List<string>();
                foreach (var item in el.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
                    }
                return list;
            }
            case JsonValueKind.String:
            {
                var s = el.GetString();
                return string.IsNullOrWhiteSpace(s) ? new List<string>() : new List<string> { s! };
            }
            default:
                return new List<string>();
        }
    }

    /// <summary>
    /// Resolution runs in three tiers: direct id lookup, then an exact case-insensitive name
    /// anywhere in the list, then the first name containing the input when the input has 3 or more
    /// characters. Unlike research.set, an exact name beats an earlier partial match: with "Laser
    /// Focusing" listed before "Laser", the input "laser" resolves to "Laser".
    /// </summary>
    private static (string? Id, string Name) ResolveTech(IGameRegistry registry, string input)
    {
        int[] all;
        try
        {
            var handle = TechnologyRegistry.GetTechHandle(registry, input);
            if (handle >= 0)
                return (TechnologyRegistry.GetTechId(registry, handle), TechnologyRegistry.GetTechName(registry, handle));
            all = TechnologyRegistry.GetAllTechHandles(registry);
        }
        catch (Exception)
        {
            return (null, string.Empty);
        }
        // Holds the first partial-match handle; -1 means no partial match has been seen yet.
        var ambiguous = -1;
        foreach (var h in all)
        {
            var name = TechnologyRegistry.GetTechName(registry, h);
            if (string.IsNullOrEmpty(name)) continue;
            if (string.Equals(name, input, StringComparison.OrdinalIgnoreCase))
                return (TechnologyRegistry.GetTechId(registry, h), name);
            if (ambiguous < 0 && name.Contains(input, StringComparison.OrdinalIgnoreCase) && input.Length >= 3)
                ambiguous = h;
        }
        // Used only when the whole scan found no exact name.
        if (ambiguous >= 0)
            return (TechnologyRegistry.GetTechId(registry, ambiguous),
                    TechnologyRegistry.GetTechName(registry, ambiguous));
        return (null, string.Empty);
    }
}
