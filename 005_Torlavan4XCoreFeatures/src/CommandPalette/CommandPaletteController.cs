/*
 * Builds a searchable index of world entities and fixed screens for clients, and turns palette
 * selections into navigation, fleet orders or research assignments. BuildIndex walks the world in
 * six passes and appends the screen entries, caching the list until InvalidateCache clears it. The
 * full list is pushed on connect, on toggle and on request, and patches go to every player.
 * Handlers read JSON payloads whose keys may be camelCase or snake_case, then open screens, ask
 * the flow service for parameter options, or execute orders. Command schemas come from the data
 * registry, with a built-in fleet-order schema when the registry holds none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.CommandPalette;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.Combat;
using Torlavan4X.Core.Features.CommandPalette.Data;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.ModManager;
using Torlavan4X.Core.Features.Multiplayer;
using Torlavan4X.Core.Features.NamingPolicy;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Settings;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Survey;

namespace Torlavan4X.Core.Features.CommandPalette
{
    /// <summary>
    /// Controller for the unified CommandPalette:
    /// - Serves the entity index (full + patch) for the thin client.
    /// - Wires toggle and navigate handlers for the palette UI.
    /// </summary>
    internal sealed class CommandPaletteController
    {
        private readonly IFeatureContext _context;
        /// <summary>
        /// Null means the next BuildIndex call walks the world again; once set, the same list
        /// instance is handed to every sender until InvalidateCache runs.
        /// </summary>
        private List<CommandPaletteIndexEntry>? _cachedIndex;

        public CommandPaletteController(IFeatureContext context)
        {
            _context = context;
            // Subscribing here means every later connection receives the index and the schemas
            // without asking; the handler stays attached for the controller's lifetime.
            context.Network.PlayerConnected += OnPlayerConnected;
        }

        /// <summary>Send the full index + command schemas to a newly connected player.</summary>
        private void OnPlayerConnected(string playerId, string connectionId)
        {
            // Index first, then schemas; both go only to the connecting client, and the index may
            // be the cached list from an earlier build.
            SendFullIndex(connectionId);
            SendSchemas(connectionId);
        }

        /// <summary>Send the full index to a specific connection.</summary>
        public void SendFullIndex(string connectionId)
        {
            // Returns the cached list when one exists, so this sends whatever was built last
            // unless the cache was cleared beforehand.
            var index = BuildIndex();
            _context.Network.SendToConnection(connectionId, "CommandPalette.FullIndex", index);
        }

        /// <summary>Broadcast an index patch to all connected players.</summary>
        public void BroadcastPatch(CommandPaletteIndexPatch patch)
        {
            // Unlike SendFullIndex this goes to all connections and does not touch the cache, so a
            // later full send may still carry the pre-patch list.
            _context.Network.BroadcastEvent("CommandPalette.Patch", patch);
        }

        /// <summary>Invalidate the cached index so the next request rebuilds it.</summary>
        public void InvalidateCache()
        {
            // The list itself is left alone; any reference already handed out keeps its entries.
            _cachedIndex = null;
        }

        /// <summary>Build the full entity index from World data.</summary>
        public List<CommandPaletteIndexEntry> BuildIndex()
        {
            // A cache hit skips all passes below, so world changes since the last build show up
            // only after InvalidateCache.
            if (_cachedIndex != null)
                return _cachedIndex;

            var entries = new List<CommandPaletteIndexEntry>();
            var world = _context.World;

            // Pass 1: Index systems — track system names by ID so fleets can resolve parent names.
            var systemNames = new Dictionary<long, string>();
            // Only stars are indexed here; a star that is a companion of another is typed "Star"
            // with ✦, any other star is a "System" with ☉, and either way its name is recorded for
            // fleet parent lookups.
            world.ForEach<CelestialBodyComponent, MetadataComponent>((id, ref body, ref meta) =>
            {
                if (body.Type != CelestialType.Star) return;
                string name = meta.Name.ToString();
                systemNames[id.Id] = name;
                bool isCompanion = SystemViewerController.IsCompanionStarPublic(world, id);
                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = isCompanion ? "Star" : "System",
                    IconKey = isCompanion ? "✦" : "☉",
                });
            });

            // Pass 2: Index bodies (planets, moons, asteroids) — resolve parent names.
            var bodyNames = new Dictionary<long, string>();
            // This pass sees stars again so their names land in bodyNames before the star check
            // returns, letting planets that orbit them find a parent name.
            world.ForEach<CelestialBodyComponent, MetadataComponent>((id, ref body, ref meta) =>
            {
                string name = meta.Name.ToString();
                // Unnamed bodies are neither indexed nor cached, so they can never be a parent
                // name for a later body or fleet.
                if (string.IsNullOrWhiteSpace(name)) return;
                bodyNames[id.Id] = name; // cache for fleet lookups below

                if (body.Type == CelestialType.Star) return;

                string? sysName = null;
                var bodyEntity = world.GetEntity(id);
                // The parent name comes only from bodyNames, which holds bodies already visited in
                // this pass; a parent visited later in the iteration leaves ParentName null.
                if (bodyEntity != null && bodyEntity.Has<OrbitComponent>())
                {
                    long parentEntityId = bodyEntity.Get<OrbitComponent>().Parent.Id;
                    if (bodyNames.TryGetValue(parentEntityId, out var cachedSys))
                        sysName = cachedSys;
                }

                // Any non-star type other than Moon, including gas giants and asteroids, is typed
                // "Planet"; only the icon separates gas giants and superjovians.
                string typeStr = body.Type == CelestialType.Moon ? "Moon" : "Planet";
                string icon = body.Type == CelestialType.GasGiant || body.Type == CelestialType.Superjovian
                    ? "🪐" : "🌍";

                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = typeStr,
                    ParentName = sysName,
                    ParentType = sysName != null ? "System" : null,
                    IconKey = icon,
                });
            });

            // Pass 3: Index fleets — add generic parent context based on fleet location.
            world.ForEach<FleetComponent>((id, ref fleet) =>
            {
                string name = fleet.Name.ToString();
                if (string.IsNullOrWhiteSpace(name)) return;

                string? parentName = null;
                // A positive system id that matches an indexed star wins; otherwise a positive
                // orbit body id that matches a named body is used, and with neither the fleet has
                // no parent.
                if (fleet.SystemEntityId > 0 && systemNames.TryGetValue(fleet.SystemEntityId, out var systemName))
                {
                    parentName = systemName;
                }
                else if (fleet.OrbitBodyId > 0 && bodyNames.TryGetValue(fleet.OrbitBodyId, out var bodyName))
                {
                    parentName = bodyName;
                }

                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = "Fleet",
                    ParentName = parentName,
                    ParentType = parentName != null ? "System" : null,
                    IconKey = "🚀",
                });
            });

            // Pass 4: Index active ship instances.
            world.ForEach<ShipInstance>((id, ref ship) =>
            {
                // Destroyed ships and unnamed ships are left out; ship entries carry no parent
                // fields.
                if (ship.Destroyed) return;
                string name = ship.ShipName.ToString();
                if (string.IsNullOrWhiteSpace(name)) return;

                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = "Ship",
                    IconKey = "🛸",
                });
            });

            // Pass 5: Index active leaders (commanders/governors).
            world.ForEach<LeaderComponent>((id, ref leader) =>
            {
                if (!leader.IsActive) return;

                // The name is resolved through the leaders query with an empty fallback, so a
                // leader whose name cannot be resolved is skipped by the check below.
                string name = LeadersUiQueries.ResolveEntityName(world, id, string.Empty);
                if (string.IsNullOrWhiteSpace(name)) return;

                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = "Leader",
                    ParentName = leader.Type.ToString(),
                    ParentType = "Role",
                    IconKey = "👤",
                });
            });

            // Pass 6: Index shipyards (prefer colony context when available).
            world.ForEach<Shipyard.Components.Shipyard, MetadataComponent>((id, ref yard, ref meta) =>
            {
                string name = meta.Name.ToString();
                // Shipyards are always indexed; an unnamed one gets a generated name, e.g. entity
                // 42 becomes "Shipyard 42".
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = $"Shipyard {id.Id}";
                }

                string? parentName = null;
                // The colony name is looked up only for a positive colony id that resolves to an
                // entity with metadata; otherwise ParentName stays null.
                if (yard.ColonyId.Id > 0)
                {
                    var colony = world.GetEntity(yard.ColonyId);
                    if (colony != null && colony.Has<MetadataComponent>())
                    {
                        parentName = colony.Get<MetadataComponent>().Name.ToString();
                    }
                }

                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = id.Id.ToString(),
                    Name = name,
                    Type = "Shipyard",
                    ParentName = parentName,
                    ParentType = parentName != null ? "Planet" : null,
                    IconKey = "🔧",
                });
            });

            // Static screen entries.
            var screens = new[]
            {
                ("colony_management", "Colony Summary", "🏠"),
                ("class_design", "Class Design", "📐"),
                ("component_designer", "Create Projects", "⚙️"),
                ("naval_organization", "Naval Organization", "⚑"),
                ("ordnance_designer", "Missile Design", "🚀"),
                ("ground_forces", "Ground Forces", "⚔"),
                ("leaders", "Commanders", "👥"),
                ("mineral_survey", "Mineral Search", "⛏"),
                ("system_viewer", "System View", "🔭"),
                ("galaxy_view", "Galaxy View", "🌌"),
                ("event_log", "Events Log", "📋"),
                ("combat_log", "Combat Log", "⚔"),
                ("naming_policy", "Naming Policy", "📝"),
                ("mod_manager", "Mod Manager", "📦"),
                ("settings", "Settings", "🔧"),
                ("server_console", "Admin Console", "⚙️"),
            };

            foreach (var (screenId, screenName, icon) in screens)
            {
                entries.Add(new CommandPaletteIndexEntry
                {
                    Id = screenId,
                    Name = screenName,
                    Type = "Screen",
                    IconKey = icon,
                });
            }

            // Entities come first in pass order and screens last; this exact order is what clients
            // receive until the cache is cleared.
            _cachedIndex = entries;
            return entries;
        }

        /// <summary>Handle CommandPalette.Toggle from the client.</summary>
        public void HandleToggle(IFeatureContext context, CommandContext ctx, object? _)
        {
            // Toggling is refused silently in menu, load and save views or when the connection has
            // no navigation snapshot; see IsAllowedPaletteContext.
            if (!IsAllowedPaletteContext(ctx))
                return;

            // Tell the client to show the palette overlay.
            context.Network.SendToConnection(ctx.ConnectionId, "CommandPalette.Toggle", null);

            // Also send the full index in case the client hasn't received it yet.
            InvalidateCache();
            // The cache is cleared first, so each toggle rebuilds from the current world rather
            // than resending the list built at connect time.
            SendFullIndex(ctx.ConnectionId);
        }

        /// <summary>
        /// Handle CommandPalette.Navigate from the client (entity or screen selection).
        /// Payload must contain: { entityId?: string, screenId?: string, openManagement?: boolean }
        /// </summary>
        public void HandleNavigateEntity(IFeatureContext context, CommandContext ctx, object? payload)
        {
            // A null payload does nothing; a payload that is neither a JSON object nor a JSON
            // string ends up with no ids and also does nothing.
            if (payload == null) return;

            try
            {
                string? entityIdStr = null;
                string? screenId = null;
                bool openManagement = false;

                if (payload is JsonElement el)
                {
                    if (el.ValueKind == JsonValueKind.Object)
                    {
                        // camelCase keys are checked before snake_case ones, so if both are
                        // present the camelCase value wins.
                        if (el.TryGetProperty("entityId", out var idJe))
                            entityIdStr = idJe.ToString();
                        else if (el.TryGetProperty("entity_id", out var idSnakeJe))
                            entityIdStr = idSnakeJe.ToString();

                        if (el.TryGetProperty("screenId", out var screenJe))
                            screenId = screenJe.ToString();
                        else if (el.TryGetProperty("screen_id", out var screenSnakeJe))
                            screenId = screenSnakeJe.ToString();

                        if (el.TryGetProperty("openManagement", out var openMgmtJe))
                            openManagement = TryParseBoolean(openMgmtJe);
                        else if (el.TryGetProperty("open_management", out var openMgmtSnakeJe))
                            openManagement = TryParseBoolean(openMgmtSnakeJe);
                    }
                    else if (el.ValueKind == JsonValueKind.String)
                    {
                        // A bare JSON string is treated as an entity id, though it still reaches
                        // the screen fallback below if it is not one.
                        entityIdStr = el.GetString();
                    }
                }

                // Handle screen selection
                if (!string.IsNullOrWhiteSpace(screenId))
                {
                    // A screen id takes precedence: when both screenId and entityId are present,
                    // the entity id is ignored.
                    NavigateToScreen(context, ctx, screenId);
                    return;
                }

                // Handle entity selection
                if (!string.IsNullOrWhiteSpace(entityIdStr))
                {
                    if (long.TryParse(entityIdStr, out var rawId))
                    {
                        // The parsed number is wrapped with 0 as the second constructor argument
                        // before the world lookup.
                        var entityId = new EntityId(rawId, 0);
                        var entity = context.World.GetEntity(entityId);
                        if (entity != null)
                        {
                            NavigateToEntity(context, ctx, entity, openManagement);
                            return;
                        }
                    }

                    // Reached when the id is not a number or names no entity, so "settings" sent
                    // as entityId still opens settings, while an unknown "12345" becomes a screen
                    // id for the default branch of NavigateToScreen.
                    NavigateToScreen(context, ctx, entityIdStr);
                }
            }
            catch (Exception ex)
            {
                // Failures from any navigation step are logged as a warning and not rethrown, so
                // the client receives no error reply.
                context.Logger.Warn("CommandPalette", $"Navigate entity failed: {ex.Message}");
            }
        }

        private static bool TryParseBoolean(JsonElement element)
        {
            // Case-insensitive strings such as "TRUE" parse; numbers like 1, null and unparsable
            // strings all give false.
            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(element.GetString(), out var b) => b,
                _ => false,
            };
        }

        /// <summary>
        /// Branches are tried in a fixed order (fleet, ship, celestial body, leader, shipyard), so
        /// an entity with several of these components takes the first matching branch; anything
        /// else lands on the default world view.
        /// </summary>
        private static void NavigateToEntity(
            IFeatureContext context,
            CommandContext ctx,
            IEntityRef entity,
            bool openManagement)
        {
            if (entity.Has<FleetComponent>())
            {
                // openManagement opens the naval organization screen at the fleet; otherwise the
                // map is centred on it.
                if (openManagement)
                {
                    NavalOrganizationUiFeature.OpenFleetAtEntity(context, ctx.ConnectionId, entity.Id);
                    return;
                }

                NavigateToFleetFocus(context, ctx, entity.Id);
                return;
            }

            if (entity.Has<ShipInstance>())
            {
                // A ship is shown through its fleet; a ship with no fleet reference, or a
                // non-positive one, just opens the default world view.
                var fleetId = ResolveShipFleetId(entity);
                if (fleetId == EntityId.Invalid)
                {
                    StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                    return;
                }

                if (openManagement)
                {
                    // The ship's own id is passed beside its fleet so the organization screen can
                    // open at that ship inside the fleet.
                    NavalOrganizationUiFeature.OpenFleetAtEntity(context, ctx.ConnectionId, fleetId, entity.Id);
                    return;
                }

                NavigateToFleetFocus(context, ctx, fleetId);
                return;
            }

            if (entity.Has<CelestialBodyComponent>())
            {
                var celestial = entity.Get<CelestialBodyComponent>();
                if (celestial.Type == CelestialType.Star)
                {
                    // A companion star shares its primary's system: the system id becomes the
                    // orbit parent's id, while the companion's own id is kept in SelectedStarId; a
                    // primary star uses its own id and SelectedStarId 0.
                    bool isCompanionStar = SystemViewerController.IsCompanionStarPublic(context.World, entity.Id);
                    long resolvedSystemId = entity.Id.Id;
                    if (isCompanionStar && entity.Has<OrbitComponent>())
                    {
                        var parentId = entity.Get<OrbitComponent>().Parent;
                        if (parentId != EntityId.Invalid)
                            resolvedSystemId = parentId.Id;
                    }

                    // The per-connection viewer state is updated before any message is sent, so
                    // both the opened viewer and the map branch read the new system.
                    var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
                    state.SelectedSystemId = resolvedSystemId;
                    state.SelectedBodyId = EntityId.Invalid;
                    state.SelectedStarId = isCompanionStar ? entity.Id.Id : 0;

                    // These shared statics are set to the same system id, and the body info panel
                    // is cleared since no body is selected.
                    SystemViewContext.CurrentViewedSystemId = resolvedSystemId;
                    SystemViewContext.ReplicationSystemFilterId = resolvedSystemId;
                    SystemViewDisplayFeature.ClearBodyInfo(context, ctx.ConnectionId);

                    if (openManagement)
                    {
                        SystemViewerFeature.OpenSystemViewer(context, ctx.ConnectionId);
                        return;
                    }

                    // From any other screen the map is opened, as for a body or a fleet, so the
                    // system change and centring below are seen.
                    if (!state.IsOpen)
                    {
                        StaticScreenNavigator.ClearState(ctx.ConnectionId);
                        StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                    }

                    context.Network.SendToConnection(
                        ctx.ConnectionId,
                        "SystemView.SystemChanged",
                        new { systemId = state.SelectedSystemId });

                    // Without visuals the map is centred on (0, 0); the null entity id with kind
                    // "system_overview" frames the system rather than a single body.
                    double x = 0, y = 0;
                    if (entity.Has<SystemViewVisualsComponent>())
                    {
                        var visuals = entity.Get<SystemViewVisualsComponent>();
                        x = visuals.WorldXAu;
                        y = visuals.WorldYAu;
                    }

                    context.Network.SendToConnection(
                        ctx.ConnectionId,
                        "SystemView.CenterOn",
                        new
                        {
                            x,
                            y,
                            entityId = (long?)null,
                            kind = "system_overview",
                        });

                    // With the viewer already open it is reloaded and SystemChanged is sent a
                    // second time after the reload.
                    if (state.IsOpen)
                    {
                        SystemViewerFeature.Ui?.ReloadSystemViewer(context, ctx.ConnectionId);
                        context.Network.SendToConnection(
                            ctx.ConnectionId,
                            "SystemView.SystemChanged",
                            new { systemId = state.SelectedSystemId });
                    }

                    return;
                }

                // Only bodies that carry a colony open colony management; other bodies, or any
                // body without openManagement, go to map navigation.
                if (openManagement && entity.Has<ColonyComponent>())
                {
                    CoreFeature.OpenColonyAtEntity(context, ctx, entity.Id);
                    return;
                }

                NavigateToCelestialBody(context, ctx, entity.Id);
                return;
            }

            if (entity.Has<LeaderComponent>())
            {
                LeadersUiFeature.OpenLeaderAtEntity(context, ctx.ConnectionId, entity.Id);
                return;
            }

            if (entity.Has<Shipyard.Components.Shipyard>())
            {
                var yard = entity.Get<Shipyard.Components.Shipyard>();
                // A shipyard with a colony behaves like selecting that colony's body; without one,
                // management opens the general colony screen and plain selection shows the default
                // world view.
                if (yard.ColonyId != EntityId.Invalid)
                {
                    if (openManagement)
                    {
                        CoreFeature.OpenColonyAtEntity(context, ctx, yard.ColonyId);
                        return;
                    }

                    NavigateToCelestialBody(context, ctx, yard.ColonyId);
                    return;
                }

                if (openManagement)
                {
                    CoreFeature.OpenColonyManagement(context, ctx);
                    return;
                }

                StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                return;
            }

            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
        }

        private static void NavigateToScreen(IFeatureContext context, CommandContext ctx, string screenId)
        {
            // Matching ignores case and surrounding spaces, e.g. " Settings " becomes "settings";
            // a null id becomes "" and reaches the default branch.
            var normalized = (screenId ?? string.Empty).Trim().ToLowerInvariant();

            switch (normalized)
            {
                case "colony_management":
                    CoreFeature.OpenColonyManagement(context, ctx);
                    break;

                case "naval_organization":
                    NavalOrganizationUiFeature.OpenNavalOrganization(context, ctx.ConnectionId);
                    break;

                case "leaders":
                    LeadersUiFeature.OpenLeaders(context, ctx.ConnectionId);
                    break;

                case "class_design":
                    ClassDesignUiFeature.OpenClassDesign(context, ctx.ConnectionId);
                    break;

                case "component_designer":
                    ComponentDesignerUiFeature.OpenDesigner(context, ctx.ConnectionId);
                    break;

                case "naming_policy":
                    NamingPolicyUiFeature.OpenNamingPolicy(context, ctx.ConnectionId);
                    break;

                case "system_viewer":
                // Both spellings open the same viewer.
                case "system_view":
                    SystemViewerFeature.OpenSystemViewer(context, ctx.ConnectionId);
                    break;

                case "galaxy_view":
                    // The screen left is marked closed, so its toggle opens it again afterwards.
                    StaticScreenNavigator.ClearState(ctx.ConnectionId);
                    // The replication filter is reset to 0 here, where star selection sets it to a
                    // system id.
                    SystemViewContext.ReplicationSystemFilterId = 0;
                    context.Navigation.NavigateTo(ctx.ConnectionId, "galaxy_view", ViewType.World);
                    break;

                case "mineral_survey":
                    MineralSurveyFeature.OpenMineralSurvey(context, ctx.ConnectionId);
                    break;

                case "ordnance_designer":
                    OrdnanceDesignerUiFeature.OpenOrdnanceDesigner(context, ctx.ConnectionId);
                    break;

                case "ground_forces":
                    GroundCombatFeature.OpenGroundForces(context, ctx.ConnectionId);
                    break;

                case "event_log":
                    EventLogFeature.OpenEventLog(context, ctx);
                    break;

                case "combat_log":
                    CombatFeature.OpenCombatLog(context, ctx.ConnectionId);
                    break;

                case "mod_manager":
                    ModManagerFeature.OpenModManager(context, ctx.ConnectionId);
                    break;

                case "settings":
                    SettingsFeature.OpenSettingsScreen(context, ctx);
                    break;

                case "server_console":
                    ServerConsoleFeature.OpenServerConsole(context, ctx);
                    break;

                default:
                    // Unknown ids are passed on as a Screen navigation using the normalized text,
                    // so a mistyped id produces a navigation request rather than an error.
                    context.Navigation.NavigateTo(ctx.ConnectionId, normalized, ViewType.Screen);
                    break;
            }
        }

        private static void NavigateToCelestialBody(IFeatureContext context, CommandContext ctx, EntityId bodyId)
        {
            // An invalid id does nothing at all, leaving the current view as it is.
            if (bodyId == EntityId.Invalid)
                return;

            // A body of another system switches the view to that system first, as
            // SystemViewBodyNavigation.GotoBody does, so the map is not centred on empty space.
            SystemViewContext.SwitchViewedSystem(context, ctx.ConnectionId,
                Torlavan4X.Core.Features.Sensors.Systems.DetectionSupport.ResolveBodySystemId(context.World, bodyId));

            // Clearing screen state, showing the world view and selecting the body happen after
            // the system switch, so the selection applies in the body's own system.
            StaticScreenNavigator.ClearState(ctx.ConnectionId);
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            SystemViewDisplayFeature.SelectBody(context, ctx.ConnectionId, bodyId);

            var bodyEntity = context.World.GetEntity(bodyId);
            // A body without visuals stays selected but the camera is not moved.
            if (bodyEntity == null || !bodyEntity.Has<SystemViewVisualsComponent>())
                return;

            var visuals = bodyEntity.Get<SystemViewVisualsComponent>();
            context.Network.SendToConnection(
                ctx.ConnectionId,
                "SystemView.CenterOn",
                new
                {
                    x = visuals.WorldXAu,
                    y = visuals.WorldYAu,
                    entityId = bodyId.Id,
                    kind = "body",
                    reason = "body_focus",
                });
        }

        private static EntityId ResolveShipFleetId(IEntityRef entity)
        {
            // A missing fleet reference and a non-positive fleet id both map to EntityId.Invalid,
            // which callers treat as "no fleet".
            if (!entity.Has<ShipFleetRef>())
                return EntityId.Invalid;

            var fleetRef = entity.Get<ShipFleetRef>();
            if (fleetRef.FleetEntityId <= 0)
                return EntityId.Invalid;

            return new EntityId(fleetRef.FleetEntityId);
        }

        private static void NavigateToFleetFocus(IFeatureContext context, CommandContext ctx, EntityId fleetId)
        {
            // An invalid fleet id does nothing, though callers in this class check for it before
            // calling.
            if (fleetId == EntityId.Invalid)
                return;

            if (!NavalOrganizationReadModel.TryResolveMapFocus(
                    context.World,
                    new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetId),
                    out var focus))
            {
                // If the read model cannot place the fleet on the map, only the default world view
                // is shown and no centring message is sent.
                StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
                return;
            }

            // A fleet in another system switches the view to that system first, as
            // SystemViewFleetNavigation.GotoFleet does.
            SystemViewContext.SwitchViewedSystem(context, ctx.ConnectionId, focus.SystemId.Id);

            StaticScreenNavigator.ClearState(ctx.ConnectionId);
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            // The centre point and entity id come from the resolved focus, not from the id passed
            // in.
            context.Network.SendToConnection(
                ctx.ConnectionId,
                "SystemView.CenterOn",
                new
                {
                    x = focus.WorldX,
                    y = focus.WorldY,
                    entityId = focus.FleetId.Id,
                    kind = "fleet",
                    reason = "fleet_focus",
                });
        }

        /// <summary>Handle CommandPalette.RequestFullIndex from the client.</summary>
        public void HandleRequestFullIndex(IFeatureContext context, CommandContext ctx, object? _)
        {
            // Always rebuilds, so an explicit request reflects the current world even when a
            // cached list exists.
            InvalidateCache();
            SendFullIndex(ctx.ConnectionId);
        }

        /// <summary>Send command schemas to a newly connected player.</summary>
        public void SendSchemas(string connectionId)
        {
            var schemas = BuildSchemas();
            // Schemas are rebuilt on every call; unlike the index they are not cached.
            _context.Network.SendToConnection(connectionId, "CommandPalette.Schemas", schemas);
        }

        /// <summary>Load command schemas from the data registry and map them to payloads.</summary>
        private List<CommandPaletteSchemaPayload> BuildSchemas()
        {
            var schemaRegistry = _context.Registry.Get<CommandPaletteSchema>();
            // Any registry schema at all replaces the built-in one entirely; the two are never
            // merged.
            var schemas = schemaRegistry.GetAll().ToList();

            // If no data-loaded schemas, fall back to defaults so the palette still works
            if (schemas.Count > 0)
            {
                return schemas.Select(MapSchemaToPayload).ToList();
            }

            // Fallback: built-in fleet order schema
            return new List<CommandPaletteSchemaPayload>
            {
                new()
                {
                    // The five parameters run fleet, destination, action, item, amount; item and
                    // amount are optional and carry conditions on action flags, matching the
                    // option keys HandleRequestOptions answers.
                    Id = "fleet.order",
                    Name = "Fleet Order",
                    TriggerType = "Fleet",
                    Parameters = new List<SchemaParameterPayload>
                    {
                        new()
                        {
                            Key = "fleet",
                            Label = "Fleet",
                            Source = "entity",
                            Required = true,
                            FilterType = "Fleet",
                        },
                        new()
                        {
                            Key = "destination",
                            Label = "Destination",
                            Source = "destinations",
                            Required = true,
                        },
                        new()
                        {
                            Key = "action",
                            Label = "Action",
                            Source = "actions",
                            Required = true,
                        },
                        new()
                        {
                            Key = "item",
                            Label = "Item",
                            Source = "items",
                            Required = false,
                            Condition = "action.needsItem",
                        },
                        new()
                        {
                            Key = "amount",
                            Label = "Amount",
                            Source = "numeric",
                            Required = false,
                            Condition = "action.needsQuantity",
                        },
                    },
                },
            };
        }

        private static CommandPaletteSchemaPayload MapSchemaToPayload(CommandPaletteSchema schema)
        {
            return new CommandPaletteSchemaPayload
            {
                // Strip the namespace prefix ("torlavan4x:fleet.order" → "fleet.order")
                Id = schema.Id.Contains(':') ? schema.Id[(schema.Id.IndexOf(':') + 1)..] : schema.Id,
                Name = schema.Name,
                TriggerType = schema.TriggerType,
                Parameters = schema.Parameters.Select(p => new SchemaParameterPayload
                {
                    Key = p.Key,
                    Label = p.Label,
                    Source = p.Source,
                    Required = p.Required,
                    Condition = p.Condition,
                    FilterType = p.FilterType,
                }).ToList(),
                ReplaceCommand = schema.ReplaceCommand,
                QueueCommand = schema.QueueCommand,
            };
        }

        /// <summary>Handle CommandPalette.RequestOptions from the client — resolve dynamic options for a parameter.</summary>
        public void HandleRequestOptions(IFeatureContext context, CommandContext ctx, object? payload)
        {
            // Anything but a JSON object, or one without a parameter key, is dropped with no
            // reply.
            if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;

            // Here snake_case is tried before camelCase, the reverse of HandleNavigateEntity.
            var parameterKey = GetStringProperty(el, "parameter_key") ?? GetStringProperty(el, "parameterKey");
            if (string.IsNullOrEmpty(parameterKey)) return;

            var world = context.World;

            List<CommandPaletteOption> options;
            switch (parameterKey)
            {
                case "destination":
                {
                    var fleetId = ParseEntityId(GetStringProperty(el, "fleet_id") ?? GetStringProperty(el, "fleetId"));
                    // The race comes from the chosen fleet; an unknown or non-fleet id gives an
                    // invalid race id to the flow service.
                    var raceId = ResolveRaceId(world, fleetId);
                    options = CommandPaletteFlowService.GetDestinations(world, fleetId, raceId);
                    break;
                }
                case "action":
                {
                    var destinationId = ParseEntityId(GetStringProperty(el, "destination_id") ?? GetStringProperty(el, "destinationId"));
                    var destinationType = NavalOrganizationService.ResolveDestinationType(world, destinationId);
                    // When the destination type cannot be resolved, actions for a system body are
                    // offered.
                    options = CommandPaletteFlowService.GetActions(destinationType ?? DestinationType.SystemBody);
                    break;
                }
                case "item":
                {
                    var fleetId = ParseEntityId(GetStringProperty(el, "fleet_id") ?? GetStringProperty(el, "fleetId"));
                    var destinationId = ParseEntityId(GetStringProperty(el, "destination_id") ?? GetStringProperty(el, "destinationId"));
                    // The first key present is used even if its value is not a number, in which
                    // case TryParse leaves actionType at 0.
                    int.TryParse(
                        GetStringProperty(el, "action_id")
                        ?? GetStringProperty(el, "actionId")
                        ?? GetStringProperty(el, "action_type")
                        ?? GetStringProperty(el, "actionType")
                        ?? "0",
                        out var actionType);
                    options = CommandPaletteFlowService.GetItems(world, fleetId, destinationId, actionType, context.Registry);
                    break;
                }
                case "technology":
                {
                    var scientistId = ParseEntityId(GetStringProperty(el, "scientist_id") ?? GetStringProperty(el, "scientistId"));
                    options = CommandPaletteFlowService.GetResearchProjects(world, scientistId);
                    break;
                }
                // Unknown parameter keys still get a reply, with an empty option list.
                default:
                    options = new List<CommandPaletteOption>();
                    break;
            }

            var response = new CommandPaletteOptionsPayload
            {
                ParameterKey = parameterKey,
                Options = options,
            };

            // The reply echoes the requested key so the client can match options to the parameter
            // it asked about.
            context.Network.SendToConnection(ctx.ConnectionId, "CommandPalette.Options", response);
        }

        /// <summary>
        /// Handle CommandPalette.FleetOrder.Replace from the client.
        /// Payload: { fleet_id, destination_id, action_type, item_type?, amount? }
        /// </summary>
        public void HandleFleetOrderReplace(IFeatureContext context, CommandContext ctx, object? payload)
        {
            HandleFleetOrder(context, ctx, payload, replaceOrders: true);
        }

        /// <summary>
        /// Handle CommandPalette.FleetOrder.Queue from the client.
        /// Payload: { fleet_id, destination_id, action_type, item_type?, amount? }
        /// </summary>
        public void HandleFleetOrderQueue(IFeatureContext context, CommandContext ctx, object? payload)
        {
            HandleFleetOrder(context, ctx, payload, replaceOrders: false);
        }

        private static void HandleFleetOrder(IFeatureContext context, CommandContext ctx, object? payload, bool replaceOrders)
        {
            // Non-object payloads are ignored without any reply.
            if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;

            var fleetId = ParseEntityId(GetStringProperty(el, "fleet_id") ?? GetStringProperty(el, "fleetId"));
            var destinationId = ParseEntityId(GetStringProperty(el, "destination_id") ?? GetStringProperty(el, "destinationId"));
            // Key lookup stops at the first property present, so
            // {"action_id":"x","action_type":"3"} yields 0, not 3.
            int actionType = int.TryParse(
                    GetStringProperty(el, "action_id")
                    ?? GetStringProperty(el, "actionId")
                    ?? GetStringProperty(el, "action_type")
                    ?? GetStringProperty(el, "actionType")
                    ?? "0",
                    out var at) ? at : 0;
            // The item stays a string and may be null when none of the four keys is present.
            var itemType = GetStringProperty(el, "item_id") ?? GetStringProperty(el, "itemId") ?? GetStringProperty(el, "item_type") ?? GetStringProperty(el, "itemType");
            // The amount is parsed with the invariant culture; a missing key, "quantity" absent
            // too, or non-integer text gives 0.
            var amount = int.TryParse(
                    GetStringProperty(el, "amount") ?? GetStringProperty(el, "quantity") ?? "0",
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var amt) ? amt : 0;

            var world = context.World;
            // replaceOrders is the only difference between the Replace and Queue handlers; whether
            // existing orders are replaced or appended is decided inside the flow service.
            var result = CommandPaletteFlowService.ExecuteFleetOrder(world, fleetId, destinationId, actionType, itemType, amount, replaceOrders, context.Registry);
            // A failed order returns quietly: no refresh and no message to the client.
            if (!result.Success)
            {
                return;
            }

            // Refresh the naval organization view.
            NavalOrganizationController.RefreshView(context, ctx.ConnectionId);
        }

        /// <summary>
        /// Handle CommandPalette.Research.Assign from the client.
        /// Payload: { scientist_id, technology_id }
        /// </summary>
        public void HandleResearchAssign(IFeatureContext context, CommandContext ctx, object? payload)
        {
            // Non-object payloads are ignored; both ids are parsed the same way as elsewhere and
            // may be invalid.
            if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;

            var scientistId = ParseEntityId(GetStringProperty(el, "scientist_id") ?? GetStringProperty(el, "scientistId"));
            var techId = ParseEntityId(GetStringProperty(el, "technology_id") ?? GetStringProperty(el, "technologyId"));

            var world = context.World;
            // The result is not examined and nothing is sent back to the client.
            CommandPaletteFlowService.ExecuteResearchAssignment(world, scientistId, techId, context.Registry);
        }

        // ------- Command resolution helpers -------

        private static EntityId ResolveRaceId(IWorld world, EntityId fleetId)
        {
            // Returns the fleet's race id wrapped as an EntityId; an unknown id or a non-fleet
            // entity gives EntityId.Invalid.
            var entity = world.GetEntity(fleetId);
            if (entity != null && entity.Has<FleetComponent>())
            {
                var fleet = entity.Get<FleetComponent>();
                return new EntityId(fleet.RaceEntityId);
            }

            return EntityId.Invalid;
        }

        private static EntityId ParseEntityId(string? value)
        {
            // Null, empty or non-numeric text gives EntityId.Invalid; "42" gives EntityId(42).
            if (string.IsNullOrEmpty(value) || !long.TryParse(value, out var id))
                return EntityId.Invalid;
            return new EntityId(id);
        }

        private static string? GetStringProperty(JsonElement el, string propertyName)
        {
            // Because ToString is used, a JSON number such as 7 comes back as "7", so ids and
            // amounts may be sent as numbers or strings; a present property always ends the
            // caller's ?? chain.
            if (!el.TryGetProperty(propertyName, out var prop))
                return null;
            return prop.ToString();
        }

        private static bool IsAllowedPaletteContext(CommandContext ctx)
        {
            // Without a navigation service or a snapshot for this connection the palette is
            // refused.
            if (ctx.Services.GetService(typeof(INavigationState)) is not INavigationState navigationState)
                return false;

            if (!navigationState.GetSnapshots().TryGetValue(ctx.ConnectionId, out var snapshot))
                return false;

            // A blank view id also refuses; the view id is trimmed before comparison.
            var viewId = (snapshot.ViewId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(viewId))
                return false;

            // Only these three views are blocked, compared without case, so "Main_Menu" is refused
            // while any other non-blank view is allowed.
            return !string.Equals(viewId, "main_menu", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(viewId, "load_game_browser", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(viewId, "save_game_dialog", StringComparison.OrdinalIgnoreCase);
        }
    }
}
