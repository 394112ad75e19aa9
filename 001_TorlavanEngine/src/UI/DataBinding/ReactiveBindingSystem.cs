/*
 * Runs after simulation and keeps UI bindings in step with ECS data through the world's change
 * tracker. A full rebind happens when the tree root, the tracker instance, the root entity or the
 * tracker generation differs from what the last rebind recorded. A rebind clears every watch,
 * pushes data contexts down the tree and watches each component type that a binding reads on its
 * entity. On other frames it consumes the tracked changes and updates only the bindings whose
 * component types changed on their own entity. Without a tracker, the whole root is refreshed
 * every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Engine.ECS;
using Torlavan.Engine.UI.Elements;

namespace Torlavan.Engine.UI.DataBinding;

/// <summary>
/// A reactive binding system that updates the UI only when the underlying ECS data changes.
/// This uses the EcsChangeTracker to detect component modifications and selectively update
/// bindings that depend on the changed data sources.
/// </summary>
[RunPhase(SystemRunPhase.PostSimulation)]
public sealed class ReactiveBindingSystem : ISystem
{
    private readonly UiSystem _ui;
    /// <summary>
    /// Snapshot of the state seen at the last full rebind. Update compares against it on every
    /// frame.
    /// </summary>
    private UiElement? _lastTreeRoot;
    private EcsChangeTracker? _lastTracker;
    private int _lastTrackerGeneration;
    private EntityId _lastRootEntityId = EntityId.Invalid;
    /// <summary>
    /// Used to recognise contexts that were copied down from the previous root so a rebind can
    /// replace them.
    /// </summary>
    private IBindingContext? _lastRootContext;
    /// <summary>
    /// Keyed by Binding instance and cleared only on a full rebind.
    /// </summary>
    private readonly Dictionary<Binding, Type[]> _dependencyCache = new();

    public ReactiveBindingSystem(UiSystem ui)
    {
        _ui = ui;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Runs first so that the root context read below is current.
        _ui.EnsureRootEcsDataContext(world);
        
        var tracker = GetTracker(world);
        if (tracker == null)
        {
            // Fallback to full update if no tracker is available
            _ui.Root.UpdateEcsBindings();
            return;
        }

        // Get the first child as the tree root
        var treeRoot = _ui.Root.Children.Count > 0 ? _ui.Root.Children[0] : null;
        // A root context that is not an EcsBindingContext maps to EntityId.Invalid.
        var currentEntityId = (_ui.Root.EcsDataContext as EcsBindingContext)?.EntityId ?? EntityId.Invalid;
        
        bool treeChanged = !ReferenceEquals(treeRoot, _lastTreeRoot);
        bool trackerChanged = !ReferenceEquals(tracker, _lastTracker);
        bool entityChanged = currentEntityId != _lastRootEntityId;
        // The world was cleared or restored in place (World.Clear drops the watches).
        bool watchesDropped = tracker.Generation != _lastTrackerGeneration;

        if (treeChanged || trackerChanged || entityChanged || watchesDropped)
        {
            // Full rebind: tracker identity changed (e.g. world switched), the world was replaced,
            // or tree/entity changed.
            tracker.ClearAllWatches();
            _dependencyCache.Clear();

            if (treeRoot != null)
            {
                RegisterWatches(treeRoot, _ui.Root.EcsDataContext, tracker);
                // Also update the root element's own bindings (harmless if element has none)
                treeRoot.UpdateEcsBindings();
            }
            
            _lastTreeRoot = treeRoot;
            _lastTracker = tracker;
            _lastRootEntityId = currentEntityId;
            _lastRootContext = _ui.Root.EcsDataContext;
            _lastTrackerGeneration = tracker.Generation;
            return;
        }

        // Selective updates only
        var changed = tracker.ConsumeChanges();
        // Changes are consumed even when there is no tree to update.
        if (changed.Count == 0 || treeRoot == null) return;

        UpdateBindingsIfChanged(treeRoot, _ui.Root.EcsDataContext, changed);
    }

    /// <summary>
    /// A SafeWorld is unwrapped to its inner world. Any other IWorld implementation gives null,
    /// which selects the full-update fallback.
    /// </summary>
    private static EcsChangeTracker? GetTracker(IWorld world)
    {
        if (world is SafeWorld safeWorld)
        {
            return safeWorld.InnerWorld.ChangeTracker;
        }
        if (world is World w)
        {
            return w.ChangeTracker;
        }
        return null;
    }

    private void RegisterWatches(UiElement element, IBindingContext? inherited, EcsChangeTracker tracker)
    {
        // A context inherited from the previous root entity or root context follows the root to its new context.
        if (IsInheritedFromLastRoot(element.EcsDataContext)) element.EcsDataContext = null;
        var effectiveContext = element.EcsDataContext ?? inherited;
        
        // Propagate for traversal
        if (effectiveContext != null && element.EcsDataContext == null)
        {
            // The effective context is written into the element so later selective passes and the
            // next rebind see it.
            element.EcsDataContext = effectiveContext;
        }

        if (effectiveContext is EcsBindingContext ecsContext)
        {
            foreach (var binding in element.Bindings)
            {
                var dependencies = GetDependencies(binding);
                foreach (var type in dependencies)
                {
                    tracker.Watch(ecsContext.EntityId, type);
                }
            }
        }

        // TreeView nodes are walked in addition to the element's Children.
        if (element is TreeView treeView)
        {
            foreach (var node in treeView.Nodes)
            {
                RegisterWatches(node, effectiveContext, tracker);
            }
        }

        for (int i = 0; i < element.Children.Count; i++)
        {
            RegisterWatches(element.Children[i], effectiveContext, tracker);
        }
    }

    /// <summary>
    /// Any EcsBindingContext on the old root's entity counts as inherited, even one assigned
    /// explicitly, as does the exact old root context object.
    /// </summary>
    private bool IsInheritedFromLastRoot(IBindingContext? context)
        => (context is EcsBindingContext stale && stale.EntityId == _lastRootEntityId)
           || (_lastRootContext != null && ReferenceEquals(context, _lastRootContext));

    /// <summary>
    /// Same rules as the element overload, applied to tree nodes and their child nodes.
    /// </summary>
    private void RegisterWatches(TreeView.Node node, IBindingContext? inherited, EcsChangeTracker tracker)
    {
        if (IsInheritedFromLastRoot(node.EcsDataContext)) node.EcsDataContext = null;
        var effectiveContext = node.EcsDataContext ?? inherited;
        
        if (effectiveContext != null && node.EcsDataContext == null)
        {
            node.EcsDataContext = effectiveContext;
        }

        if (effectiveContext is EcsBindingContext ecsContext)
        {
            foreach (var binding in node.Bindings)
            {
                var dependencies = GetDependencies(binding);
                foreach (var type in dependencies)
                {
                    tracker.Watch(ecsContext.EntityId, type);
                }
            }
        }

        for (int i = 0; i < node.Children.Count; i++)
        {
            RegisterWatches(node.Children[i], effectiveContext, tracker);
        }
    }

    private void UpdateBindingsIfChanged(UiElement element, IBindingContext? inherited, IReadOnlyDictionary<long, HashSet<Type>> changed)
    {
        // No stale-context reset happens here, because this path runs only when the root is
        // unchanged.
        var effectiveContext = element.EcsDataContext ?? inherited;
        
        if (effectiveContext != null && element.EcsDataContext == null)
        {
            element.EcsDataContext = effectiveContext;
        }

        // changed maps a raw entity id to the component types changed on it. An element whose
        // entity is absent skips its own bindings but still recurses, because descendants may bind
        // other entities.
        if (effectiveContext is EcsBindingContext ecsContext && changed.TryGetValue(ecsContext.EntityId.Id, out var changedTypes))
        {
            for (int i = 0; i < element.Bindings.Count; i++)
            {
                var binding = element.Bindings[i];
                var deps = GetDependencies(binding);
                bool depends = DependsOnAny(deps, changedTypes);
                if (depends)
                {
                    binding.UpdateTarget(effectiveContext);
                }
            }
        }

        if (element is TreeView treeView)
        {
            foreach (var node in treeView.Nodes)
            {
                UpdateBindingsIfChanged(node, effectiveContext, changed);
            }
        }

        for (int i = 0; i < element.Children.Count; i++)
        {
            UpdateBindingsIfChanged(element.Children[i], effectiveContext, changed);
        }
    }

    private void UpdateBindingsIfChanged(TreeView.Node node, IBindingContext? inherited, IReadOnlyDictionary<long, HashSet<Type>> changed)
    {
        var effectiveContext = node.EcsDataContext ?? inherited;
        
        if (effectiveContext != null && node.EcsDataContext == null)
        {
            node.EcsDataContext = effectiveContext;
        }

        if (effectiveContext is EcsBindingContext ecsContext && changed.TryGetValue(ecsContext.EntityId.Id, out var changedTypes))
        {
            for (int i = 0; i < node.Bindings.Count; i++)
            {
                var binding = node.Bindings[i];
                if (DependsOnAny(GetDependencies(binding), changedTypes))
                {
                    binding.UpdateTarget(effectiveContext);
                }
            }
        }

        for (int i = 0; i < node.Children.Count; i++)
        {
            UpdateBindingsIfChanged(node.Children[i], effectiveContext, changed);
        }
    }

    /// <summary>
    /// With deps [A, B] and changed {B}, the result is true. An empty deps array always gives
    /// false, so a binding with no resolvable component is never refreshed selectively.
    /// </summary>
    private static bool DependsOnAny(Type[] deps, HashSet<Type> changedTypes)
    {
        for (int i = 0; i < deps.Length; i++)
        {
            if (changedTypes.Contains(deps[i]))
                return true;
        }
        return false;
    }

    private Type[] GetDependencies(Binding binding)
    {
        if (_dependencyCache.TryGetValue(binding, out var cached))
        {
            return cached;
        }

        // A HashSet removes duplicates, so "{Player.Hp}/{Player.MaxHp}" yields one dependency.
        var dependencies = new HashSet<Type>();
        // A non-blank Template takes precedence, and Path is used only when the template is empty
        // or whitespace.
        if (!string.IsNullOrWhiteSpace(binding.Template))
        {
            var template = BindingParser.ParseTemplate(binding.Template);
            for (int i = 0; i < template.Segments.Count; i++)
            {
                var segment = template.Segments[i];
                if (segment.Kind == BindingTemplateSegmentKind.Placeholder)
                {
                    if (EcsBindingContext.TryGetComponentTypeFromPath(segment.Placeholder.Path, out var type))
                    {
                        dependencies.Add(type!);
                    }
                }
            }
        }
        else
        {
            if (EcsBindingContext.TryGetComponentTypeFromPath(binding.Path, out var type))
            {
                dependencies.Add(type!);
            }
        }

        var result = dependencies.ToArray();
        // The result is cached even when it is empty. Later edits to the same Binding's Template
        // or Path are not seen until the next full rebind clears the cache.
        _dependencyCache[binding] = result;
        return result;
    }
}
