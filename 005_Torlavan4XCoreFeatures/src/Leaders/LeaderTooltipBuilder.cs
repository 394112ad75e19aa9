/*
 * Builds the tooltip as a flat list of widgets handed to TooltipBuilder.Wrap. A missing entity, or
 * one without a LeaderComponent, gets a single "Unknown leader" title. Otherwise it adds a title
 * and subtitle, then Age and skill rows only when the matching components exist, and then a
 * Bonuses section. GetSeverity is not used by BuildTooltip; it maps a leader type to a card style
 * for callers.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// The hover card of a leader row, shared by the leader, governor and research grids: name and
/// rank, age, skills, and every bonus that differs from its default.
/// </summary>
public static class LeaderTooltipBuilder
{
    public static List<WidgetDefinition> BuildTooltip(IWorld world, IGameRegistry registry, EntityId leaderId)
    {
        var widgets = new List<WidgetDefinition>();
        IEntityRef? entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>())
        {
            widgets.Add(TooltipBuilder.Title("Unknown leader"));
            return TooltipBuilder.Wrap(widgets);
        }

        LeaderComponent leader = entity.Get<LeaderComponent>();
        string rank = NamingService.GetRankTitle(world, registry, leaderId);
        // EnsureLeaderDisplayName may generate a name and store it as the leader's custom name, so
        // opening a tooltip can write to the entity.
        string name = NamingService.EnsureLeaderDisplayName(world, registry, leaderId);
        // A blank rank title, as when the leader has no rank profile or the theme lacks its level,
        // leaves the title as the bare name; otherwise it reads rank, a space, then the name.
        widgets.Add(TooltipBuilder.Title(string.IsNullOrWhiteSpace(rank) ? name : $"{rank} {name}"));
        widgets.Add(TooltipBuilder.Subtitle(FormatLeaderType(leader.Type)));

        if (entity.Has<LeaderLifecycleComponent>())
        {
            widgets.Add(TooltipBuilder.FieldRow("Age", entity.Get<LeaderLifecycleComponent>().Age.ToString()));
        }

        if (entity.Has<LeaderSkillsComponent>())
        {
            LeaderSkillsComponent skills = entity.Get<LeaderSkillsComponent>();
            // Scientists and civilian administrators get skill rows; other types get none even
            // when they carry skills.
            if (leader.Type == LeaderType.Scientist)
            {
                widgets.Add(TooltipBuilder.FieldRow("Research Field", RankHelper.GetResearchCategoryName(skills.ResearchArea)));
                widgets.Add(TooltipBuilder.FieldRow("Research Admin", skills.AdministrationRating.ToString()));
            }
            else if (leader.Type == LeaderType.CivilianAdministrator)
            {
                widgets.Add(TooltipBuilder.FieldRow("Admin Rating", skills.AdministrationRating.ToString()));
            }
        }

        // Bonus rows are gathered apart from the widget list so the section header can be left out
        // when no bonus qualifies.
        var bonusRows = new List<WidgetDefinition>();
        foreach (int bonusTypeId in LeaderBonusCatalog.GetCategoriesForLeaderType(leader.Type))
        {
            float value = LeaderBonusLookup.GetBonus(world, leaderId, bonusTypeId);
            float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue(bonusTypeId);
            // Differences under 0.0001 count as equal, so 1.00005 against a default of 1.0 shows
            // no row.
            if (Math.Abs(value - defaultValue) < 0.0001f)
            {
                continue;
            }

            // The last argument is whether the value exceeds its default, which separates gains
            // from losses.
            bonusRows.Add(TooltipBuilder.BonusRow(
                LeaderBonusTypeRegistry.GetDisplayName(bonusTypeId),
                LeadersUiQueries.FormatBonusValue(bonusTypeId, value),
                value > defaultValue));
        }

        if (bonusRows.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle("Bonuses"));
            widgets.AddRange(bonusRows);
        }

        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// The card style of each leader type.
    /// </summary>
    public static string GetSeverity(LeaderType leaderType) => leaderType switch
    {
        LeaderType.NavalCommander => "info",
        LeaderType.GroundForceCommander => "warning",
        LeaderType.Scientist => "accent",
        LeaderType.CivilianAdministrator => "success",
        _ => "info",
    };

    /// <summary>
    /// Types without a case fall back to the enum's own name.
    /// </summary>
    private static string FormatLeaderType(LeaderType leaderType) => leaderType switch
    {
        LeaderType.NavalCommander => "Naval Commander",
        LeaderType.GroundForceCommander => "Ground Force Commander",
        LeaderType.Scientist => "Scientist",
        LeaderType.CivilianAdministrator => "Civilian Administrator",
        _ => leaderType.ToString(),
    };
}
