/*
 * Exposes stored plans to clients as core.programs.* network commands. OnEnable registers three
 * component types and two services on the feature context. Each command handler turns its raw
 * payload into a JsonElement and passes it, with the world and command context, to
 * ProgramsWorkflow. Only list and get send anything back, and only to the calling connection;
 * create, update, activate and archive reply with nothing from this class. The get handler checks
 * its own payload before the lookup, so a malformed request never reaches ProgramsWorkflow.TryGet.
 */
using System;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Attention;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Programs.Components;

namespace Torlavan4X.Core.Features.Programs;

/// <summary>
/// Planning Programs feature. Registers the <see cref="PlanDefinition"/>, <see cref="PlanPayload"/> and
/// <see cref="AttentionItem"/> components and the anchor registry and attention bus services, and dispatches
/// <c>core.programs.*</c> commands.
/// </summary>
[Feature("torlavan4x.core.programs")]
public sealed class ProgramsFeature : IFeature
{
    /// <summary>
    /// Only the warning text in OnGet uses this; the command names in the attributes are separate
    /// literals, so changing it renames no command.
    /// </summary>
    private const string CommandPrefix = "core.programs";

    public void OnEnable(IFeatureContext context)
    {
        context.RegisterComponent<PlanDefinition>("torlavan4x.core.plan_definition");
        context.RegisterComponent<PlanPayload>("torlavan4x.core.plan_payload");
        context.RegisterComponent<AttentionItem>("torlavan4x.core.attention_item");

        // A fresh registry and bus are created on each OnEnable; AnchorResolution.TryGetRegistry
        // later fetches the registry by the same IUiAnchorRegistry type.
        context.RegisterService<IUiAnchorRegistry>(new UiAnchorRegistry());
        context.RegisterService<IAttentionBus>(new AttentionBus());
    }

    public void OnDisable() { }

    /// <summary>
    /// Every plan command, including the mutating ones, is open to the Observer role. The sender of
    /// list receives the plans as "Programs.List" ({plans: [{planId, type, state, version}]}).
    /// </summary>
    [ModCommandAttribute("core.programs.list", PlayerRole.Observer)]
    private void OnList(IFeatureContext fc, CommandContext ctx, object payload) =>
        fc.Network.SendToConnection(ctx.ConnectionId, "Programs.List",
            new { plans = ProgramsWorkflow.List(fc.World, ctx, ToJson(payload)) });

    [ModCommandAttribute("core.programs.get", PlayerRole.Observer)]
    private void OnGet(IFeatureContext fc, CommandContext ctx, object payload)
    {
        // A missing or empty planId or type only logs a warning and sends no reply, unlike the
        // not-found case below, which answers found = false.
        if (!TryParseGet(ToJson(payload), out var planId, out var type))
        {
            ctx.Logger.Warn("Programs", $"{CommandPrefix}.get requires planId and type.");
            return;
        }
        // The sender receives the plan with its payload as "Programs.Plan"; a plan not found
        // answers with found = false.
        if (ProgramsWorkflow.TryGet(fc.World, planId, type, out var def, out var text))
        {
            ctx.Logger.Debug("Programs",
                $"plan {def.PlanId} type={def.Type} state={def.State} v{def.Version} payload={text.Length} chars");
            // State goes out as the enum member name, not its number.
            fc.Network.SendToConnection(ctx.ConnectionId, "Programs.Plan", new
            {
                found = true,
                planId = (string)def.PlanId,
                type = (string)def.Type,
                state = def.State.ToString(),
                version = def.Version,
                updatedAtSeconds = def.UpdatedAtSeconds,
                payloadJson = text,
            });
        }
        else
        {
            ctx.Logger.Warn("Programs", $"get target {type}/{planId} not found.");
            // The reply carries back the requested planId and type.
            fc.Network.SendToConnection(ctx.ConnectionId, "Programs.Plan", new { found = false, planId, type });
        }
    }

    [ModCommandAttribute("core.programs.create", PlayerRole.Observer)]
    private void OnCreate(IFeatureContext fc, CommandContext ctx, object payload) =>
        ProgramsWorkflow.Create(fc.World, ctx, ToJson(payload));

    [ModCommandAttribute("core.programs.update", PlayerRole.Observer)]
    private void OnUpdate(IFeatureContext fc, CommandContext ctx, object payload) =>
        ProgramsWorkflow.Update(fc.World, ctx, ToJson(payload));

    [ModCommandAttribute("core.programs.activate", PlayerRole.Observer)]
    private void OnActivate(IFeatureContext fc, CommandContext ctx, object payload) =>
        ProgramsWorkflow.Activate(fc.World, ctx, ToJson(payload));

    [ModCommandAttribute("core.programs.archive", PlayerRole.Observer)]
    private void OnArchive(IFeatureContext fc, CommandContext ctx, object payload) =>
        ProgramsWorkflow.Archive(fc.World, ctx, ToJson(payload));

    /// <summary>
    /// Any payload that is not a JsonElement becomes default(JsonElement), whose ValueKind is
    /// Undefined; TryParseGet then returns false for it.
    /// </summary>
    private static JsonElement ToJson(object payload) =>
        payload is JsonElement element ? element : default;

    private static bool TryParseGet(JsonElement payload, out string planId, out string type)
    {
        planId = string.Empty;
        type = string.Empty;
        // Only string-valued properties count: {"planId": 5, "type": "x"} leaves planId empty, and
        // the method returns false.
        if (payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty("planId", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                planId = idEl.GetString() ?? string.Empty;
            if (payload.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String)
                type = typeEl.GetString() ?? string.Empty;
        }
        return planId.Length > 0 && type.Length > 0;
    }
}
