/*
 * Overwrites one colony's stored amount of one resource. Execute checks the colony, resource and
 * amount arguments, resolves the colony to an entity id and the resource to a numeric handle, then
 * scans the ColonyStockpileComponents for the first one that matches both and sets its Amount.
 * When none matches, a new entity is created for that pair with Reserve 0, so a colony that never
 * held the resource can still be given some.
 */
using System.Text.Json;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan.Api;
using Torlavan.Api.World;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Staged REWRITE of a colony's resource stockpile. The colony+resource pair
/// addresses exactly ONE <see cref="ColonyStockpileComponent"/>, so the new
/// amount is SET directly, overwriting. A missing pair is created with
/// Reserve 0.
/// </summary>
public sealed class SetStockpileVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "set_stockpile";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["colony", "resource", "amount"],
          "properties": {
            "colony": { "type": "string", "description": "Colony name (resolved via colony cascade) or numeric entity id." },
            "resource": { "type": "string", "description": "Resource id/name (e.g. 'duranium', 'sorium'). Resolved via the resource registry." },
            "amount": { "type": "number", "minimum": 0, "description": "New stockpile amount." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        string colonyArg = StageJson.GetString(args, "colony");
        if (string.IsNullOrWhiteSpace(colonyArg))
        {
            return StageResult.Failure("Missing required argument 'colony' (name or entity id).");
        }

        string resourceArg = StageJson.GetString(args, "resource");
        if (string.IsNullOrWhiteSpace(resourceArg))
        {
            return StageResult.Failure("Missing required argument 'resource' (resource id/name).");
        }

        // The amount is checked here for presence, finiteness and sign, so NaN, infinity or -1
        // fail with a message and never reach a stockpile.
        double? amount = StageJson.GetDouble(args, "amount");
        if (amount == null)
        {
            return StageResult.Failure("Missing required argument 'amount' (number).");
        }
        if (!double.IsFinite(amount.Value) || amount.Value < 0)
        {
            return StageResult.Failure($"'amount' must be a finite number ≥ 0 (got {amount.Value}).");
        }

        EntityId colonyId = ResolveColony(ctx, colonyArg);
        if (colonyId == EntityId.Invalid)
        {
            return StageResult.Failure($"No colony found for '{colonyArg}'.");
        }

        // Resolve the resource id to a numeric handle via the industry
        // template provider.
        int handle;
        // Any exception from building the provider or from the lookup becomes handle -1, so a
        // provider failure is reported as an unknown resource, the same as a bad name.
        try
        {
            var provider = new IndustryTemplateProvider(ctx.Registry, ctx.Catalog);
            handle = provider.GetResourceHandle(resourceArg);
        }
        catch (System.Exception)
        {
            handle = -1;
        }
        if (handle < 0)
        {
            return StageResult.Failure($"Unknown resource '{resourceArg}'. Use a known resource id (e.g. 'duranium').");
        }

        bool updated = false;
        // The updated flag lets only the first matching component change and skips any later
        // match. After the loop, it also shows whether a new component has to be created.
        ctx.World.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (updated)
            {
                return;
            }
            if (stock.ColonyId != colonyId)
            {
                return;
            }
            if (stock.ResourceHandle != handle)
            {
                return;
            }

            stock.Amount = amount.Value;
            updated = true;
        });

        // The new entity is created after ForEach has returned, not inside the callback.
        if (!updated)
        {
            ctx.World.CreateEntity().Set(new ColonyStockpileComponent
            {
                ColonyId = colonyId,
                ResourceHandle = handle,
                Amount = amount.Value,
                Reserve = 0
            });
        }

        ctx.Logger?.Info("Stagecraft", $"set_stockpile: colony {colonyId.Id} resource handle {handle} → {amount.Value}.");
        // The colony is reported as touched, not the stockpile entity that was written.
        return StageResult.Success(touchedRefs: new[] { new StageEntityRef(colonyId, "colony") });
    }

    private static EntityId ResolveColony(StageContext ctx, string arg)
    {
        // Only positive integers are tried as ids. An id that names no entity, or whose lookup
        // throws ArgumentException or InvalidOperationException, falls through to the name lookup,
        // and inputs like "0" or "-3" go straight to GetColonyByName.
        if (long.TryParse(arg, out long rawId) && rawId > 0)
        {
            try
            {
                if (ctx.World.GetEntity(new EntityId(rawId)) != null)
                {
                    return new EntityId(rawId);
                }
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        try
        {
            return ctx.Lookup.GetColonyByName(arg);
        }
        catch (StageLookupException)
        {
            return EntityId.Invalid;
        }
    }
}
