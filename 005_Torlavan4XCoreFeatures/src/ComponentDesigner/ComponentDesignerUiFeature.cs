/*
 * Runs the component designer screen, keeping each connection's unfinished draft in static
 * dictionaries keyed by connection id. Toggling opens the screen, and choosing a category resets
 * the draft. The dropdown, radio, toggle and name commands change the draft and then patch the
 * screen. Creating a design runs the category's calculator and stores the result as a new entity
 * with a design, a name and a status. A hot reload refreshes every designer marked open, and
 * closing drops the draft so the next opening starts blank.
 */
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Research;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Systems;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.ComponentDesigner;

[Feature("torlavan4x.core.component_designer_ui")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ComponentDesignerUiFeature : IFeature
{
    /// <summary>
    /// Built on first use and then shared by every connection; OnDisable does not reset it.
    /// </summary>
    private static CompanyNameGenerator? _companyNameGenerator;

    /// <summary>
    /// Later calls return the cached instance, so both data files are located only once per
    /// process.
    /// </summary>
    internal static CompanyNameGenerator GetCompanyNameGenerator()
    {
        if (_companyNameGenerator != null)
            return _companyNameGenerator;

        var surnamesPath = FindDataFile("surnames.json");
        var suffixesPath = FindDataFile("company_suffixes.json");
        _companyNameGenerator = new CompanyNameGenerator(surnamesPath, suffixesPath, null);
        return _companyNameGenerator;
    }

    /// <summary>
    /// Searches first in Assets/Data under the base directory. It then walks from the base
    /// directory up through each parent, looking in Modules/Torlavan4X.Core/Assets/Data. If neither
    /// search finds the file, it returns the first path even though no file exists there.
    /// </summary>
    private static string FindDataFile(string fileName)
    {
        var direct = Path.Combine(AppContext.BaseDirectory, "Assets", "Data", fileName);
        if (File.Exists(direct))
            return direct;

        // With a base directory of /game/bin/Debug, this checks /game/bin/Debug/Modules/..., then
        // /game/bin/Modules/..., then /game/Modules/..., and so on up to the root.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory);
             dir != null;
             dir = dir.Parent)
        {
            var candidate = Path.Combine(
                dir.FullName,
                "Modules",
                "Torlavan4X.Core",
                "Assets",
                "Data",
                fileName);

            if (File.Exists(candidate))
                return candidate;
        }

        return direct;
    }
    /// <summary>
    /// Draft state for each connection. Closing sets the open flag to false instead of removing it,
    /// and removes the connection's entries from the other dictionaries.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new();
    internal static readonly Dictionary<string, string> SelectedCategoryByConnection = new();
    /// <summary>
    /// Eight slots, one for each dropdown index 0–7; -1 means the slot has no technology selected.
    /// </summary>
    internal static readonly Dictionary<string, int[]> SelectedTechHandlesByConnection = new();
    /// <summary>
    /// Maps a dropdown index to a numeric value. The dropdown command keeps each slot holding
    /// either this value or a tech handle, and clears the other.
    /// </summary>
    internal static readonly Dictionary<string, Dictionary<int, double>> SelectedVirtualValuesByConnection = new();
    internal static readonly Dictionary<string, int> RadioSelectionByConnection = new();
    internal static readonly Dictionary<string, bool> ShowNextTechByConnection = new();
    internal static readonly Dictionary<string, bool> NoNameUpdateByConnection = new();
    internal static readonly Dictionary<string, string> ComponentNameByConnection = new();
    internal static readonly Dictionary<string, string> CompanyNameByConnection = new();
    internal static readonly Dictionary<string, string> DesignNameByConnection = new();

    /// <summary>
    /// Null before OnEnable and after OnDisable. Every caller uses ?., so commands that arrive then
    /// still change state but draw nothing.
    /// </summary>
    internal static ComponentDesignerUiController? Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        Ui = new ComponentDesignerUiController();
        context.Shell.Register(new ShellEntry("component_designer", ShellSurface.MasterMenu, "Create Projects", Icon.Font("🔧"), "core.toggle_designer", SortOrder: 300));
        context.RegisterComponent<ComponentDesign>("torlavan4x.core.component_design");
        context.RegisterComponent<ComponentDesignStatus>("torlavan4x.core.component_design_status");

        // Must run before any create command, because TryCreateDesign refuses categories whose
        // calculator is not registered.
        CalculatorRegistration.RegisterAll();

        context.RegisterSystem(new ComponentDesignSystem());

        // The lambda captures the feature context so that OnHotReload can reload open designers
        // with it.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    public void OnDisable()
    {
        Ui = null;
    }

    /// <summary>
    /// Removes selections, radio choice, toggles and all three names, so a later open starts from a
    /// blank draft.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        SelectedCategoryByConnection.Remove(connectionId);
        SelectedTechHandlesByConnection.Remove(connectionId);
        SelectedVirtualValuesByConnection.Remove(connectionId);
        RadioSelectionByConnection.Remove(connectionId);
        ShowNextTechByConnection.Remove(connectionId);
        NoNameUpdateByConnection.Remove(connectionId);
        ComponentNameByConnection.Remove(connectionId);
        CompanyNameByConnection.Remove(connectionId);
        DesignNameByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Opens without reading or updating space master mode and without touching the draft
    /// dictionaries, so any draft still stored is shown again.
    /// </summary>
    internal static void OpenDesigner(IFeatureContext context, string connectionId)
    {
        StaticScreenNavigator.ClearState(connectionId);
        Ui?.ReloadDesigner(context, connectionId, NavMode.Reload);
        OpenByConnection[connectionId] = true;
    }

    internal static void RefreshOpenSpecDisplays(IFeatureContext context, CommandContext ctx)
    {
        // A connection with no entry, or one marked closed, gets no reload.
        if (!OpenByConnection.TryGetValue(ctx.ConnectionId, out var isOpen) || !isOpen)
            return;
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Refresh);
    }

    private static void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        // A failed reload is only logged; open designers keep what they show.
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("HotReload", evt.Error);
            return;
        }

        foreach (var entry in OpenByConnection)
        {
            if (!entry.Value) continue;
            Ui?.ReloadDesigner(context, entry.Key, NavMode.Refresh);
        }
    }

    [ModCommand("core.toggle_designer", PlayerRole.Player)]
    private void ToggleDesigner(IFeatureContext context, CommandContext ctx, object _)
    {
        // A second toggle while open closes the screen: it navigates back to the world view first,
        // then drops the draft.
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out var isOpen) && isOpen)
        {
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        // Stores the connection's current space master mode before the reload draws the screen.
        SpaceMasterModeState.Update(ctx.ConnectionId, IsSmModeActive(ctx));
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Reload);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    [ModCommand("core.designer_select_category", PlayerRole.Player)]
    private void SelectCategory(IFeatureContext context, CommandContext ctx, object payload)
    {
        var value = TryParseSelectValue(payload);
        // An empty or unparseable value only refreshes the screen and keeps the current draft.
        if (string.IsNullOrWhiteSpace(value))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Refresh);
            return;
        }
        SelectedCategoryByConnection[ctx.ConnectionId] = value;
        // A new category discards slot selections, virtual values, radio choice, company name and
        // design name. The component name and both toggles are kept.
        SelectedTechHandlesByConnection[ctx.ConnectionId] = new[] { -1, -1, -1, -1, -1, -1, -1, -1 };
        SelectedVirtualValuesByConnection[ctx.ConnectionId] = new Dictionary<int, double>();
        RadioSelectionByConnection[ctx.ConnectionId] = 0;
        CompanyNameByConnection.Remove(ctx.ConnectionId);
        DesignNameByConnection.Remove(ctx.ConnectionId);
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Refresh);
    }

    [ModCommand("core.designer_select_dropdown", PlayerRole.Player)]
    private void SelectDropdown(IFeatureContext context, CommandContext ctx, object payload)
    {
        var value = TryParseSelectValue(payload);
        // The slot index comes from the element id, not from the value. For example,
        // "designer_dropdown_3" gives index 3. Ids of another shape, or with an index outside 0–7,
        // change nothing, but the screen is still patched.
        if (payload is JsonElement elem &&
            elem.ValueKind == JsonValueKind.Object &&
            elem.TryGetProperty("id", out var idProp) &&
            idProp.ValueKind == JsonValueKind.String)
        {
            var id = idProp.GetString() ?? string.Empty;
            if (id.StartsWith("designer_dropdown_", StringComparison.OrdinalIgnoreCase))
            {
                var valPart = id.AsSpan("designer_dropdown_".Length);
                if (int.TryParse(valPart, out var dropdownIndex) &&
                    dropdownIndex >= 0 &&
                    dropdownIndex < 8)
                {
                    var categoryName = SelectedCategoryByConnection.TryGetValue(ctx.ConnectionId, out var catName) ? catName : string.Empty;
                    var categoryHandle = !string.IsNullOrWhiteSpace(categoryName)
                        ? ResearchRegistry.GetCategoryHandle(context.Registry, categoryName)
                        : -1;
                    var virtualDropdowns = categoryHandle >= 0 ? ResearchRegistry.GetVirtualDropdowns(context.Registry, categoryHandle) : null;
                    // The category's virtual dropdowns are keyed by the index as a string, such as
                    // "3".
                    var isVirtualMod = virtualDropdowns != null && virtualDropdowns.ContainsKey(dropdownIndex.ToString());

                    // A value like "virtual:2.5" stores 2.5 for this slot on any dropdown, virtual
                    // or not. It is parsed with the invariant culture, so "." is the decimal
                    // separator, and the slot's tech handle becomes -1.
                    if (value != null && value.StartsWith("virtual:", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(value.AsSpan("virtual:".Length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var virtualValue))
                    {
                        if (!SelectedVirtualValuesByConnection.TryGetValue(ctx.ConnectionId, out var dvMap))
                        {
                            dvMap = new Dictionary<int, double>();
                            SelectedVirtualValuesByConnection[ctx.ConnectionId] = dvMap;
                        }
                        dvMap[dropdownIndex] = virtualValue;

                        if (SelectedTechHandlesByConnection.TryGetValue(ctx.ConnectionId, out var tvHandles))
                            tvHandles[dropdownIndex] = -1;
                    }
                    else if (isVirtualMod &&
                        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var directVval))
                    {
                        if (!SelectedVirtualValuesByConnection.TryGetValue(ctx.ConnectionId, out var dvMap))
                        {
                            dvMap = new Dictionary<int, double>();
                            SelectedVirtualValuesByConnection[ctx.ConnectionId] = dvMap;
                        }
                        dvMap[dropdownIndex] = directVval;

                        if (SelectedTechHandlesByConnection.TryGetValue(ctx.ConnectionId, out var dvTechHandles))
                            dvTechHandles[dropdownIndex] = -1;
                    }
                    else if (int.TryParse(value, out var newTechHandle))
                    {
                        if (!SelectedTechHandlesByConnection.TryGetValue(ctx.ConnectionId, out var techHandles))
                        {
                            techHandles = new[] { -1, -1, -1, -1, -1, -1, -1, -1 };
                            SelectedTechHandlesByConnection[ctx.ConnectionId] = techHandles;
                        }
                        techHandles[dropdownIndex] = newTechHandle;

                        if (SelectedVirtualValuesByConnection.TryGetValue(ctx.ConnectionId, out var vMap))
                            vMap.Remove(dropdownIndex);
                    }

                    // Runs for any value that is not virtual, even one that did not parse. Later
                    // slots that share this slot's positive source tech type are cleared, stopping
                    // at the first slot of another type. With sourceTypes [5,5,5,7], a change at
                    // index 0 clears slots 1 and 2 and keeps slot 3.
                    if (!(value != null && value.StartsWith("virtual:", StringComparison.OrdinalIgnoreCase)) && !isVirtualMod && categoryHandle >= 0)
                    {
                        var sourceTypes = ResearchRegistry.GetSourceTechTypes(context.Registry, categoryHandle);
                        // An index past the end of the source type list gives type 0, which stops
                        // the clearing loop at once.
                        var dropdownTechType = dropdownIndex < sourceTypes.Length ? sourceTypes[dropdownIndex] : 0;
                        if (SelectedTechHandlesByConnection.TryGetValue(ctx.ConnectionId, out var techHandles2))
                        {
                            for (var i = dropdownIndex + 1; i < techHandles2.Length && i < sourceTypes.Length; i++)
                            {
                                if (sourceTypes[i] != dropdownTechType || dropdownTechType <= 0)
                                    break;
                                techHandles2[i] = -1;
                            }
                        }
                    }
                }
            }
        }

        // Every path, including ignored payloads, ends with a patch of the connection's designer.
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.designer_set_radio", PlayerRole.Player)]
    private void SetRadio(IFeatureContext context, CommandContext ctx, object payload)
    {
        var value = TryParseSelectValue(payload);
        // A value that is not an integer leaves the radio choice unchanged; no range check is made
        // here.
        if (int.TryParse(value, out var radioIndex))
        {
            RadioSelectionByConnection[ctx.ConnectionId] = radioIndex;
        }

        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.designer_toggle_show_next_tech", PlayerRole.Player)]
    private void ToggleShowNextTech(IFeatureContext context, CommandContext ctx, object _)
    {
        // A missing entry counts as false, so the first toggle turns the option on.
        var current = ShowNextTechByConnection.GetValueOrDefault(ctx.ConnectionId, false);
        ShowNextTechByConnection[ctx.ConnectionId] = !current;
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.designer_toggle_no_name_update", PlayerRole.Player)]
    private void ToggleNoNameUpdate(IFeatureContext context, CommandContext ctx, object _)
    {
        var current = NoNameUpdateByConnection.GetValueOrDefault(ctx.ConnectionId, false);
        NoNameUpdateByConnection[ctx.ConnectionId] = !current;
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.designer_set_name", PlayerRole.Player)]
    private void SetName(IFeatureContext context, CommandContext ctx, object payload)
    {
        // A null parse is stored as empty, which TryCreateDesign treats as a request to derive the
        // name.
        ComponentNameByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.designer_set_company_name", PlayerRole.Player)]
    private void SetCompanyName(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Stored without patching the screen, as is the design name below.
        CompanyNameByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
    }

    [ModCommand("core.designer_set_design_name", PlayerRole.Player)]
    private void SetDesignName(IFeatureContext context, CommandContext ctx, object payload)
    {
        DesignNameByConnection[ctx.ConnectionId] = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
    }

    [ModCommand("core.designer_company", PlayerRole.Player)]
    private void GenerateCompanyName(IFeatureContext context, CommandContext ctx, object _)
    {
        var connectionId = ctx.ConnectionId;
        var categoryName = SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        // Needs a selected category that resolves to a handle; otherwise the command does nothing.
        if (string.IsNullOrWhiteSpace(categoryName)) return;
        var categoryHandle = ResearchRegistry.GetCategoryHandle(context.Registry, categoryName);
        if (categoryHandle < 0) return;
        var companyNameType = ResearchRegistry.GetCompanyNameType(context.Registry, categoryHandle);

        var generator = GetCompanyNameGenerator();
        var rolled = generator.Generate(companyNameType);
        // The rolled name overwrites any company name the player typed.
        CompanyNameByConnection[connectionId] = rolled;
        Ui?.PatchDesigner(context, connectionId);
    }

    [ModCommand("core.designer_create", PlayerRole.Player)]
    private void CreateDesign(IFeatureContext context, CommandContext ctx, object _)
    {
        CreateDesignAndNotify(context, ctx, instant: false);
    }

    [ModCommand("core.designer_instant", PlayerRole.Player)]
    private void InstantDesign(IFeatureContext context, CommandContext ctx, object _)
    {
        // Instant designs skip research, so only a connection in space master mode may make them.
        if (!IsSmModeActive(ctx))
        {
            // A refused request only patches the screen and sends no toast.
            Ui?.PatchDesigner(context, ctx.ConnectionId);
            return;
        }

        CreateDesignAndNotify(context, ctx, instant: true);
    }

    private static void CreateDesignAndNotify(IFeatureContext context, CommandContext ctx, bool instant)
    {
        // Only success and the message are used; the new design id is discarded.
        var created = TryCreateDesign(context, ctx.ConnectionId, instant, out _, out var message);
        context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
        {
            Id = $"designer_create_{Guid.NewGuid():N}",
            Severity = !created ? "warning" : instant ? "spacemaster" : "success",
            Title = !created ? "Design Not Created" : instant ? "Design Instantly Researched" : "Design Created",
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // The draft is not cleared after creation, so the same draft can be created again.
        Ui?.ReloadDesigner(context, ctx.ConnectionId, NavMode.Refresh);
    }

    /// <summary>
    /// Computes the connection's draft with the category's calculator and stores it as a component
    /// design: waiting for its research project, or available at once when
    /// <paramref name="instant"/> is set. A draft with no category, no selection or a selected
    /// technology that is not yet researched is refused, as is a category without a calculator;
    /// <paramref name="message"/> then says why and nothing is created.
    /// </summary>
    internal static unsafe bool TryCreateDesign(IFeatureContext context, string connectionId, bool instant, out EntityId designId, out string message)
    {
        designId = EntityId.Invalid;
        var registry = context.Registry;
        var categoryId = SelectedCategoryByConnection.GetValueOrDefault(connectionId, string.Empty);
        if (string.IsNullOrWhiteSpace(categoryId))
        {
            message = "Select a category to create a design.";
            return false;
        }

        // Checked before the calculator lookup, so a prerequisite failure is reported even for a
        // category that has no calculator.
        if (!ComponentDesignerUiController.CanCreateDesign(context, connectionId))
        {
            message = "Prerequisites not met: all selected technologies must be researched.";
            return false;
        }

        var categoryHandle = ResearchRegistry.GetCategoryHandle(registry, categoryId);
        var calculationId = categoryHandle >= 0 ? ResearchRegistry.GetCalculationId(registry, categoryHandle) : string.Empty;
        if (string.IsNullOrWhiteSpace(calculationId) || !ComponentCalculationRegistry.HasCalculator(calculationId))
        {
            message = $"No calculator is available for category '{categoryId}'.";
            return false;
        }

        // When no slots are stored, all eight default to -1.
        var handles = SelectedTechHandlesByConnection.GetValueOrDefault(connectionId, new[] { -1, -1, -1, -1, -1, -1, -1, -1 });
        var input = new CalculationInput(
            categoryId,
            handles,
            RadioSelectionByConnection.GetValueOrDefault(connectionId, 0),
            new[] { ShowNextTechByConnection.GetValueOrDefault(connectionId, false), NoNameUpdateByConnection.GetValueOrDefault(connectionId, false) },
            SelectedVirtualValuesByConnection.GetValueOrDefault(connectionId, new Dictionary<int, double>()));
        var stats = ComponentCalculationRegistry.Calculate(calculationId, input, registry);
        var developmentCost = ComponentCalculationRegistry.CalculateDevelopmentCost(calculationId, input, registry);

        // A typed design name wins; a blank one is derived from the selected technology names.
        var designation = DesignNameByConnection.GetValueOrDefault(connectionId, string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(designation))
            designation = GenerateDesignation(registry, categoryHandle, handles);
        var name = ComponentNameByConnection.GetValueOrDefault(connectionId, string.Empty).Trim();
        // Fallback name: company and designation joined by a space, with blank parts dropped.
        // Company "Varo" and designation "Laser 10cm" give "Varo Laser 10cm"; if both are blank,
        // the name is empty.
        if (string.IsNullOrWhiteSpace(name))
            name = string.Join(" ", new[] { CompanyNameByConnection.GetValueOrDefault(connectionId, string.Empty).Trim(), designation }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

        var design = new ComponentDesign
        {
            CategoryId = categoryId,
            RadioSelection = input.RadioSelection,
            ComponentName = name,
            AutoDesignation = designation,
            DevelopmentCost = developmentCost,
            ComponentType = ResolveComponentType(registry, categoryHandle, handles),
            StatsJson = JsonSerializer.Serialize(stats.Values)
        };
        // Copies into the design's eight slots, padding with -1 when fewer handles exist; handles
        // past the eighth are dropped.
        for (int i = 0; i < 8; i++)
            design.SelectedTechHandles[i] = i < handles.Length ? handles[i] : -1;
        // Copies the eleven material costs in the key order ExtractMaterialCosts uses.
        var materials = ExtractMaterialCosts(stats);
        for (int i = 0; i < materials.Length; i++)
            design.MaterialCosts[i] = materials[i];

        // The design, metadata and status components all go on this one new entity.
        var entity = context.World.CreateEntity();
        entity.Set(design);
        // Screens that list designs by entity, such as the ground-unit stockpile, read this name.
        entity.Set(new MetadataComponent { Name = name });
        entity.Set(new ComponentDesignStatus
        {
            State = instant ? DesignState.Available : DesignState.Researching,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });

        designId = entity.Id;
        message = instant
            ? $"{name} is available."
            : $"Created {name} — {developmentCost:F0} RP to research.";
        return true;
    }

    /// <summary>
    /// Collects the names of selected technologies in slot order, skipping empty slots and blank
    /// names, and returns empty if none remain. The category's name type picks the format. With
    /// names A, B, C, D: type 1 gives "A B C D", type 2 "A-B-C-D", type 3 "A", type 4 "A B (C, D)",
    /// and any other type behaves like type 1.
    /// </summary>
    internal static string GenerateDesignation(Torlavan.Api.Data.IGameRegistry registry, int categoryHandle, int[] techHandles)
    {
        var names = new List<string>();
        foreach (var handle in techHandles)
        {
            if (handle < 0) continue;
            var name = TechnologyRegistry.GetTechName(registry, handle);
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name);
        }

        if (names.Count == 0)
            return string.Empty;

        var companyNameType = ResearchRegistry.GetCompanyNameType(registry, categoryHandle);

        return companyNameType switch
        {
            1 => string.Join(" ", names),
            2 => string.Join("-", names),
            3 => names[0],
            4 => names.Count <= 2
                ? string.Join(" ", names)
                : $"{names[0]} {names[1]} ({string.Join(", ", names.Skip(2))})",
            _ => string.Join(" ", names)
        };
    }

    /// <summary>
    /// Empty slots are ignored, so a draft with no selected slot passes.
    /// </summary>
    internal static bool ArePrerequisitesResearched(IWorld world, Torlavan.Api.Data.IGameRegistry registry, int[] techHandles)
    {
        var unlocked = GetUnlockedTechHandles(world, registry);
        foreach (var handle in techHandles)
        {
            if (handle < 0) continue;
            if (!unlocked.Contains(handle))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True if any slot holds a handle of 0 or more, or if the connection has at least one stored
    /// virtual value.
    /// </summary>
    internal static bool HasAnySelection(string connectionId, int[] techHandles)
    {
        foreach (var handle in techHandles)
        {
            if (handle >= 0) return true;
        }
        if (SelectedVirtualValuesByConnection.TryGetValue(connectionId, out var dvMap) && dvMap.Count > 0)
            return true;
        return false;
    }

    /// <summary>
    /// Any exception gives an empty set, so a draft with a selected technology then fails the
    /// prerequisite check instead of throwing.
    /// </summary>
    private static HashSet<int> GetUnlockedTechHandles(IWorld world, Torlavan.Api.Data.IGameRegistry registry)
    {
        try
        {
            return TechnologyUnlockState.GetEffectiveUnlockedTechnologies(
                world,
                registry,
                0,
                0);
        }
        catch
        {
            return new HashSet<int>();
        }
    }

    private static double[] ExtractMaterialCosts(ComponentStats stats)
    {
        // Index i of the result holds the stat named by keys[i]; ComponentDesign.MaterialCosts is
        // filled in this order.
        string[] keys = { "mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium",
            "mat_boronide", "mat_mercassium", "mat_vendarite", "mat_sorium",
            "mat_uridium", "mat_corundium", "mat_gallicite" };
        var mats = new double[11];
        for (int i = 0; i < keys.Length; i++)
            mats[i] = stats.Get(keys[i]);
        return mats;
    }

    /// <summary>
    /// An explicit type key on the category wins. Otherwise the result is the first selected slot
    /// whose source type is positive and maps to a registered key. It is empty when nothing
    /// matches.
    /// </summary>
    internal static string ResolveComponentType(Torlavan.Api.Data.IGameRegistry registry, int categoryHandle, int[] techHandles)
    {
        var typeKey = ResearchRegistry.GetComponentTypeKey(registry, categoryHandle);
        if (!string.IsNullOrEmpty(typeKey))
            return typeKey;

        var sourceTypes = ResearchRegistry.GetSourceTechTypes(registry, categoryHandle);
        if (sourceTypes.Length == 0)
            return string.Empty;

        for (var i = 0; i < techHandles.Length && i < sourceTypes.Length; i++)
        {
            if (techHandles[i] < 0)
                continue;

            var typeId = sourceTypes[i];
            if (typeId <= 0)
                continue;

            var key = ComponentTypeRegistry.GetKeyByComponentTypeId(typeId);
            if (!string.IsNullOrEmpty(key))
                return key;
        }

        return string.Empty;
    }

    private static string? TryParseSelectValue(object payload)
    {
        return UiPayloadParser.TryParseSelectValue(payload);
    }

    /// <summary>
    /// Returns false for a blank player id, a missing persistence service, a missing profile, a
    /// missing SpaceMaster role, mode switched off, or any exception.
    /// </summary>
    private static bool IsSmModeActive(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
            return false;
        if (ctx.Services.GetService(typeof(IPlayerPersistence)) is not IPlayerPersistence persistence)
            return false;
        try
        {
            // Waits synchronously for the profile read inside the command handler.
            var profile = persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
            return profile != null && profile.Roles.HasRole(PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }
}
