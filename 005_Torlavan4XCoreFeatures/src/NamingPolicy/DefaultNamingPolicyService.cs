/*
 * Loads each race's naming policy from the core mod settings and writes it onto the race entities
 * as theme handles. ApplyConfiguredPolicies walks every named race and uses the saved policy for
 * its name. If no policy is saved, it builds one from the components already on the entity, stores
 * it, and saves the settings once at the end. PersistAndApplyForRace stores one policy and then
 * applies it to the race whose name matches. ApplyToRaceEntity turns theme ids into handles and
 * writes three components that carry matching leader and rank values.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.NamingPolicy;

public static class DefaultNamingPolicyService
{
    private const string ModId = "torlavan4x.core";

    /// <summary>
    /// Called with no arguments beyond the context, so a race that already has a saved policy gets
    /// that policy re-applied on every call, not just the new ones.
    /// </summary>
    public static void ApplyConfiguredPolicies(IFeatureContext context)
    {
        var settings = context.ModSettings.GetSettings<Configuration.CoreModSettings>(ModId);
        var registry = context.Registry;
        var world = context.World;

        var updatedSettings = false;
        var races = new List<(EntityId Id, string RaceName)>();

        // Races are gathered into a list here, and their entities are only changed after the
        // ForEach traversal has finished.
        world.ForEach<RaceComponent>((raceId, ref raceComponent) =>
        {
            var raceName = raceComponent.Name.ToString();
            if (string.IsNullOrWhiteSpace(raceName))
                return;

            races.Add((raceId, raceName));
        });

        for (var i = 0; i < races.Count; i++)
        {
            var raceEntity = world.GetEntity(races[i].Id);
            if (raceEntity is null)
                continue;

            // The lookup key is the race's display name, so two races with the same name share one
            // policy entry.
            if (!settings.NamingPolicyByRaceName.TryGetValue(races[i].RaceName, out var policy))
            {
                policy = BuildFromWorldDefaults(registry, raceEntity);
                settings.NamingPolicyByRaceName[races[i].RaceName] = policy;
                updatedSettings = true;
            }

            ApplyToRaceEntity(registry, raceEntity, policy);
        }

        // Saving happens only when at least one default was added; re-applying existing policies
        // never writes the settings.
        if (updatedSettings)
            context.ModSettings.SaveSettings(ModId);
    }

    /// <summary>
    /// The policy is saved before the world lookup, so it stays saved even when no race with that
    /// name exists yet.
    /// </summary>
    public static void PersistAndApplyForRace(IFeatureContext context, string raceName, Configuration.CoreNamingPolicySettings policy)
    {
        var settings = context.ModSettings.GetSettings<Configuration.CoreModSettings>(ModId);
        settings.NamingPolicyByRaceName[raceName] = policy;
        context.ModSettings.SaveSettings(ModId);

        var world = context.World;
        var registry = context.Registry;

        var target = EntityId.Invalid;
        // Every match overwrites target, so if several races share the name, only the last one
        // visited gets the policy.
        world.ForEach<RaceComponent>((raceId, ref raceComponent) =>
        {
            if (!string.Equals(raceComponent.Name.ToString(), raceName, StringComparison.Ordinal))
                return;

            target = raceId;
        });

        if (target != EntityId.Invalid)
        {
            var raceEntity = world.GetEntity(target);
            if (raceEntity is not null)
            {
                ApplyToRaceEntity(registry, raceEntity, policy);
            }
        }
        else
        {
            context.Logger.Warn("NamingPolicy", $"Race entity not found for name '{raceName}'");
        }
    }

    /// <summary>
    /// A blank theme id resolves to handle -1 and is not passed to the registry.
    /// </summary>
    private static void ApplyToRaceEntity(Torlavan.Api.Data.IGameRegistry registry, IEntityRef raceEntity, Configuration.CoreNamingPolicySettings policy)
    {
        var defaults = new DefaultNamingPolicyComponent
        {
            ShipClassThemeHandle = ResolveTheme(registry, policy.ShipClassThemeId),
            ShipNameThemeHandle = ResolveTheme(registry, policy.ShipNameThemeId),
            ColonyNameThemeHandle = ResolveTheme(registry, policy.ColonyNameThemeId),
            RaceNameThemeHandle = ResolveTheme(registry, policy.RaceNameThemeId),
            LeaderFirstNameThemeHandle = ResolveTheme(registry, policy.LeaderFirstNameThemeId),
            LeaderLastNameThemeHandle = ResolveTheme(registry, policy.LeaderLastNameThemeId),
            LeaderUseSequential = policy.LeaderUseSequential,
            RankThemeHandle = ResolveRankTheme(registry, policy.RankThemeId)
        };

        raceEntity.Set(defaults);

        // The leader and rank components copy their values from defaults, so all three components
        // written here stay in step.
        raceEntity.Set(new FactionLeaderNamingDefaultsComponent
        {
            FirstNameThemeHandle = defaults.LeaderFirstNameThemeHandle,
            LastNameThemeHandle = defaults.LeaderLastNameThemeHandle,
            UseSequential = defaults.LeaderUseSequential
        });

        raceEntity.Set(new FactionRankProfileComponent
        {
            RankThemeHandle = defaults.RankThemeHandle
        });
    }

    /// <summary>
    /// Works in the opposite direction to ApplyToRaceEntity: it turns existing handles back into
    /// theme ids. Any component the entity lacks leaves those fields at the values the new settings
    /// object starts with.
    /// </summary>
    private static Configuration.CoreNamingPolicySettings BuildFromWorldDefaults(Torlavan.Api.Data.IGameRegistry registry, IEntityRef raceEntity)
    {
        var settings = new Configuration.CoreNamingPolicySettings();

        if (raceEntity.Has<FactionLeaderNamingDefaultsComponent>())
        {
            var leader = raceEntity.Get<FactionLeaderNamingDefaultsComponent>();
            settings.LeaderFirstNameThemeId = NamingThemeRegistry.GetThemeName(registry, leader.FirstNameThemeHandle);
            settings.LeaderLastNameThemeId = NamingThemeRegistry.GetThemeName(registry, leader.LastNameThemeHandle);
            settings.LeaderUseSequential = leader.UseSequential;
        }

        if (raceEntity.Has<FactionRankProfileComponent>())
        {
            var rank = raceEntity.Get<FactionRankProfileComponent>();
            settings.RankThemeId = NamingThemeRegistry.GetRankThemeId(registry, rank.RankThemeHandle);
        }

        if (raceEntity.Has<DefaultNamingPolicyComponent>())
        {
            var naming = raceEntity.Get<DefaultNamingPolicyComponent>();
            settings.ShipClassThemeId = NamingThemeRegistry.GetThemeName(registry, naming.ShipClassThemeHandle);
            settings.ShipNameThemeId = NamingThemeRegistry.GetThemeName(registry, naming.ShipNameThemeHandle);
            settings.ColonyNameThemeId = NamingThemeRegistry.GetThemeName(registry, naming.ColonyNameThemeHandle);
            settings.RaceNameThemeId = NamingThemeRegistry.GetThemeName(registry, naming.RaceNameThemeHandle);
        }

        return settings;
    }

    /// <summary>
    /// ResolveTheme and ResolveRankTheme differ only in which registry lookup they call: general
    /// naming themes or rank themes.
    /// </summary>
    private static int ResolveTheme(Torlavan.Api.Data.IGameRegistry registry, string themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
            return -1;

        return NamingThemeRegistry.GetThemeHandle(registry, themeId);
    }

    private static int ResolveRankTheme(Torlavan.Api.Data.IGameRegistry registry, string themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
            return -1;

        return NamingThemeRegistry.GetRankThemeHandle(registry, themeId);
    }
}
