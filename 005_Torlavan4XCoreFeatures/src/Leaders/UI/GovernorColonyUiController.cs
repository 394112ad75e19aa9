/*
 * Fills the governor tab of the colony management UI from world state. For the colony selected in
 * the shared UI state, it lists the current governor and, when the colony has an academy, its
 * commandant in a property grid. It also loads the colony's governor preferences into the form
 * controls and rebuilds the governor and commandant candidate grids. PopulateTab is the entry
 * point: it reads and writes the UI state by reference, calls the row builders, then pushes
 * results into widgets found by id through small Set helpers that do nothing when the widget is
 * missing or of another type. The bonus columns from SetCandidateColumns use the same "bonus_{id}"
 * keys that BuildCandidateRows fills, and EntityRowKey gives rows and stored selections one shared
 * key format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.Leaders.UI;

internal static partial class GovernorColonyUiController
{
    /// <summary>
    /// Rebuilds the whole tab on each call. It writes the resolved assignment mode and the tab
    /// visibility flag back into the UI state, and it reads the candidate selection flags kept
    /// there to set the assign buttons.
    /// </summary>
    internal static void PopulateTab(WidgetDefinition root, IWorld world, IGameRegistry registry, string connectionId)
    {
        // The state is taken by ref, so the mode and tab-visibility assignments further down
        // change the stored UI state, not a copy.
        ref var uiState = ref ColonyManagementUiStateAccessor.EnsureState(world);
        EntityId colonyId = uiState.SelectedColonyId;

        var propertyGrid = WidgetUtils.FindById(root, "governor_property_grid") as PropertyGridDefinition;
        // Without the property grid the method returns before touching any other widget or the UI
        // state, so the rest of the tab keeps whatever it showed last.
        if (propertyGrid is null)
        {
            return;
        }

        // Sections are replaced rather than appended to, so repeated calls do not stack duplicate
        // sections.
        propertyGrid.Sections = new List<PropertySection>();

        // With no colony selected, every grid, button, select and input on the tab is blanked or
        // disabled and the assignment tabs are hidden, so nothing from a previously selected
        // colony stays visible or usable.
        if (colonyId == EntityId.Invalid)
        {
            uiState.ShowLeaderAssignmentTabs = false;
            SetVisibility<TabContainerDefinition>(root, "tabs_leader_assignment", false);
            SetRows(root, "datagrid_governor_candidates", new List<Dictionary<string, object?>>());
            SetCandidateColumns(root, new List<(int BonusTypeId, string FieldKey, string DisplayName)>());
            SetButtonEnabled(root, "btn_governor_assign", false);
            SetButtonEnabled(root, "btn_governor_unassign", false);
            SetSelectValue(root, "select_governor_bonus_one", string.Empty);
            SetSelectValue(root, "select_governor_bonus_two", string.Empty);
            SetSelectValue(root, "select_governor_bonus_three", string.Empty);

            SetRows(root, "datagrid_commandant_candidates", new List<Dictionary<string, object?>>());
            SetButtonEnabled(root, "btn_commandant_assign", false);
            SetButtonEnabled(root, "btn_commandant_unassign", false);

            SetInputValue(root, "input_governor_importance", string.Empty);
            SetInputValue(root, "input_fuel_warning", string.Empty);
            SetInputValue(root, "input_msp_warning", string.Empty);
            return;
        }

        // A selected id whose entity no longer exists leaves the property grid empty and the other
        // widgets untouched.
        IEntityRef? colonyEntity = world.GetEntity(colonyId);
        if (colonyEntity is null)
        {
            return;
        }

        // Defaults for a colony without an assignment target: no governor, and a minimum admin
        // rating of 0, so every other candidate filter still applies but no rating is excluded.
        EntityId currentGovernorId = EntityId.Invalid;
        int governorMinAdminRating = 0;
        if (colonyEntity.Has<LeaderAssignmentTargetComponent>())
        {
            var governorTarget = colonyEntity.Get<LeaderAssignmentTargetComponent>();
            currentGovernorId = governorTarget.CurrentLeader;
            // This requirement is later passed to BuildCandidateRows as the lowest
            // AdministrationRating a governor candidate may have.
            governorMinAdminRating = governorTarget.Requirement.MinAdminRating;
        }

        var governorSection = new PropertySection { Title = "Current Governor" };
        if (currentGovernorId == EntityId.Invalid)
        {
            governorSection.Fields = new List<PropertyField> { Field("Name", "None") };
        }
        else
        {
            var governorRef = world.GetEntity(currentGovernorId);
            // An id that no longer resolves to an entity is shown as "Unknown" instead of being
            // passed to the naming service.
            string governorName = governorRef is not null
                ? NamingService.ResolveName(world, currentGovernorId)
                : "Unknown";
            governorSection.Fields = new List<PropertyField> { Field("Name", governorName) };

            string university = "Unknown";
            if (governorRef is not null && governorRef.Has<LeaderProfileComponent>())
            {
                var profile = governorRef.Get<LeaderProfileComponent>();
                university = ResolveColonyName(world, profile.EducationColonyId);
            }
            governorSection.Fields.Add(Field("University", university));

            if (governorRef is not null && governorRef.Has<LeaderLifecycleComponent>())
            {
                var lifecycle = governorRef.Get<LeaderLifecycleComponent>();
                // Health risk defaults to 0 when the leader has no profile, so the health label
                // then depends on age alone.
                int healthRisk = governorRef.Has<LeaderProfileComponent>()
                    ? governorRef.Get<LeaderProfileComponent>().HealthRisk
                    : 0;
                governorSection.Fields.Add(Field("Age and Health", $"{lifecycle.Age} / {FormatHealth(lifecycle.Age, healthRisk)}"));
            }

            if (governorRef is not null && governorRef.Has<LeaderProfileComponent>())
            {
                var profile = governorRef.Get<LeaderProfileComponent>();
                governorSection.Fields.Add(Field("Career Start Date", FormatGameDate(world, profile.CommissionDateSeconds)));
            }

            var bonusFields = BuildBonusFields(world, currentGovernorId);
            if (bonusFields.Count > 0)
            {
                // An empty label and value pair acts as a visual spacer between the leader details
                // and the bonus list.
                governorSection.Fields.Add(Field(string.Empty, string.Empty));
                foreach (var bf in bonusFields)
                {
                    governorSection.Fields.Add(bf);
                }
            }
        }

        propertyGrid.Sections.Add(governorSection);

        // The commandant section exists only for colonies with an academy component. A colony
        // without one gets no section at all, rather than a "None" entry.
        if (colonyEntity.Has<ColonyAcademyComponent>())
        {
            // NormalizeId maps an id with Id 0 to Invalid as well, so a zero-initialised
            // commandant field reads as "no commandant".
            EntityId commandantId = NormalizeId(colonyEntity.Get<ColonyAcademyComponent>().CommandantId);
            var commandantSection = new PropertySection { Title = "Academy Commandant" };
            if (commandantId == EntityId.Invalid)
            {
                commandantSection.Fields = new List<PropertyField> { Field("Name", "None") };
            }
            else
            {
                var commandantRef = world.GetEntity(commandantId);
                string commandantName = commandantRef is not null
                    ? NamingService.ResolveName(world, commandantId)
                    : "Unknown";
                commandantSection.Fields = new List<PropertyField> { Field("Name", commandantName) };

                if (commandantRef is not null && commandantRef.Has<LeaderComponent>())
                {
                    var comp = commandantRef.Get<LeaderComponent>();
                    commandantSection.Fields.Add(Field("Commander Type", comp.Type.ToString()));
                }

                if (commandantRef is not null && commandantRef.Has<LeaderProfileComponent>())
                {
                    var profile = commandantRef.Get<LeaderProfileComponent>();
                    commandantSection.Fields.Add(Field("University", ResolveColonyName(world, profile.EducationColonyId)));
                    commandantSection.Fields.Add(Field("Career Start Date", FormatGameDate(world, profile.CommissionDateSeconds)));
                }

                if (commandantRef is not null && commandantRef.Has<LeaderLifecycleComponent>())
                {
                    var lifecycle = commandantRef.Get<LeaderLifecycleComponent>();
                    int healthRisk = commandantRef.Has<LeaderProfileComponent>()
                        ? commandantRef.Get<LeaderProfileComponent>().HealthRisk
                        : 0;
                    commandantSection.Fields.Add(Field("Age and Health", $"{lifecycle.Age} / {FormatHealth(lifecycle.Age, healthRisk)}"));
                }

                // The research field is shown only when the commandant is a scientist with a
                // skills component; other leader types skip the row.
                if (commandantRef is not null
                    && commandantRef.Has<LeaderComponent>()
                    && commandantRef.Get<LeaderComponent>().Type == LeaderType.Scientist
                    && commandantRef.Has<LeaderSkillsComponent>())
                {
                    var skills = commandantRef.Get<LeaderSkillsComponent>();
                    commandantSection.Fields.Add(Field("Research Field", RankHelper.GetResearchCategoryName(skills.ResearchArea)));
                }

                // Bonus fields for commandant
                if (commandantRef is not null)
                {
                    var bonusFields = BuildBonusFields(world, commandantId);
                    if (bonusFields.Count > 0)
                    {
                        commandantSection.Fields.Add(Field(string.Empty, string.Empty));
                        foreach (var bf in bonusFields)
                        {
                            commandantSection.Fields.Add(bf);
                        }
                    }
                }
            }

            propertyGrid.Sections.Add(commandantSection);
        }

        // The mode string from the preferences decides whether the manual assignment tabs are
        // shown. Only "manual", compared case-insensitively, shows them; "automated" and "none"
        // hide them.
        string resolvedMode = PopulatePreferences(root, world, colonyEntity);
        uiState.GovernorAssignmentMode = (FixedString32)resolvedMode;
        uiState.ShowLeaderAssignmentTabs = string.Equals(resolvedMode, "manual", StringComparison.OrdinalIgnoreCase);
        SetVisibility<TabContainerDefinition>(root, "tabs_leader_assignment", uiState.ShowLeaderAssignmentTabs);

        // Unassign follows the live governor id, not the candidate selection.
        SetButtonEnabled(root, "btn_governor_unassign", currentGovernorId != EntityId.Invalid);

        // Bonus ids from the colony's preference slots become candidate-grid columns. Ids the
        // registry does not know are dropped by the null filter, so a stale preference produces no
        // column.
        var selectedBonusIds = GetSelectedBonusIds(colonyEntity);
        var bonusTypes = selectedBonusIds
            .Select(id => LeaderBonusTypeRegistry.Get(id))
            .Where(d => d is not null)
            .Select(d => (d!.Id, FieldKey: $"bonus_{d.Id}", DisplayName: d.Name))
            .ToList();

        // The governor's minimum admin rating filters the rows, and the bonus types give each row
        // one cell per chosen bonus.
        var candidateRows = BuildCandidateRows(world, registry, governorMinAdminRating, bonusTypes);
        SetRows(root, "datagrid_governor_candidates", candidateRows);
        SetCandidateColumns(root, bonusTypes);
        // Re-applying the stored selection key after the rows are replaced keeps the highlighted
        // row across refreshes. The key format must match the "id" value written into each row.
        if (uiState.SelectedGovernorCandidateId != EntityId.Invalid)
        {
            SetSelectedKey(root, "datagrid_governor_candidates", EntityRowKey(uiState.SelectedGovernorCandidateId));
        }

        // The assign button follows the stored selection flag, not whether the selected leader
        // still appears among the rebuilt rows.
        SetButtonEnabled(root, "btn_governor_assign", uiState.GovernorCandidateSelected);

        // AcademyCount defaults to 0 when the colony has no industry capacity component, which
        // leaves the commandant candidate grid empty.
        int academyCount = 0;
        if (colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            academyCount = colonyEntity.Get<ColonyIndustryCapacityComponent>().AcademyCount;
        }

        // For example, with 2 academies only unassigned active scientists rated A2 or higher are
        // listed.
        var commandantCandidateRows = academyCount > 0
            ? BuildCommandantCandidateRows(world, registry, academyCount)
            : new List<Dictionary<string, object?>>();
        SetRows(root, "datagrid_commandant_candidates", commandantCandidateRows);

        if (uiState.SelectedCommandantCandidateId != EntityId.Invalid)
        {
            SetSelectedKey(root, "datagrid_commandant_candidates", EntityRowKey(uiState.SelectedCommandantCandidateId));
        }

        SetButtonEnabled(root, "btn_commandant_assign", uiState.CommandantCandidateSelected);

        // The same normalisation as in the commandant section is used here, so the unassign button
        // and the "Name: None" entry agree.
        bool assignedCommandant = false;
        if (colonyEntity.Has<ColonyAcademyComponent>())
        {
            assignedCommandant = NormalizeId(colonyEntity.Get<ColonyAcademyComponent>().CommandantId) != EntityId.Invalid;
        }

        SetButtonEnabled(root, "btn_commandant_unassign", assignedCommandant);
    }

    /// <summary>
    /// Returns one field per bonus category that applies to the leader's type and holds a
    /// meaningful value. It returns an empty list when the entity is gone or is not a leader, and
    /// callers then skip the spacer row too.
    /// </summary>
    private static List<PropertyField> BuildBonusFields(IWorld world, EntityId leaderId)
    {
        var entity = world.GetEntity(leaderId);
        if (entity is null || !entity.Has<LeaderComponent>())
        {
            return new List<PropertyField>();
        }

        var component = entity.Get<LeaderComponent>();
        var categories = LeaderBonusCatalog.GetCategoriesForLeaderType(component.Type);
        var fields = new List<PropertyField>();
        foreach (int category in categories)
        {
            float value = LeaderBonusLookup.GetBonus(world, leaderId, category);
            bool isPercent = LeaderBonusTypeRegistry.IsPercentage(category);
            // Percentage bonuses count only above 1.001 and flat bonuses only above 0.01. A
            // percentage value of exactly 1.0 or a flat 0.005 therefore adds no row, while a
            // percentage value of 1.05 or a flat 2 does.
            bool hasBonus = isPercent ? value > 1.001f : value > 0.01f;
            if (!hasBonus)
            {
                continue;
            }

            string displayName = LeaderBonusTypeRegistry.GetDisplayName(category);
            string displayValue = LeadersUiQueries.FormatBonusValue(category, value);
            fields.Add(Field(displayName, displayValue));
        }

        return fields;
    }

    /// <summary>
    /// Small factory for a property row; IsWrapped defaults to false so callers only pass it when a
    /// value needs wrapping.
    /// </summary>
    private static PropertyField Field(string label, string value, bool isWrapped = false)
    {
        return new PropertyField { Label = label, Value = value, IsWrapped = isWrapped };
    }

    /// <summary>
    /// Turns an education colony id into its metadata name. An invalid or zero id, a missing entity
    /// and an entity without metadata all yield "Unknown".
    /// </summary>
    private static string ResolveColonyName(IWorld world, EntityId colonyId)
    {
        if (colonyId == EntityId.Invalid || colonyId.Id == 0)
        {
            return "Unknown";
        }

        var colonyRef = world.GetEntity(colonyId);
        if (colonyRef is null)
        {
            return "Unknown";
        }

        if (colonyRef.Has<MetadataComponent>())
        {
            return colonyRef.Get<MetadataComponent>().Name.ToString();
        }

        return "Unknown";
    }

    /// <summary>
    /// Converts a game-time seconds value, such as a commission date, to a display date. Any
    /// exception from the conversion is swallowed and shown as "-".
    /// </summary>
    private static string FormatGameDate(IWorld world, double seconds)
    {
        try
        {
            // Game time is counted in seconds from 1 Jan of the game's starting year, as the HUD
            // does. A value outside DateTime's range makes AddSeconds throw, and the catch then
            // shows "-".
            return GameTimeHelper.SecondsToDateString(world, seconds);
        }
        catch
        {
            return "-";
        }
    }

    /// <summary>
    /// Maps an age and a base health risk to one of five labels. Ages above 61 add half the years
    /// past 60, rounded down. For example, age 70 with risk 2 gives 2 + 10/2 = 7, which is "Poor".
    /// Age 61 adds nothing, and age 62 adds 1.
    /// </summary>
    private static string FormatHealth(int age, int healthRisk)
    {
        int effectiveRisk = healthRisk;
        if (age > 61)
        {
            effectiveRisk += (age - 60) / 2;
        }

        // Bands: risk 1 or less is Excellent, 2 is Good, 3 to 4 is Fair, 5 to 7 is Poor, and 8 or
        // more is Very Poor. A negative risk falls into Excellent.
        return effectiveRisk switch
        {
            <= 1 => "Excellent",
            2 => "Good",
            <= 4 => "Fair",
            <= 7 => "Poor",
            _ => "Very Poor"
        };
    }

    /// <summary>
    /// Treats both the Invalid sentinel and any id whose Id is 0 as Invalid, so callers need only
    /// one comparison.
    /// </summary>
    private static EntityId NormalizeId(EntityId id)
    {
        return id == EntityId.Invalid || id.Id == 0
            ? EntityId.Invalid
            : id;
    }

    /// <summary>
    /// Copies the colony's governor preferences into the mode radio group, the importance input,
    /// the three bonus selects, the two warning inputs and the warning-mode radio group. It returns
    /// the mode string so PopulateTab can decide tab visibility.
    /// </summary>
    private static string PopulatePreferences(WidgetDefinition root, IWorld world, IEntityRef colonyEntity)
    {
        // Defaults used when the colony has no preferences component: manual mode, importance 5,
        // every bonus slot set to "Any", both warnings 0, and constant warnings.
        string mode = "manual";
        int importance = 5;
        string bonusOne = string.Empty;
        string bonusTwo = string.Empty;
        string bonusThree = string.Empty;
        int warningFuel = 0;
        int warningMsp = 0;
        int warningConstant = 1;

        if (colonyEntity.Has<ColonyGovernorPreferencesComponent>())
        {
            var pref = colonyEntity.Get<ColonyGovernorPreferencesComponent>();
            importance = pref.Importance;
            // AutoAssign 1 means automated and 2 means none; every other value, including 0, falls
            // back to manual.
            mode = pref.AutoAssign switch
            {
                1 => "automated",
                2 => "none",
                _ => "manual"
            };
            // The stored bonus strings are used directly as select values. They match the options
            // only when they equal one of the invariant-culture id strings from
            // BuildBonusSelectOptions or the empty "Any" value.
            bonusOne = pref.RequiredBonus.ToString();
            bonusTwo = pref.SecondaryBonus.ToString();
            bonusThree = pref.TertiaryBonus.ToString();
            warningFuel = pref.WarningFuel;
            warningMsp = pref.WarningMSP;
            warningConstant = pref.WarningConstant;
        }

        if (WidgetUtils.FindById(root, "radio_governor_assignment") is RadioGroupDefinition modeGroup)
        {
            modeGroup.SelectedValue = mode;
        }

        SetInputValue(root, "input_governor_importance", importance.ToString());

        var bonusOptions = BuildBonusSelectOptions();
        SetSelectOptions(root, "select_governor_bonus_one", bonusOptions, bonusOne);
        SetSelectOptions(root, "select_governor_bonus_two", bonusOptions, bonusTwo);
        SetSelectOptions(root, "select_governor_bonus_three", bonusOptions, bonusThree);

        SetInputValue(root, "input_fuel_warning", warningFuel.ToString());
        SetInputValue(root, "input_msp_warning", warningMsp.ToString());

        if (WidgetUtils.FindById(root, "radio_warning_mode") is RadioGroupDefinition warningGroup)
        {
            // A WarningConstant of 1 selects "constant"; any other value selects "single".
            warningGroup.SelectedValue = warningConstant == 1 ? "constant" : "single";
        }

        return mode;
    }

    /// <summary>
    /// Builds the bonus choices for the three preference selects: "Any" with an empty value first,
    /// then each civilian-administrator bonus type in registry order, with its id as the value.
    /// </summary>
    private static List<SelectOptionDefinition> BuildBonusSelectOptions()
    {
        var options = new List<SelectOptionDefinition>
        {
            new() { Label = "Any", Value = string.Empty }
        };

        // Only civilian-administrator bonus types are offered, matching the leader type that
        // BuildCandidateRows lists as governor candidates.
        var types = LeaderBonusTypeRegistry.GetOrderedFor(LeaderType.CivilianAdministrator);
        foreach (var def in types)
        {
            options.Add(new SelectOptionDefinition
            {
                Label = def.Name,
                Value = def.Id.ToString(CultureInfo.InvariantCulture)
            });
        }

        return options;
    }

    /// <summary>
    /// The same options list object is assigned to each select that calls this, so the three bonus
    /// selects share one list instance.
    /// </summary>
    private static void SetSelectOptions(WidgetDefinition root, string id, List<SelectOptionDefinition> options, string selectedValue)
    {
        if (WidgetUtils.FindById(root, id) is not SelectDefinition select)
        {
            return;
        }

        // A null or empty selection becomes the empty string, which selects the "Any" option.
        select.Options = options;
        select.Value = string.IsNullOrEmpty(selectedValue) ? string.Empty : selectedValue;
    }

    /// <summary>
    /// Collects the governor candidates: active civilian administrators with no current assignment
    /// and an AdministrationRating at least requiredAdmin. Each row has id, name, "A"-prefixed
    /// rating and age cells, one cell per requested bonus type, a double-click command and a
    /// tooltip.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildCandidateRows(
        IWorld world,
        IGameRegistry registry,
        int requiredAdmin,
        List<(int BonusTypeId, string FieldKey, string DisplayName)> bonusTypes)
    {
        var rows = new List<Dictionary<string, object?>>();

        // ForEach visits only entities that carry both a leader and a skills component. A leader
        // without skills is never a candidate.
        world.ForEach<LeaderComponent, LeaderSkillsComponent>((leaderId, ref leader, ref skills) =>
        {
            if (leader.Type != LeaderType.CivilianAdministrator)
            {
                return;
            }

            if (!leader.IsActive)
            {
                return;
            }

            var leaderRef = world.GetEntity(leaderId);
            // An assignment counts as taken only when it is neither Invalid nor has Id 0, which
            // mirrors NormalizeId.
            if (leaderRef is not null && leaderRef.Has<LeaderAssignmentComponent>())
            {
                var assignment = leaderRef.Get<LeaderAssignmentComponent>();
                if (assignment.CurrentAssignment != EntityId.Invalid && assignment.CurrentAssignment.Id != 0)
                {
                    return;
                }
            }

            if (skills.AdministrationRating < requiredAdmin)
            {
                return;
            }

            string name = NamingService.EnsureLeaderDisplayName(world, registry, leaderId);
            string age = "-";
            if (leaderRef is not null && leaderRef.Has<LeaderLifecycleComponent>())
            {
                var lifecycle = leaderRef.Get<LeaderLifecycleComponent>();
                age = lifecycle.Age.ToString();
            }

            var row = new Dictionary<string, object?>
            {
                ["id"] = EntityRowKey(leaderId),
                ["name"] = name,
                ["admin_rating"] = $"A{skills.AdministrationRating}",
                ["age"] = age
            };

            // Each bonus cell shows the difference from the type's default value, not the raw
            // value, so a leader at the default gets a blank cell.
            foreach (var (bonusTypeId, fieldKey, _) in bonusTypes)
            {
                float rawValue = LeaderBonusLookup.GetBonus(world, leaderId, bonusTypeId);
                float baseline = LeaderBonusTypeRegistry.GetDefaultValue(bonusTypeId);
                float displayedDelta = rawValue - baseline;

                // Differences smaller than 0.0001 in magnitude count as no bonus and leave the
                // cell blank.
                if (Math.Abs(displayedDelta) < 0.0001f)
                {
                    row[fieldKey] = string.Empty;
                }
                else if (LeaderBonusTypeRegistry.IsPercentage(bonusTypeId))
                {
                    // Percentage deltas are scaled by 100 and signed with no decimals. For
                    // example, a raw 1.15 against a default of 1.0 gives 0.15, shown as "+15%";
                    // 0.004 rounds to "+0%".
                    row[fieldKey] = $"{displayedDelta * 100f:+0;-0}%";
                }
                else
                {
                    row[fieldKey] = $"{displayedDelta:+0;-0}";
                }
            }

            // The double-click payload carries only the numeric Id, without the generation that
            // the row key includes.
            DataGridRowHelper.SetDoubleClickCommand(row, "core.colony_governor_double_click", new { leaderId = leaderId.Id });
            row["_row_tooltip_content"] = LeaderTooltipBuilder.BuildTooltip(world, registry, leaderId);
            row["_row_tooltip_severity"] = LeaderTooltipBuilder.GetSeverity(leader.Type);

            rows.Add(row);
        });

        // With bonus columns present, rows sort by the first chosen bonus, highest first, then by
        // name ignoring case. Without bonus columns they sort by name alone.
        if (bonusTypes.Count > 0)
        {
            string firstField = bonusTypes[0].FieldKey;
            rows = rows
                .OrderByDescending(row =>
                {
                    // The sort key parses the displayed text back into a number. "+15%" loses its
                    // trailing '%' and parses to 15, "-3" parses to -3, and a blank cell counts as
                    // 0, so it sorts between positive and negative bonuses.
                    if (!row.TryGetValue(firstField, out var val)
                        || val is not string s
                        || !float.TryParse(s.TrimEnd('%', '+'), out float num))
                    {
                        return 0f;
                    }
                    return num;
                })
                .ThenBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        else
        {
            rows = rows
                .OrderBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return rows;
    }

    /// <summary>
    /// Same filter shape as the governor list, but for scientists, with the colony's academy count
    /// as the minimum AdministrationRating. A rating of A3, for example, qualifies for up to three
    /// academies.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildCommandantCandidateRows(IWorld world, IGameRegistry registry, int academyCount)
    {
        var rows = new List<Dictionary<string, object?>>();

        world.ForEach<LeaderComponent, LeaderSkillsComponent>((leaderId, ref leader, ref skills) =>
        {
            if (leader.Type != LeaderType.Scientist)
            {
                return;
            }

            if (!leader.IsActive)
            {
                return;
            }

            var leaderRef = world.GetEntity(leaderId);
            if (leaderRef is not null && leaderRef.Has<LeaderAssignmentComponent>())
            {
                var assignment = leaderRef.Get<LeaderAssignmentComponent>();
                if (assignment.CurrentAssignment != EntityId.Invalid && assignment.CurrentAssignment.Id != 0)
                {
                    return;
                }
            }

            if (skills.AdministrationRating < academyCount)
            {
                return;
            }

            string name = NamingService.EnsureLeaderDisplayName(world, registry, leaderId);
            string category = RankHelper.GetResearchCategoryName(skills.ResearchArea);
            string age = "-";
            if (leaderRef is not null && leaderRef.Has<LeaderLifecycleComponent>())
            {
                var lifecycle = leaderRef.Get<LeaderLifecycleComponent>();
                age = lifecycle.Age.ToString();
            }

            var row = new Dictionary<string, object?>
            {
                ["id"] = EntityRowKey(leaderId),
                ["name"] = name,
                ["admin_rating"] = $"A{skills.AdministrationRating}",
                ["research_field"] = category,
                ["age"] = age
            };

            DataGridRowHelper.SetDoubleClickCommand(row, "core.colony_commandant_double_click", new { leaderId = leaderId.Id });
            row["_row_tooltip_content"] = LeaderTooltipBuilder.BuildTooltip(world, registry, leaderId);
            row["_row_tooltip_severity"] = LeaderTooltipBuilder.GetSeverity(leader.Type);

            rows.Add(row);
        });

        // Commandant rows are returned in ForEach visiting order, with no sorting applied.
        return rows;
    }

    /// <summary>
    /// Formats a length of time as whole years using 365.25-day years, else whole days. For
    /// example, 40,000,000 seconds is about 1.27 years, giving "1y"; 100,000 seconds gives "1d";
    /// anything under 86,400 seconds gives "&lt; 1d".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        int years = (int)(seconds / (365.25 * 86_400.0));
        if (years >= 1)
        {
            return $"{years}y";
        }

        int days = (int)(seconds / 86_400.0);
        if (days < 1)
        {
            return "< 1d";
        }

        return $"{days}d";
    }

    /// <summary>
    /// Replaces a data grid's rows. It silently does nothing when the id is missing or is not a
    /// data grid.
    /// </summary>
    private static void SetRows(WidgetDefinition root, string id, List<Dictionary<string, object?>> rows)
    {
        if (WidgetUtils.FindById(root, id) is not DataGridDefinition dataGrid)
        {
            return;
        }

        // ToList gives the grid its own list, while the row dictionaries themselves stay shared
        // with the caller.
        dataGrid.Rows = rows.ToList();
    }

    /// <summary>
    /// Sets visibility only when the widget found under the id is of type T; a widget of another
    /// type is left unchanged.
    /// </summary>
    private static void SetVisibility<T>(WidgetDefinition root, string id, bool isVisible)
        where T : WidgetDefinition
    {
        if (WidgetUtils.FindById(root, id) is not T widget)
        {
            return;
        }

        widget.IsVisible = isVisible;
    }

    /// <summary>
    /// Like the other setters, this ignores a missing id or a widget that is not a button, so a
    /// layout without the button does not fail.
    /// </summary>
    private static void SetButtonEnabled(WidgetDefinition root, string id, bool enabled)
    {
        if (WidgetUtils.FindById(root, id) is not ButtonDefinition button)
        {
            return;
        }

        button.IsEnabled = enabled;
    }

    /// <summary>
    /// The key must use the EntityRowKey format so it matches the "id" value of a row.
    /// </summary>
    private static void SetSelectedKey(WidgetDefinition root, string id, string key)
    {
        if (WidgetUtils.FindById(root, id) is not DataGridDefinition dataGrid)
        {
            return;
        }

        dataGrid.SelectedKey = key;
    }

    private static void SetInputValue(WidgetDefinition root, string id, string value)
    {
        if (WidgetUtils.FindById(root, id) is not InputDefinition input)
        {
            return;
        }

        input.Value = value;
    }

    private static void SetSelectValue(WidgetDefinition root, string id, string value)
    {
        if (WidgetUtils.FindById(root, id) is not SelectDefinition select)
        {
            return;
        }

        select.Value = value;
    }

    /// <summary>
    /// Returns the colony's preferred bonus type ids in slot order (required, secondary, tertiary).
    /// Non-numeric values, ids of 0 or below, and repeats are skipped. For example, slots "7", "7",
    /// "3" give [7, 3], so 7 becomes the first column and the sort key.
    /// </summary>
    private static List<int> GetSelectedBonusIds(IEntityRef colonyEntity)
    {
        var ids = new List<int>();

        if (!colonyEntity.Has<ColonyGovernorPreferencesComponent>())
        {
            return ids;
        }

        var prefs = colonyEntity.Get<ColonyGovernorPreferencesComponent>();
        string[] values = { prefs.RequiredBonus.ToString(), prefs.SecondaryBonus.ToString(), prefs.TertiaryBonus.ToString() };

        foreach (string value in values)
        {
            if (int.TryParse(value, out int id) && id > 0 && !ids.Contains(id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Rebuilds the governor grid columns: Name at double width, Admin, one column per bonus type
    /// in the given order, then Age last. The bonus field keys are the same "bonus_{id}" strings
    /// written into the candidate rows.
    /// </summary>
    private static void SetCandidateColumns(WidgetDefinition root, List<(int BonusTypeId, string FieldKey, string DisplayName)> bonusTypes)
    {
        var dataGrid = WidgetUtils.FindById(root, "datagrid_governor_candidates") as DataGridDefinition;
        if (dataGrid is null)
        {
            return;
        }

        var columns = new List<DataGridColumnDefinition>
        {
            new() { Header = "Name", Field = "name", Width = "2*" },
            new() { Header = "Admin", Field = "admin_rating", Width = "*" }
        };

        foreach (var (_, fieldKey, displayName) in bonusTypes)
        {
            columns.Add(new DataGridColumnDefinition { Header = displayName, Field = fieldKey, Width = "*" });
        }

        columns.Add(new DataGridColumnDefinition { Header = "Age", Field = "age", Width = "*" });

        dataGrid.Columns = columns;
    }

    /// <summary>
    /// Row keys combine id and generation, so a reused id with a new generation does not match an
    /// old selection. Invalid maps to "entity_0_0".
    /// </summary>
    private static string EntityRowKey(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? "entity_0_0" : $"entity_{entityId.Id}_{entityId.Generation}";
    }
}
