/*
 * Handles the system viewer's command-side actions for bodies and systems, such as placing ruins,
 * regenerating or hand-editing a body's mineral deposits, validating a body as a race homeworld
 * and driving the create-system picker. Every handler loads the per-connection session state from
 * SystemViewerFeature, mutates the world or that state, then calls ReloadSystemViewer so the view
 * is rebuilt from the new state. Open handlers set a modal's visibility flag, Input handlers edit
 * pending values in the session, and Confirm handlers apply those values to the world and hide the
 * modal. Most open and confirm handlers return early when GuardSmMode rejects the command, while
 * cancel and close handlers skip that check so a modal can always be dismissed.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Ruins.Data;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Mining.Systems;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Places a ruin of the session's selected ruin type on the selected body, replacing any ruin
    /// it already has, then closes the create-ruins modal.
    /// </summary>
    private void HandleSmCreateRuinsConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);

        // A missing selection or a gas giant or superjovian body closes the modal without creating
        // anything.
        if (body is null || IsGasGiantOrSuperjovian(body))
        {
            state.CreateRuinsModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        // The factory count is the base plus Random.Next(FactoriesRandom), which yields 0 to
        // FactoriesRandom - 1; for example a base of 5 with a random value of 3 gives 5, 6 or 7
        // factories. A random value of zero adds nothing.
        var def = RuinTypeRegistry.GetById(state.SelectedRuinTypeId);
        int factories = def.FactoriesBase;
        if (def.FactoriesRandom > 0)
            factories += Random.Shared.Next(def.FactoriesRandom);

        // Any existing RuinComponent is dropped before the new one is set, so the body ends up
        // with just the newly built ruin.
        if (body.Has<RuinComponent>())
            body.Remove<RuinComponent>();
        body.Set(new RuinComponent
        {
            RuinTypeId = def.Id,
            RuinRaceEntityId = EntityId.Invalid,
            AbandonedFactories = factories
        });

        state.CreateRuinsModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Replaces every deposit on the selected body with the fixed HomeworldPresets list of
    /// resource, quantity and accessibility.
    /// </summary>
    private void HandleSmHwMinerals(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body is null) return;
        var bodyId = body.Id;

        var registry = context.Registry.Get<GameResource>();
        var mutatedSystemIds = new List<EntityId>();
        // Mineral state is ensured on the body first, and all existing deposits are destroyed
        // before the presets are written, so no deposit from before survives.
        EnsureBodyMineralState(body, mutatedSystemIds);
        DestroyAllDepositsForBody(world, bodyId, mutatedSystemIds);

        foreach (var (resourceId, qty, acc) in HomeworldPresets)
        {
            var idx = registry.GetIndex(resourceId);
            // Presets whose resource id is not in the GameResource registry get index -1 and are
            // skipped silently.
            if (idx < 0) continue;
            UpsertDepositForBody(world, bodyId, idx, qty, acc, mutatedSystemIds);
        }

        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmRedoMineralsOpen(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body is null) return;
        state.RedoMineralsModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmRedoMineralsCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.RedoMineralsModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Rolls a new random set of deposits for the selected body, then recomputes its geo-survey
    /// requirement.
    /// </summary>
    private void HandleSmRedoMineralsConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body is null)
        {
            state.RedoMineralsModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        var bodyId = body.Id;
        var mutatedSystemIds = new List<EntityId>();
        // All existing deposits are destroyed first, so minerals that fail their roll below end up
        // with no deposit at all.
        DestroyAllDepositsForBody(world, bodyId, mutatedSystemIds);

        var registry = context.Registry.Get<GameResource>();
        var cbc = body.Get<CelestialBodyComponent>();
        // The radius is floored at 100, so small bodies roll amounts as if their radius were 100.
        var maxRadius = Math.Max(100.0, cbc.Radius);
        var rng = Random.Shared;

        foreach (var mineral in registry.GetAll())
        {
            if (string.IsNullOrWhiteSpace(mineral.Id)) continue;
            var idx = registry.GetIndex(mineral.Id);
            if (idx < 0) continue;

            // 30% chance to be present
            if (rng.NextDouble() >= 0.3) continue;

            // Amount is (U * maxRadius)^2 * 10 for a uniform U in [0, 1); with maxRadius 100 and U
            // 0.5 that is 50^2 * 10 = 25000. Squaring skews rolls toward small amounts.
            var amount = Math.Pow(rng.NextDouble() * maxRadius, 2.0) * 10.0;
            // Accessibility lies between 0.1 and 1.0 and is rounded to two decimals, for example U
            // 0.5 gives 0.55.
            var acc = Math.Round(0.1 + (rng.NextDouble() * 0.9), 2);
            UpsertDepositForBody(world, bodyId, idx, amount, acc, mutatedSystemIds);
        }

        // Update geo survey required points
        var geoState = new GeoSurveyStateComponent
        {
            PointsRequired = MineralGenerationRules.CalculateGeoSurveyPointsRequired(in cbc)
        };
        // Any GeoSurveyStateComponent on the body is replaced by a new one that sets only
        // PointsRequired, computed from the body's CelestialBodyComponent.
        body.Set(geoState);
        if (!body.Has<MineralDepositsGeneratedComponent>())
            body.Set(new MineralDepositsGeneratedComponent());

        state.RedoMineralsModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Fills the session's edit table with one text pair of amount and accessibility per registered
    /// mineral, keyed by registry index, then shows the specify-minerals modal.
    /// </summary>
    private void HandleSmSpecifyMineralsOpen(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body is null) return;
        var bodyId = body.Id;

        var registry = context.Registry.Get<GameResource>();

        // Every valid mineral starts at amount "0" and accessibility "0.50", so minerals with no
        // deposit still show up as editable rows.
        state.SpecifyMineralEdits.Clear();
        foreach (var mineral in registry.GetAll())
        {
            if (string.IsNullOrWhiteSpace(mineral.Id)) continue;
            var idx = registry.GetIndex(mineral.Id);
            if (idx < 0) continue;
            state.SpecifyMineralEdits[idx] = ("0", "0.50");
        }
        // Existing deposits on this body overwrite their defaults with invariant-culture text,
        // amount to one decimal and accessibility to two. If a body holds two deposits of one
        // mineral, the one visited last wins.
        world.ForEach((EntityId _, ref MineralDepositComponent deposit) =>
        {
            if (deposit.BodyId != bodyId) return;
            state.SpecifyMineralEdits[deposit.MineralId] = (
                deposit.CurrentAmount.ToString("F1", CultureInfo.InvariantCulture),
                deposit.Accessibility.ToString("F2", CultureInfo.InvariantCulture));
        });

        state.SpecifyMineralsModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores a single text-field edit from the modal into the session table without touching the
    /// world; values are parsed only when Confirm runs.
    /// </summary>
    private void HandleSmSpecifyMineralsInput(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The raw payload value is a fallback that a "value" property in an object payload
        // overrides.
        var rawValue = TryGetPayloadValue(payload) ?? string.Empty;

        // payload JSON: {"id":"specify_amount_5","value":"1234.5"} or {"id":"specify_acc_5","value":"0.74"}
        if (payload is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            string? idStr = null;
            if (el.TryGetProperty("id", out var idProp))
                idStr = idProp.ToString();
            if (el.TryGetProperty("value", out var valProp))
                rawValue = valProp.ToString();

            if (idStr is not null)
            {
                // An id containing "_amount_" edits the amount; otherwise "_acc_" edits
                // accessibility. If both appear, the amount is the one edited.
                var isQty = idStr.Contains("_amount_");
                var isAcc = idStr.Contains("_acc_");
                if (isQty || isAcc)
                {
                    // The mineral index is the text after the last underscore, so "specify_acc_5"
                    // gives index 5; a non-numeric tail is ignored.
                    var lastUs = idStr.LastIndexOf('_');
                    if (lastUs >= 0 && int.TryParse(idStr.AsSpan()[(lastUs + 1)..], out var mineralIdx))
                    {
                        // Only indices already placed in the table by the Open handler are
                        // updated; unknown indices are dropped, which keeps edits limited to
                        // registered minerals.
                        if (state.SpecifyMineralEdits.TryGetValue(mineralIdx, out var prev))
                        {
                            state.SpecifyMineralEdits[mineralIdx] = isQty
                                ? (rawValue, prev.Item2)
                                : (prev.Item1, rawValue);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hides the modal and discards all pending edits, leaving the world unchanged.
    /// </summary>
    private void HandleSmSpecifyMineralsCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.SpecifyMineralsModalVisible = false;
        state.SpecifyMineralEdits.Clear();
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Applies every pending edit to the selected body's deposits, then hides the modal and clears
    /// the edit table.
    /// </summary>
    private void HandleSmSpecifyMineralsConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body is null)
        {
            state.SpecifyMineralsModalVisible = false;
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        var bodyId = body.Id;

        var mutatedSystemIds = new List<EntityId>();
        EnsureBodyMineralState(body, mutatedSystemIds);

        foreach (var (mineralId, (qtyStr, accStr)) in state.SpecifyMineralEdits)
        {
            // Amount text that fails to parse counts as 0.0, so a blank or garbled amount removes
            // that mineral's deposit.
            var qty = double.TryParse(qtyStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var q) ? q : 0.0;
            // Accessibility is clamped to [0, 1], so "1.5" becomes 1.0; unparseable text falls
            // back to 0.5.
            var acc = double.TryParse(accStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var a2) ? Math.Clamp(a2, 0.0, 1.0) : 0.5;

            if (qty <= 0.0)
            {
                // Remove deposit for this mineral
                var toRemove = new System.Collections.Generic.List<EntityId>();
                // Matching deposit ids are collected first and destroyed only after the ForEach
                // pass, so the world is not changed while it is being iterated.
                world.ForEach((EntityId depositId, ref MineralDepositComponent deposit) =>
                {
                    if (deposit.BodyId == bodyId && deposit.MineralId == mineralId)
                        toRemove.Add(depositId);
                });
                foreach (var id in toRemove)
                {
                    world.DestroyEntity(id);
                    mutatedSystemIds.Add(id);
                }
                continue;
            }

            // Positive amounts create or update the deposit for this mineral through
            // UpsertDepositForBody.
            UpsertDepositForBody(world, bodyId, mineralId, qty, acc, mutatedSystemIds);
        }

        state.SpecifyMineralsModalVisible = false;
        state.SpecifyMineralEdits.Clear();
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Destroys every mineral deposit on the selected body with no confirmation step, and leaves
    /// its other mineral state in place.
    /// </summary>
    private void HandleSmClearMinerals(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);
        if (body is null) return;
        var bodyId = body.Id;

        var mutatedSystemIds = new List<EntityId>();
        DestroyAllDepositsForBody(world, bodyId, mutatedSystemIds);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Only shows the minerals-as-text modal, and only when a body is selected.
    /// </summary>
    private void HandleSmMinAsText(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var body = FindSelectedBody(context.World, state);
        if (body is null) return;
        state.MinAsTextModalVisible = true;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmMinAsTextClose(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.MinAsTextModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Maps each resource's registry index to its display name. Ids that TryGet cannot resolve or
    /// whose index is negative are skipped, and a repeated index keeps the last name seen.
    /// </summary>
    private static Dictionary<int, string> BuildMineralNameLookupLocal(IRegistry<GameResource> resources)
    {
        var lookup = new Dictionary<int, string>();
        foreach (var resourceId in resources.GetAllIds())
        {
            if (!resources.TryGet(resourceId, out var mineral))
                continue;
            var idx = resources.GetIndex(mineral.Id);
            if (idx >= 0)
                lookup[idx] = mineral.Name;
        }
        return lookup;
    }

    /// <summary>
    /// Checks in turn that the selected body can serve as a race homeworld. The first failing check
    /// sets an error message in the modal and stops; if all pass, it opens the race editor instead
    /// of reloading the system viewer.
    /// </summary>
    private void HandleSmCreateRace(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var world = context.World;
        var body = FindSelectedBody(world, state);

        if (body is null)
        {
            ShowCreateRaceError(state, "Select a planet to serve as the race homeworld.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        if (!body.Has<CelestialBodyComponent>())
        {
            ShowCreateRaceError(state, "Selected entity is not a celestial body.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        var cbc = body.Get<CelestialBodyComponent>();
        // Stars, gas giants and superjovians are ruled out before the colony and environment
        // checks run.
        if (cbc.Type is CelestialType.Star or CelestialType.GasGiant or CelestialType.Superjovian)
        {
            ShowCreateRaceError(state, "A race cannot be created on a star or gas giant.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        if (body.Has<ColonyComponent>())
        {
            ShowCreateRaceError(state, "This body already has a colony.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        if (!body.Has<BodyEnvironmentComponent>())
        {
            ShowCreateRaceError(state, "This body has no environmental data.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        var env = body.Get<BodyEnvironmentComponent>();
        // Gravity is compared in G; a body at exactly 0.1 G passes.
        if (env.SurfaceGravity < 0.1)
        {
            ShowCreateRaceError(state, "The gravity of this planet is too low for it to serve as a homeworld (minimum required 0.1G).");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        // Temperatures are in kelvin: 203 K is about -70 C and 343 K about 70 C, matching the
        // messages, and both bounds are inclusive.
        if (env.SurfaceTemperature < 203.0)
        {
            ShowCreateRaceError(state, "The surface temperature of this planet is too low for it to serve as a homeworld (minimum required -70C).");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        if (env.SurfaceTemperature > 343.0)
        {
            ShowCreateRaceError(state, "The surface temperature of this planet is too high for it to serve as a homeworld (maximum allowed 70C).");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        // Atmosphere data is read for the species' default breathable gas.
        var atmosphere = Torlavan4X.Core.Features.Economy.PopulationGrowthRules.GetAtmosphereData(
            world, body.Id, Torlavan4X.Core.Features.Economy.Components.SpeciesComponent.DefaultBreathableGasId);
        if (atmosphere.HasDangerousGas)
        {
            ShowCreateRaceError(state, "This planet has a dangerous gas in its atmosphere and is not suitable as a homeworld.");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        // The lower limit applies only to a non-negative breathable pressure, so a negative value
        // skips this check.
        if (atmosphere.BreathablePartialPressure >= 0.0 && atmosphere.BreathablePartialPressure < 0.05)
        {
            ShowCreateRaceError(state, "This planet has insufficient oxygen for it to serve as a homeworld (minimum required 0.05 atm).");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }
        // Breathable gas may make up at most 30% of total pressure; for example 0.35 atm in a 1.0
        // atm atmosphere fails, while 0.25 atm passes.
        if (atmosphere.BreathablePartialPressure > 0.0 && atmosphere.TotalPressure > 0.0 &&
            atmosphere.BreathablePartialPressure > atmosphere.TotalPressure * 0.30)
        {
            ShowCreateRaceError(state, "The oxygen content of the atmosphere is too high for the planet to serve as a homeworld (maximum allowed 30%).");
            ReloadSystemViewer(context, ctx.ConnectionId);
            return;
        }

        // Ensures the editor state exists for this connection before the editor is reloaded.
        Torlavan4X.Core.Features.Race.RaceEditorFeature.GetOrCreateState(ctx.ConnectionId);
        Torlavan4X.Core.Features.Race.RaceEditorFeature.ReloadEditor(context, ctx.ConnectionId);
    }

    private void HandleSmCreateRaceErrorClose(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateRaceErrorModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Sets only the message and the flag; each caller still has to reload the viewer for the error
    /// to appear.
    /// </summary>
    private static void ShowCreateRaceError(SystemViewerSessionState state, string message)
    {
        state.CreateRaceErrorModalVisible = true;
        state.CreateRaceErrorMessage = message;
    }

    /// <summary>
    /// Opens the create-system modal with every filter, selection, search and sort value reset to
    /// its default, keeping only the current page size, and rebuilds the grid rows.
    /// </summary>
    private void HandleSmCreateSystem(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemModalVisible        = true;
        state.CreateSystemIsHabitable         = false;
        state.CreateSystemMinMass             = string.Empty;
        state.CreateSystemIncludeExisting     = false;
        // Both the legacy sort mode and the sort field start as "name", ascending, on page 1.
        state.CreateSystemSortMode            = "name";
        state.CreateSystemSelectedSystemId    = 0L;
        state.CreateSystemSelectedCatalogId   = string.Empty;
        state.CreateSystemSearch              = string.Empty;
        state.CreateSystemSortField           = "name";
        state.CreateSystemSortAsc             = true;
        state.CreateSystemCurrentPage         = 1;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmCreateSystemCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemModalVisible = false;
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Rebuilds the rows for the new field but keeps the current page.
    /// </summary>
    private void HandleSmCreateSystemSort(IFeatureContext context, CommandContext ctx, string sortMode)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // Header click sorts by the field and forces ascending.
        state.CreateSystemSortField = sortMode;
        state.CreateSystemSortAsc   = true;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A missing value gives an empty filter; page resets to 1 because the filtered row count may
    /// shrink.
    /// </summary>
    private void HandleSmCreateSystemSetMinMass(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state      = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemMinMass = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        state.CreateSystemCurrentPage = 1;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmCreateSystemToggleExisting(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemIncludeExisting = !state.CreateSystemIncludeExisting;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Selects one grid row, which becomes either a catalog entry or an existing system.
    /// </summary>
    private void HandleSmCreateSystemSelect(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state   = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var rowId   = ParseRowIdFromPayload(payload);

        // Ids starting with "core:" in any case (the catalog's are "Core:") are catalog entries;
        // anything else that parses as a number is an existing system id. The two selections
        // exclude each other, and an id that matches neither leaves the selection unchanged.
        if (rowId.StartsWith("core:", StringComparison.OrdinalIgnoreCase))
        {
            state.CreateSystemSelectedCatalogId = rowId;
            state.CreateSystemSelectedSystemId  = 0L;
        }
        else if (long.TryParse(rowId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sysId))
        {
            state.CreateSystemSelectedSystemId  = sysId;
            state.CreateSystemSelectedCatalogId = string.Empty;
        }

        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Changes paging only, re-slicing the rows already built instead of rebuilding them.
    /// </summary>
    private void HandleSmCreateSystemPage(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (payload is System.Text.Json.JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty("page", out var pageProp) && pageProp.ValueKind == JsonValueKind.Number &&
                pageProp.TryGetInt32(out var page))
                state.CreateSystemCurrentPage = Math.Max(1, page);
            // A valid positive page size resets to page 1 after any page number was applied, so
            // {"page":3,"pageSize":50} ends on page 1.
            if (el.TryGetProperty("pageSize", out var pageSizeProp) && pageSizeProp.ValueKind == JsonValueKind.Number &&
                pageSizeProp.TryGetInt32(out var pageSize) && pageSize > 0)
            {
                state.CreateSystemPageSize = pageSize;
                state.CreateSystemCurrentPage = 1;
            }
        }

        SliceCreateSystemPage(state);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    private void HandleSmCreateSystemSearch(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.CreateSystemSearch = TryGetPayloadString(payload, "value", "Value")?.Trim() ?? string.Empty;
        state.CreateSystemCurrentPage = 1;
        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Sets the sort field and direction from a JSON object; a non-string field or an "asc" that is
    /// missing or not a boolean leaves the current value as it is.
    /// </summary>
    private void HandleSmCreateSystemSortField(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!GuardSmMode(ctx)) return;

        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (payload is System.Text.Json.JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty("field", out var fieldProp) && fieldProp.ValueKind == JsonValueKind.String)
                state.CreateSystemSortField = fieldProp.GetString() ?? "name";
            // Direction is changed only by a JSON true or false, so "asc":"true" as a string is
            // ignored.
            if (el.TryGetProperty("asc", out var ascProp) && ascProp.ValueKind == JsonValueKind.True)
                state.CreateSystemSortAsc = true;
            else if (el.TryGetProperty("asc", out ascProp) && ascProp.ValueKind == JsonValueKind.False)
                state.CreateSystemSortAsc = false;
        }

        BuildCreateSystemGridRows(state, context);
        ReloadSystemViewer(context, ctx.ConnectionId);
    }
}
