/*
 * Implements the export_aurora_ir verb. It builds an AuroraGameModel from the current World and
 * Registry through AuroraWorldExporter, serializes it with AuroraGameModelJson, logs section
 * counts, and returns the model object, its IR version and the JSON string. The fields argument is
 * allowed by the schema but never read, so every call exports the whole model.
 */
using System.Text.Json;
using Torlavan.Api.World;
using Torlavan.AuroraImporter;
using Torlavan.AuroraImporter.IR;
using Torlavan4X.Core.Features.AuroraImporter;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>export_aurora_ir</c> — dump the live World as T0 <c>AuroraGameModel</c> JSON
/// via <see cref="AuroraWorldExporter"/>.
///
/// <para>Arguments: an optional <c>fields</c> array, currently ignored — the full T0 IR is exported.</para>
/// </summary>
public sealed class ExportAuroraIrVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "export_aurora_ir";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema(
        """
        {
          "type": "object",
          "additionalProperties": false,
          "properties": {
            "fields": { "type": "array", "items": { "type": "string" }, "description": "Optional IR sections to include (v1 ignores — exports full T0 IR)." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        AuroraGameModel ir = AuroraWorldExporter.Export(ctx.World, ctx.Registry, ctx.Logger);
        string json = AuroraGameModelJson.Serialize(ir);

        // The logged counts of systems, bodies, races, populations, mineral deposits and race
        // techs give a quick size check of each export.
        ctx.Logger?.Info("Stagecraft",
            $"export_aurora_ir: exported T0 IR " +
            $"(systems={ir.Systems.Count} bodies={ir.Bodies.Count} races={ir.Races.Count} " +
            $"pops={ir.Populations.Count} minerals={ir.MineralDeposits.Count} techs={ir.RaceTechs.Count}).");

        // No entity refs are reported; the payload is the model itself, its version and the
        // serialized JSON.
        return StageResult.Success(
            data: new
            {
                ir,
                irVersion = ir.IrVersion,
                json,
            });
    }
}
