/*
 * Builds the naming-policy screen for one connection from the "naming_policy" widget asset and
 * sends it to that connection. Reload clones the template and picks the race: the remembered
 * choice, or else the first race name in ordinal order. It takes the connection's draft policy, or
 * the persisted one if there is no draft, and writes both back into NamingPolicyUiFeature's
 * per-connection dictionaries so later commands edit the same draft. Theme and rank pickers get
 * their options from NamingThemeRegistry, each list led by a "(none)" entry whose value is the
 * empty string, and their current values from the policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Configuration;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.NamingPolicy;

/// <summary>
/// Holds no state of its own; all per-connection state lives in the static dictionaries on
/// NamingPolicyUiFeature.
/// </summary>
internal sealed class NamingPolicyUiController
{
    /// <summary>
    /// Called when the screen opens, after each naming-policy command and on hot reload; if the
    /// asset is missing it logs an error and returns without navigating.
    /// </summary>
    public void Reload(IFeatureContext context, string connectionId, NavMode navMode = NavMode.GameUi)
    {
        var template = context.Assets.Get<WidgetDefinition>("naming_policy");
        if (template == null)
        {
            context.Logger.Error("NamingPolicy", "Missing UI asset: naming_policy");
            return;
        }

        // The option lists and values set below are written to this clone rather than to the
        // template object.
        WidgetDefinition root = WidgetUtils.CloneWidget(template);
        var (raceOptions, defaultRace) = BuildRaceOptions(context.World);

        // With no remembered race this yields defaultRace. A stored blank value also falls back to
        // defaultRace. If the world has no named races, defaultRace is "" and the selection stays
        // "".
        string selectedRace = NamingPolicyUiFeature.SelectedRaceByConnection.GetValueOrDefault(connectionId, defaultRace);
        if (string.IsNullOrWhiteSpace(selectedRace))
        {
            selectedRace = defaultRace;
        }

        // Stored so that AutoApply, Save and Cancel know which race the draft belongs to.
        NamingPolicyUiFeature.SelectedRaceByConnection[connectionId] = selectedRace;

        // An existing draft wins over persisted settings, so edits held in memory survive every
        // reload.
        CoreNamingPolicySettings policy = NamingPolicyUiFeature.DraftPolicyByConnection.TryGetValue(connectionId, out CoreNamingPolicySettings? draft)
            ? draft
            : NamingPolicyUiFeature.LoadPersistedPolicy(context, selectedRace);

        NamingPolicyUiFeature.DraftPolicyByConnection[connectionId] = policy;

        // A missing or differently typed widget is skipped silently; the theme and rank helpers do
        // the same.
        SelectDefinition? raceSelect = WidgetUtils.FindById(root, "policy_race") as SelectDefinition;
        if (raceSelect != null)
        {
            raceSelect.Options = raceOptions;
            raceSelect.Value = selectedRace;
        }

        // Option lists are read from the registry on every reload, so themes added by a hot reload
        // appear without reopening.
        SetThemeSelect(root, "policy_ship_class", GetThemeOptions(context.Registry, NamingThemeCategory.ShipClass), policy.ShipClassThemeId);
        SetThemeSelect(root, "policy_ship_name", GetThemeOptions(context.Registry, NamingThemeCategory.ShipName), policy.ShipNameThemeId);
        SetThemeSelect(root, "policy_colony_name", GetThemeOptions(context.Registry, NamingThemeCategory.ColonyName), policy.ColonyNameThemeId);
        SetThemeSelect(root, "policy_race_name", GetThemeOptions(context.Registry, NamingThemeCategory.RaceName), policy.RaceNameThemeId);
        SetThemeSelect(root, "policy_leader_first", GetThemeOptions(context.Registry, NamingThemeCategory.LeaderFirstName), policy.LeaderFirstNameThemeId);
        SetThemeSelect(root, "policy_leader_last", GetThemeOptions(context.Registry, NamingThemeCategory.LeaderLastName), policy.LeaderLastNameThemeId);
        SetRankSelect(root, "policy_rank_theme", GetRankThemeOptions(context.Registry), policy.RankThemeId);

        CheckboxDefinition? sequential = WidgetUtils.FindById(root, "policy_leader_sequential") as CheckboxDefinition;
        if (sequential != null)
        {
            sequential.IsChecked = policy.LeaderUseSequential;
        }

        context.Navigation.NavigateTo(connectionId, "naming_policy", ViewType.Default, root, NavMode.GameUi | NavMode.Exclusive);
    }

    private static void SetThemeSelect(WidgetDefinition root, string id, List<SelectOptionDefinition> options, string? value)
    {
        if (WidgetUtils.FindById(root, id) is not SelectDefinition select)
        {
            return;
        }

        select.Options = options;
        // A null theme id becomes "", which matches the value of the "(none)" option.
        select.Value = value ?? string.Empty;
    }

    private static void SetRankSelect(WidgetDefinition root, string id, List<SelectOptionDefinition> options, string? value)
    {
        if (WidgetUtils.FindById(root, id) is not SelectDefinition select)
        {
            return;
        }

        select.Options = options;
        select.Value = value ?? string.Empty;
    }

    private static (List<SelectOptionDefinition> Options, string DefaultRace) BuildRaceOptions(IWorld world)
    {
        var races = new List<string>();

        // Collects the name of every entity carrying a RaceComponent; blank names are dropped and
        // duplicate names are kept.
        world.ForEach((EntityId _, ref RaceComponent race) =>
        {
            string raceName = race.Name.ToString();
            if (!string.IsNullOrWhiteSpace(raceName))
            {
                races.Add(raceName);
            }
        });

        // Ordinal order is case-sensitive: "Zorn" sorts before "aurel" because uppercase letters
        // have lower code points. The first entry becomes the default race.
        races.Sort(StringComparer.Ordinal);
        var options = races.Select(r => new SelectOptionDefinition { Label = r, Value = r }).ToList();

        // With no races there are no options and the default is "".
        string defaultRace = races.Count > 0 ? races[0] : string.Empty;
        return (options, defaultRace);
    }

    private static List<SelectOptionDefinition> GetThemeOptions(Torlavan.Api.Data.IGameRegistry registry, NamingThemeCategory category)
    {
        int[] indices = NamingThemeRegistry.GetThemesByCategory(registry, category);
        var pairs = new List<(string Display, string Value)>(indices.Length);

        for (int i = 0; i < indices.Length; i++)
        {
            string name = NamingThemeRegistry.GetThemeName(registry, indices[i]);
            // Themes without an internal name are skipped, because that name is the value stored
            // in the policy.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            string displayName = NamingThemeRegistry.GetThemeDisplayName(registry, indices[i]);
            pairs.Add((displayName, name));
        }

        // Sorted by display name, ignoring case. "(none)" is added separately below, so it always
        // stays first.
        pairs.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Display, b.Display));

        var options = new List<SelectOptionDefinition>(pairs.Count + 1)
        {
            new() { Label = "(none)", Value = "" }
        };
        options.AddRange(pairs.Select(t => new SelectOptionDefinition { Label = t.Display, Value = t.Value }));
        return options;
    }

    private static List<SelectOptionDefinition> GetRankThemeOptions(Torlavan.Api.Data.IGameRegistry registry)
    {
        int[] indices = NamingThemeRegistry.GetAllRankThemes(registry);
        var options = new List<SelectOptionDefinition>(indices.Length + 1)
        {
            new() { Label = "(none)", Value = "" }
        };

        var pairs = new List<(string Display, string Value)>();
        for (int i = 0; i < indices.Length; i++)
        {
            // Rank themes are keyed by id. A blank display name falls back to the id, so id "navy"
            // with no name shows as "navy".
            string id = NamingThemeRegistry.GetRankThemeId(registry, indices[i]);
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            string name = NamingThemeRegistry.GetRankThemeName(registry, indices[i]);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = id;
            }

            pairs.Add((name, id));
        }

        // Unlike the theme lists, this sort is ordinal and case-sensitive.
        pairs.Sort((a, b) => StringComparer.Ordinal.Compare(a.Display, b.Display));
        options.AddRange(pairs.Select(t => new SelectOptionDefinition { Label = t.Display, Value = t.Value }));

        return options;
    }
}
