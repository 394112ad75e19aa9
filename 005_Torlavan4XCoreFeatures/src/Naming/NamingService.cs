using System;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Naming;

/// <summary>
/// Names of entities and leaders, and the rank titles of leaders, read from the naming and rank
/// themes of the game registry.
/// </summary>
public static class NamingService
{
    /// <summary>
    /// The entity's custom name, else its metadata name; empty when it has neither or no longer
    /// exists.
    /// </summary>
    public static string ResolveName(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity is null)
            return string.Empty;

        if (entity.Has<CustomNameComponent>())
        {
            var customName = entity.Get<CustomNameComponent>().CustomName.ToString().Trim();
            if (customName.Length > 0)
                return customName;
        }

        return entity.Has<MetadataComponent>()
            ? entity.Get<MetadataComponent>().Name.ToString().Trim()
            : string.Empty;
    }

    /// <summary>
    /// The leader's name; a leader that has none yet gets one generated from its naming profile and
    /// stored as its custom name. Empty when no name can be made.
    /// </summary>
    public static string EnsureLeaderDisplayName(IWorld world, IGameRegistry registry, EntityId leaderId)
    {
        var name = ResolveName(world, leaderId);
        if (name.Length > 0)
            return name;

        var entity = world.GetEntity(leaderId);
        if (entity is null)
            return string.Empty;

        name = GenerateLeaderName(world, registry, leaderId);
        if (name.Length > 0)
            entity.Set(new CustomNameComponent { CustomName = name });
        return name;
    }

    /// <summary>
    /// Makes "First Last" from the leader's <see cref="LeaderNamingProfileComponent"/>: a first
    /// name of the leader's gender from the first-name theme and a last name from the last-name
    /// theme, taken in theme order when the profile is sequential and at random otherwise. The
    /// sequence is the race's: its next indices are kept in a naming profile on the race (the
    /// leader's homeworld owner), so each new leader of the race takes the next names; a leader of
    /// no known race counts on its own profile. Empty when the leader has no profile or the themes
    /// hold no names.
    /// </summary>
    public static string GenerateLeaderName(IWorld world, IGameRegistry registry, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderNamingProfileComponent>())
            return string.Empty;

        var race = entity.Get<LeaderNamingProfileComponent>().UseSequential ? ResolveLeaderRace(world, entity) : null;
        if (race is not null && !race.Has<LeaderNamingProfileComponent>())
            race.Set(new LeaderNamingProfileComponent());

        // Read after the race's profile exists, since adding it may move the stored profiles.
        var leaderProfile = entity.Get<LeaderNamingProfileComponent>();
        ref var profile = ref (race ?? entity).Get<LeaderNamingProfileComponent>();
        var gender = entity.Has<LeaderComponent>() ? entity.Get<LeaderComponent>().Gender : LeaderGender.Male;

        var firstNames = GetFirstNames(registry, leaderProfile.FirstNameThemeHandle, gender);
        var lastNames = NamingThemeRegistry.GetThemeNames(registry, leaderProfile.LastNameThemeHandle)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .ToArray();

        var first = PickName(firstNames, leaderProfile.UseSequential, ref profile.FirstNextIndex);
        var last = PickName(lastNames, leaderProfile.UseSequential, ref profile.LastNextIndex);
        return string.Join(" ", new[] { first, last }.Where(part => part.Length > 0));
    }

    /// <summary>The race that owns the leader's homeworld colony, if the leader has one.</summary>
    private static IEntityRef? ResolveLeaderRace(IWorld world, IEntityRef leader)
    {
        if (!leader.Has<LeaderProfileComponent>())
            return null;

        var homeworld = world.GetEntity(leader.Get<LeaderProfileComponent>().HomeworldId);
        return homeworld is not null && homeworld.Has<ColonyComponent>()
            ? world.GetEntity(homeworld.Get<ColonyComponent>().OwnerRaceId)
            : null;
    }

    /// <summary>
    /// The full rank name of the leader's level, from its rank theme: the naval name for naval
    /// leaders, else the ground name (the naval one when the theme has no ground names). Empty when
    /// the leader has no rank profile or the theme no such level.
    /// </summary>
    public static string GetRankTitle(IWorld world, IGameRegistry registry, EntityId leaderId)
    {
        var entry = FindRankEntry(world, registry, leaderId, out var isNaval);
        if (entry is null)
            return string.Empty;

        return isNaval || string.IsNullOrWhiteSpace(entry.Ground) ? entry.Naval : entry.Ground;
    }

    /// <summary>
    /// The rank abbreviation of the leader's level, chosen as in <see cref="GetRankTitle"/>.
    /// </summary>
    public static string GetRankAbbreviation(IWorld world, IGameRegistry registry, EntityId leaderId)
    {
        var entry = FindRankEntry(world, registry, leaderId, out var isNaval);
        if (entry is null)
            return string.Empty;

        return isNaval || string.IsNullOrWhiteSpace(entry.GroundAbbrev) ? entry.NavalAbbrev : entry.GroundAbbrev;
    }

    private static RankEntry? FindRankEntry(IWorld world, IGameRegistry registry, EntityId leaderId, out bool isNaval)
    {
        isNaval = false;
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<RankProfileComponent>())
            return null;

        var profile = entity.Get<RankProfileComponent>();
        isNaval = profile.IsNaval;
        // The leader's own rank level is the one promotions change; the profile keeps a copy.
        var level = entity.Has<LeaderComponent>() ? entity.Get<LeaderComponent>().RankLevel : profile.RankLevel;

        foreach (var entry in NamingThemeRegistry.GetRankEntries(registry, profile.RankThemeHandle))
        {
            if (entry.Level == level)
                return entry;
        }

        return null;
    }

    /// <summary>
    /// The names of the theme's first-name entries of the gender; all its entries when none has that
    /// gender, and its plain names when it has no entries.
    /// </summary>
    private static string[] GetFirstNames(IGameRegistry registry, int themeHandle, LeaderGender gender)
    {
        var entries = NamingThemeRegistry.GetLeaderFirstNames(registry, themeHandle)
            .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name))
            .ToArray();
        if (entries.Length == 0)
        {
            return NamingThemeRegistry.GetThemeNames(registry, themeHandle)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .ToArray();
        }

        var ofGender = entries.Where(e => e.Gender == gender).ToArray();
        return (ofGender.Length > 0 ? ofGender : entries).Select(e => e.Name.Trim()).ToArray();
    }

    private static string PickName(string[] names, bool sequential, ref int nextIndex)
    {
        if (names.Length == 0)
            return string.Empty;

        if (!sequential)
            return names[Random.Shared.Next(names.Length)];

        // The sequence wraps, so a theme is reused from its start once every name was given out.
        var index = ((nextIndex % names.Length) + names.Length) % names.Length;
        nextIndex = index + 1;
        return names[index];
    }
}
