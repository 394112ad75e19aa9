using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.UI;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.Commands;

/// <summary>
/// Command handlers of the colony screen's ground unit stockpile tab, acting on the colony and the
/// selections held in the shared colony-management state. Scrapping removes the selected stock;
/// disassembling takes stock apart and returns each unit's materials to the colony's mineral
/// stockpile. Every handler refreshes the screen.
/// </summary>
internal static class GUStockpileCommandSupport
{
    internal static void HandleToggleSortCreation(IFeatureContext context, CommandContext ctx)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        state.StockpileSortCreationDate = !state.StockpileSortCreationDate;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    internal static void HandleFormationSelection(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        state.SelectedStockpileFormationId = UiPayloadParser.TryGetEntityIdProperty(payload, "nodeId")
            ?? UiPayloadParser.TryParseEntityId(payload)
            ?? EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>The row key names the ordnance design ("entity_{handle}_0").</summary>
    internal static void HandleOrdnanceSelection(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        state.SelectedStockpileOrdnanceId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>The row key names the component design ("entity_{handle}_0").</summary>
    internal static void HandleComponentSelection(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        state.SelectedStockpileComponentId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>Removes all of the selected ordnance from the colony's stockpile.</summary>
    internal static void HandleScrapOrdnance(IFeatureContext context, CommandContext ctx)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        IEntityRef? colony = ResolveColony(context.World, state.SelectedColonyId);
        if (colony is not null && colony.Has<ColonyOrdnanceStockpile>() && state.SelectedStockpileOrdnanceId.Id > 0)
        {
            ref ColonyOrdnanceStockpile stockpile = ref colony.Get<ColonyOrdnanceStockpile>();
            int handle = (int)state.SelectedStockpileOrdnanceId.Id;
            stockpile.RemoveOrdnance(handle, stockpile.GetQuantity(handle));
            state.SelectedStockpileOrdnanceId = EntityId.Invalid;
        }

        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>Removes all of the selected component from the colony's stockpile.</summary>
    internal static void HandleScrapComponent(IFeatureContext context, CommandContext ctx)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        IEntityRef? colony = ResolveColony(context.World, state.SelectedColonyId);
        if (colony is not null && colony.Has<ColonyComponentStockpile>() && state.SelectedStockpileComponentId.Id > 0)
        {
            ref ColonyComponentStockpile stockpile = ref colony.Get<ColonyComponentStockpile>();
            int handle = (int)state.SelectedStockpileComponentId.Id;
            stockpile.RemoveComponent(handle, stockpile.GetQuantity(handle));
            state.SelectedStockpileComponentId = EntityId.Invalid;
        }

        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Takes one unit of the selected ordnance, or else of the selected component, apart.
    /// </summary>
    internal static void HandleDisassemble(IFeatureContext context, CommandContext ctx)
    {
        ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
        IEntityRef? colony = ResolveColony(context.World, state.SelectedColonyId);
        if (colony is not null)
        {
            if (state.SelectedStockpileOrdnanceId.Id > 0)
                DisassembleOrdnance(context, colony, (int)state.SelectedStockpileOrdnanceId.Id, 1);
            else if (state.SelectedStockpileComponentId.Id > 0)
                DisassembleComponent(context, colony, (int)state.SelectedStockpileComponentId.Id, 1d);
        }

        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>Takes every unit of ordnance and every component in the stockpile apart.</summary>
    internal static void HandleDisassembleAll(IFeatureContext context, CommandContext ctx)
    {
        IEntityRef? colony = ResolveColony(context.World, ColonyManagementUiStateAccessor.EnsureState(context.World).SelectedColonyId);
        if (colony is not null)
        {
            var ordnance = new List<(int Handle, int Quantity)>();
            if (colony.Has<ColonyOrdnanceStockpile>())
            {
                ColonyOrdnanceStockpile stock = colony.Get<ColonyOrdnanceStockpile>();
                for (int i = 0; i < stock.Count; i++)
                {
                    if (stock.TryGetEntry(i, out int handle, out int quantity) && quantity > 0)
                        ordnance.Add((handle, quantity));
                }
            }

            var components = new List<(int Handle, double Quantity)>();
            if (colony.Has<ColonyComponentStockpile>())
            {
                ColonyComponentStockpile stock = colony.Get<ColonyComponentStockpile>();
                for (int i = 0; i < stock.Count; i++)
                {
                    if (stock.TryGetEntry(i, out int handle, out double quantity) && quantity > 0d)
                        components.Add((handle, quantity));
                }
            }

            foreach (var (handle, quantity) in ordnance)
                DisassembleOrdnance(context, colony, handle, quantity);
            foreach (var (handle, quantity) in components)
                DisassembleComponent(context, colony, handle, quantity);

            // The state is read again because returning materials may have created entities.
            ref ColonyManagementUiStateComponent state = ref ColonyManagementUiStateAccessor.EnsureState(context.World);
            state.SelectedStockpileOrdnanceId = EntityId.Invalid;
            state.SelectedStockpileComponentId = EntityId.Invalid;
        }

        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The tab names no destination colony or ship, so a transfer cannot be made from it; the
    /// player is told so in the log.
    /// </summary>
    internal static void HandleTransferMissile(IFeatureContext context, CommandContext ctx)
    {
        ctx.Logger.Warn("GroundStockpile", "Missile transfer needs a destination; use the fleet's load orders.");
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    /// <inheritdoc cref="HandleTransferMissile"/>
    internal static void HandleTransferComponent(IFeatureContext context, CommandContext ctx)
    {
        ctx.Logger.Warn("GroundStockpile", "Component transfer needs a destination; use the fleet's load orders.");
        ColonyManagementSessionCoordinator.Refresh(context, ctx.ConnectionId);
    }

    private static IEntityRef? ResolveColony(IWorld world, EntityId colonyId)
    {
        IEntityRef? colony = colonyId == EntityId.Invalid ? null : world.GetEntity(colonyId);
        return colony is not null && colony.Has<ColonyComponent>() ? colony : null;
    }

    private static unsafe void DisassembleOrdnance(IFeatureContext context, IEntityRef colony, int handle, int quantity)
    {
        if (!colony.Has<ColonyOrdnanceStockpile>())
            return;

        int removed = colony.Get<ColonyOrdnanceStockpile>().RemoveOrdnance(handle, quantity);
        IEntityRef? designEntity = context.World.GetEntity(new EntityId(handle, 0));
        if (removed <= 0 || designEntity is null || !designEntity.Has<OrdnanceDesign>())
            return;

        OrdnanceDesign design = designEntity.Get<OrdnanceDesign>();
        var materials = new double[11];
        for (int i = 0; i < materials.Length; i++)
            materials[i] = design.MaterialCosts[i] * removed;
        ReturnMaterials(context, colony.Id, materials);
    }

    private static unsafe void DisassembleComponent(IFeatureContext context, IEntityRef colony, int handle, double quantity)
    {
        if (!colony.Has<ColonyComponentStockpile>())
            return;

        double removed = colony.Get<ColonyComponentStockpile>().RemoveComponent(handle, quantity);
        IEntityRef? designEntity = context.World.GetEntity(new EntityId(handle, 0));
        if (removed <= 0d || designEntity is null || !designEntity.Has<ComponentDesign>())
            return;

        ComponentDesign design = designEntity.Get<ComponentDesign>();
        var materials = new double[11];
        for (int i = 0; i < materials.Length; i++)
            materials[i] = design.MaterialCosts[i] * removed;
        ReturnMaterials(context, colony.Id, materials);
    }

    /// <summary>
    /// Adds each mineral, in the order of <see cref="GroundUnitClassReadout.MineralDisplayIds"/>,
    /// to the colony's stockpile of it, creating the stockpile entry when there is none.
    /// </summary>
    private static void ReturnMaterials(IFeatureContext context, EntityId colonyId, double[] materials)
    {
        var resources = context.Registry.Get<GameResource>();
        for (int i = 0; i < materials.Length; i++)
        {
            double amount = materials[i];
            int handle = resources.GetIndex(GroundUnitClassReadout.MineralDisplayIds[i]);
            if (amount <= 0d || handle < 0)
                continue;

            bool credited = false;
            context.World.ForEach<ColonyStockpileComponent>((EntityId _, ref ColonyStockpileComponent stockpile) =>
            {
                if (!credited && stockpile.ColonyId == colonyId && stockpile.ResourceHandle == handle)
                {
                    stockpile.Amount += amount;
                    credited = true;
                }
            });

            if (!credited)
            {
                context.World.CreateEntity().Set(new ColonyStockpileComponent
                {
                    ColonyId = colonyId,
                    ResourceHandle = handle,
                    Amount = amount
                });
            }
        }
    }
}
