/*
 * Turns the retained UI tree into per-property patches for clients and throttles their broadcast.
 * Each Update pins the root canvas's ECS data context to a game-time entity and runs layout under
 * the tree lock. When a flush is due, it walks the tree depth-first and compares each tracked
 * property with a cache of last-known client values. Only changed values become patches, and they
 * go to a UiPatchSender that wraps the network broadcast. Flushes are limited to one per 50 ms of
 * wall-clock time unless the clock is paused, a UI command arrived, or the cache is empty.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Engine.UI.DataBinding;
using Torlavan.Engine.UI.Elements;

namespace Torlavan.Engine.UI;

[RunPhase(SystemRunPhase.BroadcastPass)]
public class UiSystem : ISystem
{
    /// <summary>
    /// The canvas is created once in the constructor and never replaced, so every tree walk and
    /// every EcsDataContext assignment works on the same instance.
    /// </summary>
    private readonly UiCanvas _root;
    /// <summary>
    /// Exposed through UiTreeLock; Update holds it for the whole layout and patch-collection pass,
    /// so anything else taking it waits until that tick's walk is finished.
    /// </summary>
    private readonly object _uiTreeLock = new();

    /// <summary>
    /// Maps element id to property name to the last value that was either collected as a patch or
    /// recorded by a snapshot, which is what the client is assumed to show. An empty map means
    /// nothing has been sent yet, and Update forces a flush in that case.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object>> _clientStateCache = new();
    private readonly UiPatchSender _uiPatchSender;

    /// <summary>
    /// Reused across flushes and cleared at the start of each one. This works because
    /// UiPatchSender.Send copies the patches into its own payload list or pending map before
    /// returning.
    /// </summary>
    private readonly List<UiPatch> _patchBuffer = new();
    private readonly Torlavan.Api.IGameLogger _logger;

    // Wall-clock throttle for patch broadcast, capped to a 20 Hz interval
    // independent of the ECS clock.
    private const double PatchSendIntervalSeconds = 0.05; // 20 Hz
    /// <summary>
    /// Stopwatch timestamp of the last flush, in Stopwatch ticks rather than DateTime ticks, so
    /// differences must be divided by Stopwatch.Frequency to get seconds.
    /// </summary>
    private long _lastPatchSendTicks;

    // Set when a UiCommandEvent arrives so the next tick flushes patches
    // regardless of the wall-clock interval.
    private bool _uiCommandSeenSinceLastFlush;
    public UiCanvas Root => _root;
    public object UiTreeLock => _uiTreeLock;

    /// <summary>
    /// Default wiring: each payload the sender dispatches is broadcast as the "UI.Patch" event. The
    /// returned task is what the sender awaits before it drains coalesced patches.
    /// </summary>
    public UiSystem(IUiVisitor visitor, INetworkService network, IGameLogger logger, IEventBus? eventBus = null)
        : this(visitor, network, logger, eventBus, patchSenderFactory: net => new UiPatchSender(payload => net.BroadcastEventAsync("UI.Patch", payload)))
    {
    }

    /// <summary>
    /// Constructor with an injectable sender. The supplied <paramref name="patchSenderFactory"/>
    /// receives the same <see cref="INetworkService"/> as production and creates the
    /// <see cref="UiPatchSender"/> used for every patch broadcast.
    /// </summary>
    public UiSystem(IUiVisitor visitor, INetworkService network, IGameLogger logger, IEventBus? eventBus, Func<INetworkService, UiPatchSender> patchSenderFactory)
    {
        _visitor = visitor;
        _uiPatchSender = patchSenderFactory(network);
        _logger = logger;
        _root = new UiCanvas();
        // Starting the timer at construction gives the first interval a baseline. The first Update
        // flushes anyway because the client state cache is still empty.
        _lastPatchSendTicks = Stopwatch.GetTimestamp();
        if (eventBus != null)
        {
            // The handler only raises a flag, and the flag is cleared at the end of the next
            // flush. One or many command events before a tick therefore cause a single forced
            // flush.
            eventBus.Subscribe<UiCommandEvent>(_ => _uiCommandSeenSinceLastFlush = true);
        }
    }

    /// <summary>
    /// After clearing, the next Update flushes regardless of the interval, and every tracked
    /// property counts as dirty, so the whole tree state is sent again as patches.
    /// </summary>
    public void ResetClientStateCache()
    {
        _clientStateCache.Clear();
    }

    /// <summary>
    /// Clears the client state cache and immediately snapshots the current
    /// tree state into the cache, so the next CollectPatches emits no patches
    /// for unchanged values.
    /// </summary>
    public void PrimeClientStateCache()
    {
        // Clearing first drops entries for elements that are gone from the tree, and the snapshot
        // then refills the cache. The root always records IsVisible, so the cache is non-empty
        // afterwards and the empty-cache flush trigger no longer applies.
        _clientStateCache.Clear();
        SnapshotClientState(_root);
    }

    /// <summary>
    /// Pins <see cref="UiCanvas.EcsDataContext"/> to a persistent global game-time
    /// entity if one isn't already in place. Called at the start of every
    /// <see cref="Update"/>. Bindings target this global entity's
    /// <see cref="GameTimeComponent"/>.
    /// </summary>
    public void EnsureRootEcsDataContext(IWorld world)
    {
        // If the current EcsDataContext targets an entity that no longer exists
        // or no longer carries a GameTimeComponent, drop it and look up a new
        // one; otherwise refresh it for the current entity.
        if (_root.EcsDataContext is EcsBindingContext currentBinding)
        {
            // The stored binding is checked by its entity id each tick to confirm the entity still
            // exists and still carries the game-time component.
            var current = world.GetEntity(currentBinding.EntityId);
            if (current == null || !current.Has<GameTimeComponent>())
            {
                _root.EcsDataContext = null;
            }
            else
            {
                // A fresh binding is built from the resolved entity on every tick, even when the
                // id is unchanged, and the lowest-id search is skipped.
                _root.EcsDataContext = new EcsBindingContext(current);
                return;
            }
        }

        // A non-null context reaches this point only when it is not an EcsBindingContext, and such
        // a context is left in place untouched.
        if (_root.EcsDataContext != null)
        {
            return;
        }

        // Single walk to find the lowest-id GameTimeComponent-carrying entity.
        var found = EntityId.Invalid;
        // The lambda captures found, so after the walk it holds the smallest id whatever the visit
        // order. For ids 7, 3 and 9 it becomes 7, then 3, then stays 3.
        world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent _) =>
        {
            if (found == EntityId.Invalid || id.Id < found.Id)
            {
                found = id;
            }
        });

        if (found == EntityId.Invalid)
        {
            // No persistent game-time entity exists. Create one with a
            // stopped clock set to 2050-01-01.
            var fallback = world.CreateEntity();
            fallback.Set(new GameTimeComponent
            {
                TotalTime = 0,
                SpeedFactor = 0,
                Ticks = new DateTime(2050, 1, 1).Ticks,
            });
            // Replication group 0 so the entity is synchronised to clients.
            fallback.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });
            // The created entity then takes the same path as a found one: it is re-fetched and
            // bound below, and on later ticks the id check above keeps it.
            found = fallback.Id;
        }

        var entity = world.GetEntity(found);
        // If the entity cannot be resolved, the context stays null and the lookup runs again on
        // the next Update.
        if (entity == null)
        {
            return;
        }

        _root.EcsDataContext = new EcsBindingContext(entity);
    }

    public void Update(IWorld world, GameTime time)
    {
        // Runs first, outside the tree lock, so the root's data context is settled before the
        // layout pass touches the tree.
        EnsureRootEcsDataContext(world);
        lock (_uiTreeLock)
        {
            var swLayout = Stopwatch.StartNew();
            // Layout runs on every tick even when no broadcast is due; only patch collection and
            // sending are throttled.
            _root.Update(time);
            var layoutMs = swLayout.Elapsed.TotalMilliseconds;

            var collectMs = 0.0;
            var patchCount = 0;

            // Broadcast at most 20 Hz wall clock. A paused clock
            // (`DeltaTime <= 0` or no positive SpeedFactor), a pending
            // UiCommandEvent, or an empty client state cache forces a flush.
            var broadcastTicks = Stopwatch.GetTimestamp();
            // Seconds since the last flush. For example, with a Frequency of 10,000,000 and
            // 300,000 ticks elapsed this is 0.03, below the 0.05 threshold, so without another
            // trigger this tick does layout only.
            var elapsed = (broadcastTicks - _lastPatchSendTicks) / (double)Stopwatch.Frequency;
            // `_clientStateCache.Count == 0` means the priming payload hasn't
            // been published yet.
            var hasPrimedState = _clientStateCache.Count > 0;
            // Written as !(SpeedFactor > 0) rather than SpeedFactor <= 0 so that NaN also counts
            // as paused; any single condition is enough to flush.
            var patchIntervalFlush = time.DeltaTime <= 0
                || !(time.SpeedFactor > 0)
                || _uiCommandSeenSinceLastFlush
                || elapsed >= PatchSendIntervalSeconds
                || !hasPrimedState;

            // The wall-clock timer is reset on each flush so the next
            // 20 Hz slot is measured from this broadcast.
            if (patchIntervalFlush)
            {
                _patchBuffer.Clear();

                var swCollect = Stopwatch.StartNew();
                // Collection updates the client state cache as a side effect: each value that
                // becomes a patch is recorded as known to the client at this point, before the
                // sender has dispatched it.
                CollectPatches(_root, _patchBuffer);
                collectMs = swCollect.Elapsed.TotalMilliseconds;
                patchCount = _patchBuffer.Count;

                // An empty collection still counts as a flush, because the timer and command flag
                // are reset below and the next check waits a full interval.
                if (patchCount > 0)
                {
                    // Verbose per-dispatch lines are emitted only when the
                    // `E2E_VERBOSE=1` env var is set.
                    var dispatchVerbose = string.Equals(
                        Environment.GetEnvironmentVariable("E2E_VERBOSE"),
                        "1",
                        StringComparison.OrdinalIgnoreCase);
                    if (dispatchVerbose)
                    {
                        _logger.Debug("E2E", $"UiSystem sending {patchCount} patches");
                    }
                    var swDispatch = Stopwatch.StartNew();
                    try
                    {
                        _uiPatchSender.Send(_patchBuffer);
                        var dispatchMs = swDispatch.Elapsed.TotalMilliseconds;
                        if (dispatchVerbose)
                        {
                            _logger.Debug("E2E", $"UiSystem UiPatchSender.Send dispatched in {dispatchMs:F2}ms");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (dispatchVerbose)
                        {
                            _logger.Warn("E2E", $"UiSystem UiPatchSender.Send failed: {ex.Message}");
                        }
                        // Rethrowing skips the timer reset and command-flag clear below, so the
                        // next tick flushes again. The cache already holds the collected values,
                        // though, so those properties are not collected as dirty again.
                        throw;
                    }
                }
                // Uses the timestamp taken before collection, so time spent collecting and
                // dispatching counts toward the next 50 ms interval.
                _lastPatchSendTicks = broadcastTicks;
                _uiCommandSeenSinceLastFlush = false;
            }
        }
    }

    /// <summary>
    /// Patches come out in pre-order: the element's own properties, then IsVisible and IsEnabled,
    /// then its children, then Modal or Window footer children. Properties with the same name on
    /// the same id share one cache entry.
    /// </summary>
    private void CollectPatches(UiElement element, List<UiPatch> patches)
    {
        // Because && short-circuits, CheckDirty and its cache update run only for elements of the
        // matching type.
        if (element is Label label && CheckDirty(element.Id, "Text", label.Text))
        {
            var verbose = string.Equals(
                Environment.GetEnvironmentVariable("E2E_VERBOSE"),
                "1",
                StringComparison.OrdinalIgnoreCase);
            if (verbose && string.Equals(element.Id, "lbl_header", StringComparison.Ordinal))
            {
                _logger.Debug("E2E", $"UiSystem patch lbl_header Text='{label.Text}'");
            }
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Text", Value = label.Text });
        }

        if (element is DateTimeElement date)
        {
            if (CheckDirty(element.Id, "Value", date.Value))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "Value", Value = date.Value });
            }
            if (CheckDirty(element.Id, "Eta", date.Eta))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "Eta", Value = date.Eta });
            }
        }

        if (element is StatusBar statusBar)
        {
            var verbose = string.Equals(
                Environment.GetEnvironmentVariable("E2E_VERBOSE"),
                "1",
                StringComparison.OrdinalIgnoreCase);
            if (verbose)
            {
                _logger.Debug("E2E", $"UiSystem CheckDirty StatusBar.FormattedDate='{statusBar.FormattedDate}' (CheckDirty result will follow)");
            }
            if (CheckDirty(element.Id, "FormattedDate", statusBar.FormattedDate))
            {
                if (verbose)
                {
                    _logger.Debug("E2E", $"UiSystem patching hud_overlay FormattedDate='{statusBar.FormattedDate}'");
                }
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedDate", Value = statusBar.FormattedDate });
            }
            if (CheckDirty(element.Id, "FormattedResources", statusBar.FormattedResources))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedResources", Value = statusBar.FormattedResources });
            }
            if (CheckDirty(element.Id, "FormattedWealth", statusBar.FormattedWealth))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedWealth", Value = statusBar.FormattedWealth });
            }
            if (CheckDirty(element.Id, "FormattedWealthIncome", statusBar.FormattedWealthIncome))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedWealthIncome", Value = statusBar.FormattedWealthIncome });
            }
            if (CheckDirty(element.Id, "FormattedWealthExpense", statusBar.FormattedWealthExpense))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedWealthExpense", Value = statusBar.FormattedWealthExpense });
            }
            if (CheckDirty(element.Id, "FormattedWealthNet", statusBar.FormattedWealthNet))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedWealthNet", Value = statusBar.FormattedWealthNet });
            }
            if (CheckDirty(element.Id, "FormattedMineralProduction", statusBar.FormattedMineralProduction))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedMineralProduction", Value = statusBar.FormattedMineralProduction });
            }
            if (CheckDirty(element.Id, "FormattedMineralUsage", statusBar.FormattedMineralUsage))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedMineralUsage", Value = statusBar.FormattedMineralUsage });
            }
            if (CheckDirty(element.Id, "FormattedPopulation", statusBar.FormattedPopulation))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedPopulation", Value = statusBar.FormattedPopulation });
            }
            if (CheckDirty(element.Id, "FormattedPopulationGrowth", statusBar.FormattedPopulationGrowth))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "FormattedPopulationGrowth", Value = statusBar.FormattedPopulationGrowth });
            }
        }

        if (element is Button btn && CheckDirty(element.Id, "Text", btn.Text))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Text", Value = btn.Text });
        }

        if (element is Badge badge && CheckDirty(element.Id, "Text", badge.Text))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Text", Value = badge.Text });
        }

        if (element is TextInput input && CheckDirty(element.Id, "Value", input.Value))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Value", Value = input.Value });
        }

        if (element is Checkbox checkbox && CheckDirty(element.Id, "IsChecked", checkbox.IsChecked))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "IsChecked", Value = checkbox.IsChecked });
        }

        if (element is Slider slider && CheckDirty(element.Id, "Value", slider.Value))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Value", Value = slider.Value });
        }

        if (element is Select select && CheckDirty(element.Id, "Value", select.Value))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "Value", Value = select.Value });
        }

        if (element is Radio radio && CheckDirty(element.Id, "IsChecked", radio.IsChecked))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "IsChecked", Value = radio.IsChecked });
        }

        if (element is RadioGroup radioGroup && CheckDirty(element.Id, "SelectedValue", radioGroup.SelectedValue))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "SelectedValue", Value = radioGroup.SelectedValue });
        }

        if (element is Torlavan.Engine.UI.Elements.TreeView treeView)
        {
            // The node tree is compared through a computed cache key rather than the nodes
            // themselves, so a change is seen only when the key changes. SnapshotClientState
            // stores the same key, so primed entries compare equal.
            var nodesKey = treeView.ComputeNodesCacheKey();
            if (CheckDirty(element.Id, "Nodes", nodesKey))
            {
                // Snapshot the node tree into lightweight definitions so the live
                // TreeNode.Children lists are not handed to the sender.
                patches.Add(new UiPatch { TargetId = element.Id, Property = "Nodes", Value = treeView.ToNodeDefinitionsSnapshot() });
            }
        }

        if (element is Torlavan.Engine.UI.Elements.OptionGroup optionGroup && CheckDirty(element.Id, "SelectedValue", optionGroup.SelectedValue))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "SelectedValue", Value = optionGroup.SelectedValue });
        }

        // IsVisible is tracked for every element, including the root canvas, which keeps the cache
        // non-empty after any collection.
        if (CheckDirty(element.Id, "IsVisible", element.IsVisible))
        {
            patches.Add(new UiPatch { TargetId = element.Id, Property = "IsVisible", Value = element.IsVisible });
        }

        if (element is Button || element is TextInput || element is Select || element is Slider || element is Checkbox || element is Radio)
        {
            // The type test above already limits element to these six types, so the null arm is
            // only a fallback. Mapping them to a nullable bool lets one CheckDirty call serve all
            // six.
            bool? isEnabled = element switch
            {
                Button btnEnabled => btnEnabled.IsEnabled,
                TextInput inputEnabled => inputEnabled.IsEnabled,
                Select selectEnabled => selectEnabled.IsEnabled,
                Slider sliderEnabled => sliderEnabled.IsEnabled,
                Checkbox checkboxEnabled => checkboxEnabled.IsEnabled,
                Radio radioEnabled => radioEnabled.IsEnabled,
                _ => null
            };

            if (isEnabled.HasValue && CheckDirty(element.Id, "IsEnabled", isEnabled.Value))
            {
                patches.Add(new UiPatch { TargetId = element.Id, Property = "IsEnabled", Value = isEnabled.Value });
            }
        }

        for (int i = 0; i < element.Children.Count; i++)
        {
            CollectPatches(element.Children[i], patches);
        }

        // Footer children are held outside Children, so they need their own walk to produce
        // patches.
        if (element is Modal modal)
        {
            for (int i = 0; i < modal.FooterChildren.Count; i++)
            {
                CollectPatches(modal.FooterChildren[i], patches);
            }
        }

        if (element is Window window)
        {
            for (int i = 0; i < window.FooterChildren.Count; i++)
            {
                CollectPatches(window.FooterChildren[i], patches);
            }
        }
    }

    /// <summary>
    /// Stores the value and returns true when the property has no cached entry or object.Equals
    /// reports a difference, so a first-seen property is dirty even when its value is null. Boxed
    /// value types compare by value; reference types use their own Equals, which is reference
    /// equality if not overridden.
    /// </summary>
    private bool CheckDirty(string id, string prop, object value)
    {
        if (!_clientStateCache.ContainsKey(id))
        {
            _clientStateCache[id] = new Dictionary<string, object>();
        }

        var cache = _clientStateCache[id];
        if (!cache.TryGetValue(prop, out var old) || !Equals(old, value))
        {
            cache[prop] = value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Must record the same properties, cache keys and traversal as CollectPatches. A property
    /// collected there but not recorded here would still be sent after priming, even if it is
    /// unchanged.
    /// </summary>
    private void SnapshotClientState(UiElement element)
    {
        // Used by PrimeClientStateCache so the next CollectPatches sees
        // already-equal values. Records the properties without generating patches.
        if (element is Label label)
        {
            RememberClientState(element.Id, "Text", label.Text);
        }

        if (element is DateTimeElement date)
        {
            RememberClientState(element.Id, "Value", date.Value);
            RememberClientState(element.Id, "Eta", date.Eta);
        }

        if (element is StatusBar statusBar)
        {
            RememberClientState(element.Id, "FormattedDate", statusBar.FormattedDate);
            RememberClientState(element.Id, "FormattedResources", statusBar.FormattedResources);
            RememberClientState(element.Id, "FormattedWealth", statusBar.FormattedWealth);
            RememberClientState(element.Id, "FormattedWealthIncome", statusBar.FormattedWealthIncome);
            RememberClientState(element.Id, "FormattedWealthExpense", statusBar.FormattedWealthExpense);
            RememberClientState(element.Id, "FormattedWealthNet", statusBar.FormattedWealthNet);
            RememberClientState(element.Id, "FormattedMineralProduction", statusBar.FormattedMineralProduction);
            RememberClientState(element.Id, "FormattedMineralUsage", statusBar.FormattedMineralUsage);
            RememberClientState(element.Id, "FormattedPopulation", statusBar.FormattedPopulation);
            RememberClientState(element.Id, "FormattedPopulationGrowth", statusBar.FormattedPopulationGrowth);
        }

        if (element is Button btn)
        {
            RememberClientState(element.Id, "Text", btn.Text);
            RememberClientState(element.Id, "IsEnabled", btn.IsEnabled);
        }

        if (element is Badge badge)
        {
            RememberClientState(element.Id, "Text", badge.Text);
        }

        if (element is TextInput input)
        {
            RememberClientState(element.Id, "Value", input.Value);
            RememberClientState(element.Id, "IsEnabled", input.IsEnabled);
        }

        if (element is Checkbox checkbox)
        {
            RememberClientState(element.Id, "IsChecked", checkbox.IsChecked);
            RememberClientState(element.Id, "IsEnabled", checkbox.IsEnabled);
        }

        if (element is Slider slider)
        {
            RememberClientState(element.Id, "Value", slider.Value);
            RememberClientState(element.Id, "IsEnabled", slider.IsEnabled);
        }

        if (element is Select select)
        {
            RememberClientState(element.Id, "Value", select.Value);
            RememberClientState(element.Id, "IsEnabled", select.IsEnabled);
        }

        if (element is Radio radio)
        {
            RememberClientState(element.Id, "IsChecked", radio.IsChecked);
            RememberClientState(element.Id, "IsEnabled", radio.IsEnabled);
        }

        if (element is RadioGroup radioGroup)
        {
            RememberClientState(element.Id, "SelectedValue", radioGroup.SelectedValue);
        }

        if (element is Torlavan.Engine.UI.Elements.TreeView treeView)
        {
            RememberClientState(element.Id, "Nodes", treeView.ComputeNodesCacheKey());
        }

        if (element is Torlavan.Engine.UI.Elements.OptionGroup optionGroup)
        {
            RememberClientState(element.Id, "SelectedValue", optionGroup.SelectedValue);
        }

        RememberClientState(element.Id, "IsVisible", element.IsVisible);

        for (int i = 0; i < element.Children.Count; i++)
        {
            SnapshotClientState(element.Children[i]);
        }

        if (element is Modal modal)
        {
            for (int i = 0; i < modal.FooterChildren.Count; i++)
            {
                SnapshotClientState(modal.FooterChildren[i]);
            }
        }

        if (element is Window window)
        {
            for (int i = 0; i < window.FooterChildren.Count; i++)
            {
                SnapshotClientState(window.FooterChildren[i]);
            }
        }
    }

    /// <summary>
    /// Unlike CheckDirty, it overwrites the entry unconditionally and reports nothing, since a
    /// snapshot only records values and produces no patches.
    /// </summary>
    private void RememberClientState(string id, string prop, object value)
    {
        if (!_clientStateCache.TryGetValue(id, out var cache))
        {
            cache = new Dictionary<string, object>();
            _clientStateCache[id] = cache;
        }

        cache[prop] = value;
    }

    private readonly IUiVisitor _visitor;


    /// <summary>
    /// One changed property of one element. UiPatchSender coalesces pending patches on TargetId and
    /// Property joined with a bar, so a later patch for the same pair replaces the earlier one.
    /// </summary>
    public struct UiPatch
    {
        public string TargetId { get; set; }
        public string Property { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// The unit handed to the sender's send delegate; with the default constructor it is the body
    /// of the "UI.Patch" broadcast.
    /// </summary>
    public class UiPatchPayload
    {
        public List<UiPatch> Patches { get; set; } = [];
    }
}
