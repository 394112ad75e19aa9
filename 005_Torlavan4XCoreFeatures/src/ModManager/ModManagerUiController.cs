/*
 * Builds the Mod Manager page for one connection and shows it. It starts from a widget template
 * and fills the installed-library grid, the Hub browse grid, an enabled-module summary and an
 * inspector for the current selection, then replaces the connection's view with the result.
 * Per-connection state (mode, tab, search term, selection, pending message) and the Hub caches
 * live in static collections on ModManagerFeature. The two async Hub loaders fill those caches and
 * then call ReloadModManager again through ModManagerFeature.Ui, so a page can first show
 * placeholders and be redrawn when data arrives. Installed manifests are deduplicated by
 * case-insensitive Id and arranged into a hierarchy by dot-separated Id prefixes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.ModManager;

/// <summary>
/// Declares no fields; all state it reads or writes is static on ModManagerFeature, so one instance
/// can serve every connection.
/// </summary>
internal sealed class ModManagerUiController
{
    /// <summary>
    /// Reloads the Mod Manager page from its widget asset and repopulates the
    /// library grid, hub browser, selection summary and inspector. Connection
    /// state (mode, per-connection selection) is held by the feature, so any
    /// action handler can reload the page without threading state through.
    /// </summary>
    public void ReloadModManager(IFeatureContext featureContext, string connectionId, NavMode navMode = NavMode.Push)
    {
        // The same id names both the widget asset and the page passed to NavigateTo.
        string pageId = "mod_manager";
        WidgetDefinition? template = featureContext.Assets.Get<WidgetDefinition>(pageId);
        // Without the template nothing is navigated, so the connection stays on whatever view it
        // already had.
        if (template == null)
        {
            featureContext.Logger.Error("ModManager", $"Missing UI asset: {pageId}");
            return;
        }

        // Every edit below targets the value returned by CloneWidget, never the template returned
        // by the asset store.
        WidgetDefinition root = WidgetUtils.CloneWidget(template);

        if (WidgetUtils.FindById(root, "mod_manager_tabs") is TabContainerDefinition tabContainer &&
            ModManagerFeature.ActiveTabIndexByConnection.TryGetValue(connectionId, out int tabIndex))
        {
            // Only stored indices 0 and 1 are kept; any index above 1 falls back to 0, so a stored
            // 2 opens tab 0. With no stored index, the template's own ActiveIndex stays.
            tabContainer.ActiveIndex = tabIndex > 1 ? 0 : tabIndex;
        }

        // Any stored mode other than "advanced" renders exactly like "simple".
        string mode = ModManagerFeature.ModeByConnection.GetValueOrDefault(connectionId, "simple");
        if (WidgetUtils.FindById(root, "toggle_advanced") is CheckboxDefinition advCheck)
        {
            advCheck.IsChecked = mode == "advanced";
        }

        if (WidgetUtils.FindById(root, "btn_expand_all") is ButtonDefinition expandBtn)
        {
            expandBtn.IsVisible = mode == "advanced";
        }

        if (WidgetUtils.FindById(root, "btn_collapse_all") is ButtonDefinition collapseBtn)
        {
            collapseBtn.IsVisible = mode == "advanced";
        }

        if (WidgetUtils.FindById(root, "mod_manager_search") is InputDefinition searchInput)
        {
            // Restoring the term keeps the input in step with the filter that PopulateLibrary and
            // PopulateHubBrowseAsync apply from the same dictionary.
            searchInput.Value = ModManagerFeature.SearchTermByConnection.GetValueOrDefault(connectionId, "");
        }

        PopulateLibrary(root, featureContext, connectionId, mode);
        // Not awaited. When HubBrowseCache is already set, that method reaches no await and fills
        // hub_mod_grid before NavigateTo below. Otherwise it yields, and the reload it triggers
        // after fetching draws the rows.
        _ = PopulateHubBrowseAsync(root, featureContext, connectionId);
        // Sends any pending toast directly over the network, so it goes out before the page
        // navigation below.
        FlushPendingMessage(featureContext, connectionId);
        PopulateEnabledSummary(root, featureContext, connectionId);
        PopulateInspector(root, featureContext, connectionId);

        // Always uses NavMode.ReplaceAll, so each reload replaces the whole view stack for this
        // connection.
        featureContext.Navigation.NavigateTo(connectionId, pageId, ViewType.Page, root, NavMode.ReplaceAll);
    }

    internal void PopulateLibrary(WidgetDefinition root, IFeatureContext context, string connectionId, string mode)
    {
        context.Logger.Debug("ModManager", $"PopulateLibrary called. Mode: {mode}");

        // The negated type pattern also catches a null result, so a missing grid ends here.
        if (WidgetUtils.FindById(root, "installed_grid") is not WidgetDefinition gridNode)
        {
            context.Logger.Error("ModManager", "PopulateLibrary: 'installed_grid' NOT FOUND via FindById.");
            return;
        }

        if (gridNode is not DataGridDefinition dataGrid)
        {
            context.Logger.Error("ModManager", $"PopulateLibrary: 'installed_grid' found but is type {gridNode.GetType().Name}");
            return;
        }

        List<FeatureManifest> rawManifests = context.FeatureManager.GetAllAvailableManifests();
        // Keeps the first manifest seen for each Id, ignoring case, and only then drops Hidden
        // ones. If that first copy is hidden, the whole Id disappears even when a later duplicate
        // is not hidden.
        List<FeatureManifest> allManifests = rawManifests
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(m => !m.Hidden)
            .ToList();

        context.Logger.Debug("ModManager", $"PopulateLibrary: Found {allManifests.Count} total manifests (deduped by Id).");

        // Built with the default comparer, so membership checks against active ids are
        // case-sensitive, unlike the sets built around it.
        HashSet<string> activeIds = context.FeatureManager.GetActiveIds().ToHashSet();
        // A manifest counts as essential when it provides the mod manager or main menu interface
        // capability. The capability match uses the list's own Contains, which is case-sensitive.
        HashSet<string> essentialIds = allManifests
            .Where(m => m.ProvidesCapabilities.Contains("interface.mod_manager") || m.ProvidesCapabilities.Contains("interface.main_menu"))
            .Select(m => m.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Dictionary<string, string?> parentById = new(StringComparer.OrdinalIgnoreCase);
        foreach (FeatureManifest manifest in allManifests)
        {
            // Parent is the longest manifest Id that is a strict dot-prefix of this one.
            string? parent = null;
            // Starting at -1 lets the first matching candidate win, and later ones replace it only
            // when longer. For Ids "a", "a.b" and "a.b.c", both "a" and "a.b" match "a.b.c", and
            // "a.b" becomes its parent. "ab" never matches "a", because the dot is required.
            int parentLength = -1;
            foreach (FeatureManifest candidate in allManifests)
            {
                // After deduplication, the only Id equal to this one is the manifest itself, so a
                // module is never its own parent.
                if (string.Equals(candidate.Id, manifest.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (manifest.Id.StartsWith(candidate.Id + ".", StringComparison.OrdinalIgnoreCase) && candidate.Id.Length > parentLength)
                {
                    parent = candidate.Id;
                    parentLength = candidate.Id.Length;
                }
            }

            // Every manifest gets an entry, with null for roots, so the indexer lookups further
            // down cannot miss.
            parentById[manifest.Id] = parent;
        }

        // Only manifests that have at least one child get a key. Each list keeps the order of
        // allManifests.
        Dictionary<string, List<FeatureManifest>> childrenById = new(StringComparer.OrdinalIgnoreCase);
        foreach (FeatureManifest manifest in allManifests)
        {
            string? parent = parentById[manifest.Id];
            if (string.IsNullOrWhiteSpace(parent))
            {
                continue;
            }

            if (!childrenById.TryGetValue(parent, out List<FeatureManifest>? children))
            {
                children = new List<FeatureManifest>();
                childrenById[parent] = children;
            }

            children.Add(manifest);
        }

        // Root rows appear sorted by Id, ignoring case. Children are shown only inside
        // advanced-mode trees.
        List<FeatureManifest> roots = allManifests
            .Where(m => string.IsNullOrWhiteSpace(parentById[m.Id]))
            .OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        string searchTerm = ModManagerFeature.SearchTermByConnection.GetValueOrDefault(connectionId, "").Trim();
        if (!string.IsNullOrEmpty(searchTerm))
        {
            // The search filters roots only. A root whose children match but which does not match
            // itself is removed, along with its whole subtree.
            roots = roots.Where(m =>
                m.DisplayName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                (m.Author ?? "").Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                m.Id.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        List<Dictionary<string, object?>> libraryRows = new();

        foreach (FeatureManifest moduleManifest in roots)
        {
            // Collects the root and every descendant at any depth by dot prefix. For root "a",
            // that includes "a.b" and "a.b.c" but not "ab".
            List<string> subtreeIds = allManifests
                .Select(m => m.Id)
                .Where(id => string.Equals(id, moduleManifest.Id, StringComparison.OrdinalIgnoreCase) ||
                             id.StartsWith(moduleManifest.Id + ".", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A module shows as On when any member of its subtree is active. For example, "a"
            // inactive with "a.b" active still reads On.
            bool isManuallyActive = subtreeIds.Any(id => activeIds.Contains(id));
            // Essential status for the row comes only from the root manifest's own capabilities.
            bool isEssential = essentialIds.Contains(moduleManifest.Id);

            object moduleIdentifier;
            if (mode == "advanced")
            {
                TreeDefinition innerTree = new()
                {
                    Id = $"tree_{moduleManifest.Id}",
                    IsInline = true,
                    Classes = ["ps-tree--inline"],
                };
                // With no stored choice, trees start expanded. Otherwise the stored value decides.
                bool expandAll = !ModManagerFeature.AllExpandedByConnection.TryGetValue(connectionId, out bool expanded) || expanded;
                // Each advanced row holds one inline tree whose single root node is this module,
                // with its descendants nested beneath it.
                innerTree.Nodes = new List<TreeNodeDefinition> { BuildManifestTreeNode(moduleManifest, childrenById, activeIds, essentialIds, expandAll) };
                moduleIdentifier = innerTree;
            }
            else
            {
                moduleIdentifier = moduleManifest.DisplayName;
            }

            // "moduleSort" holds the DisplayName in both modes, while "module" holds a tree object
            // in advanced mode. The command payload marks the row as an installed selection by Id.
            libraryRows.Add(new Dictionary<string, object?>
            {
                ["id"] = moduleManifest.Id,
                ["module"] = moduleIdentifier,
                ["moduleSort"] = moduleManifest.DisplayName,
                ["author"] = moduleManifest.Author,
                ["version"] = $"v{moduleManifest.Version}",
                ["state"] = CreateStateOptionGroup(moduleManifest, isManuallyActive, isEssential),
                ["command"] = "core.mod_manager_select",
                ["commandPayload"] = new
                {
                    kind = "installed",
                    id = moduleManifest.Id
                },
            });
        }

        // Replaces any rows the template had with the freshly built list.
        dataGrid.Rows = libraryRows;

        context.Logger.Debug("ModManager", $"PopulateLibrary: Assigned {libraryRows.Count} rows to DataGrid.");
    }

    internal void PopulateInspector(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        // The inspector reflects only this connection's stored selection; no selection means no
        // details.
        bool hasSelection = ModManagerFeature.SelectionByConnection.TryGetValue(connectionId, out ModManagerFeature.ModManagerSelection? selection);

        if (WidgetUtils.FindById(root, "mod_manager_inspector") is PanelDefinition inspector)
        {
            inspector.IsVisible = hasSelection;
        }

        // Hidden by default. Only PopulateInspectorSettings turns it back on, and only when a
        // settings UI was generated.
        SetSectionVisible(root, "inspector_settings_section", false);

        // Blanks every field and hides the action button. The panel itself was already hidden
        // above when it exists.
        if (!hasSelection || selection == null)
        {
            SetInspectorText(root, "inspector_title", "Select a mod");
            SetInspectorText(root, "inspector_author", "");
            SetInspectorText(root, "inspector_version", "");
            SetInspectorText(root, "inspector_description", "");
            SetInspectorText(root, "inspector_dependencies", "");
            SetInspectorText(root, "inspector_required_by", "");
            SetInspectorText(root, "inspector_capabilities", "");
            SetButtonState(root, "inspector_action", isVisible: false, isEnabled: false, text: "");
            return;
        }

        if (string.Equals(selection.Kind, "installed", StringComparison.OrdinalIgnoreCase))
        {
            // Searches all manifests, hidden ones included, without deduplication; the first
            // case-insensitive Id match wins.
            FeatureManifest? manifest = context.FeatureManager.GetAllAvailableManifests()
                .FirstOrDefault(m => string.Equals(m.Id, selection.Id, StringComparison.OrdinalIgnoreCase));

            // A selection whose Id no longer matches any manifest shows the raw Id with blank
            // fields and no action.
            if (manifest == null)
            {
                SetInspectorText(root, "inspector_title", selection.Id);
                SetInspectorText(root, "inspector_author", "");
                SetInspectorText(root, "inspector_version", "");
                SetInspectorText(root, "inspector_description", "");
                SetInspectorText(root, "inspector_dependencies", "");
                SetInspectorText(root, "inspector_required_by", "");
                SetInspectorText(root, "inspector_capabilities", "");
                SetButtonState(root, "inspector_action", isVisible: false, isEnabled: false, text: "");
                return;
            }

            SetInspectorText(root, "inspector_title", manifest.DisplayName);
            SetInspectorText(root, "inspector_author", string.IsNullOrWhiteSpace(manifest.Author) ? "" : $"By {manifest.Author}");
            SetInspectorText(root, "inspector_version", $"v{manifest.Version}");
            SetInspectorText(root, "inspector_description", manifest.Description ?? "");

            List<FeatureManifest> allManifests = context.FeatureManager.GetAllAvailableManifests();
            // For duplicate Ids this lookup keeps the last manifest, whereas the library grid
            // keeps the first.
            Dictionary<string, FeatureManifest> byId = allManifests
                .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

            // Falls back to the raw Id when the Id is unknown or the manifest has a blank display
            // name, so an absent "x.y" prints as "x.y".
            string ResolveDisplayName(string? id)
            {
                if (string.IsNullOrWhiteSpace(id)) return "";
                if (!byId.TryGetValue(id, out FeatureManifest? m) || string.IsNullOrWhiteSpace(m.DisplayName))
                    return id;
                return m.DisplayName;
            }

            // Only the "interface." prefix, matched ignoring case, is reformatted.
            // "interface.main_menu" becomes "Interface: main menu"; other capabilities print
            // unchanged.
            static string FormatCapability(string cap)
            {
                if (string.IsNullOrWhiteSpace(cap)) return "";
                if (cap.StartsWith("interface.", StringComparison.OrdinalIgnoreCase))
                {
                    string rest = cap.Substring("interface.".Length).Replace('_', ' ').Replace('-', ' ');
                    return "Interface: " + rest;
                }
                return cap;
            }

            // Dependencies with blank Ids are skipped. One with a minimum version prints as, for
            // example, "- Core (>= 1.2)".
            List<string> dependencies = (manifest.Dependencies ?? new List<ManifestDependency>())
                .Where(d => !string.IsNullOrWhiteSpace(d.Id))
                .Select(d =>
                {
                    string name = ResolveDisplayName(d.Id);
                    return string.IsNullOrWhiteSpace(d.MinimumVersion) ? $"- {name}" : $"- {name} (>= {d.MinimumVersion})";
                })
                .ToList();
            SetInspectorText(root, "inspector_dependencies", dependencies.Count == 0 ? "(none)" : string.Join("\n", dependencies));

            // Lists every manifest that declares a dependency on this Id, ignoring case. Names are
            // deduplicated and then sorted with the default string comparer.
            List<string> reverseDeps = allManifests
                .Where(m => m.Dependencies != null && m.Dependencies.Any(d => string.Equals(d.Id, manifest.Id, StringComparison.OrdinalIgnoreCase)))
                .Select(m => $"- {ResolveDisplayName(m.Id)}")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
            SetInspectorText(root, "inspector_required_by", reverseDeps.Count == 0 ? "(none)" : string.Join("\n", reverseDeps));

            List<string> capabilities = (manifest.ProvidesCapabilities ?? new List<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => "- " + FormatCapability(c))
                .ToList();
            SetInspectorText(root, "inspector_capabilities", capabilities.Count == 0 ? "(none)" : string.Join("\n", capabilities));

            bool isActive = context.FeatureManager.GetActiveIds().Contains(manifest.Id);
            // The button always offers the opposite of the current state: an active mod shows
            // "Disable" with a payload of enabled = false.
            SetButtonState(root, "inspector_action", isVisible: true, isEnabled: true, text: isActive ? "Disable" : "Enable");
            if (WidgetUtils.FindById(root, "inspector_action") is ButtonDefinition action)
            {
                action.Command = "core.toggle_feature";
                action.CommandPayload = new { featureId = manifest.Id, enabled = !isActive };
            }

            // Reuses cached Hub details only for the showcase image. Without them, the image is
            // hidden and a fetch starts only if downloads are enabled in config. That fetch
            // reloads the page when it finishes.
            if (ModManagerFeature.HubDetailsCacheById.TryGetValue(manifest.Id, out HubModDetails? installedHubDetails))
            {
                SetInspectorImage(root, "inspector_showcase", installedHubDetails.ShowcaseImageUrl, isVisible: !string.IsNullOrWhiteSpace(installedHubDetails.ShowcaseImageUrl));
            }
            else
            {
                SetInspectorImage(root, "inspector_showcase", "", isVisible: false);
                if (context.Config.Get<bool>("Hub", "EnableModDownloads"))
                {
                    _ = LoadHubDetailsAsync(context, connectionId, manifest.Id);
                }
            }

            PopulateInspectorSettings(root, context, manifest.Id);

            // The installed branch ends here; a Kind other than "installed" or "hub" leaves the
            // text fields as the template has them.
            return;
        }

        if (string.Equals(selection.Kind, "hub", StringComparison.OrdinalIgnoreCase))
        {
            // Hub selections carry their own Name, Author and Version, with Name falling back to
            // Id.
            SetInspectorText(root, "inspector_title", selection.Name ?? selection.Id);
            SetInspectorText(root, "inspector_author", string.IsNullOrWhiteSpace(selection.Author) ? "" : $"By {selection.Author}");
            SetInspectorText(root, "inspector_version", string.IsNullOrWhiteSpace(selection.Version) ? "" : $"v{selection.Version}");
            SetInspectorText(root, "inspector_dependencies", "");
            SetInspectorText(root, "inspector_required_by", "");
            SetInspectorText(root, "inspector_capabilities", "");

            bool downloadsEnabled = context.Config.Get<bool>("Hub", "EnableModDownloads");
            // The button stays visible but disabled, so the reason for the disabled state is shown
            // in place of an action.
            if (!downloadsEnabled)
            {
                SetInspectorText(root, "inspector_description", "Mod downloads are disabled by configuration (Hub.EnableModDownloads: false).");
                SetButtonState(root, "inspector_action", isVisible: true, isEnabled: false, text: "Downloads disabled");
                return;
            }

            // With cached details, Install is enabled only when a non-blank DownloadUrl exists.
            if (ModManagerFeature.HubDetailsCacheById.TryGetValue(selection.Id, out HubModDetails? details))
            {
                SetInspectorText(root, "inspector_description", details.Description ?? "");
                SetInspectorImage(root, "inspector_showcase", details.ShowcaseImageUrl, isVisible: !string.IsNullOrWhiteSpace(details.ShowcaseImageUrl));

                // A Hub mod counts as installed when any manifest, hidden or not, has the same Id,
                // ignoring case.
                if (IsHubModInstalled(context, selection.Id))
                {
                    SetButtonState(root, "inspector_action", isVisible: true, isEnabled: true, text: "Uninstall");
                    if (WidgetUtils.FindById(root, "inspector_action") is ButtonDefinition uninstallButton)
                    {
                        uninstallButton.Command = "core.uninstall_mod";
                        uninstallButton.CommandPayload = new { modId = selection.Id };
                    }
                }
                else
                {
                    SetButtonState(root, "inspector_action", isVisible: true, isEnabled: !string.IsNullOrWhiteSpace(details.DownloadUrl), text: "Install");
                    if (WidgetUtils.FindById(root, "inspector_action") is ButtonDefinition installButton)
                    {
                        installButton.Command = "core.install_mod";
                        installButton.CommandPayload = new { downloadUrl = details.DownloadUrl };
                    }
                }
            }
            else
            {
                // Until details arrive, Install stays disabled and its command is left as the
                // template has it, while Uninstall is already fully wired. The load started below
                // redraws the page when it finishes.
                SetInspectorText(root, "inspector_description", "Loading details...");
                if (IsHubModInstalled(context, selection.Id))
                {
                    SetButtonState(root, "inspector_action", isVisible: true, isEnabled: true, text: "Uninstall");
                    if (WidgetUtils.FindById(root, "inspector_action") is ButtonDefinition uninstallButton)
                    {
                        uninstallButton.Command = "core.uninstall_mod";
                        uninstallButton.CommandPayload = new { modId = selection.Id };
                    }
                }
                else
                {
                    SetButtonState(root, "inspector_action", isVisible: true, isEnabled: false, text: "Install");
                }
                _ = LoadHubDetailsAsync(context, connectionId, selection.Id);
            }
        }
    }

    /// <summary>
    /// Fetches and caches Hub details for one mod, then reloads this connection's page on every
    /// outcome, success or failure.
    /// </summary>
    private static async Task LoadHubDetailsAsync(IFeatureContext context, string connectionId, string modId)
    {
        // Four early exits: a blank Id, details already cached, an Id already marked unavailable,
        // or a request already in flight for the same Id.
        if (string.IsNullOrWhiteSpace(modId))
        {
            return;
        }

        if (ModManagerFeature.HubDetailsCacheById.ContainsKey(modId))
        {
            return;
        }

        if (ModManagerFeature.HubDetailsUnavailable.Contains(modId))
        {
            return;
        }

        if (ModManagerFeature.HubDetailsLoading.Contains(modId))
        {
            return;
        }

        // Marked before the await so a reload that happens during the request does not start a
        // second fetch for the same Id.
        ModManagerFeature.HubDetailsLoading.Add(modId);
        try
        {
            HubModDetails? details = await context.ModHub.GetModDetailsAsync(modId);
            // A null answer and an exception both mark the Id unavailable, so later calls return
            // at once and never retry while the mark remains.
            if (details == null)
            {
                ModManagerFeature.HubDetailsUnavailable.Add(modId);
                context.Logger.Warn("ModManager", $"No Hub details for {modId} (not published to the Hub).");
                return;
            }

            ModManagerFeature.HubDetailsCacheById[modId] = details;
        }
        catch (Exception ex)
        {
            ModManagerFeature.HubDetailsUnavailable.Add(modId);
            context.Logger.Warn("ModManager", $"Could not load Hub details for {modId}: {ex.Message}");
        }
        finally
        {
            // Runs on every outcome and replaces "Loading details..." with the result. The
            // reload's own call back into this method stops at the cached or unavailable check, so
            // it cannot loop. When ModManagerFeature.Ui is null, no reload happens.
            ModManagerFeature.HubDetailsLoading.Remove(modId);
            ModManagerFeature.Ui?.ReloadModManager(context, connectionId);
        }
    }

    private static void FlushPendingMessage(IFeatureContext context, string connectionId)
    {
        // Messages are one-shot per connection. The entry is removed before the severity check, so
        // Info messages are discarded rather than kept.
        if (!ModManagerFeature.MessageByConnection.TryGetValue(connectionId, out ModManagerFeature.ModManagerMessage? pending))
        {
            return;
        }

        ModManagerFeature.MessageByConnection.Remove(connectionId);

        // Apply / state-only results don't warrant a popup; show just the action result as a toast.
        if (string.Equals(pending.Severity, "Info", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Only "Error" (ignoring case) maps to an error toast; every other severity that reaches
        // this point shows as success.
        string severity = string.Equals(pending.Severity, "Error", StringComparison.OrdinalIgnoreCase) ? "error" : "success";

        (string title, string body) = SplitTitleMessage(pending.Text);

        // The Guid "N" format gives a fresh 32-hex-digit suffix, so each toast Id is distinct. The
        // timestamp is in Unix milliseconds.
        context.Network.SendToConnection(connectionId, "Toast.Show", new ToastDto
        {
            Id = $"modmgr_{Guid.NewGuid():N}",
            Severity = severity,
            Title = title,
            Message = body,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Splits at the first ": ", so "Install failed: timeout" becomes ("Install failed",
    /// "timeout").
    /// </summary>
    private static (string title, string message) SplitTitleMessage(string text)
    {
        int idx = text.IndexOf(": ", StringComparison.Ordinal);
        // Text with no separator (-1), or with one at the very start (0), becomes the whole
        // message with an empty title.
        if (idx <= 0)
        {
            return ("", text);
        }

        string title = text[..idx];
        string message = text[(idx + 2)..];
        return (title, message);
    }

    private static void PopulateInspectorSettings(WidgetDefinition root, IFeatureContext context, string modId)
    {
        StackDefinition? settingsContainer = WidgetUtils.FindById(root, "mod_settings_container") as StackDefinition;
        ButtonDefinition? resetButton = WidgetUtils.FindById(root, "mod_settings_reset") as ButtonDefinition;

        // Hidden first, so every early return below leaves the reset button hidden.
        if (resetButton != null)
        {
            resetButton.IsVisible = false;
        }

        if (settingsContainer == null)
        {
            return;
        }

        // Mods with no registered settings type show no settings section.
        if (!context.ModSettings.TryGetSettingsType(modId, out Type? settingsType))
        {
            return;
        }

        object currentSettings = context.ModSettings.GetSettings(modId, settingsType);
        WidgetDefinition? settingsUi = context.ModSettingsUi.Generate(modId, settingsType, currentSettings);
        if (settingsUi == null)
        {
            return;
        }

        // Reached only when a settings UI exists, which is the sole case that reveals the section
        // hidden by PopulateInspector.
        SetSectionVisible(root, "inspector_settings_section", true);

        if (resetButton != null)
        {
            resetButton.IsVisible = true;
            resetButton.Command = "core.mod_settings_reset";
            resetButton.CommandPayload = null!;
            // Reset is enabled only while at least one setting differs from its default.
            resetButton.IsEnabled = HasModifiedSettings(settingsType, currentSettings);
        }

        // Replaces any previous children with just the generated settings widget.
        settingsContainer.Children = new List<WidgetDefinition> { settingsUi };
    }

    /// <summary>
    /// Returns true when any [Setting] property of the current settings differs from a
    /// default-constructed instance of the settings type.
    /// </summary>
    private static bool HasModifiedSettings(Type settingsType, object current)
    {
        try
        {
            // Activator.CreateInstance needs a public parameterless constructor. If none exists,
            // the exception lands in the catch below, which reports the settings as modified.
            object? defaults = Activator.CreateInstance(settingsType);
            if (defaults == null)
            {
                return true;
            }

            foreach (PropertyInfo info in settingsType.GetProperties())
            {
                // Compares only readable, non-indexed properties marked with SettingAttribute,
                // including those where the attribute is inherited.
                if (!info.CanRead || info.GetIndexParameters().Length != 0 || !info.IsDefined(typeof(SettingAttribute), inherit: true))
                {
                    continue;
                }

                object? value = info.GetValue(current);
                object? defaultValue = info.GetValue(defaults);
                if (!AreSettingsValuesEqual(value, defaultValue))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // Any failure, such as a missing constructor or a throwing getter, counts as modified,
            // so Reset stays enabled.
            return true;
        }
    }

    private static bool AreSettingsValuesEqual(object? current, object? defaults)
    {
        // Compare collections element-wise so List<string> values with default contents are treated as equal
        // even though they are different instances (Object.Equals on List<T> is reference equality).
        if (current is IList currentList && defaults is IList defaultList)
        {
            // Lists are equal only with the same length and pairwise-equal items in the same
            // order, so [a, b] and [b, a] differ. Nested collections fall back to Equals on the
            // items.
            if (currentList.Count != defaultList.Count)
            {
                return false;
            }

            for (int i = 0; i < currentList.Count; i++)
            {
                if (!Equals(currentList[i], defaultList[i]))
                {
                    return false;
                }
            }

            return true;
        }

        // Dictionaries ignore order: equal counts plus every key present in both with equal
        // values.
        if (current is IDictionary currentDict && defaults is IDictionary defaultDict)
        {
            if (currentDict.Count != defaultDict.Count)
            {
                return false;
            }

            foreach (DictionaryEntry entry in currentDict)
            {
                if (!defaultDict.Contains(entry.Key) || !Equals(entry.Value, defaultDict[entry.Key]))
                {
                    return false;
                }
            }

            return true;
        }

        // Static Equals treats two nulls as equal and a single null as unequal. A list compared
        // with a non-list also ends up here.
        return Equals(current, defaults);
    }

    private static void PopulateEnabledSummary(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        if (WidgetUtils.FindById(root, "enabled_summary") is not LabelDefinition label)
        {
            return;
        }

        // Uses the same dedupe and Hidden filter as PopulateLibrary, but ignores the search term,
        // so the totals cover every visible module.
        List<FeatureManifest> allManifests = context.FeatureManager.GetAllAvailableManifests()
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(m => !m.Hidden)
            .ToList();

        HashSet<string> activeIds = context.FeatureManager.GetActiveIds().ToHashSet();

        // A root is a manifest with no other manifest as a dot-prefix parent, which matches the
        // roots PopulateLibrary finds through parentById.
        List<FeatureManifest> roots = allManifests
            .Where(m => !allManifests.Any(c =>
                !string.Equals(c.Id, m.Id, StringComparison.OrdinalIgnoreCase) &&
                m.Id.StartsWith(c.Id + ".", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        int totalCount = roots.Count;
        // Counts a module as enabled when any member of its subtree is active. With roots "a" and
        // "b" and only "a.x" active, the label reads "1 of 2 modules enabled".
        int enabledCount = roots.Count(root =>
            allManifests.Any(m =>
                (string.Equals(m.Id, root.Id, StringComparison.OrdinalIgnoreCase) ||
                 m.Id.StartsWith(root.Id + ".", StringComparison.OrdinalIgnoreCase)) &&
                activeIds.Contains(m.Id)));

        label.Text = totalCount == 0
            ? "No modules installed"
            : $"{enabledCount} of {totalCount} modules enabled";
    }

    private static void SetSectionVisible(WidgetDefinition root, string id, bool visible)
    {
        // A widget of any type other than a panel is left unchanged.
        if (WidgetUtils.FindById(root, id) is PanelDefinition panel)
        {
            panel.IsVisible = visible;
        }
    }

    private static void SetInspectorText(WidgetDefinition root, string id, string text)
    {
        // Looks the id up as a Typography first and then as a Label; any other widget type is left
        // unchanged.
        if (WidgetUtils.FindById(root, id) is TypographyDefinition typography)
        {
            typography.Text = text;
            return;
        }

        if (WidgetUtils.FindById(root, id) is LabelDefinition label)
        {
            label.Text = text;
        }
    }

    private static bool IsHubModInstalled(IFeatureContext context, string? hubModId)
    {
        if (string.IsNullOrWhiteSpace(hubModId))
        {
            return false;
        }

        return context.FeatureManager.GetAllAvailableManifests()
            .Any(m => string.Equals(m.Id, hubModId, StringComparison.OrdinalIgnoreCase));
    }

    private static void SetInspectorImage(WidgetDefinition root, string id, string? asset, bool isVisible)
    {
        if (WidgetUtils.FindById(root, id) is ImageDefinition image)
        {
            // A blank asset is stored as an empty string rather than passed through.
            image.Asset = string.IsNullOrWhiteSpace(asset) ? "" : asset;
            image.IsVisible = isVisible;
        }
    }

    private static void SetButtonState(WidgetDefinition root, string id, bool isVisible, bool isEnabled, string? text)
    {
        if (WidgetUtils.FindById(root, id) is not ButtonDefinition button)
        {
            return;
        }

        button.IsVisible = isVisible;
        button.IsEnabled = isEnabled;
        // Blank text keeps the button's existing label, so callers that pass "" only change
        // visibility and enabled state.
        if (!string.IsNullOrWhiteSpace(text))
        {
            button.Text = text;
        }
    }

    private static OptionGroupDefinition CreateStateOptionGroup(FeatureManifest manifest, bool isRunning, bool isEssential)
    {
        // Each option value packs the module Id and the requested state, as in "a|true" and
        // "a|false", for core.toggle_feature.
        string onValue = $"{manifest.Id}|true";
        string offValue = $"{manifest.Id}|false";

        return new OptionGroupDefinition
        {
            Id = $"state_{manifest.Id}",
            Items =
            [
                new OptionGroupItemDefinition { Label = "On", Value = onValue },
                new OptionGroupItemDefinition
                {
                    Label = "Off",
                    Value = offValue,
                    IsDisabled = isEssential,
                    BadgeText = isEssential ? "Essential" : null,
                    BadgeIsError = isEssential
                }
            ],
            SelectedValue = isRunning ? onValue : offValue,
            Command = "core.toggle_feature",
            IsCompact = true,
            IsEnabled = true,
        };
    }

    private static TreeNodeDefinition BuildManifestTreeNode(
        FeatureManifest manifest,
        Dictionary<string, List<FeatureManifest>> childrenById,
        HashSet<string> activeIds,
        HashSet<string> essentialIds,
        bool forceExpanded,
        bool isInEssentialSubtree = false)
    {
        bool manuallyEnabled = activeIds.Contains(manifest.Id);
        // Essential status flows downward, so every descendant of an essential node is also
        // treated as essential.
        bool isEssential = essentialIds.Contains(manifest.Id) || isInEssentialSubtree;

        // The "node_" prefix on the Id is what CountEnabledInSubtree strips to recover the
        // manifest Id. The check payload requests the opposite of the current state.
        var node = new TreeNodeDefinition
        {
            Id = $"node_{manifest.Id}",
            Text = manifest.DisplayName,
            IsExpanded = forceExpanded,
            IsCheckable = true,
            IsChecked = manuallyEnabled,
            Command = "core.mod_manager_select",
            CommandPayload = new
            {
                kind = "installed",
                id = manifest.Id
            },
            CheckCommand = "core.toggle_feature",
            CheckCommandPayload = new
            {
                featureId = manifest.Id,
                enabled = !manuallyEnabled
            },
            IsCheckDisabled = isEssential && manuallyEnabled,
            Style = isEssential ? "Tree.Critical" : null
        };

        if (childrenById.TryGetValue(manifest.Id, out List<FeatureManifest>? children))
        {
            // Shorter Ids come first; ties keep allManifests order because OrderBy is stable.
            foreach (FeatureManifest child in children.OrderBy(c => c.Id.Length))
            {
                node.Children.Add(BuildManifestTreeNode(child, childrenById, activeIds, essentialIds, forceExpanded, isEssential));
            }

            int enabledCount = CountEnabledInSubtree(node, activeIds);
            int totalCount = CountTotalInSubtree(node);

            node.IsRecursive = true;
            node.ShowSelectionCount = true;
            // Parent nodes become tri-state: none enabled gives false, all enabled gives true,
            // anything else gives null. For a parent that is active, with one of its two children
            // active, the count is 2 of 3, which gives null.
            node.IsChecked = enabledCount == 0 ? false :
                             enabledCount == totalCount ? true : null;
        }

        return node;
    }

    private static int CountTotalInSubtree(TreeNodeDefinition node)
    {
        // Counts the node itself plus all of its descendants.
        int count = 1;
        foreach (TreeNodeDefinition child in node.Children)
        {
            count += CountTotalInSubtree(child);
        }

        return count;
    }

    private static int CountEnabledInSubtree(TreeNodeDefinition node, HashSet<string> activeIds)
    {
        int count = 0;
        // Recovers the manifest Id by removing the five-character "node_" prefix set in
        // BuildManifestTreeNode.
        string modId = node.Id.StartsWith("node_", StringComparison.OrdinalIgnoreCase) ? node.Id.Substring(5) : node.Id;
        if (activeIds.Contains(modId))
        {
            count++;
        }

        foreach (TreeNodeDefinition child in node.Children)
        {
            count += CountEnabledInSubtree(child, activeIds);
        }

        return count;
    }

    internal static async Task PopulateHubBrowseAsync(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        if (WidgetUtils.FindById(root, "hub_mod_grid") is not DataGridDefinition hubGrid)
        {
            return;
        }

        bool downloadsEnabled = context.Config.Get<bool>("Hub", "EnableModDownloads");
        // Shows a single placeholder row instead of contacting the Hub.
        if (!downloadsEnabled)
        {
            hubGrid.Rows = new List<Dictionary<string, object?>>
            {
                new()
                {
                    ["id"] = "downloads_disabled",
                    ["name"] = "Mod downloads are disabled",
                    ["author"] = "Check config.json",
                    ["version"] = "-",
                    ["install_payload"] = null
                }
            };

            return;
        }

        List<HubModInfo> mods;
        // The browse list is one static cache shared by all connections and is not refreshed here
        // once it is set.
        if (ModManagerFeature.HubBrowseCache != null)
        {
            mods = ModManagerFeature.HubBrowseCache;
        }
        else
        {
            // The first call fetches and caches the list, then reloads and returns without filling
            // this root. This root has already been navigated to, so the reload is what shows the
            // rows.
            mods = await context.ModHub.GetAvailableModsAsync();
            ModManagerFeature.HubBrowseCache = mods;
            ModManagerFeature.Ui?.ReloadModManager(context, connectionId);
            return;
        }

        // Uses the same per-connection search term as the library grid, matched against name,
        // author and Id.
        string hubSearchTerm = ModManagerFeature.SearchTermByConnection.GetValueOrDefault(connectionId, "").Trim();
        if (!string.IsNullOrEmpty(hubSearchTerm))
        {
            mods = mods.Where(m =>
                (m.Name ?? "").Contains(hubSearchTerm, StringComparison.OrdinalIgnoreCase) ||
                (m.Author ?? "").Contains(hubSearchTerm, StringComparison.OrdinalIgnoreCase) ||
                (m.Id ?? "").Contains(hubSearchTerm, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Includes hidden manifests and ignores case, matching the check in IsHubModInstalled.
        HashSet<string> installedIds = context.FeatureManager.GetAllAvailableManifests()
            .Select(m => m.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each row's selection payload carries the name, author and version alongside the Id. The
        // hub branch of PopulateInspector shows selection.Name, Author and Version.
        hubGrid.Rows = mods.Select(m => new Dictionary<string, object?>
        {
            ["id"] = m.Id,
            ["name"] = m.Name,
            ["author"] = m.Author,
            ["version"] = $"v{m.Version}",
            ["action"] = installedIds.Contains(m.Id) ? "Installed" : "",
            ["command"] = "core.mod_manager_select",
            ["commandPayload"] = new
            {
                kind = "hub",
                id = m.Id,
                name = m.Name,
                author = m.Author,
                version = m.Version
            },
            ["install_payload"] = new { downloadUrl = m.DownloadUrl }
        }).ToList();
    }
}
