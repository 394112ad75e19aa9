/*
 * Imports an Aurora SQLite save into the current world. It reads the save with AuroraDbReader,
 * maps the result with AuroraWorldBuilder.Map, optionally snapshots the result into the fixture
 * store, and returns the import report as data. Mapping runs before the snapshot, so a saved
 * fixture contains the imported entities. Any entity targeted by the report's Aurora-to-Torlavan
 * map becomes a created ref, deduplicated by entity id.
 */
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Features.AuroraImporter;
using Torlavan.AuroraImporter;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

public sealed class ImportAuroraVerb : IStageAction
{
    public string Verb => "import_aurora";

    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["db_path"],
          "properties": {
            "db_path": { "type": "string", "description": "Path to the Aurora SQLite save (AuroraDB.db)." },
            "game_id": { "type": "integer", "description": "Aurora GameID to import (default: autodetect most-developed)." },
            "race_id": { "type": "integer", "description": "Optional: limit to one race (reserved; T0 imports all)." },
            "tiers": { "type": "array", "items": { "type": "integer" }, "description": "Fidelity tiers to import (T0 = [0])." },
            "fixture_name": { "type": "string", "description": "Optional: save the imported world as a named fixture (02b)." },
            "requestId": { "type": "string" }
          }
        }
        """);

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        var dbPath = StageJson.GetString(args, "db_path");
        if (string.IsNullOrWhiteSpace(dbPath))
            return StageResult.Failure("Missing required arg 'db_path'.");

        // Null when game_id is absent; the reader receives it as is.
        int? gameId = StageJson.GetInt(args, "game_id");
        var tiers = StageJson.GetStringList(args, "tiers");
        // Tiers are read as strings. A list without "0" only logs a warning and the import still
        // runs; an empty list logs nothing. race_id is never read.
        if (tiers.Count > 0 && !tiers.Contains("0"))
            ctx.Logger?.Warn("Stagecraft", $"import_aurora: requested tiers {string.Join(",", tiers)} — only T0 is implemented; proceeding with T0.");

        var reader = new AuroraDbReader();
        // A read failure returns before the world is modified; a null error message falls back to
        // a generic one.
        var read = reader.Read(dbPath!, gameId);
        if (!read.IsSuccess)
            return StageResult.Failure(read.Error ?? "Failed to read Aurora DB.");

        // The game loop is passed as null when the services have no IGameLoop registered.
        var report = AuroraWorldBuilder.Map(ctx.World, read.Value!, ctx.Registry, ctx.Logger, ctx.Services.GetService(typeof(IGameLoop)) as IGameLoop);

        var fixtureName = StageJson.GetString(args, "fixture_name");
        // Saving requires both a non-blank fixture_name and a configured store; a missing store is
        // reported only as a note in the report.
        if (!string.IsNullOrWhiteSpace(fixtureName) && ctx.Fixtures is { } fx)
        {
            var snap = ctx.World.CreateSnapshot();
            fx.Save(fixtureName!, snap);
            report.Notes.Add($"fixture: saved as '{fixtureName}' ({snap.EntityCount} entities).");
        }
        else if (!string.IsNullOrWhiteSpace(fixtureName))
        {
            report.Notes.Add("fixture_name requested but no fixture store is configured.");
        }

        var created = BuildCreated(report);

        ctx.Logger?.Info("Stagecraft",
            $"import_aurora: imported from '{dbPath}' " +
            $"(mapped={report.Mapped}, approx={report.Approximated}, unmapped={report.Unmapped}, dropped={report.Dropped}" +
            $"{(report.Stale ? ", STALE" : "")}).");

        return StageResult.Success(createdRefs: created, data: report);
    }

    /// <summary>
    /// One Torlavan entity can be the target of several Aurora keys. The seen set reports each
    /// entity once, and the kind comes from whichever key is reached first.
    /// </summary>
    private static List<StageEntityRef> BuildCreated(ImportReport report)
    {
        var created = new List<StageEntityRef>();
        var seen = new HashSet<long>();
        // Example: if "population:7" is reached before "race:2" and both map to entity 40, only
        // one ref for 40 is produced, and its kind is "colony".
        foreach (var (key, protoId) in report.AuroraToTorlavanId)
        {
            if (!seen.Add(protoId)) continue;
            // Each key must contain a colon; the category is the text before the first colon, so
            // "jump_point:9" gives "jump_point".
            var category = key[..key.IndexOf(':')];
            // Both "system" and "body" keys report as body, and any unlisted category falls back
            // to "entity".
            var kind = category switch
            {
                "system" => "body",
                "body" => "body",
                "race" => "race",
                "population" => "colony",
                "jump_point" => "jump_point",
                "mineral" => "mineral_deposit",
                _ => "entity"
            };
            created.Add(new StageEntityRef(new EntityId(protoId), kind));
        }
        return created;
    }
}
