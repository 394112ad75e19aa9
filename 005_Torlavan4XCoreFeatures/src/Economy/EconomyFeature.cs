/*
 * Sets up the economy and civilian-shipping simulation, and handles the mod commands behind the
 * wealth panel: a time-range selector and three modal editors for the wealth creation rate, a
 * shipping line's tax rate and the wealth balance. Every command first caches whether its
 * connection is in SM mode. It then fetches the shared ColonyManagementUiStateComponent by ref,
 * changes it in place and refreshes that connection's session. The modals follow one cycle: open
 * seeds the text buffer from the live value if the buffer is blank, set-value edits only the
 * buffer, apply parses it and writes to the world, and close hides the modal without writing. When
 * apply rejects the input it returns before hiding the modal or refreshing.
 */
namespace Torlavan4X.Core.Features.Economy;

using System;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shared;

using Torlavan.Api;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy.Systems;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Systems;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Systems;

/// <summary>
/// The feature is declared as depending on MiningFeature, so that dependency is expressed here
/// rather than through code in this class.
/// </summary>
[Feature("torlavan4x.core.economy")]
[Torlavan.Api.FeatureDependency(typeof(MiningFeature))]
public sealed class EconomyFeature : IFeature
{
    /// <summary>
    /// Created in OnEnable and cleared in OnDisable, so it is null whenever the feature is off and
    /// callers must handle null.
    /// </summary>
    internal static WealthUiController? Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        Ui = new WealthUiController();
        context.RegisterSystem(new ColonyCostSystem());
        context.RegisterSystem(new PopulationCapacitySystem());
        context.RegisterSystem(new InfrastructureStatusSystem());
        context.RegisterSystem(new RadiationDustDecaySystem());
        context.RegisterSystem(new PopulationGrowthSystem());
        context.RegisterSystem(new WealthGenerationSystem());
        context.RegisterSystem(new EmpireAccountingSystem());
        context.RegisterSystem(new EmpireResourceSyncSystem());
        context.RegisterSystem(new EmpireWealthProjectionSystem());
        context.RegisterComponent<SpeciesComponent>("torlavan4x.core.species");
        context.RegisterComponent<ColonyCostComponent>("torlavan4x.core.colony_cost");
        context.RegisterComponent<InfrastructureComponent>("torlavan4x.core.infrastructure");
        context.RegisterComponent<WealthComponent>("torlavan4x.core.wealth");
        context.RegisterComponent<WealthTransactionLog>("torlavan4x.core.wealth_transaction_log");
        context.RegisterComponent<WealthHistory>("torlavan4x.core.wealth_history");
        context.RegisterComponent<EmpireResourcesComponent>("torlavan4x.core.empire_resources");

        // Civilian shipping: shipping lines build their own ships from their wealth and run
        // colonists, installations and trade goods between colonies.
        context.RegisterSystem(new CivilianColonyRoutingStateSystem());
        // Of the systems registered here, only CivilianShipBuildSystem is given the context's
        // registry.
        context.RegisterSystem(new CivilianShipBuildSystem(context.Registry));
        context.RegisterSystem(new CivilianShippingSystem());
        context.RegisterComponent<ShippingLine>("torlavan4x.core.shipping_line");
        context.RegisterComponent<ShippingLineOwner>("torlavan4x.core.shipping_line_owner");
        context.RegisterComponent<CivilianShip>("torlavan4x.core.civilian_ship");
        context.RegisterComponent<CivilianShipOrder>("torlavan4x.core.civilian_ship_order");
        context.RegisterComponent<CivilianShipStateComponent>("torlavan4x.core.civilian_ship_state");
        context.RegisterComponent<CivilianSourceClaim>("torlavan4x.core.civilian_source_claim");
        context.RegisterComponent<ColonistDestination>("torlavan4x.core.colonist_destination");
        context.RegisterComponent<ColonizationPressure>("torlavan4x.core.colonization_pressure");
        context.RegisterComponent<ShippingTransaction>("torlavan4x.core.shipping_transaction");
        context.RegisterComponent<TradeGoodProductionRate>("torlavan4x.core.trade_good_production_rate");
        context.RegisterComponent<ColonyInstallationEntry>("torlavan4x.core.colony_installation_entry");
        context.RegisterComponent<ColonyDemandEntries>("torlavan4x.core.colony_demand_entries");
        context.RegisterComponent<ColonySupplyEntries>("torlavan4x.core.colony_supply_entries");
        context.RegisterComponent<MilitaryRestrictedColony>("torlavan4x.core.military_restricted_colony");
        context.RegisterComponent<ColonyAutoRefuelDestination>("torlavan4x.core.colony_auto_refuel_destination");
        context.RegisterComponent<ColonyTradeBalance>("torlavan4x.core.colony_trade_balance");
    }

    public void OnDisable()
    {
        // Only the static UI controller is reset here; nothing registered in OnEnable is undone in
        // this method.
        Ui = null;
    }

    /// <summary>
    /// Looks up the player's SM status again on every command and caches it under the connection
    /// id. The later IsSpaceMasterMode checks read that cache, so this call must come first in each
    /// handler.
    /// </summary>
    internal static void RememberPlayerContext(CommandContext ctx)
    {
        SpaceMasterModeState.Update(ctx.ConnectionId, IsSpaceMasterModeActive(ctx.PlayerId, ctx.Services));
    }

    [ModCommand("core.wealth_set_time_range", PlayerRole.Player)]
    private static void SetTimeRange(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // The chosen value comes from a select-style payload, then from a "value" property, and
        // defaults to "1m" when neither is present. NormalizeTimeRange then tidies it before it is
        // stored.
        var value = UiPayloadParser.TryParseSelectValue(payload)
            ?? UiPayloadParser.TryGetStringProperty(payload, "value")
            ?? "1m";

        // Because of the ref local, the assignments below change the stored component directly
        // rather than a copy.
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthTimeRange = (FixedString32)WealthUiController.NormalizeTimeRange(value);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_edit_creation_rate", PlayerRole.SM)]
    private static void OpenCreationRateModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // On top of the SM role the attribute demands, the modal opens only while cached SM mode
        // is on for this connection. Otherwise the method returns with no state change and no
        // refresh.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId)) return;

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthCreationRateModalVisible = true;
        // The buffer is seeded only when it is blank, so text typed but not applied survives a
        // close and reopen. With "0.##" a rate of 2.0 shows as "2" and 1.234 shows as "1.23".
        if (string.IsNullOrWhiteSpace(uiState.WealthCreationRateInput.ToString()))
        {
            var wealthEntity = WealthUiController.FindWealthEntity(featureContext.World);
            // If there is no wealth entity or component, a default with 0 is used for display only
            // and is not stored.
            var wealth = wealthEntity?.Has<WealthComponent>() == true
                ? wealthEntity.Get<WealthComponent>()
                : WealthComponent.CreateDefault(0);
            uiState.WealthCreationRateInput = (FixedString32)
                wealth.WealthCreationRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_set_creation_rate_value", PlayerRole.SM)]
    private static void SetCreationRateValue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // A payload that yields no input leaves the buffer text unchanged.
        uiState.WealthCreationRateInput = (FixedString32)(
            UiPayloadParser.TryParseInputValue(payload) ?? (string)uiState.WealthCreationRateInput);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_apply_creation_rate", PlayerRole.SM)]
    private static void ApplyCreationRate(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // Parsing is culture-invariant and accepts thousands separators and exponents, so
        // "1,000.5" gives 1000.5. Text that fails to parse, and any rate of 0 or below, ends the
        // method with the modal still open and no refresh.
        if (!double.TryParse(uiState.WealthCreationRateInput.ToString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedRate)
            || parsedRate <= 0d)
        { return; }

        var wealthEntity = WealthUiController.FindWealthEntity(featureContext.World);
        // With no wealth entity the rate is not written anywhere, but the modal still closes as
        // though it had been applied.
        if (wealthEntity is not null)
        {
            // The default component is attached first so that the Get below finds one to write
            // into.
            if (!wealthEntity.Has<WealthComponent>())
            { wealthEntity.Set(WealthComponent.CreateDefault(0d)); }
            wealthEntity.Get<WealthComponent>().WealthCreationRate = parsedRate;
        }

        uiState.WealthCreationRateModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_close_creation_rate_modal", PlayerRole.SM)]
    private static void CloseCreationRateModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthCreationRateModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    // -- Shipping Tax Rate modal (player command, for own colony's shipping line) --

    [ModCommand("core.wealth_edit_tax_rate", PlayerRole.Player)]
    private static void OpenShippingTaxRateModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.ShippingTaxRateModalVisible = true;
        if (string.IsNullOrWhiteSpace(uiState.ShippingTaxRateInput.ToString()))
        {
            // The resolved rate is a fraction and is shown as a percentage, so 0.125 is seeded as
            // "12.5".
            var currentRate = WealthUiController.ResolveCurrentTaxRate(featureContext.World, uiState.SelectedColonyId);
            uiState.ShippingTaxRateInput = (FixedString32)
                (currentRate * 100d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_set_tax_rate_value", PlayerRole.Player)]
    private static void SetShippingTaxRateValue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // Like the other set-value commands, this changes only the text buffer. The ship tax rate
        // does not change until apply.
        uiState.ShippingTaxRateInput = (FixedString32)(
            UiPayloadParser.TryParseInputValue(payload) ?? (string)uiState.ShippingTaxRateInput);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_apply_tax_rate", PlayerRole.Player)]
    private static void ApplyShippingTaxRate(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // Input is read as a percentage. Negative or unparseable text ends the method with the
        // modal open.
        if (!double.TryParse(uiState.ShippingTaxRateInput.ToString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedPercent)
            || parsedPercent < 0d)
        { return; }

        // Values above 100 are clamped before the division, so "150" gives 1.0 and "12.5" gives
        // 0.125.
        var normalizedRate = System.Math.Clamp(parsedPercent, 0d, 100d) / 100d;

        // Look up the player's own colony and find their shipping line
        var colonyEntity = featureContext.World.GetEntity(uiState.SelectedColonyId);
        // With no selected colony, or no ColonyComponent on it, the method returns early and the
        // modal stays open.
        if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>()) { return; }
        var raceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;

        EntityId? foundLineId = null;
        // Every shipping line is scanned, and the owning race is matched through raceId.Id. If
        // several lines share the race, the last one visited is the one updated.
        featureContext.World.ForEach<ShippingLine>((EntityId entityId, ref ShippingLine line) =>
        {
            if (line.RaceEntityId == raceId.Id)
            { foundLineId = entityId; }
        });

        // If no line belongs to the race, nothing is written, yet the modal still closes below.
        if (foundLineId.HasValue)
        {
            var lineEntity = featureContext.World.GetEntity(foundLineId.Value);
            // The assignment goes through Get, which writes into the line's stored component.
            lineEntity.Get<ShippingLine>().TaxRate = normalizedRate;
        }

        uiState.ShippingTaxRateModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_close_tax_rate_modal", PlayerRole.Player)]
    private static void CloseShippingTaxRateModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.ShippingTaxRateModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    // -- SM: Set Balance modal --

    [ModCommand("core.wealth_sm_edit_balance", PlayerRole.SM)]
    private static void OpenBalanceModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // Opening the balance editor also requires cached SM mode, just as opening the
        // creation-rate modal does.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId)) return;

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthBalanceModalVisible = true;
        if (string.IsNullOrWhiteSpace(uiState.WealthBalanceInput.ToString()))
        {
            var wealthEntity = WealthUiController.FindWealthEntity(featureContext.World);
            var wealth = wealthEntity?.Has<WealthComponent>() == true
                ? wealthEntity.Get<WealthComponent>()
                : WealthComponent.CreateDefault(0);
            // The balance is seeded in the same "0.##" invariant format, so 1500.456 shows as
            // "1500.46".
            uiState.WealthBalanceInput = (FixedString32)
                wealth.Balance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_sm_set_balance_value", PlayerRole.SM)]
    private static void SetBalanceValue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthBalanceInput = (FixedString32)(
            UiPayloadParser.TryParseInputValue(payload) ?? (string)uiState.WealthBalanceInput);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_sm_apply_balance", PlayerRole.SM)]
    private static void ApplyBalance(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // Apply checks SM mode here, whereas the balance set-value and close commands rely only on
        // the SM role.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId)) return;

        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // Any parseable number is accepted, zero and negative balances included, unlike the
        // creation rate, which must be above zero.
        if (!double.TryParse(uiState.WealthBalanceInput.ToString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedBalance))
        { return; }

        // The balance is written only when a wealth entity exists. The modal closes in either
        // case.
        var wealthEntity = WealthUiController.FindWealthEntity(featureContext.World);
        if (wealthEntity is not null)
        {
            if (!wealthEntity.Has<WealthComponent>())
            { wealthEntity.Set(WealthComponent.CreateDefault(0d)); }
            wealthEntity.Get<WealthComponent>().Balance = parsedBalance;
        }

        uiState.WealthBalanceModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    [ModCommand("core.wealth_sm_close_balance_modal", PlayerRole.SM)]
    private static void CloseBalanceModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        uiState.WealthBalanceModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// A player counts as being in SM mode only when the profile carries the SM role flag and also
    /// has SM mode switched on.
    /// </summary>
    private static bool IsSpaceMasterModeActive(string playerId, IServiceProvider services)
    {
        // A blank player id counts as not SM without looking anything up.
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        // If the service provider has no IPlayerPersistence, the player is treated as not SM.
        if (services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence playerPersistence)
        {
            return false;
        }

        try
        {
            // The asynchronous profile load is waited on synchronously, so the command handler
            // blocks until it finishes.
            var profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            return profile is not null
                   && profile.Roles.HasFlag(PlayerRole.SM)
                   && profile.IsSmModeActive;
        }
        catch
        {
            // Any exception while loading the profile, as well as a missing profile, counts as not
            // being in SM mode.
            return false;
        }
    }
}
