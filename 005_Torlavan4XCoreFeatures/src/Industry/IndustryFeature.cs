/*
 * Runs the colony industry feature. On enable it builds a shared template provider and UI
 * controller, registers the industry components and production systems, and folds legacy
 * per-colony resource amount entities into stockpile entities. It also drops cached template data
 * after data hot reloads. The rest is a set of owner and spectator commands that edit one shared
 * colony-management UI state component (draft selections, add and modify amounts and caps, modal
 * flags) and that create, reorder, pause, modify or destroy industry queue item entities. Most
 * commands follow one path: resolve the UI state entity, take a ref to its component, validate
 * against the selected colony, mutate, then refresh the caller's colony-management session. Queue
 * items are standalone entities tagged with a colony id and a per-colony QueueIndex, and template
 * ids may use '.' or ':' as their first separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using Torlavan.Api.Network;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Industry;

/// <summary>
/// Feature entry point. Its static Templates and Ui are shared with the production systems and the
/// command handlers below, and the handlers that look up templates check Templates for null first,
/// so they do nothing before OnEnable or after OnDisable.
/// </summary>
[Feature("torlavan4x.core.industry")]
[FeatureDependency(typeof(Torlavan4X.Core.CoreFeature))]
public sealed class IndustryFeature : IFeature
{
    /// <summary>
    /// One provider instance is handed to the UI controller, the modifier system and the production
    /// systems, and is read by the command handlers. It is set in OnEnable, nulled in OnDisable,
    /// and its cache is invalidated on data hot reloads.
    /// </summary>
    internal static IndustryTemplateProvider? Templates { get; private set; }
    /// <summary>
    /// Built from the same provider instance as Templates, so the UI reads the same cached template
    /// data. It is nulled together with Templates on disable.
    /// </summary>
    internal static IndustryUiController? Ui { get; private set; }

    /// <summary>
    /// Order matters here: Templates must exist before the UI controller and the four systems that
    /// take it are constructed. The migration runs after all components and systems are registered,
    /// and the hot reload subscription is added last.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        // The provider wraps the context's registry and catalog. Every consumer in this method
        // receives this one instance rather than building its own.
        Templates = new IndustryTemplateProvider(context.Registry, context.Catalog);
        Ui = new IndustryUiController(Templates);
        // Each component type is bound to a string id in the feature's namespace before any system
        // that uses it is added.
        context.RegisterComponent<ColonyFuelReserves>("torlavan4x.core.colony_fuel_reserves");
        context.RegisterComponent<ColonyMSPStockpile>("torlavan4x.core.colony_msp_stockpile");
        context.RegisterComponent<ColonyOrdnanceStockpile>("torlavan4x.core.colony_ordnance_stockpile");
        context.RegisterComponent<ColonyComponentStockpile>("torlavan4x.core.colony_component_stockpile");
        context.RegisterComponent<ColonyIndustryCapacityComponent>("torlavan4x.core.colony_industry_capacity");
        context.RegisterComponent<ColonyProductionModifiers>("torlavan4x.core.colony_production_modifiers");
        context.RegisterComponent<ColonyStartupIndustrySeedRequestComponent>("torlavan4x.core.colony_startup_industry_seed_request");
        context.RegisterComponent<IndustryQueueItemComponent>("torlavan4x.core.industry_queue_item");
        context.RegisterComponent<IndustryResourceAmountComponent>("torlavan4x.core.industry_resource_amount");
        context.RegisterComponent<RaceProductionRates>("torlavan4x.core.race_production_rates");
        // The seeding and bootstrap systems take no dependencies. The modifier and production
        // systems share the Templates instance, and the production and warning systems also
        // receive the context's event bus.
        context.RegisterSystem(new ColonyStartupIndustrySeedingSystem());
        context.RegisterSystem(new ColonyFuelReservesBootstrapSystem());
        context.RegisterSystem(new ColonyMSPStockpileBootstrapSystem());
        context.RegisterSystem(new ColonyOrdnanceStockpileBootstrapSystem());
        context.RegisterSystem(new ColonyComponentStockpileBootstrapSystem());
        context.RegisterSystem(new ColonyProductionModifierSystem(Templates));
        context.RegisterSystem(new IndustryProductionSystem(Templates, context.Events));
        context.RegisterSystem(new FuelRefineryProductionSystem(Templates, context.Events));
        context.RegisterSystem(new MSPProductionSystem(Templates, context.Events));
        context.RegisterSystem(new ColonyStockpileWarningSystem(context.Events));

        // Runs on every enable against the current world. Once no legacy amount entities remain,
        // it returns after two scans without creating or destroying anything, so repeated enables
        // are harmless.
        MigrateLegacyIndustryReserves(context.World);

        // The lambda captures this enable's context. Reloads that report an error are ignored, and
        // only data changes touch the template cache.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    /// <summary>
    /// Converts each IndustryResourceAmountComponent entity into ColonyStockpileComponent state
    /// keyed by colony and resource handle, then destroys the legacy entity. A legacy amount is
    /// merged into an existing stockpile in place, or into a stockpile already queued for creation
    /// in this pass, or it starts a new stockpile with Reserve 0. Negative legacy amounts count as
    /// 0. New stockpiles are created before any legacy entity is destroyed.
    /// </summary>
    private static void MigrateLegacyIndustryReserves(IWorld world)
    {
        // Index of the stockpiles that already exist: colony id, then resource handle, mapped to
        // the entity and a copy of its component. If two stockpiles share a colony and handle, the
        // one visited later wins.
        var stockByColony = new Dictionary<EntityId, Dictionary<int, (EntityId Entity, ColonyStockpileComponent Stock)>>();
        world.ForEach<ColonyStockpileComponent>((EntityId id, ref ColonyStockpileComponent stock) =>
        {
            if (!stockByColony.TryGetValue(stock.ColonyId, out var byResource))
            {
                byResource = new Dictionary<int, (EntityId Entity, ColonyStockpileComponent Stock)>();
                stockByColony[stock.ColonyId] = byResource;
            }
            // This stores a copy of the struct. The merge below writes through the entity itself,
            // so only the entity id from this tuple is used there.
            byResource[stock.ResourceHandle] = (id, stock);
        });

        // The legacy entities are collected into a list first, so that nothing is modified or
        // destroyed inside the ForEach callback.
        var legacy = new List<(EntityId Id, IndustryResourceAmountComponent Amount)>();
        world.ForEach<IndustryResourceAmountComponent>((EntityId id, ref IndustryResourceAmountComponent amt) =>
        {
            legacy.Add((id, amt));
        });

        // This is the common case after the first migration: there is nothing to convert and the
        // world is left untouched.
        if (legacy.Count == 0)
        {
            return;
        }

        var toDelete = new List<EntityId>();
        var toCreate = new List<ColonyStockpileComponent>();
        foreach (var entry in legacy)
        {
            var (id, amt) = entry;
            // Every legacy entity is queued for deletion, whichever merge branch it takes below.
            toDelete.Add(id);

            // An empty per-colony map is added for colonies that have no stockpile yet. It stays
            // empty, because stockpiles created in this pass are tracked in toCreate, not here.
            if (!stockByColony.TryGetValue(amt.ColonyId, out var byResource))
            {
                byResource = new Dictionary<int, (EntityId Entity, ColonyStockpileComponent Stock)>();
                stockByColony[amt.ColonyId] = byResource;
            }

            // An existing stockpile is topped up in place through a ref. Example: stock 50 plus
            // legacy 30 gives 80, while a legacy -10 is floored to 0 so the stock stays 50. If
            // that entity is gone or lacks the component, nothing is added, and the legacy entity
            // is still deleted.
            if (byResource.TryGetValue(amt.ResourceHandle, out var existing))
            {
                var entity = world.GetEntity(existing.Entity);
                if (entity != null && entity.Has<ColonyStockpileComponent>())
                {
                    ref var stock = ref entity.Get<ColonyStockpileComponent>();
                    // The outer Math.Max keeps the merged amount at 0 or above even if the stored
                    // stock was negative.
                    stock.Amount = Math.Max(0, stock.Amount + Math.Max(0, amt.Amount));
                }
                continue;
            }

            // A stockpile already pending creation for the same colony and resource is topped up.
            var pending = toCreate.FindIndex(c => c.ColonyId == amt.ColonyId && c.ResourceHandle == amt.ResourceHandle);
            if (pending >= 0)
            {
                // toCreate holds structs, so the merged copy must be written back into the list or
                // the added amount would be lost.
                var merged = toCreate[pending];
                merged.Amount = Math.Max(0, merged.Amount + Math.Max(0, amt.Amount));
                toCreate[pending] = merged;
                continue;
            }

            // This is the first legacy amount for this colony and resource that has no existing
            // stockpile. Later duplicates in the same pass merge into this entry through the
            // FindIndex lookup above.
            toCreate.Add(new ColonyStockpileComponent
            {
                ColonyId = amt.ColonyId,
                ResourceHandle = amt.ResourceHandle,
                Amount = Math.Max(0, amt.Amount),
                Reserve = 0
            });
        }

        // Creation runs before destruction, so the converted amounts exist in the world before
        // their legacy sources are removed.
        for (var i = 0; i < toCreate.Count; i++)
        {
            world.CreateEntity().Set(toCreate[i]);
        }

        // Each legacy entity is destroyed exactly once, because the legacy list holds one entry
        // per entity.
        for (var i = 0; i < toDelete.Count; i++)
        {
            world.DestroyEntity(toDelete[i]);
        }
    }

    /// <summary>
    /// Clearing the shared statics makes every handler that checks Templates return early until the
    /// feature is enabled again.
    /// </summary>
    public void OnDisable()
    {
        Ui = null;
        Templates = null;
    }

    /// <summary>
    /// Only reloads without an error and with DataChanged set invalidate the cache. The
    /// null-conditional call covers a reload that arrives while Templates is null.
    /// </summary>
    private static void OnHotReload(IFeatureContext featureContext, HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            return;
        }

        // Reloads that change no data leave cached templates in place.
        if (evt.DataChanged)
        {
            Templates?.InvalidateCache();
        }
    }
    /// <summary>
    /// Adds ColonyFuelReserves.CreateDefault() only when the colony has none, so existing reserves
    /// and their flags are never overwritten.
    /// </summary>
    private static void EnsureFuelReserves(IEntityRef colonyEntity)
    {
        if (colonyEntity.Has<ColonyFuelReserves>())
        {
            return;
        }

        colonyEntity.Set(ColonyFuelReserves.CreateDefault());
    }

    /// <summary>
    /// Same guard for the MSP stockpile. The MSP toggle, start, stop and SpaceMaster handlers call
    /// this before taking a ref, so their Get calls always find the component.
    /// </summary>
    private static void EnsureMspStockpile(IEntityRef colonyEntity)
    {
        if (colonyEntity.Has<ColonyMSPStockpile>())
        {
            return;
        }

        colonyEntity.Set(ColonyMSPStockpile.CreateDefault());
    }


    /// <summary>
    /// Returns one more than the highest QueueIndex among this colony's queue items, scanning every
    /// queue item in the world. Example: indexes 0, 2 and 5 give 6, and a colony with no items
    /// gives 0. Gaps left by cancelled items are not filled.
    /// </summary>
    private static int GetNextQueueIndex(IWorld world, EntityId colonyId)
    {
        var maxIndex = -1;
        world.ForEach((EntityId _, ref IndustryQueueItemComponent item) =>
        {
            if (item.ColonyId != colonyId)
            {
                return;
            }

            if (item.QueueIndex > maxIndex)
            {
                maxIndex = item.QueueIndex;
            }
        });

        // With no items the result is -1 + 1 = 0, so a colony's first queued item starts at index
        // 0.
        return maxIndex + 1;
    }

    /// <summary>
    /// Short overload for template and ordnance items. It passes Invalid for the component design
    /// and ship class ids.
    /// </summary>
    private static void CreateQueueItem(
        IWorld world,
        EntityId colonyId,
        string templateId,
        EntityId ordnanceDesignId,
        ProductionCategory productionCategory,
        int amount,
        double capPercent)
    {
        CreateQueueItem(world, colonyId, templateId, ordnanceDesignId, EntityId.Invalid, EntityId.Invalid, productionCategory, amount, capPercent);
    }

    /// <summary>
    /// Creates one queue item entity, unpaused, with progress and timing fields at zero, placed
    /// after the colony's current last item. The build target is whichever of templateId or the
    /// three design ids the caller fills; callers pass an empty string or Invalid for the rest.
    /// </summary>
    private static void CreateQueueItem(
        IWorld world,
        EntityId colonyId,
        string templateId,
        EntityId ordnanceDesignId,
        EntityId componentDesignId,
        EntityId shipClassId,
        ProductionCategory productionCategory,
        int amount,
        double capPercent)
    {
        // Amount and CapPercent are stored as given. The callers clamp them beforehand: amount to
        // 1..999999 and cap to 0..100, or a fixed 100.
        var queueItem = new IndustryQueueItemComponent
        {
            ColonyId = colonyId,
            OrdnanceDesignId = ordnanceDesignId,
            ComponentDesignId = componentDesignId,
            ShipClassId = shipClassId,
            TemplateId = templateId,
            ProductionCategory = productionCategory,
            Amount = amount,
            CapPercent = capPercent,
            ProgressBp = 0,
            IsPaused = false,
            LastBpApplied = 0,
            LastProdRate = 0,
            EstimatedCompletionTotalTime = 0,
            QueueIndex = GetNextQueueIndex(world, colonyId)
        };

        // The queue item is its own entity that refers to the colony by id, not a component on the
        // colony.
        world.CreateEntity().Set(queueItem);

    }

    /// <summary>
    /// Parses a design or class id from a command payload, and each shape needs a positive id.
    /// {"value":"42"} or {"value":42} gives (42, 0). {"Id":7,"Generation":3} gives (7, 3). A bare
    /// "15" or 15 gives (15, 0). The "value" form is tried first and falls through to "Id" when it
    /// does not parse. Anything else returns EntityId.Invalid, including payloads that are not a
    /// JsonElement, zero or negative ids, arrays, booleans and null.
    /// </summary>
    private static EntityId TryParseEntityIdFromValuePayload(object? payload)
    {
        // Accept either a raw value payload (number/string) or an object payload with a "value" property.
        if (payload is JsonElement el)
        {
            // Object payloads go through the property checks below, and bare values take the else
            // branch.
            if (el.ValueKind == JsonValueKind.Object)
            {
                if (el.TryGetProperty("value", out var valueEl))
                {
                    if (valueEl.ValueKind == JsonValueKind.String)
                    {
                        // String ids are parsed as long and then narrowed with a cast to int. This
                        // form always yields generation 0.
                        if (long.TryParse(valueEl.GetString(), out var parsedStr) && parsedStr > 0)
                        {
                            return new EntityId((int)parsedStr, Generation: 0);
                        }
                    }

                    if (valueEl.ValueKind == JsonValueKind.Number)
                    {
                        // TryGetInt32 fails for fractional or out-of-range numbers, so a value
                        // such as 3.5 falls through to the "Id" check.
                        if (valueEl.TryGetInt32(out var parsedInt) && parsedInt > 0)
                        {
                            return new EntityId(parsedInt, Generation: 0);
                        }
                    }
                }

                // Generic object EntityId shape: {"Id": 1, "Generation": 0}
                if (el.TryGetProperty("Id", out var idEl))
                {
                    // The "Id" shape accepts only integer numbers. A string "Id" is not parsed.
                    if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var id) && id > 0)
                    {
                        // Generation defaults to 0 when it is missing or not a number. When it is
                        // present, GetInt32 is called directly, and it throws if the number is not
                        // an integer in int range.
                        var gen = el.TryGetProperty("Generation", out var genEl) && genEl.ValueKind == JsonValueKind.Number
                            ? genEl.GetInt32()
                            : 0;
                        return new EntityId(id, gen);
                    }
                }
            }
            else
            {
                // Bare string payload: the same positive-long rule as the "value" string form.
                if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var parsedStr) && parsedStr > 0)
                {
                    return new EntityId((int)parsedStr, Generation: 0);
                }

                // Bare numeric payload: the same rule as the "value" number form.
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var parsedInt) && parsedInt > 0)
                {
                    return new EntityId(parsedInt, Generation: 0);
                }
            }
        }

        // Callers treat Invalid, whose Id is not positive, as "no id in payload" and then fall
        // back to the stored selection.
        return EntityId.Invalid;

    }

    /// <summary>
    /// Returns true only when the id names an entity with both OrdnanceDesign and
    /// OrdnanceDesignStatus, its state is Available, and the design belongs to ownerRaceId unless
    /// that is Invalid. design is filled whenever the entity has both components, even if the owner
    /// or state test then fails.
    /// </summary>
    private static bool TryResolveAvailableOrdnanceDesign(
        IWorld world,
        EntityId designId,
        EntityId ownerRaceId,
        out OrdnanceDesign design)
    {
        design = default;
        // A zero or negative id never resolves, so Invalid ids are rejected before any lookup.
        if (designId.Id <= 0)
        {
            return false;
        }

        // The lookup always uses generation 0, so any generation carried in the incoming id is
        // ignored.
        var canonicalId = new EntityId(designId.Id, 0);
        var entity = world.GetEntity(canonicalId);
        if (entity == null || !entity.Has<OrdnanceDesign>() || !entity.Has<OrdnanceDesignStatus>())
        {
            return false;
        }

        design = entity.Get<OrdnanceDesign>();
        // Passing Invalid skips the ownership test. SelectIndustryOrdnanceDesign does this when no
        // colony or ColonyComponent is found.
        if (ownerRaceId != EntityId.Invalid && design.OwnerRaceId != ownerRaceId)
        {
            return false;
        }

        // Designs in any state other than Available fail here, even if they exist and are owned.
        return entity.Get<OrdnanceDesignStatus>().State == DesignState.Available;
    }

    /// <summary>
    /// Same pattern for component designs, with no owner test. Prototypes are rejected even when
    /// their status is Available.
    /// </summary>
    private static bool TryResolveAvailableComponentDesign(
        IWorld world,
        EntityId designId,
        out ComponentDesign design)
    {
        design = default;
        if (designId.Id <= 0)
        {
            return false;
        }

        var canonicalId = new EntityId(designId.Id, 0);
        var entity = world.GetEntity(canonicalId);
        if (entity == null || !entity.Has<ComponentDesign>() || !entity.Has<ComponentDesignStatus>())
        {
            return false;
        }

        design = entity.Get<ComponentDesign>();
        // The prototype check runs before the status check, so a prototype fails whatever its
        // state.
        if (design.IsPrototype)
        {
            return false;
        }

        return entity.Get<ComponentDesignStatus>().State == DesignState.Available;
    }

    /// <summary>
    /// Accepts only classes that carry a ClassBuildCost, are not obsolete, and are marked fighter
    /// or station. The fighter and station wrappers below narrow this further, and a class marked
    /// both passes either wrapper.
    /// </summary>
    private static bool TryResolveAvailableIndustryShipClass(
        IWorld world,
        EntityId shipClassId,
        out ShipClass shipClass)
    {
        shipClass = default;
        if (shipClassId.Id <= 0)
        {
            return false;
        }

        var canonicalId = new EntityId(shipClassId.Id, 0);
        var entity = world.GetEntity(canonicalId);
        if (entity == null || !entity.Has<ShipClass>() || !entity.Has<ClassBuildCost>())
        {
            return false;
        }

        shipClass = entity.Get<ShipClass>();
        // Ordinary classes that are neither fighter nor station are refused, which keeps them out
        // of the industry queue.
        return !shipClass.Obsolete && (shipClass.FighterClass || shipClass.StationClass);
    }

    /// <summary>
    /// Fighter-only narrowing, used by QueueFighterDesign.
    /// </summary>
    private static bool TryResolveAvailableFighterClass(
        IWorld world,
        EntityId shipClassId,
        out ShipClass shipClass)
    {
        if (!TryResolveAvailableIndustryShipClass(world, shipClassId, out shipClass))
        {
            return false;
        }

        return shipClass.FighterClass;
    }

    /// <summary>
    /// Station-only narrowing, used by QueueStationDesign.
    /// </summary>
    private static bool TryResolveAvailableStationClass(
        IWorld world,
        EntityId shipClassId,
        out ShipClass shipClass)
    {
        if (!TryResolveAvailableIndustryShipClass(world, shipClassId, out shipClass))
        {
            return false;
        }

        return shipClass.StationClass;
    }

    /// <summary>
    /// Sets the draft template and clears any design or class selection, because only one kind of
    /// project is selected at a time. The amount and cap drafts reset only when the template really
    /// changes, compared case-insensitively, so re-clicking the same template keeps typed values.
    /// </summary>
    [ModCommand("core.industry_select_template", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryTemplate(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // A blank or missing template id is ignored without a refresh.
        var value = UiPayloadParser.TryParseString(payload);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The UI state component lives on the entity this id names. If GetEntity returns null, the
        // command does nothing; this guard repeats in nearly every handler below.
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        // A ref into the component, so the assignments below write directly into the stored state
        // with no Set call.
        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // The previous id is read before it is overwritten, because the reset decision below needs
        // it.
        var previousTemplateId = selectionState.SelectedIndustryTemplateId.ToString();
        selectionState.SelectedIndustryTemplateId = value;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        // The template flag also needs a selected colony. IndustryProjectSelected mirrors it
        // because a template is now the only selected project.
        selectionState.IndustryTemplateSelected = selectionState.SelectedColonyId != EntityId.Invalid && !string.IsNullOrWhiteSpace(value);
        selectionState.IndustryProjectSelected = selectionState.IndustryTemplateSelected;

        // Example: switching from one template to another resets amount to 1 and cap to 100, while
        // choosing "x.a" again after typing an amount of 12 keeps 12.
        if (!string.Equals(previousTemplateId, value, StringComparison.OrdinalIgnoreCase))
        {
            selectionState.IndustryAddAmount = 1;
            selectionState.IndustryAddCapPercent = 100f;
            selectionState.IndustryAddAmountDirty = false;
            selectionState.IndustryAddCapDirty = false;
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores the filter text verbatim. A payload without an input value becomes an empty filter.
    /// </summary>
    [ModCommand("core.industry_set_tree_filter", requiredRole: PlayerRole.Owner)]
    private void SetIndustryTreeFilter(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var text = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        selectionState.IndustryTreeFilterText = text;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Draft amount for the add flow. Blank input resets it to 1 and clears the dirty flag.
    /// Unparseable input is ignored without a refresh. Numbers are clamped to 0..999999, so "-5"
    /// stores 0 and "2000000" stores 999999.
    /// </summary>
    [ModCommand("core.industry_set_add_amount", requiredRole: PlayerRole.Owner)]
    private void SetIndustryAddAmount(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var text = UiPayloadParser.TryParseInputValue(payload);
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Blank input counts as "not edited", which matters to the default-add command because it
        // reads the draft only when dirty.
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryAddAmount = 1;
            selectionState.IndustryAddAmountDirty = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // int.TryParse without a culture argument uses the current culture. "1,000" is not
        // accepted as an integer here.
        if (!int.TryParse(text, out var parsedAmount))
        {
            return;
        }
        // A stored 0 is kept, but the queue commands reject it later, except the default-add
        // command, which raises it to 1.
        selectionState.IndustryAddAmount = Math.Clamp(parsedAmount, 0, 999999);
        selectionState.IndustryAddAmountDirty = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Cap percent draft. Blank input resets it to 100; otherwise the value is clamped to 0..100,
    /// so "150" stores 100. float.TryParse here uses the current culture, unlike the SpaceMaster
    /// fuel and MSP handlers, which parse with the invariant culture.
    /// </summary>
    [ModCommand("core.industry_set_add_cap", requiredRole: PlayerRole.Owner)]
    private void SetIndustryAddCap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var text = UiPayloadParser.TryParseInputValue(payload);
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryAddCapPercent = 100f;
            selectionState.IndustryAddCapDirty = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Unparseable text leaves the previous cap and dirty flag unchanged and sends no refresh.
        if (!float.TryParse(text, out var parsedPercent))
        {
            return;
        }
        // 0 is storable here, and AddIndustryProjectToQueue passes it through unchanged as the
        // item's cap.
        selectionState.IndustryAddCapPercent = Math.Clamp(parsedPercent, 0f, 100f);
        selectionState.IndustryAddCapDirty = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects an ordnance design for the selected colony's owner race. An unusable id clears only
    /// the ordnance selection and recomputes IndustryProjectSelected from the template, component
    /// or class selection that remains. A usable id replaces all other selections.
    /// </summary>
    [ModCommand("core.industry_select_ordnance_design", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryOrdnanceDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // The selected colony is resolved only to learn its owner race for the resolver.
        var colonyEntity = selectionState.SelectedColonyId != EntityId.Invalid
            ? featureContext.World.GetEntity(selectionState.SelectedColonyId)
            : null;
        // Without a selected colony or a ColonyComponent, the owner race is Invalid, which makes
        // the resolver skip the ownership test.
        var ownerRaceId = colonyEntity != null && colonyEntity.Has<ColonyComponent>()
            ? colonyEntity.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;
        // An unparseable payload yields Invalid, which fails resolution and clears the ordnance
        // selection.
        var designId = TryParseEntityIdFromValuePayload(payload);
        if (!TryResolveAvailableOrdnanceDesign(featureContext.World, designId, ownerRaceId, out _))
        {
            selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
            // Example: with a component design still selected, a bad ordnance id leaves
            // IndustryProjectSelected true. With nothing else selected, it becomes false.
            selectionState.IndustryProjectSelected = selectionState.IndustryTemplateSelected
                || selectionState.SelectedIndustryComponentDesignId.Id > 0
                || selectionState.SelectedIndustryShipClassId.Id > 0;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The draft amount resets only when switching designs, and the cap draft is not touched.
        if (selectionState.SelectedIndustryOrdnanceDesignId != designId)
        {
            selectionState.IndustryAddAmount = 1;
            selectionState.IndustryAddAmountDirty = false;
        }

        // The id is stored with generation 0, the same form the queue commands use when they fall
        // back to the selection.
        selectionState.SelectedIndustryOrdnanceDesignId = new EntityId(designId.Id, 0);
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Same flow as ordnance selection, but for component designs. There is no owner test, because
    /// the resolver has none.
    /// </summary>
    [ModCommand("core.industry_select_component_design", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryComponentDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        var designId = TryParseEntityIdFromValuePayload(payload);
        // A rejected design clears only the component selection, and the project flag is
        // recomputed from what remains.
        if (!TryResolveAvailableComponentDesign(featureContext.World, designId, out _))
        {
            selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
            selectionState.IndustryProjectSelected = selectionState.IndustryTemplateSelected
                || selectionState.SelectedIndustryOrdnanceDesignId.Id > 0
                || selectionState.SelectedIndustryShipClassId.Id > 0;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Switching to a different component design resets the draft amount. Re-selecting the same
        // one keeps it.
        if (selectionState.SelectedIndustryComponentDesignId != designId)
        {
            selectionState.IndustryAddAmount = 1;
            selectionState.IndustryAddAmountDirty = false;
        }

        selectionState.SelectedIndustryComponentDesignId = new EntityId(designId.Id, 0);
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects a fighter or station class. Which of the two gets queued later depends on the
    /// category filter checked in QueueContextual, not on this selection.
    /// </summary>
    [ModCommand("core.industry_select_ship_class", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryShipClass(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        var designId = TryParseEntityIdFromValuePayload(payload);
        // The general resolver accepts both fighters and stations, so the narrower check happens
        // only when queueing.
        if (!TryResolveAvailableIndustryShipClass(featureContext.World, designId, out _))
        {
            selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
            selectionState.IndustryProjectSelected = selectionState.IndustryTemplateSelected
                || selectionState.SelectedIndustryOrdnanceDesignId.Id > 0
                || selectionState.SelectedIndustryComponentDesignId.Id > 0;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Amount resets on a class change, matching the design selection handlers.
        if (selectionState.SelectedIndustryShipClassId != designId)
        {
            selectionState.IndustryAddAmount = 1;
            selectionState.IndustryAddAmountDirty = false;
        }

        selectionState.SelectedIndustryShipClassId = new EntityId(designId.Id, 0);
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues a station class. It needs a spaceport plus factories or construction capacity. The
    /// class id comes from the payload, or from the current ship class selection if none parses.
    /// Stations go into the Construction category at 100% cap, and on success every project
    /// selection and the amount draft are reset. Any failed check returns without a refresh.
    /// </summary>
    [ModCommand("core.industry_queue_station", requiredRole: PlayerRole.Owner)]
    private void QueueStationDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // With no colony selected there is nowhere to queue, so the command returns.
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        // Colonies without a capacity component cannot queue stations.
        if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        ref var industry = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        // Example: FactoryCount 0, ConstructionCapacity 5 and SpaceportCount 1 passes.
        // FactoryCount 3 with SpaceportCount 0 fails.
        if ((industry.FactoryCount <= 0 && industry.ConstructionCapacity <= 0)
            || industry.SpaceportCount <= 0)
        {
            return;
        }

        // The payload id wins. Otherwise the stored class selection is used, normalized to
        // generation 0.
        var classDesignId = TryParseEntityIdFromValuePayload(payload);
        if (classDesignId.Id <= 0)
        {
            classDesignId = new EntityId(selectionState.SelectedIndustryShipClassId.Id, 0);
        }

        // The class must be marked station, not obsolete, and have a build cost.
        if (!TryResolveAvailableStationClass(featureContext.World, classDesignId, out _))
        {
            return;
        }

        // The clamp plus the < 1 test rejects a zero draft. Negative drafts cannot survive the
        // clamp.
        var amount = Math.Clamp(selectionState.IndustryAddAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }

        // The station class goes in the ShipClassId slot, and the template and other design slots
        // are empty.
        CreateQueueItem(
            featureContext.World,
            selectionState.SelectedColonyId,
            string.Empty,
            EntityId.Invalid,
            EntityId.Invalid,
            new EntityId(classDesignId.Id, 0),
            ProductionCategory.Construction,
            amount,
            100);

        // The cap draft is not reset here, because stations always queue at 100.
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddAmountDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues whatever the draft selection points at, tested in a fixed order: a template that
    /// resolves in Templates, then a component design, then a ship class (fighter when the category
    /// filter is "Fighter", otherwise station), then an ordnance design. Only the first match is
    /// tried. If that command rejects the request, nothing is queued.
    /// </summary>
    [ModCommand("core.industry_queue_contextual", requiredRole: PlayerRole.Owner)]
    private void QueueContextual(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        // These snapshots exist because the delegated commands clear these selection fields when
        // they succeed.
        var templateSnapshot = selectionState.SelectedIndustryTemplateId;
        var componentSnapshot = selectionState.SelectedIndustryComponentDesignId;
        var shipSnapshot = selectionState.SelectedIndustryShipClassId;
        var ordnanceSnapshot = selectionState.SelectedIndustryOrdnanceDesignId;
        var templateSelectedSnapshot = selectionState.IndustryTemplateSelected;

        var templateId = selectionState.SelectedIndustryTemplateId.ToString();
        // A template id that does not resolve falls through to the design selections instead of
        // being rejected.
        if (!string.IsNullOrWhiteSpace(templateId)
            && Templates != null
            && Templates.TryGet(templateId, out _))
        {
            // The template id string is passed as the payload. AddIndustryProjectToQueue falls
            // back to the stored selection if the payload does not give a template.
            AddIndustryProjectToQueue(featureContext, ctx, templateId);
        }
        else if (selectionState.SelectedIndustryComponentDesignId.Id > 0)
        {
            // Reuse current component-selection logic.
            QueueComponentDesign(featureContext, ctx, null);
        }
        else if (selectionState.SelectedIndustryShipClassId.Id > 0)
        {
            // This is a case-insensitive match against the category filter. An empty or any other
            // filter value queues the class as a station.
            if (string.Equals(selectionState.SelectedIndustryCategoryFilter.ToString(), "Fighter", StringComparison.OrdinalIgnoreCase))
            {
                QueueFighterDesign(featureContext, ctx, null);
            }
            else
            {
                // The station path also needs a spaceport. Without one the call returns and
                // nothing is queued.
                QueueStationDesign(featureContext, ctx, null);
            }
        }
        else if (selectionState.SelectedIndustryOrdnanceDesignId.Id > 0)
        {
            // Reuse current ordnance selection logic.
            QueueOrdnanceDesign(featureContext, ctx, null);
        }

        // Preserve the user's draft selection after queueing. Queueing intentionally re-resolves the
        // live selection so it remains valid at apply time, but the UI should not forget what was just
        // queued if the player wants to stage multiple additions.
        selectionState.SelectedIndustryTemplateId = templateSnapshot;
        // The amount draft, cap draft and IndustryProjectSelected are not in the snapshot, so
        // after a successful queue they keep the values the delegated command reset them to.
        selectionState.SelectedIndustryComponentDesignId = componentSnapshot;
        selectionState.SelectedIndustryShipClassId = shipSnapshot;
        selectionState.SelectedIndustryOrdnanceDesignId = ordnanceSnapshot;
        selectionState.IndustryTemplateSelected = templateSelectedSnapshot;

        // The delegated command has already refreshed the session. This second refresh sends the
        // restored selection.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues a template build. The template id comes from the payload if it resolves, otherwise
    /// from the stored selection. NoBuild templates and templates that IsAvailableForColony rejects
    /// are refused. It uses the drafted amount (at least 1) and the drafted cap, edited or not,
    /// then clears every selection and draft.
    /// </summary>
    [ModCommand("core.industry_add_to_queue", requiredRole: PlayerRole.Owner)]
    private void AddIndustryProjectToQueue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Template lookup needs the provider. While the feature is disabled this command does
        // nothing.
        if (Templates == null)
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyId = selectionState.SelectedColonyId;
        var requestedTemplateId = UiPayloadParser.TryParseString(payload);
        // A payload that is blank or names an unknown template is replaced by the stored
        // selection, not rejected. The stored id is then checked the same way below.
        if (string.IsNullOrWhiteSpace(requestedTemplateId) || !Templates.TryGet(requestedTemplateId, out _))
        {
            requestedTemplateId = selectionState.SelectedIndustryTemplateId.ToString();
        }
        // Neither the payload nor the selection names a template, so nothing is queued.
        if (string.IsNullOrWhiteSpace(requestedTemplateId))
        {
            return;
        }

        if (!Templates.TryGet(requestedTemplateId, out var template))
        {
            return;
        }

        // Templates flagged NoBuild can be selected, but they are never queued.
        if (template.NoBuild)
        {
            return;
        }

        var amount = Math.Clamp(selectionState.IndustryAddAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }
        // The cap draft is used even when it was not edited. The selection handlers reset it to
        // 100 in that case.
        var capPercent = Math.Clamp(selectionState.IndustryAddCapPercent, 0f, 100f);

        var colonyEntity = featureContext.World.GetEntity(colonyId);
        // Availability is checked against the colony entity, which is null if the colony no longer
        // exists. IsAvailableForColony decides that case.
        if (!IndustryTemplateAvailability.IsAvailableForColony(template, colonyEntity))
        {
            return;
        }

        // The production category comes from the template, not from the UI category filter.
        CreateQueueItem(featureContext.World, selectionState.SelectedColonyId, requestedTemplateId, EntityId.Invalid, template.GetResolvedProductionCategory(), amount, capPercent);

        // Every selection and draft is cleared, so the next add starts from defaults.
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddCapPercent = 100f;
        selectionState.IndustryAddAmountDirty = false;
        selectionState.IndustryAddCapDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Single-click add. The template must come from the payload. The amount is the draft only if
    /// it was edited, a zero draft becomes 1, and the cap is always 100. Unlike the full add, it
    /// keeps the draft template and design selections, and clears only IndustryProjectSelected and
    /// the amount and cap drafts.
    /// </summary>
    [ModCommand("core.industry_add_template_default", requiredRole: PlayerRole.Owner)]
    private void AddIndustryProjectToQueueDefault(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Intended for low-friction single click adds. Uses the current SelectedColonyId + the requested template + defaults.
        if (Templates == null)
        {
            return;
        }

        // With no fallback to the stored selection, a blank payload does nothing.
        var requestedTemplateId = UiPayloadParser.TryParseString(payload);
        if (string.IsNullOrWhiteSpace(requestedTemplateId))
        {
            return;
        }
        if (!Templates.TryGet(requestedTemplateId, out var template))
        {
            return;
        }

        if (template.NoBuild)
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntityForTemplate = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (!IndustryTemplateAvailability.IsAvailableForColony(template, colonyEntityForTemplate))
        {
            return;
        }

        // Example: an untouched draft queues 1, a draft edited to 25 queues 25, and a draft edited
        // to 0 queues 1.
        var amount = selectionState.IndustryAddAmountDirty
            ? Math.Clamp(selectionState.IndustryAddAmount, 0, 999999)
            : 1;
        if (amount < 1)
        {
            amount = 1;
        }

        // The cap is fixed at 100 whatever the cap draft holds.
        CreateQueueItem(featureContext.World, selectionState.SelectedColonyId, requestedTemplateId, EntityId.Invalid, template.GetResolvedProductionCategory(), amount, 100f);

        // The template selection survives, so the same template stays highlighted for more clicks.
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddCapPercent = 100f;
        selectionState.IndustryAddAmountDirty = false;
        selectionState.IndustryAddCapDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Moves one queue row to a new position and renumbers QueueIndex within each category. The
    /// payload is {"sourceIndex":n,"targetIndex":m}, both positions in the selected colony's
    /// non-summary display list. Out-of-range positions are ignored. GetInt32 throws if either
    /// number is not an integer in int range.
    /// </summary>
    [ModCommand("core.industry_reorder_queue", requiredRole: PlayerRole.Owner)]
    private void ReorderIndustryQueue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Only object payloads carry the two indexes. Anything else is ignored without a refresh.
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!el.TryGetProperty("sourceIndex", out var sourceEl) || sourceEl.ValueKind != JsonValueKind.Number)
        {
            return;
        }

        if (!el.TryGetProperty("targetIndex", out var targetEl) || targetEl.ValueKind != JsonValueKind.Number)
        {
            return;
        }

        // These are positions in the display list, not QueueIndex values.
        var sourceDisplayIndex = sourceEl.GetInt32();
        var targetDisplayIndex = targetEl.GetInt32();

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        // Summary rows are dropped, so payload positions count only real queue items, in the order
        // the UI controller returns them.
        var displayEntries = IndustryUiController
            .GetIndustryQueueDisplayEntries(featureContext.World, selectionState.SelectedColonyId)
            .Where(row => !row.IsSummary)
            .ToList();

        // A stale index from an outdated view is ignored rather than clamped.
        if (sourceDisplayIndex < 0 || sourceDisplayIndex >= displayEntries.Count)
        {
            return;
        }

        if (targetDisplayIndex < 0 || targetDisplayIndex >= displayEntries.Count)
        {
            return;
        }

        // For each category, this counts the items at QueueIndex 0 before the move. The
        // renumbering keeps that count fixed, so whichever items end up first in a category take
        // index 0.
        var priorActiveBase = displayEntries
            .Where(row => row.Item.QueueIndex == 0)
            .GroupBy(row => row.GroupCategory)
            .ToDictionary(group => group.Key, group => group.Count());

        // Display entries are already sorted by execution order; UI prefix indexes are intentionally ignored for editing.
        var moved = displayEntries[sourceDisplayIndex];
        // Remove-then-insert means targetIndex is a position in the list after removal. Moving row
        // 0 to target 2 in A, B, C, D gives B, C, A, D.
        displayEntries.RemoveAt(sourceDisplayIndex);
        displayEntries.Insert(targetDisplayIndex, moved);

        // Only categories listed in QueueDisplayCategoryOrder are renumbered. An item keeps its
        // own category, so dragging it among another category's rows only changes its order
        // relative to its own category. Example: Construction rows A(0), B(0), C(1), D(2) have a
        // base of 2. Moving D to the front gives D, A, B, C, renumbered D=0, A=0, B=1, C=2.
        foreach (var category in IndustryUiController.QueueDisplayCategoryOrder)
        {
            var categoryEntries = displayEntries.Where(row => row.GroupCategory == category).ToList();
            // A category that had no index-0 items before the move gets none after it, and its
            // items number from 1.
            var activeBase = priorActiveBase.TryGetValue(category, out var baseCount) ? baseCount : 0;
            var nextBackendIndex = 1;
            for (var i = 0; i < categoryEntries.Count; i++)
            {
                var entity = featureContext.World.GetEntity(categoryEntries[i].ItemId);
                // A row whose entity has since been destroyed is skipped. It still uses up one of
                // the activeBase positions, but it takes no number from the backend sequence.
                if (entity == null || !entity.Has<IndustryQueueItemComponent>())
                {
                    continue;
                }

                ref var item = ref entity.Get<IndustryQueueItemComponent>();
                // The write goes through a ref, so the new index is stored directly on the queue
                // item.
                item.QueueIndex = i < activeBase ? 0 : nextBackendIndex++;
            }
        }

        // Refresh runs even when no index changed.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }


    /// <summary>
    /// Test hook for end-to-end UI runs. It removes matching queue items and applies their amounts
    /// as completed installations without running production. The payload is {"templateId":"..."}
    /// or a plain string. With a colony selected, only its items are affected; with none, items in
    /// every colony are. Matching uses TemplateIdsMatch, which is looser than equality.
    /// </summary>
    [ModCommand("core.e2e_industry_force_complete_template", requiredRole: PlayerRole.Owner)]
    private void E2EForceCompleteTemplate(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        string? templateIdCandidate = null;

        // The object form is checked first. Other payloads go through the generic string parser.
        if (payload is JsonElement el && el.ValueKind == JsonValueKind.Object && el.TryGetProperty("templateId", out var templateIdEl) && templateIdEl.ValueKind == JsonValueKind.String)
        {
            templateIdCandidate = templateIdEl.GetString();
        }
        else
        {
            templateIdCandidate = UiPayloadParser.TryParseString(payload);
        }

        // A blank id would match every item through the substring test in TemplateIdsMatch, so it
        // is refused here.
        if (string.IsNullOrWhiteSpace(templateIdCandidate))
        {
            return;
        }

        // Unconditional test hook used by UI E2E to drive completion+install reconciliation
        // without relying on throughput/BP configuration.
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();

        // Items are compared by Id only, so the generation of the stored colony id is ignored. A
        // null value means every colony's items qualify.
        var selectedColonyIdId = selectionState.SelectedColonyId != EntityId.Invalid
            ? (long?)selectionState.SelectedColonyId.Id
            : null;

        // Accumulate completions by (ColonyId, TemplateId); matched queue items are deleted
        // so a single force-complete applies its installs once.
        var completedByColonyAndTemplate = new Dictionary<(long ColonyId, string TemplateId), (EntityId ColonyEntityId, int Amount)>();
        var toDelete = new List<EntityId>();
        var candidateTemplateId = templateIdCandidate;

        // The callback only reads and records. Entities are destroyed after the loop.
        featureContext.World.ForEach((EntityId id, ref IndustryQueueItemComponent item) =>
        {
            // Items of other colonies are skipped only when a colony is selected.
            if (selectedColonyIdId != null && item.ColonyId.Id != selectedColonyIdId.Value)
            {
                return;
            }

            var candidate = candidateTemplateId;
            var itemTemplateId = item.TemplateId.ToString();
            // Example: candidate "mine" matches items "x.mine", "x:mine" and "x.deep_mine".
            if (!TemplateIdsMatch(itemTemplateId, candidate))
            {
                return;
            }

            // Items with zero or negative amounts are deleted but add nothing to the totals.
            var amount = Math.Max(0, item.Amount);
            if (amount <= 0)
            {
                toDelete.Add(id);
                return;
            }

            // Totals are keyed by the item's own template id text. Items spelled with '.' and with
            // ':' form separate totals and are looked up separately below.
            var key = (item.ColonyId.Id, itemTemplateId);
            if (completedByColonyAndTemplate.TryGetValue(key, out var existing))
            {
                // Example: two matching items of 3 and 4 for the same colony and template id apply
                // 7 units in one call.
                completedByColonyAndTemplate[key] = (existing.ColonyEntityId, existing.Amount + amount);
            }
            else
            {
                completedByColonyAndTemplate[key] = (item.ColonyId, amount);
            }

            toDelete.Add(id);
        });

        foreach (var kvp in completedByColonyAndTemplate)
        {
            var (_, amount) = kvp.Value;
            // Only positive totals reach this loop, so this check never skips anything as the code
            // stands.
            if (amount <= 0)
            {
                continue;
            }

            var colonyId = kvp.Value.ColonyEntityId;
            // The stored id is tried first, then its generation-0 form.
            var colonyEntity = featureContext.World.GetEntity(colonyId) ?? featureContext.World.GetEntity(new EntityId(colonyId.Id, 0));
            if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
            {
                continue;
            }

            ref var industry = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
            var templateId = kvp.Key.TemplateId;
            // A total whose template id does not resolve is dropped, while its queue items are
            // still destroyed below.
            if (Templates != null && Templates.TryGet(templateId, out var template))
            {
                IndustryInstallationCounter.ApplyCompletedUnits(ref industry, template, amount);
            }
        }

        // Destruction happens after the totals are applied and outside the ForEach callback.
        for (var i = 0; i < toDelete.Count; i++)
        {
            featureContext.World.DestroyEntity(toDelete[i]);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Flips pause on the queue item named by the payload, independent of the UI selection.
    /// </summary>
    [ModCommand("core.industry_toggle_pause", requiredRole: PlayerRole.Owner)]
    private void ToggleIndustryQueuePause(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var queueItemId = UiPayloadParser.TryParseEntityId(payload);
        if (queueItemId == null)
        {
            return;
        }

        // Ids that do not name a queue item are ignored without a refresh.
        var entity = featureContext.World.GetEntity(queueItemId.Value);
        if (entity == null || !entity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        ref var item = ref entity.Get<IndustryQueueItemComponent>();
        // Each call inverts the flag, so a repeated command resumes the item.
        item.IsPaused = !item.IsPaused;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Destroys the named queue item at once, with no modal. The remaining items keep their
    /// QueueIndex values, which leaves a gap.
    /// </summary>
    [ModCommand("core.industry_cancel_project", requiredRole: PlayerRole.Owner)]
    private void CancelIndustryQueueItem(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var queueItemId = UiPayloadParser.TryParseEntityId(payload);
        if (queueItemId == null)
        {
            return;
        }

        var queueEntity = featureContext.World.GetEntity(queueItemId.Value);
        if (queueEntity == null || !queueEntity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        // The UI selection is not cleared here, even if it pointed at this item.
        featureContext.World.DestroyEntity(queueItemId.Value);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Toggle: choosing the active category clears the filter to its default; any other value
    /// replaces it. The comparison is ordinal and case-sensitive, unlike the case-insensitive
    /// "Fighter" check in QueueContextual.
    /// </summary>
    [ModCommand("core.industry_select_category", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryCategory(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var category = UiPayloadParser.TryParseString(payload);
        if (string.IsNullOrWhiteSpace(category))
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Example: with "Fighter" active, "Fighter" clears the filter, while "fighter" replaces it
        // with the lowercase text.
        if (selectionState.SelectedIndustryCategoryFilter.ToString() == category)
        {
            selectionState.SelectedIndustryCategoryFilter = default;
        }
        else
        {
            selectionState.SelectedIndustryCategoryFilter = category;
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects or deselects a queue item and closes the cancel modal either way. Selecting also
    /// clears any production row, so the two selections do not coexist.
    /// </summary>
    [ModCommand("core.industry_select_queue_item", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryQueueItem(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var queueItemId = UiPayloadParser.TryParseEntityId(payload);
        if (queueItemId == null)
        {
            return;
        }

        // Use an Id-only key so the selection stays canonical regardless of generation.
        var canonicalSelectedId = new EntityId(queueItemId.Value.Id, 0);

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();

        // Toggle off when clicking the already-selected queue item.
        if (selectionState.SelectedIndustryQueueItemId == canonicalSelectedId)
        {
            selectionState.SelectedIndustryQueueItemId = EntityId.Invalid;
            selectionState.IndustryQueueItemSelected = false;
            selectionState.IndustryCancelModalVisible = false;
        }
        else
        {
            // The stored id is the generation-0 form, which the cancel, modify and pause handlers
            // pass to GetEntity and DestroyEntity.
            selectionState.SelectedIndustryQueueItemId = canonicalSelectedId;
            selectionState.IndustryQueueItemSelected = true;
            selectionState.IndustryCancelModalVisible = false;
            selectionState.SelectedProductionRow = default;
            selectionState.ProductionRowSelected = false;
        }
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects or deselects the fuel or MSP production row. Selecting raises
    /// IndustryQueueItemSelected and clears the queue item id, so the pause handler sees a
    /// selection that resolves to the row.
    /// </summary>
    [ModCommand("core.industry_select_production_row", requiredRole: PlayerRole.Owner)]
    private void SelectIndustryProductionRow(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Payload is the row's CommandPayload, a JSON object like {row:"fuel"} or {row:"msp"}, not
        // a plain string.
        string? rowType = null;
        // The property helper lets the row key be read from the object payload.
        if (payload is JsonElement el && el.ValueKind == JsonValueKind.Object && UiPayloadParser.TryGetProperty(el, "row", out var typeEl))
        {
            rowType = typeEl.GetString();
        }

        // Only an object payload with a string row is accepted. A plain string payload is
        // ignored.
        if (string.IsNullOrEmpty(rowType))
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();

        // Toggle off when clicking the already-selected production row.
        if (selectionState.SelectedProductionRow.ToString() == rowType)
        {
            // Deselecting clears the row, and the generic selection flag falls back to whether a
            // queue item id is still stored.
            selectionState.SelectedProductionRow = default;
            selectionState.ProductionRowSelected = false;
            // Because selecting a row clears the queue item id, this normally leaves the flag
            // false.
            selectionState.IndustryQueueItemSelected = selectionState.SelectedIndustryQueueItemId != EntityId.Invalid;
        }
        else
        {
            // The row key is stored as given. Only "fuel" and "msp" have an effect in the pause
            // handler.
            selectionState.SelectedProductionRow = rowType;
            selectionState.ProductionRowSelected = true;
            // Production rows can share selection lifecycle with queue pause/cancel,
            // but do not require a queue item selection to enable the buttons.
            selectionState.IndustryQueueItemSelected = true;
            selectionState.IndustryCancelModalVisible = false;
            selectionState.IndustryModifyModalVisible = false;

            // Clear queue item so production row takes priority.
            selectionState.SelectedIndustryQueueItemId = EntityId.Invalid;
        }
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Pauses or resumes whatever is selected, checking a production row first and then a queue
    /// item. "fuel" and "msp" delegate to the production toggles, which refresh on their own. Any
    /// other row text returns without acting.
    /// </summary>
    [ModCommand("core.industry_toggle_pause_selected", requiredRole: PlayerRole.Owner)]
    private void ToggleIndustryQueuePauseSelected(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Nothing is selected, so there is nothing to toggle.
        if (!selectionState.IndustryQueueItemSelected)
        {
            return;
        }

        // Production row (fuel/MSP) takes priority over queue item.
        var rowType = selectionState.SelectedProductionRow.ToString();
        // A stored row takes priority, even if a queue item id were also set.
        if (!string.IsNullOrEmpty(rowType))
        {
            // The row keys are compared exactly, so "Fuel" with a capital letter does nothing.
            if (rowType == "fuel")
            {
                ToggleFuelProduction(featureContext, ctx);
            }
            else if (rowType == "msp")
            {
                ToggleMspProduction(featureContext, ctx);
            }
            return;
        }

        // The flag may be set while no item id is stored, for example after a production row was
        // deselected elsewhere.
        if (selectionState.SelectedIndustryQueueItemId == EntityId.Invalid)
        {
            return;
        }

        var entity = featureContext.World.GetEntity(selectionState.SelectedIndustryQueueItemId);
        if (entity == null || !entity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        ref var item = ref entity.Get<IndustryQueueItemComponent>();
        item.IsPaused = !item.IsPaused;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the confirmation modal only when a queue item is selected. A production row selection
    /// alone has no queue item id and is refused.
    /// </summary>
    [ModCommand("core.industry_open_cancel_selected", requiredRole: PlayerRole.Owner)]
    private void OpenIndustryCancelSelected(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Both the flag and a real id are required.
        if (!selectionState.IndustryQueueItemSelected || selectionState.SelectedIndustryQueueItemId == EntityId.Invalid)
        {
            return;
        }

        selectionState.IndustryCancelModalVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects the payload's queue item in canonical form and opens the cancel modal directly,
    /// closing the modify modal. The item is not looked up here.
    /// </summary>
    [ModCommand("core.industry_open_cancel", requiredRole: PlayerRole.Owner)]
    private void OpenIndustryCancel(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var queueItemId = UiPayloadParser.TryParseEntityId(payload);
        if (queueItemId == null)
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Generation 0 matches the form stored by SelectIndustryQueueItem.
        selectionState.SelectedIndustryQueueItemId = new EntityId(queueItemId.Value.Id, Generation: 0);
        selectionState.IndustryQueueItemSelected = true;
        selectionState.IndustryModifyModalVisible = false;
        selectionState.IndustryCancelModalVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Hides the modal and keeps the queue item selected.
    /// </summary>
    [ModCommand("core.industry_close_cancel_modal", requiredRole: PlayerRole.Owner)]
    private void CloseIndustryCancelModal(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        selectionState.IndustryCancelModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Destroys the selected queue item using the stored generation-0 id, then clears the selection
    /// and closes the modal. Later items keep their QueueIndex values.
    /// </summary>
    [ModCommand("core.industry_confirm_cancel_selected", requiredRole: PlayerRole.Owner)]
    private void ConfirmIndustryCancelSelected(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (!selectionState.IndustryQueueItemSelected || selectionState.SelectedIndustryQueueItemId == EntityId.Invalid)
        {
            return;
        }

        // The item is destroyed by id without first checking that it still exists.
        featureContext.World.DestroyEntity(selectionState.SelectedIndustryQueueItemId);
        selectionState.SelectedIndustryQueueItemId = EntityId.Invalid;
        selectionState.IndustryQueueItemSelected = false;
        selectionState.IndustryCancelModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the modify modal, and first switches the selection to the payload's item if one is
    /// given. The modal fields are seeded from the item's current amount and cap, clamped to
    /// 0..999999 and 0..100. If the named item is missing, the selection still changes but the
    /// modal stays closed and no refresh is sent.
    /// </summary>
    [ModCommand("core.industry_open_modify", requiredRole: PlayerRole.Owner)]
    private void OpenIndustryModify(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();

        // The payload is optional. Without it the existing selection is used.
        var queueItemId = UiPayloadParser.TryParseEntityId(payload);
        if (queueItemId != null)
        {
            selectionState.SelectedIndustryQueueItemId = new EntityId(queueItemId.Value.Id, Generation: 0);
            selectionState.IndustryQueueItemSelected = true;
            selectionState.IndustryCancelModalVisible = false;
        }

        // This guard also covers a production row selection, which stores no queue item id.
        if (!selectionState.IndustryQueueItemSelected || selectionState.SelectedIndustryQueueItemId == EntityId.Invalid)
        {
            return;
        }

        var entity = featureContext.World.GetEntity(selectionState.SelectedIndustryQueueItemId);
        if (entity == null || !entity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        ref var item = ref entity.Get<IndustryQueueItemComponent>();
        // The item's double cap is narrowed to float for the modal field.
        selectionState.IndustryModifyAmount = Math.Clamp(item.Amount, 0, 999999);
        selectionState.IndustryModifyCapPercent = Math.Clamp((float)item.CapPercent, 0f, 100f);
        selectionState.IndustryModifyModalVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Closing keeps the modal's amount and cap. They are overwritten the next time the modal
    /// opens.
    /// </summary>
    [ModCommand("core.industry_close_modify_modal", requiredRole: PlayerRole.Owner)]
    private void CloseIndustryModifyModal(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        selectionState.IndustryModifyModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Blank input sets 0 here, not 1 as in the add flow, so ApplyIndustryModify refuses until a
    /// positive amount is entered. Parsing and clamping otherwise match the add draft.
    /// </summary>
    [ModCommand("core.industry_set_modify_amount", requiredRole: PlayerRole.Owner)]
    private void SetIndustryModifyAmount(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var text = UiPayloadParser.TryParseInputValue(payload);
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Unlike the add draft, no dirty flag is kept for modify fields.
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryModifyAmount = 0;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        if (!int.TryParse(text, out var parsedAmount))
        {
            return;
        }

        selectionState.IndustryModifyAmount = Math.Clamp(parsedAmount, 0, 999999);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Blank input resets the modify cap to 100, and other values are clamped to 0..100.
    /// </summary>
    [ModCommand("core.industry_set_modify_cap", requiredRole: PlayerRole.Owner)]
    private void SetIndustryModifyCap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var text = UiPayloadParser.TryParseInputValue(payload);
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryModifyCapPercent = 100f;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        if (!float.TryParse(text, out var parsedPercent))
        {
            return;
        }

        selectionState.IndustryModifyCapPercent = Math.Clamp(parsedPercent, 0f, 100f);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Writes the modal's amount and cap to the selected item. A zero amount or zero cap is
    /// refused, and the modal stays open without a refresh. Progress, pause state and QueueIndex
    /// are left as they were.
    /// </summary>
    [ModCommand("core.industry_apply_modify", requiredRole: PlayerRole.Owner)]
    private void ApplyIndustryModify(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (!selectionState.IndustryQueueItemSelected || selectionState.SelectedIndustryQueueItemId == EntityId.Invalid)
        {
            return;
        }

        var entity = featureContext.World.GetEntity(selectionState.SelectedIndustryQueueItemId);
        if (entity == null || !entity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        // The values are clamped again here, because the fields can hold whatever the open handler
        // seeded.
        var amount = Math.Clamp(selectionState.IndustryModifyAmount, 0, 999999);
        var capPercent = Math.Clamp(selectionState.IndustryModifyCapPercent, 0f, 100f);
        // Example: amount 0 or cap 0 returns here, and amount 5 with cap 40 is applied.
        if (amount <= 0)
        {
            return;
        }

        if (capPercent <= 0f)
        {
            return;
        }

        // The component is fetched by ref only after validation, so a rejected apply changes
        // nothing.
        ref var item = ref entity.Get<IndustryQueueItemComponent>();
        item.Amount = amount;
        // The float cap is widened into the item's double field.
        item.CapPercent = capPercent;
        selectionState.IndustryModifyModalVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the add modal for the payload's template, after the same NoBuild and availability
    /// checks used when queueing. It also makes that template the draft selection and resets both
    /// the draft and the modal amount and cap to 1 and 100. The label shown is built from the
    /// template's Name.
    /// </summary>
    [ModCommand("core.industry_open_add_modal", requiredRole: PlayerRole.Owner)]
    private void OpenIndustryAddModal(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (Templates == null)
        {
            return;
        }

        var requestedTemplateId = UiPayloadParser.TryParseString(payload);
        if (string.IsNullOrWhiteSpace(requestedTemplateId))
        {
            return;
        }
        if (!Templates.TryGet(requestedTemplateId, out var template))
        {
            return;
        }

        if (template.NoBuild)
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (!IndustryTemplateAvailability.IsAvailableForColony(template, colonyEntity))
        {
            return;
        }

        // The ship class selection is not cleared here, unlike the ordnance and component
        // selections.
        selectionState.SelectedIndustryTemplateId = requestedTemplateId;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.IndustryTemplateSelected = true;
        selectionState.IndustryProjectSelected = true;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddCapPercent = 100f;
        selectionState.IndustryAddAmountDirty = false;
        selectionState.IndustryAddCapDirty = false;
        selectionState.IndustryAddModalAmount = 1;
        selectionState.IndustryAddModalCapPercent = 100f;
        selectionState.IndustryAddModalAmountDirty = false;
        selectionState.IndustryAddModalCapDirty = false;
        selectionState.IndustryAddModalTemplateId = requestedTemplateId;
        // The label uses the template's display name, while the modal keeps the id separately for
        // apply.
        selectionState.IndustryAddModalTemplateLabel = $"Template: {template.Name}";
        selectionState.IndustryAddModalVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Accepted only while the add modal is open. The blank, parse and clamp rules are the same as
    /// for the draft amount.
    /// </summary>
    [ModCommand("core.industry_set_add_modal_amount", requiredRole: PlayerRole.Owner)]
    private void SetIndustryAddModalAmount(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        // Input that arrives after the modal closed is ignored without a refresh.
        if (!selectionState.IndustryAddModalVisible)
        {
            return;
        }

        var text = UiPayloadParser.TryParseInputValue(payload);
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryAddModalAmount = 1;
            selectionState.IndustryAddModalAmountDirty = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        if (!int.TryParse(text, out var parsedAmount))
        {
            return;
        }

        selectionState.IndustryAddModalAmount = Math.Clamp(parsedAmount, 0, 999999);
        selectionState.IndustryAddModalAmountDirty = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Counterpart for the cap. The dirty flag decides in ApplyIndustryAddModal whether this value
    /// or 100 is used.
    /// </summary>
    [ModCommand("core.industry_set_add_modal_cap", requiredRole: PlayerRole.Owner)]
    private void SetIndustryAddModalCap(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (!selectionState.IndustryAddModalVisible)
        {
            return;
        }

        var text = UiPayloadParser.TryParseInputValue(payload);
        if (string.IsNullOrWhiteSpace(text))
        {
            selectionState.IndustryAddModalCapPercent = 100f;
            selectionState.IndustryAddModalCapDirty = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        if (!float.TryParse(text, out var parsedPercent))
        {
            return;
        }

        selectionState.IndustryAddModalCapPercent = Math.Clamp(parsedPercent, 0f, 100f);
        selectionState.IndustryAddModalCapDirty = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Resets every modal field. The draft template selection made when the modal opened stays.
    /// </summary>
    [ModCommand("core.industry_close_add_modal", requiredRole: PlayerRole.Owner)]
    private void CloseIndustryAddModal(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();

        // This text is the same placeholder that ApplyIndustryAddModal writes.
        selectionState.IndustryAddModalVisible = false;
        selectionState.IndustryAddModalTemplateId = string.Empty;
        selectionState.IndustryAddModalTemplateLabel = "Template: —";
        selectionState.IndustryAddModalAmount = 1;
        selectionState.IndustryAddModalCapPercent = 100f;
        selectionState.IndustryAddModalAmountDirty = false;
        selectionState.IndustryAddModalCapDirty = false;

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues from the modal's own template id, re-checking the template and colony availability
    /// because state may have changed since the modal opened. The amount must be at least 1. The
    /// cap is the modal's value only if it was edited, else 100. On success both the modal fields
    /// and the draft selection are reset.
    /// </summary>
    [ModCommand("core.industry_apply_add_modal", requiredRole: PlayerRole.Owner)]
    private void ApplyIndustryAddModal(IFeatureContext featureContext, CommandContext ctx)
    {
        if (Templates == null)
        {
            return;
        }

        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (!selectionState.IndustryAddModalVisible)
        {
            return;
        }

        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyId = selectionState.SelectedColonyId;
        // The template comes from the modal's stored id, not the draft selection, so changing the
        // draft while the modal is open does not change what is queued.
        var requestedTemplateId = selectionState.IndustryAddModalTemplateId.ToString();
        if (string.IsNullOrWhiteSpace(requestedTemplateId))
        {
            return;
        }

        // The same NoBuild and lookup tests as opening, run again at apply time.
        if (!Templates.TryGet(requestedTemplateId, out var template) || template.NoBuild)
        {
            return;
        }

        var addModalColonyEntity = featureContext.World.GetEntity(colonyId);
        if (!IndustryTemplateAvailability.IsAvailableForColony(template, addModalColonyEntity))
        {
            return;
        }

        // A modal amount edited to 0 refuses the apply and leaves the modal open.
        var amount = Math.Clamp(selectionState.IndustryAddModalAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }

        // Example: an untouched modal queues at 100 even if its stored cap was changed elsewhere,
        // while an edited cap of 40 queues at 40.
        var capPercent = selectionState.IndustryAddModalCapDirty
            ? Math.Clamp(selectionState.IndustryAddModalCapPercent, 0f, 100f)
            : 100f;

        // Goes through the short overload, so the component and ship class slots stay Invalid.
        CreateQueueItem(featureContext.World, colonyId, requestedTemplateId, EntityId.Invalid, template.GetResolvedProductionCategory(), amount, capPercent);

        // Close modal + reset per-modal inputs.
        selectionState.IndustryAddModalVisible = false;
        selectionState.IndustryAddModalTemplateId = string.Empty;
        selectionState.IndustryAddModalTemplateLabel = "Template: —";
        selectionState.IndustryAddModalAmount = 1;
        selectionState.IndustryAddModalCapPercent = 100f;
        selectionState.IndustryAddModalAmountDirty = false;
        selectionState.IndustryAddModalCapDirty = false;

        // Also clear the per-project selection + field state so subsequent adds
        // always start from a clean slate.
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddCapPercent = 100f;
        selectionState.IndustryAddAmountDirty = false;
        selectionState.IndustryAddCapDirty = false;

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues an ordnance design. It needs a ColonyComponent for the owner race and either ordnance
    /// factories or ordnance capacity. The id comes from the payload or from the ordnance
    /// selection, and must pass the owner check against the colony's race.
    /// </summary>
    [ModCommand("core.industry_queue_ordnance", requiredRole: PlayerRole.Owner)]
    private void QueueOrdnanceDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        // ColonyComponent is required here, unlike the component and fighter paths, because the
        // owner race comes from it.
        if (colonyEntity == null || !colonyEntity.Has<ColonyComponent>() || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        ref var industry = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        // Example: OrdnanceFactoryCount 0 with OrdnanceCapacity 2 passes, and both at 0 fails.
        if (industry.OrdnanceFactoryCount <= 0 && industry.OrdnanceCapacity <= 0)
        {
            return;
        }

        // The payload id wins. Otherwise the ordnance selection is used with generation 0.
        var designId = TryParseEntityIdFromValuePayload(payload);
        if (designId.Id <= 0)
        {
            designId = new EntityId(selectionState.SelectedIndustryOrdnanceDesignId.Id, 0);
        }

        // The owner check uses the colony's race, so a design owned by another race is refused
        // even if the selection holds it.
        var ownerRaceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;

        if (!TryResolveAvailableOrdnanceDesign(featureContext.World, designId, ownerRaceId, out _))
        {
            return;
        }

        var amount = Math.Clamp(selectionState.IndustryAddAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }

        // Ordnance is always queued at 100% cap.
        CreateQueueItem(
            featureContext.World,
            selectionState.SelectedColonyId,
            string.Empty,
            new EntityId(designId.Id, 0),
            EntityId.Invalid,
            EntityId.Invalid,
            ProductionCategory.Ordnance,
            amount,
            100);

        // The ship class selection is not cleared on this path.
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddAmountDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues a component design into the Construction category at 100% cap, and needs factories or
    /// construction capacity. Prototypes and designs that are not Available are refused by the
    /// resolver.
    /// </summary>
    [ModCommand("core.industry_queue_component", requiredRole: PlayerRole.Owner)]
    private void QueueComponentDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        ref var industry = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        // No spaceport is needed, unlike stations.
        if (industry.FactoryCount <= 0 && industry.ConstructionCapacity <= 0)
        {
            return;
        }

        var designId = TryParseEntityIdFromValuePayload(payload);
        if (designId.Id <= 0)
        {
            designId = new EntityId(selectionState.SelectedIndustryComponentDesignId.Id, 0);
        }

        if (!TryResolveAvailableComponentDesign(featureContext.World, designId, out _))
        {
            return;
        }

        var amount = Math.Clamp(selectionState.IndustryAddAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }

        // The component design goes in its own slot, and the template, ordnance and class slots
        // stay empty.
        CreateQueueItem(
            featureContext.World,
            selectionState.SelectedColonyId,
            string.Empty,
            EntityId.Invalid,
            new EntityId(designId.Id, 0),
            EntityId.Invalid,
            ProductionCategory.Construction,
            amount,
            100);

        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddAmountDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queues a fighter class. Fighters need fighter factories or fighter capacity and go into the
    /// Fighter category at 100% cap. The class must be marked fighter and must not be obsolete.
    /// </summary>
    [ModCommand("core.industry_queue_fighter", requiredRole: PlayerRole.Owner)]
    private void QueueFighterDesign(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        ref var industry = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        // Example: FighterFactoryCount 0 with FighterCapacity 3 passes, and both at 0 fails.
        if (industry.FighterFactoryCount <= 0 && industry.FighterCapacity <= 0)
        {
            return;
        }

        // The payload id wins. Otherwise the ship class selection is used.
        var classDesignId = TryParseEntityIdFromValuePayload(payload);
        if (classDesignId.Id <= 0)
        {
            classDesignId = new EntityId(selectionState.SelectedIndustryShipClassId.Id, 0);
        }

        // The queue item stores the class design id as ShipClassId.
        if (!TryResolveAvailableFighterClass(featureContext.World, classDesignId, out _))
        {
            return;
        }

        var amount = Math.Clamp(selectionState.IndustryAddAmount, 0, 999999);
        if (amount < 1)
        {
            return;
        }

        // Fighters share the ShipClassId slot with stations. The category is what tells them
        // apart.
        CreateQueueItem(
            featureContext.World,
            selectionState.SelectedColonyId,
            string.Empty,
            EntityId.Invalid,
            EntityId.Invalid,
            new EntityId(classDesignId.Id, 0),
            ProductionCategory.Fighter,
            amount,
            100);

        selectionState.SelectedIndustryShipClassId = EntityId.Invalid;
        selectionState.SelectedIndustryComponentDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryOrdnanceDesignId = EntityId.Invalid;
        selectionState.SelectedIndustryTemplateId = string.Empty;
        selectionState.IndustryTemplateSelected = false;
        selectionState.IndustryProjectSelected = false;
        selectionState.IndustryAddAmount = 1;
        selectionState.IndustryAddAmountDirty = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Flips refinery output for the selected colony and marks the reserves as manually overridden.
    /// Unlike the MSP commands, this does not create the component, so without it nothing changes.
    /// </summary>
    [ModCommand("core.industry_toggle_fuel_production", requiredRole: PlayerRole.Owner)]
    private void ToggleFuelProduction(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        // A colony without fuel reserves is left untouched and gets no refresh.
        if (!colonyEntity.Has<ColonyFuelReserves>())
        {
            return;
        }

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();
        reserves.FuelProductionEnabled = !reserves.FuelProductionEnabled;
        // ManualOverride is set on every toggle, including toggles back to the earlier state.
        reserves.ManualOverride = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Flips MSP production, first creating a default stockpile if the colony has none, so the
    /// first toggle inverts the value from CreateDefault().
    /// </summary>
    [ModCommand("core.industry_toggle_msp_production", requiredRole: PlayerRole.Owner)]
    private void ToggleMspProduction(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        // The ensure step has to come before the ref Get, which expects the component to be
        // present.
        EnsureMspStockpile(colonyEntity);
        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        stockpile.MSPProductionEnabled = !stockpile.MSPProductionEnabled;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Forces refinery output on and sets ManualOverride. Without ColonyFuelReserves it does
    /// nothing.
    /// </summary>
    [ModCommand("core.industry_refinery_start", requiredRole: PlayerRole.Owner)]
    private void RefineryStart(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        if (!colonyEntity.Has<ColonyFuelReserves>())
        {
            return;
        }

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();
        reserves.FuelProductionEnabled = true;
        reserves.ManualOverride = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Forces refinery output off and sets ManualOverride. Without ColonyFuelReserves it does
    /// nothing.
    /// </summary>
    [ModCommand("core.industry_refinery_stop", requiredRole: PlayerRole.Owner)]
    private void RefineryStop(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        if (!colonyEntity.Has<ColonyFuelReserves>())
        {
            return;
        }

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();
        reserves.FuelProductionEnabled = false;
        reserves.ManualOverride = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Forces MSP production on, creating the stockpile if needed. No override flag exists for MSP,
    /// so none is set.
    /// </summary>
    [ModCommand("core.industry_maintenance_start", requiredRole: PlayerRole.Owner)]
    private void MaintenanceStart(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        EnsureMspStockpile(colonyEntity);
        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        stockpile.MSPProductionEnabled = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Forces MSP production off, creating the stockpile if needed.
    /// </summary>
    [ModCommand("core.industry_maintenance_stop", requiredRole: PlayerRole.Owner)]
    private void MaintenanceStop(IFeatureContext featureContext, CommandContext ctx)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var selectedColonyEntity = featureContext.World.GetEntity(selectedColonyId);
        if (selectedColonyEntity == null)
        {
            return;
        }

        ref var selectionState = ref selectedColonyEntity.Get<ColonyManagementUiStateComponent>();
        if (selectionState.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(selectionState.SelectedColonyId);
        if (colonyEntity == null)
        {
            return;
        }

        EnsureMspStockpile(colonyEntity);
        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        stockpile.MSPProductionEnabled = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// SpaceMaster edit for fuel. The command is open to spectators, but both opening and applying
    /// need SpaceMaster mode on this connection. The input is seeded from the current fuel with at
    /// most two decimals in invariant culture, so 1234.567 shows "1234.57", and a colony without
    /// reserves shows "0".
    /// </summary>
    [ModCommand("core.industry_sm_edit_fuel", requiredRole: PlayerRole.Spectator)]
    private void SmOpenFuelEditModal(IFeatureContext featureContext, CommandContext ctx)
    {
        // Without SpaceMaster mode the command returns before touching any state.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            return;
        }

        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        if (sel.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        // The modal opens before the colony lookup, so it also opens for a colony entity that no
        // longer exists, showing 0.
        sel.SmFuelEditModalVisible = true;
        var colonyEntity = featureContext.World.GetEntity(sel.SelectedColonyId);
        var fuel = colonyEntity != null && colonyEntity.Has<ColonyFuelReserves>()
            ? colonyEntity.Get<ColonyFuelReserves>().FuelAmount
            : 0d;
        // Invariant culture keeps the decimal point as '.', which is what the apply step parses.
        sel.SmFuelEditInput = fuel.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores only the typed text. A payload with no input value keeps the previous text, and
    /// parsing waits until apply.
    /// </summary>
    [ModCommand("core.industry_sm_set_fuel_value", requiredRole: PlayerRole.Spectator)]
    private void SmSetFuelValue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // Because the text is only staged, a non-SpaceMaster connection cannot change fuel through
        // this command alone.
        sel.SmFuelEditInput = UiPayloadParser.TryParseInputValue(payload) ?? (string)sel.SmFuelEditInput;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Parses the text as invariant-culture floating point with thousands separators, so "1,234.5"
    /// becomes 1234.5. Unparseable text returns early and leaves the modal open. If the colony is
    /// gone, nothing is written but the modal still closes.
    /// </summary>
    [ModCommand("core.industry_sm_apply_fuel", requiredRole: PlayerRole.Spectator)]
    private void SmApplyFuel(IFeatureContext featureContext, CommandContext ctx)
    {
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            return;
        }

        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        // The input is not clamped, so a negative value such as "-10" is written as is.
        if (!double.TryParse(
                sel.SmFuelEditInput.ToString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(sel.SelectedColonyId);
        if (colonyEntity != null)
        {
            if (!colonyEntity.Has<ColonyFuelReserves>())
            {
                // A colony without reserves gets a new component with production enabled and other
                // fields at their type defaults, not CreateDefault().
                colonyEntity.Set(new ColonyFuelReserves { FuelProductionEnabled = true });
            }
            // Get returns a ref, so assigning the field writes straight into the stored component.
            colonyEntity.Get<ColonyFuelReserves>().FuelAmount = value;
        }

        // Closing and clearing happen whether or not a colony was found.
        sel.SmFuelEditModalVisible = false;
        sel.SmFuelEditInput = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Closes the modal and discards the draft text.
    /// </summary>
    [ModCommand("core.industry_sm_close_fuel_modal", requiredRole: PlayerRole.Spectator)]
    private void SmCloseFuelModal(IFeatureContext featureContext, CommandContext ctx)
    {
        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        sel.SmFuelEditModalVisible = false;
        sel.SmFuelEditInput = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// MSP counterpart. Unlike fuel, opening the modal creates a default stockpile on the colony if
    /// it is missing, so the shown value is then the default amount.
    /// </summary>
    [ModCommand("core.industry_sm_edit_msp", requiredRole: PlayerRole.Spectator)]
    private void SmOpenMspEditModal(IFeatureContext featureContext, CommandContext ctx)
    {
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            return;
        }

        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        if (sel.SelectedColonyId == EntityId.Invalid)
        {
            return;
        }

        sel.SmMspEditModalVisible = true;
        var colonyEntity = featureContext.World.GetEntity(sel.SelectedColonyId);
        if (colonyEntity != null)
        {
            // Creating the stockpile here means the Has check below always succeeds for an
            // existing colony.
            EnsureMspStockpile(colonyEntity);
        }
        var msp = colonyEntity != null && colonyEntity.Has<ColonyMSPStockpile>()
            ? colonyEntity.Get<ColonyMSPStockpile>().MSPAmount
            : 0d;
        sel.SmMspEditInput = msp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Stages the typed MSP text, keeping the previous text when the payload has no input value.
    /// </summary>
    [ModCommand("core.industry_sm_set_msp_value", requiredRole: PlayerRole.Spectator)]
    private void SmSetMspValue(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        sel.SmMspEditInput = UiPayloadParser.TryParseInputValue(payload) ?? (string)sel.SmMspEditInput;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Applies the MSP text with the same invariant parsing rules as fuel. When the stockpile is
    /// missing it is created with CreateDefault() and then its amount is overwritten.
    /// </summary>
    [ModCommand("core.industry_sm_apply_msp", requiredRole: PlayerRole.Spectator)]
    private void SmApplyMsp(IFeatureContext featureContext, CommandContext ctx)
    {
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            return;
        }

        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        if (!double.TryParse(
                sel.SmMspEditInput.ToString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out var mspVal))
        {
            return;
        }

        var colonyEntity = featureContext.World.GetEntity(sel.SelectedColonyId);
        if (colonyEntity != null)
        {
            // The ensure step comes first, so the ref returned by Get always refers to an existing
            // component.
            EnsureMspStockpile(colonyEntity);
            colonyEntity.Get<ColonyMSPStockpile>().MSPAmount = mspVal;
        }

        sel.SmMspEditModalVisible = false;
        sel.SmMspEditInput = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Closes the MSP modal and discards the draft text.
    /// </summary>
    [ModCommand("core.industry_sm_close_msp_modal", requiredRole: PlayerRole.Spectator)]
    private void SmCloseMspModal(IFeatureContext featureContext, CommandContext ctx)
    {
        ref var sel = ref ColonyManagementUiStateAccessor.EnsureEntity(featureContext.World)
            .Get<ColonyManagementUiStateComponent>();
        sel.SmMspEditModalVisible = false;
        sel.SmMspEditInput = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Replaces only the first '.' with ':'. "core.mine" becomes "core:mine", "a.b.c" becomes
    /// "a:b.c", and an id without '.' is returned unchanged.
    /// </summary>
    internal static string ToColonTemplateId(string templateId)
    {
        var separatorIndex = templateId.IndexOf('.');
        if (separatorIndex < 0)
        {
            return templateId;
        }

        // The pieces before and after the separator are kept verbatim, including their case.
        return templateId.Substring(0, separatorIndex) + ":" + templateId.Substring(separatorIndex + 1);
    }

    /// <summary>
    /// Inverse conversion that replaces the first ':' with '.'. "core:mine" becomes "core.mine",
    /// and an id without ':' is returned unchanged.
    /// </summary>
    internal static string ToDotTemplateId(string templateId)
    {
        var separatorIndex = templateId.IndexOf(':');
        if (separatorIndex < 0)
        {
            return templateId;
        }

        return templateId.Substring(0, separatorIndex) + "." + templateId.Substring(separatorIndex + 1);
    }

    /// <summary>
    /// Case-insensitive equality that also allows the first separator to be '.' on one side and ':'
    /// on the other. Example: "Core.Mine" and "core:mine" match through ToColonTemplateId(left).
    /// Only one side is converted per test, so "a.b.c" and "a:b:c" do not match.
    /// </summary>
    internal static bool TemplateIdsEquivalent(string left, string right)
    {
        // A plain case-insensitive match is tried first, before any conversion.
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(ToColonTemplateId(left), right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(ToDotTemplateId(left), right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(left, ToColonTemplateId(right), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(left, ToDotTemplateId(right), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loose match used by the end-to-end force-complete. An item matches when its id is equivalent
    /// to the candidate, when it contains the candidate as a case-insensitive substring, or when
    /// both contain "academy" or both contain "financial". Example: candidate "mine" matches item
    /// "core.deep_mine".
    /// </summary>
    internal static bool TemplateIdsMatch(string itemTemplateId, string candidateTemplateId)
    {
        if (TemplateIdsEquivalent(itemTemplateId, candidateTemplateId))
        {
            return true;
        }

        // The substring test runs in one direction only: a candidate longer than the item id never
        // matches by this rule.
        if (itemTemplateId.Contains(candidateTemplateId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The keyword rules match across different spellings of the same kind of template, for
        // example any two ids that both contain "academy".
        if (candidateTemplateId.Contains("academy", StringComparison.OrdinalIgnoreCase)
            && itemTemplateId.Contains("academy", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (candidateTemplateId.Contains("financial", StringComparison.OrdinalIgnoreCase)
            && itemTemplateId.Contains("financial", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
