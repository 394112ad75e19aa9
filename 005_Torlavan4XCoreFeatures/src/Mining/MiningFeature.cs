/*
 * Registers the mining systems and component types when the feature is enabled, and keeps a mining
 * UI controller in a static property that is cleared again on disable. It also handles empire-role
 * commands that change colony mining state. Most of these commands read the selected colony from
 * the colony-management UI state entity, keep only the Id part of that reference paired with 0,
 * change components in the world, and then refresh the calling connection's colony-management
 * session. Stockpile commands look for a ColonyStockpileComponent matching colony and resource
 * handle, and create a new entity holding one when no match is found.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.Mining.Systems.E2E;
using Torlavan4X.Core.Features.Shared.UI;
using System.Linq;

namespace Torlavan4X.Core.Features.Mining;

[Feature("torlavan4x.core.mining")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class MiningFeature : IFeature
{
    /// <summary>
    /// Set in OnEnable and set back to null in OnDisable, so readers must handle null while the
    /// feature is off.
    /// </summary>
    internal static MiningUiController? Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        // The controller gets an industry template provider built from the feature context's
        // registry and catalog.
        Ui = new MiningUiController(new Torlavan4X.Core.Features.Industry.IndustryTemplateProvider(context.Registry, context.Catalog));
        context.RegisterSystem(new MineralGenerationSystem(context.Registry));
        context.RegisterSystem(new E2EMineralDepletionSeedSystem());
        context.RegisterSystem(new MiningExtractionSystem());
        context.RegisterSystem(new NprMineralTeleportSystem());
        context.RegisterSystem(new MassDriverFireSystem());
        context.RegisterSystem(new PacketTravelSystem());
        context.RegisterSystem(new AccessibilityDegradationSystem());
        context.RegisterSystem(new CMCCreationSystem());
        context.RegisterSystem(new CMCExpansionSystem());
        // Binds each component type to a string id under the torlavan4x.core prefix.
        context.RegisterComponent<MineralDepositComponent>("torlavan4x.core.mineral_deposit");
        context.RegisterComponent<MineralDepositsGeneratedComponent>("torlavan4x.core.mineral_deposits_generated");
        context.RegisterComponent<ColonyStockpileComponent>("torlavan4x.core.colony_stockpile");
        context.RegisterComponent<MassDriverConfig>("torlavan4x.core.mass_driver_config");
        context.RegisterComponent<MassDriverPacket>("torlavan4x.core.mass_driver_packet");
        context.RegisterComponent<PacketMineral>("torlavan4x.core.packet_mineral");
        context.RegisterComponent<PacketDeliveredTag>("torlavan4x.core.packet_delivered");
        context.RegisterComponent<E2EMineralDepletionSeedComponent>("torlavan4x.core.e2e_mineral_depletion_seed");
        context.RegisterComponent<CivilianMiningPurchaseMode>("torlavan4x.core.civilian_mining_purchase_mode");
        context.RegisterComponent<CmcColonyTag>("torlavan4x.core.cmc_colony");
        context.RegisterComponent<CmcExcludedBodiesComponent>("torlavan4x.core.cmc_excluded_bodies");
    }

    /// <summary>
    /// Only the UI controller is released here; nothing registered in OnEnable is unregistered.
    /// </summary>
    public void OnDisable() => Ui = null;

    /// <summary>
    /// Turns purchase mode on or off for the selected colony by adding or removing the
    /// CivilianMiningPurchaseMode component.
    /// </summary>
    [ModCommand("core.set_civilian_mining_mode", PlayerRole.Empire)]
    private void SetCivilianMiningMode(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var target = UiPayloadParser.TryParseInputValue(payload);
        var world = featureContext.World;
        // A missing UI state entity, or one without the state component, ends the command with no
        // changes.
        var uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var uiState = world.GetEntity(uiStateId);
        if (uiState is null || !uiState.Has<ColonyManagementUiStateComponent>())
            return;

        var selectedRef = uiState.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        if (selectedRef == EntityId.Invalid)
            return;

        // Keeps only the Id part of the selected reference and pairs it with 0, the same form
        // ParseEntityId produces.
        var selectedKey = new EntityId(selectedRef.Id, 0);
        var colony = world.GetEntity(selectedKey);
        if (colony is null)
            return;

        // Matching ignores case, so "Purchase" and "PURCHASE" both turn the mode on; any other
        // value, null included, turns it off.
        if (string.Equals(target, "purchase", StringComparison.OrdinalIgnoreCase))
        {
            // The Has checks make repeated commands harmless: setting an existing mode or removing
            // an absent one does nothing.
            if (!colony.Has<CivilianMiningPurchaseMode>())
                colony.Set(new CivilianMiningPurchaseMode());
        }
        else
        {
            if (colony.Has<CivilianMiningPurchaseMode>())
                colony.Remove<CivilianMiningPurchaseMode>();
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Payload must be an object with rowKey or RowKey and value or Value; for example
    /// {"rowKey":"3","value":"150"} sets the reserve of resource handle 3 to 150 for the selected
    /// colony.
    /// </summary>
    [ModCommand("core.mining_set_reserve", PlayerRole.Empire)]
    private void SetMiningReserve(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload is not System.Text.Json.JsonElement je || je.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;
        if (!je.TryGetProperty("rowKey", out var rowKeyEl) && !je.TryGetProperty("RowKey", out rowKeyEl))
            return;
        if (!je.TryGetProperty("value", out var valueEl) && !je.TryGetProperty("Value", out valueEl))
            return;

        var rowKeyText = rowKeyEl.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => rowKeyEl.GetString(),
            System.Text.Json.JsonValueKind.Number => rowKeyEl.ToString(),
            _ => null
        };
        if (string.IsNullOrWhiteSpace(rowKeyText))
            return;
        // The handle must parse as an int, so a numeric key written as 3.0 fails here and the
        // command ends.
        if (!int.TryParse(rowKeyText, out var resourceHandle))
            return;

        double reserve;
        if (valueEl.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            reserve = valueEl.GetDouble();
        }
        else if (valueEl.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var text = valueEl.GetString();
            // A blank string clears the reserve to 0, while text that double.TryParse rejects
            // under the current culture ends the command.
            if (string.IsNullOrWhiteSpace(text)) reserve = 0;
            else if (!double.TryParse(text, out reserve)) return;
        }
        else
        {
            return;
        }

        // NaN and infinities are rejected; negative values are clamped to 0, so -5 becomes 0.
        if (!double.IsFinite(reserve)) return;
        reserve = Math.Max(0, reserve);

        var world = featureContext.World;
        var uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var uiState = world.GetEntity(uiStateId);
        if (uiState is null || !uiState.Has<ColonyManagementUiStateComponent>())
            return;

        var selectedColonyId = uiState.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        if (selectedColonyId == EntityId.Invalid)
            return;

        selectedColonyId = new EntityId(selectedColonyId.Id, 0);
        var updated = false;
        // ForEach cannot break early, so the updated flag makes every stockpile after the first
        // match get skipped; later duplicates keep their old reserve.
        world.ForEach<ColonyStockpileComponent>((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (updated) return;
            if (stock.ColonyId != selectedColonyId) return;
            if (stock.ResourceHandle != resourceHandle) return;
            stock.Reserve = reserve;
            updated = true;
        });

        // With no existing row, a new stockpile entity is created with Amount 0 so the reserve is
        // still stored.
        if (!updated)
        {
            var entity = world.CreateEntity();
            entity.Set(new ColonyStockpileComponent
            {
                ColonyId = selectedColonyId,
                ResourceHandle = resourceHandle,
                Amount = 0,
                Reserve = reserve
            });
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Source and destination ids come straight from the payload and not from the UI selection; the
    /// session is refreshed only when TrySetDestination reports success.
    /// </summary>
    [ModCommand("core.set_mass_driver_destination", PlayerRole.Empire)]
    private void SetMassDriverDestination(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload is not System.Text.Json.JsonElement je || je.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        var sourceBody = ParseEntityId(
            je,
            "sourceColonyId",
            "colonyEntityId",
            "colonyId",
            "bodyEntityId",
            "bodyId");
        // A missing or unusable destination stays EntityId.Invalid and is still passed on to
        // TrySetDestination.
        var destinationColony = ParseEntityId(
            je,
            "destinationColonyId",
            "targetColonyId",
            "destinationBodyId");

        // Only the source is required, and without it nothing is changed.
        if (sourceBody == EntityId.Invalid)
            return;

        sourceBody = new EntityId(sourceBody.Id, 0);
        if (destinationColony != EntityId.Invalid)
            destinationColony = new EntityId(destinationColony.Id, 0);

        if (!MassDriverDestinationRules.TrySetDestination(featureContext.World, sourceBody, destinationColony))
            return;

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// The source is the selected colony and the destination comes from the UI input value; a blank
    /// or non-positive input becomes EntityId.Invalid.
    /// </summary>
    [ModCommand("core.mining_select_mass_driver_destination", PlayerRole.Empire)]
    private void SelectMassDriverDestination(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var world = featureContext.World;
        var uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var uiState = world.GetEntity(uiStateId);
        if (uiState is null || !uiState.Has<ColonyManagementUiStateComponent>())
            return;

        var selectedColonyIdRef = uiState.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        if (selectedColonyIdRef == EntityId.Invalid)
            return;

        var sourceBody = new EntityId(selectedColonyIdRef.Id, 0);
        var destinationColony = ParseSelectedDestinationValue(payload);
        if (!MassDriverDestinationRules.TrySetDestination(world, sourceBody, destinationColony))
            return;

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Overwrites stockpile amounts, and optionally reserves, for the selected colony from either a
    /// resources array or one set of top-level fields.
    /// </summary>
    [ModCommand("core.e2e_stockpile_set", PlayerRole.Empire)]
    private void E2ESetStockpileAmount(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload is not System.Text.Json.JsonElement je || je.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        var world = featureContext.World;
        var uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var uiState = world.GetEntity(uiStateId);
        if (uiState is null || !uiState.Has<ColonyManagementUiStateComponent>())
            return;

        var selectedColonyIdRef = uiState.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        if (selectedColonyIdRef == EntityId.Invalid)
            return;

        var selectedColonyId = new EntityId(selectedColonyIdRef.Id, 0);

        // Handle both "resources" batch array and legacy single-resource properties.
        var registry = featureContext.Registry.Get<Torlavan.Api.Data.GameResource>();
        // Valid entries are first collected and then applied, so nothing is written while parsing
        // is still under way.
        var updates = new System.Collections.Generic.List<(int ResourceHandle, double Amount, double? Reserve)>();

        if (je.TryGetProperty("resources", out var resourcesEl) || je.TryGetProperty("Resources", out resourcesEl))
        {
            // A resources property that is not an array ends the whole command, even if top-level
            // fields are present.
            if (resourcesEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                return;

            foreach (var item in resourcesEl.EnumerateArray())
            {
                // In the batch form a bad entry is skipped while the rest go on: this covers
                // non-object items, a missing or non-string id, and an amount that is missing or
                // unparsable.
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;

                string? resourceId = null;
                if (item.TryGetProperty("resourceId", out var ridEl) || item.TryGetProperty("ResourceId", out ridEl)
                    || item.TryGetProperty("id", out ridEl) || item.TryGetProperty("Id", out ridEl))
                {
                    if (ridEl.ValueKind == System.Text.Json.JsonValueKind.String)
                        resourceId = ridEl.GetString();
                }
                if (string.IsNullOrWhiteSpace(resourceId))
                    continue;

                double amount;
                if (item.TryGetProperty("amount", out var amountEl) || item.TryGetProperty("Amount", out amountEl))
                {
                    if (amountEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        amount = amountEl.GetDouble();
                    else if (amountEl.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(amountEl.GetString(), out var pAmt))
                        amount = pAmt;
                    else
                        continue;
                }
                else continue;

                double? reserve = null;
                if (item.TryGetProperty("reserve", out var reserveEl) || item.TryGetProperty("Reserve", out reserveEl))
                {
                    if (reserveEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        reserve = reserveEl.GetDouble();
                    else if (reserveEl.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(reserveEl.GetString(), out var pRes))
                        reserve = pRes;
                }

                if (!double.IsFinite(amount)) continue;
                amount = Math.Max(0, amount);
                // An out-of-range reserve becomes null rather than an error, so -2 becomes 0 and
                // NaN leaves the stored reserve untouched.
                if (reserve.HasValue) reserve = double.IsFinite(reserve.Value) ? Math.Max(0, reserve.Value) : null;

                // Ids are looked up in the resource registry with "Core"; a negative index means
                // the id is not known there, and the entry is skipped.
                var idx = registry.GetIndex(resourceId, "Core");
                if (idx < 0) continue;
                updates.Add((idx, amount, reserve));
            }
        }
        else
        {
            // Legacy single-resource path: resourceId/amount/reserve at top level.
            if (!je.TryGetProperty("resourceId", out var ridEl) && !je.TryGetProperty("ResourceId", out ridEl)
                && !je.TryGetProperty("id", out ridEl) && !je.TryGetProperty("Id", out ridEl))
                return;

            // Unlike the batch form, any invalid field here ends the command.
            var resourceId2 = ridEl.ValueKind == System.Text.Json.JsonValueKind.String ? ridEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(resourceId2))
                return;

            if (!je.TryGetProperty("amount", out var amountEl2) && !je.TryGetProperty("Amount", out amountEl2))
                return;

            double amount2;
            if (amountEl2.ValueKind == System.Text.Json.JsonValueKind.Number)
                amount2 = amountEl2.GetDouble();
            else if (amountEl2.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(amountEl2.GetString(), out var pAmt))
                amount2 = pAmt;
            else
                return;

            if (!double.IsFinite(amount2))
                return;
            amount2 = Math.Max(0, amount2);

            double? reserve2 = null;
            if (je.TryGetProperty("reserve", out var reserveEl2) || je.TryGetProperty("Reserve", out reserveEl2))
            {
                if (reserveEl2.ValueKind == System.Text.Json.JsonValueKind.Number)
                    reserve2 = reserveEl2.GetDouble();
                else if (reserveEl2.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(reserveEl2.GetString(), out var pRes))
                    reserve2 = pRes;
                // A reserve that is present but not a number or a parsable string stays null, just
                // as an absent one does.
                if (reserve2.HasValue)
                    reserve2 = double.IsFinite(reserve2.Value) ? Math.Max(0, reserve2.Value) : null;
            }

            var idx = registry.GetIndex(resourceId2, "Core");
            if (idx < 0) return;
            updates.Add((idx, amount2, reserve2));
        }

        // With no valid updates there is no write and no session refresh.
        if (updates.Count == 0) return;

        // Apply updates.
        foreach (var update in updates)
        {
            // Each update scans all stockpiles; only the first match is written, and Amount is
            // always replaced while Reserve changes only when one was supplied.
            var didUpdate = false;
            world.ForEach<ColonyStockpileComponent>((EntityId _, ref ColonyStockpileComponent stock) =>
            {
                if (didUpdate) return;
                if (stock.ColonyId != selectedColonyId) return;
                if (stock.ResourceHandle != update.ResourceHandle) return;
                stock.Amount = update.Amount;
                if (update.Reserve.HasValue)
                    stock.Reserve = update.Reserve.Value;
                didUpdate = true;
            });

            if (!didUpdate)
            {
                // A new row takes reserve 0 when the update carried none.
                var entity = world.CreateEntity();
                entity.Set(new ColonyStockpileComponent
                {
                    ColonyId = selectedColonyId,
                    ResourceHandle = update.ResourceHandle,
                    Amount = update.Amount,
                    Reserve = update.Reserve ?? 0
                });
            }
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Tries the property names in the given order and returns the first positive integer found,
    /// whether it is a JSON number or an invariant-culture string. A present but unusable value
    /// moves on to the next name: {"colonyId":0,"bodyId":"42"} yields (42, 0). Names match
    /// case-sensitively, and if none fit the result is EntityId.Invalid.
    /// </summary>
    private static EntityId ParseEntityId(System.Text.Json.JsonElement payload, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (!payload.TryGetProperty(name, out var value))
                continue;

            if (value.ValueKind == System.Text.Json.JsonValueKind.Number
                && value.TryGetInt64(out var raw)
                && raw > 0)
            {
                return new EntityId(raw, 0);
            }

            if (value.ValueKind == System.Text.Json.JsonValueKind.String
                && long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
            {
                return new EntityId(parsed, 0);
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Turns the UI input value into an entity id; blank, non-integer or non-positive input gives
    /// EntityId.Invalid, and "17" gives (17, 0).
    /// </summary>
    private static EntityId ParseSelectedDestinationValue(object? payload)
    {
        var selectedDestinationValue = UiPayloadParser.TryParseInputValue(payload);
        if (string.IsNullOrWhiteSpace(selectedDestinationValue))
            return EntityId.Invalid;

        if (!long.TryParse(
                selectedDestinationValue,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var rawDestinationColonyId)
            || rawDestinationColonyId <= 0)
        {
            return EntityId.Invalid;
        }

        return new EntityId(rawDestinationColonyId, 0);
    }

    /// <summary>
    /// Takes the select value, then a "value" property, then falls back to "month", and stores the
    /// normalized range on the UI state.
    /// </summary>
    [ModCommand("core.empire_mining_set_delta_range", PlayerRole.Empire)]
    private void SetEmpireMiningDeltaRange(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var rawValue = UiPayloadParser.TryParseSelectValue(payload)
                       ?? UiPayloadParser.TryGetStringProperty(payload, "value")
                       ?? "month";
        var deltaRange = Torlavan4X.Core.Features.Mining.UI.EmpireMiningColonyUiController.NormalizeDeltaRange(rawValue);

        var world = featureContext.World;
        // Unlike the other commands there is no null or component check here; the entity from
        // EnsureEntity is written to directly.
        var uiEntity = ColonyManagementUiStateAccessor.EnsureEntity(world);
        uiEntity.Get<ColonyManagementUiStateComponent>().EmpireMiningDeltaRange = deltaRange;

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }
}
