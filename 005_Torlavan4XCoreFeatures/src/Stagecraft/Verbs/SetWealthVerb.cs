/*
 * Replaces a race's wealth balance with a given non-negative number. The target is the current
 * viewer race from SystemViewContext unless a positive numeric 'race' argument overrides it, and
 * its ledger comes from WealthEntityResolver.EnsureForRace. When no race is known or no ledger
 * comes back, the first entity with a WealthComponent is used instead. Failure is reported only
 * when no such entity exists.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Staged REPLACE (not delta-adjust) of a race's wealth balance: direct
/// mutation of <see cref="WealthComponent.Balance"/>. Resolves the race
/// ledger via <see cref="WealthEntityResolver.EnsureForRace"/> (outside-ForEach
/// create is safe); without a race, falls back to the first wealth ledger
/// found in the world.
/// </summary>
public sealed class SetWealthVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "set_wealth";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["balance"],
          "properties": {
            "balance": { "type": "number", "minimum": 0, "description": "New wealth balance." },
            "race": { "type": "string", "description": "Optional. Race entity id to target. Defaults to the active/POV race." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        double? balance = StageJson.GetDouble(args, "balance");
        if (balance == null)
        {
            return StageResult.Failure("Missing required argument 'balance' (number).");
        }
        if (!double.IsFinite(balance.Value) || balance.Value < 0)
        {
            return StageResult.Failure($"'balance' must be a finite number ≥ 0 (got {balance.Value}).");
        }

        // A viewer race id of 0 or less leaves raceId Invalid; a viewer id of 7, for example,
        // targets entity 7.
        EntityId raceId = SystemViewContext.CurrentViewerRaceId > 0
            ? new EntityId(SystemViewContext.CurrentViewerRaceId)
            : EntityId.Invalid;

        string? raceArg = StageJson.GetString(args, "race");
        // A 'race' that is not a positive integer, such as a race name or "0", is ignored without
        // a message, and the viewer race stays in effect.
        if (!string.IsNullOrWhiteSpace(raceArg) && long.TryParse(raceArg, out long rawId) && rawId > 0)
        {
            raceId = new EntityId(rawId);
        }

        IEntityRef? ledger = null;
        if (raceId != EntityId.Invalid)
        {
            ledger = WealthEntityResolver.EnsureForRace(ctx.World, raceId);
        }

        if (ledger == null)
        {
            EntityId foundId = EntityId.Invalid;
            // Every ledger is visited, but only the first id seen is kept, so the choice depends
            // on the world's iteration order.
            ctx.World.ForEach((EntityId id, ref WealthComponent _) =>
            {
                if (foundId == EntityId.Invalid)
                {
                    foundId = id;
                }
            });
            if (foundId != EntityId.Invalid)
            {
                ledger = ctx.World.GetEntity(foundId);
            }
        }

        if (ledger == null || !ledger.Has<WealthComponent>())
        {
            return StageResult.Failure("No race wealth ledger found in the world. Start a game session first (ledgers are created on game start).");
        }

        ledger.Get<WealthComponent>().Balance = balance.Value;

        // The logged and returned race id is the ledger's own entity id, which can differ from the
        // race id resolved above.
        ctx.Logger?.Info("Stagecraft", $"set_wealth: race {ledger.Id.Id} balance → {balance.Value}.");
        return StageResult.Success(
            touchedRefs: new[] { new StageEntityRef(ledger.Id, "wealth") },
            data: new { balance = balance.Value, raceId = ledger.Id.Id });
    }
}
