/*
 * Registers the event log as a feature. On enable it loads event type definitions, builds an
 * EventLogRuntime and publishes it through a static pointer. It also adds a shell bar entry, hooks
 * hot reload, player disconnect and save-load notifications, and registers EventStreamFlushSystem.
 * When an external event ingress service exists, it starts a bridge into the runtime's world.
 * Static members reach whichever runtime was enabled last and return empty or throwaway values
 * when there is none. Player commands go through this instance's runtime to its screen, filter,
 * preference and navigation workflows, and OnDisable removes the hooks before disposing the
 * runtime.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Events;
using Torlavan.Api.External;
using Torlavan.Api.Network;
using Torlavan.Api.Modding;
using Torlavan.Api.Serialization;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.EventLog.Systems;
using Torlavan4X.Core.Features.EventLog.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features._Shared;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using System.Globalization;

namespace Torlavan4X.Core.Features.EventLog
{
    [Feature("torlavan4x.core.event_log")]
    [FeatureDependency(typeof(CoreFeature))]
    public sealed class EventLogFeature : IFeature
    {
        /// <summary>
        /// Caps the rows published to one connection. CopyRowToClipboard in the filter workflow
        /// takes the last MaxRowsPerConnection filtered entries when it rebuilds row ids, so
        /// changing this value changes which rows can be copied.
        /// </summary>
        internal const int MaxRowsPerConnection = 500;
        internal const int InitialRowsRefreshDelayMs = 100;
        internal const string DefaultEventLogBackgroundColor = "#0b0d16";
        internal const string DefaultEventLogTextColor = "#e2e6f0";

        /// <summary>
        /// Shared by every instance. It points at the runtime of the most recently enabled feature
        /// and backs all the static accessors below; it is null before any enable and after the
        /// matching disable.
        /// </summary>
        private static EventLogRuntime? _currentRuntime;
        /// <summary>
        /// Runtime owned by this instance. The command handlers use it rather than _currentRuntime,
        /// so they do nothing once this instance is disabled.
        /// </summary>
        private EventLogRuntime? _runtime;
        /// <summary>
        /// The bus, network service and save manager are kept so that OnDisable can detach its
        /// handlers from the same objects they were attached to.
        /// </summary>
        private IEventBus? _eventBus;
        private INetworkService? _networkService;
        private ISaveGameManager? _saveGameManager;
        private ExternalEventLogBridge? _externalBridge;

        // ==================== Static accessors ====================

        public static EventLogSystem? System => _currentRuntime?.System;
        public static EventLogState? State => _currentRuntime?.State;
        /// <summary>
        /// With no runtime this returns CompatibilityDefinitions, a static dictionary that starts
        /// empty and is cleared by ResetForTests, so lookups miss instead of meeting null.
        /// </summary>
        public static Dictionary<int, EventTypeDefinition> EventTypeDefinitions => _currentRuntime?.Definitions ?? CompatibilityDefinitions;
        private static readonly Dictionary<int, EventTypeDefinition> CompatibilityDefinitions = new();

        internal static void FlushPendingEvents() => _currentRuntime?.FlushPendingEvents();

        internal static void ClearLog() => _currentRuntime?.ClearLog();

        /// <summary>
        /// Without a runtime, each call returns a new state attached to nothing, so changes made to
        /// it are lost. GetOrCreatePlayerPreferenceState below behaves the same way.
        /// </summary>
        internal static EventLogConnectionState GetOrCreateConnectionState(string connectionId) =>
            _currentRuntime?.GetOrCreateConnectionState(connectionId) ?? new EventLogConnectionState();

        internal static EventLogPlayerPreferenceState GetOrCreatePlayerPreferenceState(string playerId) =>
            _currentRuntime?.GetOrCreatePlayerPreferenceState(playerId) ?? new EventLogPlayerPreferenceState();

        // ==================== Lifecycle ====================

        public void OnEnable(IFeatureContext context)
        {
            _eventBus = context.Events;
            _networkService = context.Network;
            // Definitions are loaded first because the runtime takes them in its constructor. The
            // runtime is stored in _currentRuntime before Start, so the static accessors already
            // reach it while Start runs.
            _runtime = new EventLogRuntime(context, LoadEventTypes(context));
            _currentRuntime = _runtime;
            _runtime.Start();

            // The bar entry names the core.toggle_event_log command, the id that ToggleEventLog
            // below is registered for.
            context.Shell.Register(new ShellEntry(
                "event_log",
                ShellSurface.Bar,
                "Events Log",
                Icon.Font("📋"),
                "core.toggle_event_log",
                SortOrder: 1000));

            // OnDisable removes exactly these three handlers, so any handler added here needs a
            // matching removal there, or it keeps the disposed runtime alive and callable.
            context.Events.Subscribe<HotReloadEvent>(_runtime.HandleHotReload);
            context.Network.PlayerDisconnected += _runtime.OnPlayerDisconnected;
            // Saves do not hold the log, so a loaded save starts with an empty one.
            _saveGameManager = (context as IFeatureServiceContext)?.Services?.GetService(typeof(ISaveGameManager)) as ISaveGameManager;
            // The save manager is found only when the context also implements
            // IFeatureServiceContext and offers the service; otherwise load notifications are
            // never hooked.
            if (_saveGameManager != null)
                _saveGameManager.LoadCompleted += _runtime.OnLoadCompleted;
            context.RegisterSystem(new EventStreamFlushSystem());

            // The bridge is optional: with no ingress service it is never created, and OnDisable's
            // dispose does nothing. When created, it is given the runtime's World.
            var ingress = (context as IFeatureServiceContext)?.Services?.GetService(typeof(IExternalEventIngress)) as IExternalEventIngress;
            if (ingress != null)
            {
                _externalBridge = new ExternalEventLogBridge(context.Events, ingress, context.Logger, _runtime.World);
                _externalBridge.Start();
            }

            context.Logger.Debug("EventLog", $"EventLogFeature enabled with {_runtime.Definitions.Count} event type definitions.");
        }

        public void OnDisable()
        {
            // The bridge is disposed first, while the runtime whose world it was given is still
            // alive.
            _externalBridge?.Dispose();
            _externalBridge = null;

            // Each removal is guarded, so a second OnDisable, or one with no OnEnable before it,
            // only resets fields. The same delegate targets used in OnEnable are removed.
            if (_runtime != null && _eventBus != null)
                _eventBus.Unsubscribe<HotReloadEvent>(_runtime.HandleHotReload);

            if (_runtime != null && _networkService != null)
                _networkService.PlayerDisconnected -= _runtime.OnPlayerDisconnected;

            if (_runtime != null && _saveGameManager != null)
                _saveGameManager.LoadCompleted -= _runtime.OnLoadCompleted;

            _runtime?.Dispose();
            // The shared pointer is cleared only if it still names this instance's runtime, so
            // disabling an older instance does not detach the runtime of a newer one from the
            // static accessors.
            if (ReferenceEquals(_currentRuntime, _runtime))
                _currentRuntime = null;
            _runtime = null;
            _networkService = null;
            _saveGameManager = null;
            _eventBus = null;
        }

        internal static void MarkClosed(string connectionId) => _currentRuntime?.MarkClosed(connectionId);

        /// <summary>
        /// Game time counts seconds from 1 January of the game's starting year, as the HUD does; for
        /// example 90061 seconds in a game started in 2050 formats as "2050-01-02 01:01". Invariant
        /// culture keeps the text the same on every machine.
        /// </summary>
        public static string FormatGameTime(IWorld world, double timestamp)
        {
            var addedDate = GameTimeHelper.SecondsToDateTime(world, timestamp);
            return addedDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the live runtime's projector. Without a runtime, a new projector over
        /// EventTypeDefinitions (then the compatibility dictionary) is built on every call.
        /// </summary>
        internal static Dictionary<string, object> BuildEventRowDictionary(
            Torlavan4X.Core.Features.EventLog.Systems.EventLogEntryDto entry,
            int index,
            HashSet<int> hiddenTypes,
            IWorld world) => (_currentRuntime?.RowProjector ?? new EventLogRowProjector(EventTypeDefinitions)).BuildEventRowDictionary(entry, index, hiddenTypes, world);

        internal static void SendRowsToConnection(string connectionId, List<Torlavan4X.Core.Features.EventLog.Systems.EventLogEntryDto> entries) =>
            _currentRuntime?.Publisher.SendRowsToConnection(connectionId, entries);

        internal static void AppendRowsToConnection(
            string connectionId,
            IReadOnlyList<Torlavan4X.Core.Features.EventLog.Systems.EventLogEntryDto> entries) => _currentRuntime?.Publisher.AppendRowsToConnection(connectionId, entries);

        /// <summary>
        /// Returns false without a runtime, so callers treat every entry as not matching.
        /// </summary>
        internal static bool MatchesConnectionFilters(string connectionId, Torlavan4X.Core.Features.EventLog.Systems.EventLogEntryDto entry) =>
            _currentRuntime?.MatchesConnectionFilters(connectionId, entry) ?? false;

        /// <summary>
        /// Returns an empty array without a runtime.
        /// </summary>
        internal static IReadOnlyList<string> GetOpenConnectionsSnapshot() =>
            _currentRuntime?.GetOpenConnectionsSnapshot() ?? Array.Empty<string>();

        internal static void ClearConnectionState(string connectionId) => _currentRuntime?.Publisher.ClearConnectionState(connectionId, true);

        internal static void OpenEventLog(IFeatureContext context, CommandContext ctx) =>
            _currentRuntime?.ScreenWorkflow.OpenEventLog(context, ctx);

        /// <summary>
        /// Every ModCommand handler below requires the Player role and forwards to a workflow on
        /// this instance's _runtime. The ?. makes each one a silent no-op while the feature is
        /// disabled.
        /// </summary>
        [ModCommand("core.toggle_event_log", PlayerRole.Player)]
        private void ToggleEventLog(IFeatureContext context, CommandContext ctx, object? _) =>
            _runtime?.ScreenWorkflow.ToggleEventLog(context, ctx);

        [ModCommand("core.event_log.request_history", PlayerRole.Player)]
        private void RequestHistory(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.ScreenWorkflow.RequestHistory(ctx.ConnectionId);

        [ModCommand("core.event_log.set_filter", PlayerRole.Player)]
        private void SetFilter(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.SetFilter(ctx, payload);

        [ModCommand("core.event_log.search_input", PlayerRole.Player)]
        private void SearchInput(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.SearchInput(ctx, payload);

        [ModCommand("core.event_log.select_row", PlayerRole.Player)]
        private void SelectRow(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.SelectRow(ctx, payload);

        [ModCommand("core.event_log.open_color_picker", PlayerRole.Player)]
        private void OpenColorPicker(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.OpenColorPicker(ctx, payload);

        [ModCommand("core.event_log.close_color_picker", PlayerRole.Player)]
        private void CloseColorPicker(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.CloseColorPicker(ctx);

        [ModCommand("core.event_log.set_color_draft", PlayerRole.Player)]
        private void SetColorDraft(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.SetColorDraft(ctx, payload);

        [ModCommand("core.event_log.apply_color_picker", PlayerRole.Player)]
        private void ApplyColorPicker(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.ApplyColorPicker(ctx);

        [ModCommand("core.event_log.search", PlayerRole.Player)]
        private void SearchEvents(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.SearchEvents(ctx, payload);

        [ModCommand("core.event_log.clear_search", PlayerRole.Player)]
        private void ClearSearch(IFeatureContext context, CommandContext ctx, object? _) =>
            _runtime?.FilterWorkflow.ClearSearch(ctx);

        [ModCommand("core.event_log.copy_row_clipboard", PlayerRole.Player)]
        private void CopyRowToClipboard(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.CopyRowToClipboard(ctx, payload);

        [ModCommand("core.event_log.navigate", PlayerRole.Player)]
        private void Navigate(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.NavigationWorkflow.Navigate(context, ctx, payload);

        [ModCommand("core.event_log.hide_type", PlayerRole.Player)]
        private void HideType(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.HideType(ctx, payload);

        [ModCommand("core.event_log.show_type", PlayerRole.Player)]
        private void ShowType(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.ShowType(ctx, payload);

        [ModCommand("core.event_log.toggle_show_hidden", PlayerRole.Player)]
        private void ToggleShowHidden(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.ToggleShowHidden(ctx, payload);

        [ModCommand("core.event_log.toggle_auto_scroll", PlayerRole.Player)]
        private void ToggleAutoScroll(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.FilterWorkflow.ToggleAutoScroll(ctx, payload);

        [ModCommand("core.event_log.set_color", PlayerRole.Player)]
        private void SetColor(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.SetColor(ctx, payload);

        [ModCommand("core.event_log.reset_color", PlayerRole.Player)]
        private void ResetColor(IFeatureContext context, CommandContext ctx, object? payload) =>
            _runtime?.PreferenceWorkflow.ResetColor(ctx, payload);

        [Torlavan.Api.Console.ConsoleCommand("debug.log", 
            "Adds a test event log entry (triggers toast via event bus)", 
            "debug.log [eventTypeId] [message]", 
            PlayerRole.Player)]
        public string TestLogEntry(ConsoleCommandContext ctx, IReadOnlyList<string> args)
        {
            // Inside this class, the bare name System means the static EventLogSystem property,
            // which is why the namespace is written as global::System elsewhere here. A null value
            // means no runtime is active.
            if (System == null) return "EventLogSystem not available.";

            // Game time stays 0 when there is no runtime or no entity has a GameTimeComponent;
            // with several such entities, the last one visited wins.
            double gameTime = 0;
            _runtime?.World.ForEach<GameTimeComponent>((Torlavan.Api.EntityId _, ref GameTimeComponent component) => gameTime = component.TotalTime);

            // 60 is the one id that CreateDefaultDefinitions provides. A leading integer argument
            // replaces it and is removed from the message: "debug.log 12 hello world" gives id 12
            // and message "hello world", while "debug.log hello" keeps 60 with message "hello".
            int eventTypeId = 60; // Default fallback
            if (args.Count > 0 && int.TryParse(args[0], out var parsedId))
            {
                eventTypeId = parsedId;
                args = args.Skip(1).ToArray();
            }

            // With no message words, the text ends in the current Unix milliseconds modulo 10000,
            // a number from 0 to 9999.
            string message = args.Count > 0 
                ? string.Join(" ", args)
                : $"Test event log entry #{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 10000}";

            // An unknown id leaves def null. The category then falls back to System and the reply
            // says "Unknown Event", but the entry is still written.
            EventTypeDefinitions.TryGetValue(eventTypeId, out var def);
            var category = ParseCategory(def?.Category ?? "System");
            // The entry is tied to no race, system, population or commander and sits at 0,0.
            System.WriteEvent(
                eventTypeId,
                message,
                raceId: EntityId.Invalid,
                systemId: EntityId.Invalid,
                populationId: EntityId.Invalid,
                commanderId: EntityId.Invalid,
                x: 0,
                y: 0,
                category: category,
                isSmOnly: false,
                gameTime: gameTime);

            var definition = def?.Description ?? "Unknown Event";
            return $"Log entry added: [{eventTypeId}] {definition}: {message}";
        }

        // ==================== Event Type Loading ====================

        private static EventCategory ParseCategory(string category)
        {
            // The match is case-insensitive, and Enum.TryParse also accepts numeric text. Anything
            // that fails to parse becomes System.
            return Enum.TryParse<EventCategory>(category, true, out var parsed) 
                ? parsed : EventCategory.System;
        }

        /// <summary>
        /// Looks for the JSON first as an embedded resource, then at four file paths, and parses
        /// the first non-empty text it finds. Missing text or any exception gives
        /// CreateDefaultDefinitions instead, while JSON that deserializes to null or to an empty
        /// list gives an empty dictionary.
        /// </summary>
        private static Dictionary<int, EventTypeDefinition> LoadEventTypes(IFeatureContext context)
        {
            var result = new Dictionary<int, EventTypeDefinition>();

            try
            {
                // Look for event_types.json in data directory
                string defaultDataPath = global::System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Features", "EventLog", "Data", "event_types.json");

                string? jsonContent = null;

                // Try loading from embedded resource first
                try
                {
                    // Reads the first manifest resource whose name contains event_types.json,
                    // ignoring case. Contains is used because resource names carry a namespace
                    // prefix. Any error here is swallowed so that the file paths are still tried.
                    var assembly = typeof(EventLogFeature).Assembly;
                    var resourceNames = assembly.GetManifestResourceNames();
                    foreach (var name in resourceNames)
                    {
                        if (name.Contains("event_types.json", StringComparison.OrdinalIgnoreCase))
                        {
                            using var stream = assembly.GetManifestResourceStream(name);
                            if (stream != null)
                            {
                                using var reader = new global::System.IO.StreamReader(stream);
                                jsonContent = reader.ReadToEnd();
                                break;
                            }
                        }
                    }
                }
                catch { }

                // Try file paths
                if (string.IsNullOrEmpty(jsonContent))
                {
                    // When no assembly directory is found, the third path is empty, and
                    // File.Exists returns false for it, so that path is skipped.
                    string? assemblyDir = global::System.IO.Path.GetDirectoryName(typeof(EventLogFeature).Assembly.Location);
                    // Tried in order, and the first existing file wins: the data folder under the
                    // base directory, the base directory itself, the same data folder beside the
                    // assembly, then a source-tree path under the current working directory.
                    var possiblePaths = new[]
                    {
                        defaultDataPath, // Default data dir first
                        global::System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "event_types.json"),
                        assemblyDir != null
                            ? global::System.IO.Path.Combine(assemblyDir, "Features", "EventLog", "Data", "event_types.json")
                            : string.Empty,
                        global::System.IO.Path.Combine(global::System.IO.Directory.GetCurrentDirectory(), "src", "Torlavan4X.Core", "Features", "EventLog", "Data", "event_types.json")
                    };

                    foreach (var path in possiblePaths)
                    {
                        if (global::System.IO.File.Exists(path))
                        {
                            jsonContent = global::System.IO.File.ReadAllText(path);
                            break;
                        }
                    }
                }

                // An empty file counts as not found.
                if (string.IsNullOrEmpty(jsonContent))
                {
                    context.Logger.Warn("EventLog", "event_types.json not found, using empty definitions.");
                    return CreateDefaultDefinitions();
                }

                // Uses default serializer options. Duplicate Id values overwrite, so the last one
                // in the file wins; malformed or whitespace-only text throws and ends in the catch
                // below.
                var definitions = global::System.Text.Json.JsonSerializer.Deserialize<List<EventTypeDefinition>>(jsonContent);
                if (definitions != null)
                {
                    foreach (var def in definitions)
                    {
                        result[def.Id] = def;
                    }
                }

            }
            catch (Exception ex)
            {
                context.Logger.Warn("EventLog", $"Failed to load event_types.json: {ex.Message}. Using defaults.");
                return CreateDefaultDefinitions();
            }

            return result;
        }

        /// <summary>
        /// Returns a new dictionary on each call, holding the single entry 60; the {PopulationId}
        /// placeholder in ToastAction is kept as plain text here.
        /// </summary>
        private static Dictionary<int, EventTypeDefinition> CreateDefaultDefinitions()
        {
            return new Dictionary<int, EventTypeDefinition>
            {
                [60] = new EventTypeDefinition
                {
                    Id = 60,
                    Description = "Research Completed",
                    Category = "PopResearch",
                    DefaultBgColor = "#0f2018",
                    DefaultFgColor = "#54b27f",
                    NotificationLevel = "toast",
                    MaxPerSecond = 1,
                    ToastAction = "core.open_colony:pop_id:{PopulationId}"
                }
            };
        }

        /// <summary>
        /// Drops the shared runtime pointer and clears the compatibility dictionary, without
        /// disposing the runtime or touching any instance's fields.
        /// </summary>
        internal static void ResetForTests()
        {
            CompatibilityDefinitions.Clear();
            _currentRuntime = null;
        }
    }
}
