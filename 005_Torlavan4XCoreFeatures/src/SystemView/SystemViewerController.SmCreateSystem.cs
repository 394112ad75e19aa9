/*
 * Runs the system viewer's SM tools for spawning a catalogued star system and for the add-star
 * form. All state is kept in the per-connection session state object. Confirming a create-system
 * request takes the catalog entry chosen in the grid and generates it a few AU from the current
 * system. When the habitable option is set, it regenerates the system until a body lies in the
 * habitable zone, then gives that body breathable conditions and homeworld deposits. The two
 * systems are then linked by a pair of jump points and the viewer is moved to the new one. The
 * catalog grid is filtered, sorted and paged into the session state, and the add-star handlers
 * only edit form fields there before reloading the viewer.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Terraforming;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    // ------------------------------------------------------------------ Create System (SM)

    private void HandleSmCreateSystemConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;

        // Nothing happens unless a catalog row was chosen first; the id stored from the grid's
        // selection is matched against the known-system registry.
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        if (string.IsNullOrEmpty(state.CreateSystemSelectedCatalogId)) return;

        var knownSystem = context.Registry.Get<KnownStarSystemDefinition>()
            .GetAll().FirstOrDefault(ks => ks.Id == state.CreateSystemSelectedCatalogId);
        if (knownSystem == null) return;

        var world = context.World;
        var primaryStarId = new EntityId(state.SelectedSystemId, 0);
        var systemCenter = GetSystemCenter(world, primaryStarId);

        // Place the new system 3–6 AU from the current system at a random bearing
        const double auKm = 1.496e8;
        // Next(300, 600) yields 300..599, so the distance is 3.00..5.99 AU. For example, 450 gives
        // 4.5 × 1.496e8 = 6.732e8 km, and an angle roll of 90 gives π/2, which puts the spawn
        // point straight along +Y from the current system's center.
        double distKm = Random.Shared.Next(300, 600) / 100.0 * auKm;
        double angle  = Random.Shared.Next(360) * Math.PI / 180.0;
        double spawnX = systemCenter.Item1 + distKm * Math.Cos(angle);
        double spawnY = systemCenter.Item2 + distKm * Math.Sin(angle);

        // Retry loop for habitable candidates — re-generates system, promotes one body fully.
        // Up to 10 attempts; each miss is destroyed before retrying.
        const int maxHabitableAttempts = 10;
        IEntityRef? resultSystemEntity = null;
        EntityId destSystemId = default;

        for (int attempt = 0; attempt < maxHabitableAttempts; attempt++)
        {
            // The generator may return null, which abandons the whole command without a retry.
            // Systems from earlier attempts are already destroyed by then.
            var systemEntity = ProceduralScenarioGenerator.GenerateKnownSystem(
                world, context.Registry, knownSystem,
                spawnX, spawnY);
            if (systemEntity == null) return;

            // Without the habitable option, the first generated system is accepted as-is and the
            // loop runs once.
            if (!state.CreateSystemIsHabitable)
            {
                resultSystemEntity = systemEntity;
                destSystemId = systemEntity.Id;
                break;
            }

            var candidate = FindHabitableCandidate(world, systemEntity.Id);
            if (candidate != null)
            {
                // Order matters here: conditions are written first, then dominant terrain is
                // assigned from them, then the fixed deposits are added before the world-wide
                // deposit pass below.
                ApplyHabitableConditions(world, candidate);
                BodyEnvironmentGenerator.AssignDominantTerrain(world, candidate);
                ApplyHomeworldMinerals(world, context.Registry, candidate.Id);
                resultSystemEntity = systemEntity;
                destSystemId = systemEntity.Id;
                break;
            }

            // No habitable candidate — destroy and retry with new random position
            DestroySystemEntities(world, systemEntity.Id.Id);
            // A new bearing and distance are rolled even after the tenth miss. In that case they
            // go unused, resultSystemEntity stays null, and the method returns with no system left
            // in the world.
            distKm  = Random.Shared.Next(300, 600) / 100.0 * auKm;
            angle   = Random.Shared.Next(360) * Math.PI / 180.0;
            spawnX  = systemCenter.Item1 + distKm * Math.Cos(angle);
            spawnY  = systemCenter.Item2 + distKm * Math.Sin(angle);
        }

        if (resultSystemEntity == null) return;

        Console.WriteLine($"[HABITABLE-DBG] Success! star={resultSystemEntity.Id}, destSystem={destSystemId}");

        // Generate mineral deposits for the new system immediately — needed for survey JP detection
        MineralGenerationRules.GenerateAllPendingDeposits(world, context.Registry);

        // Create unlinked jump points in both systems
        var primaryJP = CreateUnlinkedJumpPoint(world, primaryStarId);
        // Both jump points are created unlinked and then patched through ref access, because each
        // one needs the other's entity id.
        var destJP    = CreateUnlinkedJumpPoint(world, destSystemId);

        // Link them bidirectionally
        ref var primaryJP_c = ref primaryJP.Get<JumpPointComponent>();
        // Each jump point stores the other system's id and the other jump point's id, so travel
        // works in both directions.
        primaryJP_c.LinkedSystemEntityId    = destSystemId.Id;
        primaryJP_c.LinkedJumpPointEntityId = destJP.Id.Id;

        ref var destJP_c = ref destJP.Get<JumpPointComponent>();
        destJP_c.LinkedSystemEntityId    = primaryStarId.Id;
        destJP_c.LinkedJumpPointEntityId = primaryJP.Id.Id;

        // Mark both jump points as explored for the viewer's race
        var viewerRaceId = ResolveViewerRaceId(world, ctx.ConnectionId);
        // The race is resolved from the connection, so only the player who created the system sees
        // the jump points as explored.
        MarkJpExplored(world, primaryJP.Id.Id, viewerRaceId);
        MarkJpExplored(world, destJP.Id.Id, viewerRaceId);

        // Navigate the viewer to the newly created system
        state.SelectedSystemId      = destSystemId.Id;
        // Clearing the body and star selection stops stale ids from the old system being resolved
        // against the new one.
        state.SelectedBodyId        = EntityId.Invalid;
        state.SelectedStarId        = 0;
        state.CreateSystemModalVisible     = false;
        state.CreateSystemIsHabitable      = false;

        var widget = context.Assets.Get<WidgetDefinition>(AssetId);
        if (widget == null) return;
        // The widget definition is cloned so that populating it for this connection does not
        // change the shared asset.
        var root = WidgetUtils.CloneWidget(widget);
        // The camera is not reset here, unlike a fresh page load: no system change is sent.
        PopulateLayout(root, context, ctx.ConnectionId, sendSystemChanged: false);
        context.Navigation.NavigateTo(ctx.ConnectionId, AssetId, ViewType.Page, root, NavMode.Root);
    }

    // ------------------------------------------------------------------ Helpers

    private static IEntityRef? FindHabitableCandidate(
        IWorld world, EntityId primaryStarId)
    {
        // The lowest score inside the optimal band wins. Because the test is a strict less-than, a
        // tie keeps the body visited first.
        IEntityRef? best = null;
        double bestScore = double.MaxValue;

        // The star's luminosity is taken as mass^3.5 in solar masses, floored at 0.1 solar
        // masses, as for the temperature range of a body.
        var star = world.GetEntity(primaryStarId);
        // A star of 1.989E30 kg gives a ratio of 1 and luminosity 1. Two solar masses give 2^3.5 ≈
        // 11.31. The 0.1 floor caps a dim star at about 0.000316. A missing star, or one without a
        // body component, is treated as luminosity 1.0.
        double luminosity = star is not null && star.Has<CelestialBodyComponent>()
            ? Math.Pow(Math.Max(0.1, star.Get<CelestialBodyComponent>().Mass / 1.989E30), 3.5)
            : 1.0;

        world.ForEach<OrbitComponent, CelestialBodyComponent>((e, ref oc, ref cb) =>
            {
                // Only bodies whose orbit parent is the primary star are scored, so moons and
                // bodies orbiting companion stars are never candidates.
                if (oc.Parent.Id != primaryStarId.Id) return;
                var entity = world.GetEntity(e);
                if (entity is null) return;

                // The score is computed from orbital distance and eccentricity along with the
                // luminosity; bodies outside the optimal band are ignored whatever their score.
                double score = HabitableZoneCalculator.EvaluateZone(
                    luminosity, oc.Distance, oc.Eccentricity);

                // Any body in the habitable zone qualifies; prefer the closest to center
                if (score >= HabitableZoneCalculator.ZoneOptimalStart &&
                    score <= HabitableZoneCalculator.ZoneOptimalEnd &&
                    score < bestScore)
                {
                    bestScore = score;
                    best = entity;
                }
            });

        return best;
    }

    private static void ApplyHabitableConditions(IWorld world, IEntityRef body)
    {
        // Nitrogen–oxygen atmosphere
        double pressure = 0.75 + Random.Shared.NextDouble() * 0.5;   // 0.75–1.25 atm total
        // The two fractions always sum to 1. For example, pressure 1.0 with o2 0.2 gives partial
        // pressures of 0.8 and 0.2 and percentages of 0.8 and 0.2.
        double o2  = 0.15 + Random.Shared.NextDouble() * 0.15;       // 15–30% oxygen
        double n2  = 1.0 - o2;

        var gases = new List<GasEntry>
        {
            new() { GasId = 7,  PartialPressureAtm = pressure * n2, Percentage = n2, FrozenOut = false },
            new() { GasId = 10, PartialPressureAtm = pressure * o2, Percentage = o2, FrozenOut = false },
        };
        // The atmosphere is replaced before the environment component is fetched by ref, so the
        // values written below are the last ones this method puts on that component.
        AtmosphereUtility.ReplaceAtmosphere(world, body, gases);

        ref var env = ref body.Get<BodyEnvironmentComponent>();
        // The surface temperature is drawn from 250 up to 310, and the base temperature copies it,
        // so the body starts with no difference between the two.
        env.SurfaceTemperature    = 250.0 + Random.Shared.NextDouble() * 60.0;
        env.BaseTemperature       = env.SurfaceTemperature;
        env.OxygenFraction        = o2;
        env.AtmosphericPressure   = pressure;
        env.TidalLocked           = false;
        // Earth-like hydrosphere: 50–70% of surface covered by liquid water
        env.HydroExtent = Math.Min(70.0, 50.0 + Random.Shared.NextDouble() * 20.0);
    }

    private static void ApplyHomeworldMinerals(IWorld world, Torlavan.Api.Data.IGameRegistry registry, EntityId bodyId)
    {
        var resourceReg = registry.Get<GameResource>();
        // Each tuple is a registry id, an amount used as both original and current quantity, and
        // an accessibility used as both current and original value.
        var minerals = new[]
        {
            ("p4x.duranium",   10_000_000.0, 1.0),
            ("p4x.neutronium",  8_000_000.0, 0.9),
            ("p4x.corbomite",   8_000_000.0, 0.9),
            ("p4x.tritanium",   8_000_000.0, 0.9),
            ("p4x.boronide",    8_000_000.0, 0.9),
            ("p4x.mercassium",  8_000_000.0, 0.9),
            ("p4x.vendarite",   8_000_000.0, 0.9),
            ("p4x.sorium",      10_000_000.0, 1.0),
            ("p4x.uridium",     8_000_000.0, 0.9),
            ("p4x.corundium",   10_000_000.0, 1.0),
            ("p4x.gallicite",   8_000_000.0, 0.9),
        };

        var bodyRef = world.GetEntity(bodyId);
        if (bodyRef == null) return;

        // Mark body as having deposits generated so subsequent mining passes skip it
        if (!bodyRef.Has<MineralDepositsGeneratedComponent>())
            bodyRef.Set(new MineralDepositsGeneratedComponent());

        foreach (var (mineralId, amount, accessibility) in minerals)
        {
            var handle = resourceReg.GetIndex(mineralId);
            // Ids missing from the resource registry return a negative index and are skipped
            // silently, so a partial registry yields fewer deposits.
            if (handle < 0) continue;

            bool found = false;
            // Every deposit in the world is scanned once per mineral, so deposits already on the
            // body for that mineral are never duplicated or topped up.
            world.ForEach<MineralDepositComponent>((entity, ref deposit) =>
            {
                if (deposit.BodyId == bodyId && deposit.MineralId == handle)
                    found = true;
            });
            if (!found)
            {
                var deposit = world.CreateEntity();
                deposit.Set(new MineralDepositComponent
                {
                    BodyId = bodyId,
                    MineralId = handle,
                    OriginalAmount = amount,
                    CurrentAmount = amount,
                    Accessibility = accessibility,
                    OriginalAccessibility = accessibility
                });
                // New deposits start hidden, so they are not shown until found.
                deposit.Set(new MineralHiddenComponent());
            }
        }
    }

    private static string ParseRowIdFromPayload(object? payload)
    {
        // Payloads can come as a plain string, a JSON string, a number, or an object with an "id"
        // field or, from a grid's selection, a "selectedKey"; anything else falls back to ToString.
        if (payload is string str) return str;
        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.String) return je.GetString() ?? string.Empty;
            if (je.ValueKind == JsonValueKind.Number) return je.ToString();
            // "id" is tried before "selectedKey". For example, {"id": 42} yields "42" and
            // {"selectedKey": "abc"} yields "abc". JSON arrays, booleans, null, and objects
            // without either key fall through to the element's ToString.
            if (je.ValueKind == JsonValueKind.Object && (je.TryGetProperty("id", out var idProp) || je.TryGetProperty("selectedKey", out idProp)))
                return idProp.ValueKind == JsonValueKind.String ? idProp.GetString() ?? string.Empty : idProp.ToString();
        }
        // A null payload yields an empty string, which callers treat as no selection.
        return payload?.ToString() ?? string.Empty;
    }

    private static void BuildCreateSystemGridRows(SystemViewerSessionState state, IFeatureContext context)
    {
        var world = context.World;
        var registry = context.Registry;

        var rows = new List<Dictionary<string, object>>();

        // An empty or unparsable minimum mass leaves the filter at 0, so every entry passes the
        // mass test.
        double minMass = 0;
        if (!string.IsNullOrWhiteSpace(state.CreateSystemMinMass) &&
            double.TryParse(state.CreateSystemMinMass, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
            minMass = mm;

        // Collect existing system names to detect duplicates
        var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only star names are collected, and the comparison ignores case, so a catalog entry
        // counts as existing when a star with the same name is already in the world.
        world.ForEach<MetadataComponent, CelestialBodyComponent>((e, ref md, ref cb) =>
        {
            if (cb.Type == CelestialType.Star) existingNames.Add(md.Name.ToString());
        });

        var catalogReg = registry.Get<KnownStarSystemDefinition>();
        var filter = state.CreateSystemSearch.Trim();
        foreach (var ks in catalogReg.GetAll())
        {
            if (ks.TotalMass < minMass) continue;

            bool exists = existingNames.Contains(ks.Name);
            if (!state.CreateSystemIncludeExisting && exists) continue;

            // The trimmed search text matches either the name or the primary spectral type,
            // ignoring case. An all-whitespace search shows everything.
            if (filter.Length > 0)
            {
                bool matchesName  = ks.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
                bool matchesSpect = ks.SpectralType.Contains(filter, StringComparison.OrdinalIgnoreCase);
                if (!matchesName && !matchesSpect) continue;
            }

            // Grid values are stored as formatted strings; a missing component shows "--".
            string secondary  = ks.Components.Length >= 1 ? ks.Components[0].SpectralType : "--";
            string quaternary = ks.Components.Length >= 3 ? ks.Components[2].SpectralType : "--";

            rows.Add(new Dictionary<string, object>
            {
                ["id"]         = ks.Id,
                ["name"]       = ks.Name,
                ["mass"]       = ks.TotalMass > 0 ? ks.TotalMass.ToString("0.00", CultureInfo.InvariantCulture) : "--",
                ["primary"]    = ks.SpectralType,
                ["secondary"]  = secondary,
                ["quaternary"] = quaternary,
                ["distance"]   = ks.DistanceFromSol.ToString("F2", CultureInfo.InvariantCulture),
                ["x"]          = ks.X.ToString("F2", CultureInfo.InvariantCulture),
                ["y"]          = ks.Y.ToString("F2", CultureInfo.InvariantCulture),
                ["z"]          = ks.Z.ToString("F2", CultureInfo.InvariantCulture),
            });
        }

        // Sorting runs on the full filtered list before paging, so the order carries across pages.
        rows = SortCreateSystemRows(rows, state);

        state.CreateSystemAllRows = rows;
        // Any rebuild sends the user back to page 1.
        state.CreateSystemCurrentPage = 1;
        SliceCreateSystemPage(state);
    }

    private static void SliceCreateSystemPage(SystemViewerSessionState state)
    {
        var allRows = state.CreateSystemAllRows;
        int pageSize = state.CreateSystemPageSize;
        // At least one page always exists. For example, 45 rows at a page size of 20 gives
        // ceil(2.25) = 3 pages, and page 3 skips 40 rows and shows the last 5. No rows gives one
        // empty page.
        int totalPages = Math.Max(1, (int)Math.Ceiling((double)allRows.Count / pageSize));
        // The stored page is clamped into 1..totalPages, so a page number left over from a longer
        // list still shows valid rows.
        if (state.CreateSystemCurrentPage > totalPages)
            state.CreateSystemCurrentPage = totalPages;
        if (state.CreateSystemCurrentPage < 1)
            state.CreateSystemCurrentPage = 1;

        int skip = (state.CreateSystemCurrentPage - 1) * pageSize;
        state.CreateSystemGridRows = allRows.Skip(skip).Take(pageSize).ToList();
        state.CreateSystemTotalRows = allRows.Count;
    }

    private static List<Dictionary<string, object>> SortCreateSystemRows(
        List<Dictionary<string, object>> rows, SystemViewerSessionState state)
    {
        var field = state.CreateSystemSortField;
        bool asc  = state.CreateSystemSortAsc;

        // Numeric columns are parsed back from their formatted strings. A distance that fails to
        // parse sorts as double.MaxValue, so it comes last when ascending. A mass of "--" parses
        // as 0, so it comes first. Any unknown field sorts by name, ignoring case.
        return field switch
        {
            // Selected row first when ascending, last when descending
            "selected" => asc
                ? rows.OrderBy(r => r["id"]?.ToString() == state.CreateSystemSelectedCatalogId ? 0 : 1).ToList()
                : rows.OrderByDescending(r => r["id"]?.ToString() == state.CreateSystemSelectedCatalogId ? 0 : 1).ToList(),
            "sol" or "distance" => asc
                ? rows.OrderBy(r => double.TryParse(r["distance"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.MaxValue).ToList()
                : rows.OrderByDescending(r => double.TryParse(r["distance"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.MaxValue).ToList(),
            "mass"    => asc
                ? rows.OrderBy(r => double.TryParse(r["mass"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 0).ToList()
                : rows.OrderByDescending(r => double.TryParse(r["mass"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 0).ToList(),
            _         => asc
                ? rows.OrderBy(r => r["name"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase).ToList()
                : rows.OrderByDescending(r => r["name"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    // ------------------------------------------------------------------ Add Star

    private void HandleSmAddStar(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // A non-positive system id means no system is selected, and the form is not opened.
        if (state.SelectedSystemId <= 0) return;

        // Opening the form always resets it to an add, not an edit, with default values stored as
        // strings and the orbit target set to the selected system.
        state.AddStarModalVisible  = true;
        state.AddStarIsEditMode    = false;
        state.AddStarEditEntityId  = 0;
        state.AddStarSpectralClassId = "core.g2_v";
        state.AddStarOrbitAu       = "10";
        state.AddStarBearing       = "0";
        state.AddStarEccentricity  = "0";
        state.AddStarEccBearing    = "0";
        state.AddStarOrbitTargetId = state.SelectedSystemId;

        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleSmAddStarCancel(IFeatureContext context, CommandContext ctx)
    {
        var state = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // Only the visibility and edit flags are cleared; the typed field values stay in session
        // state.
        state.AddStarModalVisible = false;
        state.AddStarIsEditMode   = false;
        state.AddStarEditEntityId = 0;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleSmAddStarSpectralChanged(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state   = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var trimmed = TryGetPayloadString(payload, "value","Value")?.Trim() ?? string.Empty;
        // An empty value is ignored, so the previous spectral class stays selected.
        if (!string.IsNullOrEmpty(trimmed)) state.AddStarSpectralClassId = trimmed;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleSmAddStarSetField(IFeatureContext context, CommandContext ctx, object? payload, string field)
    {
        var state   = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var trimmed = TryGetPayloadString(payload, "value","Value")?.Trim() ?? string.Empty;
        // An unknown field name changes nothing, but the viewer is still reloaded. An empty value
        // is stored as an empty string.
        switch (field)
        {
            case "orbit":       state.AddStarOrbitAu      = trimmed; break;
            case "bearing":     state.AddStarBearing       = trimmed; break;
            case "eccentricity":state.AddStarEccentricity  = trimmed; break;
            case "ecc_bearing": state.AddStarEccBearing    = trimmed; break;
        }
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleSmAddStarSetOrbitTarget(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var state   = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        var raw     = TryGetPayloadString(payload, "value","Value")?.Trim() ?? string.Empty;
        // A value that is not an integer leaves the previous orbit target in place.
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            state.AddStarOrbitTargetId = id;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.Replace);
    }
}
