/*
 * Handles UI commands for a selected colony's installation grid and its scrap and add-install
 * dialogs. GridEdit writes a demand or supply number straight onto the colony. The dialog handlers
 * stage the chosen installation type and the typed amount in the shared
 * ColonyManagementUiStateComponent. The Confirm methods read that staged state, close their dialog
 * and change the colony's installation counts. The expected order is a Context call, any number of
 * Set...Input calls, then Confirm or Cancel; Confirm acts on whichever type was staged last.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.CivilianShipping;

/// <summary>Command handling gating for Facilities &amp; Supply SmCivilian modal flows.</summary>
internal static class SpaceMasterColonyCommandSupport
{
    internal static void GridEdit(IWorld world, object? payload)
    {
        // Any payload that is not a JSON object is ignored without changing anything.
        if (payload is not System.Text.Json.JsonElement je || je.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        var rowKey = je.TryGetProperty("rowKey", out var rk) && rk.ValueKind == System.Text.Json.JsonValueKind.String
            ? rk.GetString() ?? ""
            : "";
        var field = je.TryGetProperty("field", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.String
            ? f.GetString() ?? ""
            : "";
        // The value may arrive as a JSON number or a string, and a missing or other-kind value
        // becomes "0". A number keeps its raw text, so 3.5 fails the integer parse below and is
        // stored as 0.
        var valueStr = je.TryGetProperty("value", out var v)
            ? v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.ToString() : (v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "0" : "0")
            : "0";

        // The row key is also the installation type number, and only 1 to 25 is accepted, the same
        // range that ParseInstallationTypeFromPayload checks.
        if (!int.TryParse(rowKey, out var checkKey) || checkKey < 1 || checkKey > 25)
            return;
        if (!int.TryParse(valueStr, out var parsed))
            parsed = 0;

        var colony = TryGetSelectedColony(world);
        if (colony is null)
            return;

        var installType = (InstallationType)checkKey;

        // Any field other than "demand" or "supply" does nothing.
        if (field == "demand")
        {
            // A default component is added first so that Get succeeds on a colony that has no
            // entries yet. The edited value is then written back with Set.
            if (!colony.Has<ColonyDemandEntries>())
                colony.Set(default(ColonyDemandEntries));
            var d = colony.Get<ColonyDemandEntries>();
            d.SetDemand(installType, parsed);
            colony.Set(d);
        }
        else if (field == "supply")
        {
            if (!colony.Has<ColonySupplyEntries>())
                colony.Set(default(ColonySupplyEntries));
            var s = colony.Get<ColonySupplyEntries>();
            s.SetSupply(installType, parsed);
            colony.Set(s);
        }
    }

    internal static void ContextScrap(IWorld world, object? payload)
    {
        var type = ParseInstallationTypeFromPayload(payload);
        if (type is null)
            return;

        // The previous input is cleared so that an amount typed for an earlier dialog cannot be
        // confirmed again.
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        ui.SmCivilianSelectedInstallationType = type.Value;
        ui.SmCivilianScrapConfirmVisible = true;
        ui.SmCivilianScrapModalInput = default;
    }

    internal static void SetScrapInput(IWorld world, object? payload)
    {
        var s = UiPayloadParser.TryParseInputValue(payload);
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        // Non-integer text is stored as empty so that Confirm rejects it. Integer text is
        // normalised, so "007" is stored as "7".
        ui.SmCivilianScrapModalInput = (FixedString32)(int.TryParse(s, out var parsed) ? parsed.ToString() : "");
    }

    internal static void ConfirmScrap(IWorld world)
    {
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        var type = (InstallationType)ui.SmCivilianSelectedInstallationType;
        var input = ui.SmCivilianScrapModalInput.ToString();
        // The dialog closes before the amount is checked, so empty, zero or negative input still
        // closes it without any change.
        ui.SmCivilianScrapConfirmVisible = false;

        if (!int.TryParse(input, out var amount) || amount <= 0)
            return;

        var colony = TryGetSelectedColony(world);
        if (colony is null)
            return;

        // A colony without the capacity component is left unchanged, and no component is created
        // for it, unlike in GridEdit.
        if (colony.Has<ColonyIndustryCapacityComponent>())
        {
            var comp = colony.Get<ColonyIndustryCapacityComponent>();
            var have = IndustryInstallationCounter.GetInstallationCount(in comp, type);
            // The removal is clamped to what exists: asking for 10 with 4 present removes 4, and
            // with 0 present nothing is written.
            var remove = System.Math.Min(amount, have);
            if (remove > 0)
            {
                IndustryInstallationCounter.AddInstallationCount(ref comp, type, -remove);
                colony.Set(comp);
            }
        }
    }

    internal static void CancelScrap(IWorld world)
    {
        // Both dialogs are hidden, not only the scrap dialog.
        HideAllModals(world);
    }

    internal static void ContextAddInstall(IWorld world, object? payload)
    {
        var type = ParseInstallationTypeFromPayload(payload);
        if (type is null)
            return;

        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        ui.SmCivilianSelectedInstallationType = type.Value;
        ui.SmCivilianAddInstallModalVisible = true;
        ui.SmCivilianAddInstallInput = default;
    }

    internal static void SetAddInstallInput(IWorld world, object? payload)
    {
        var s = UiPayloadParser.TryParseInputValue(payload);
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        ui.SmCivilianAddInstallInput = (FixedString32)(int.TryParse(s, out var parsed) ? parsed.ToString() : "");
    }

    internal static void ConfirmAddInstall(IWorld world)
    {
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        var type = (InstallationType)ui.SmCivilianSelectedInstallationType;
        var input = ui.SmCivilianAddInstallInput.ToString();
        ui.SmCivilianAddInstallModalVisible = false;

        // Only positive amounts pass, and there is no upper bound on how many are added.
        if (!int.TryParse(input, out var amount) || amount <= 0)
            return;

        var colony = TryGetSelectedColony(world);
        if (colony is null)
            return;

        if (colony.Has<ColonyIndustryCapacityComponent>())
        {
            var comp = colony.Get<ColonyIndustryCapacityComponent>();
            IndustryInstallationCounter.AddInstallationCount(ref comp, type, amount);
            colony.Set(comp);
        }
    }

    internal static void CancelAddInstall(IWorld world)
    {
        HideAllModals(world);
    }

    /// <summary>
    /// Returns null when there is no UI state or no colony is selected. Otherwise it builds the
    /// entity id from the selection's Id, with 0 as the second argument.
    /// </summary>
    private static IEntityRef? TryGetSelectedColony(IWorld world)
    {
        if (!ColonyManagementUiStateAccessor.TryGetState(world, out var state))
            return null;
        if (state.SelectedColonyId == EntityId.Invalid)
            return null;
        var id = new EntityId(state.SelectedColonyId.Id, 0);
        return world.GetEntity(id);
    }

    private static int? ParseInstallationTypeFromPayload(object? payload)
    {
        var t = UiPayloadParser.TryGetInt32Property(payload, "installation_type", false);
        // A missing value or one outside 1 to 25 gives null, and the Context callers then return
        // without opening a dialog.
        return t is >= 1 and <= 25 ? t : null;
    }

    /// <summary>
    /// Shared by both Cancel commands. Visibility is cleared, but the staged type and input are
    /// left as they are.
    /// </summary>
    private static void HideAllModals(IWorld world)
    {
        var id = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        ref var ui = ref world.GetEntity(id).Get<ColonyManagementUiStateComponent>();
        ui.SmCivilianScrapConfirmVisible = false;
        ui.SmCivilianAddInstallModalVisible = false;
    }
}
