/*
 * Builds the row and option data for the ground forces order-of-battle grid, where each row is a
 * dictionary keyed by column names such as "name", "units", "size" and "Classes".
 * BuildOobFormationUnitList is the entry point: it reads the selected location or formation from
 * the session state and builds either a colony view or a formation view. The colony view merges
 * the elements of every formation stationed at a population. The formation view lists a formation,
 * its direct child formations and their elements. Every total is recomputed by scanning
 * GroundFormationElement components in the world, so the rows reflect the world at the moment they
 * are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Naming;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Builds the choices for a formation picker. The first choice is "(None)" with an empty value;
    /// the other visible formations follow, sorted by label case-insensitively, and the selected
    /// formation is left out.
    /// </summary>
    private static List<SelectOptionDefinition> BuildFormationOptions(
        IWorld world,
        IEnumerable<(EntityId EntityId, GroundFormation Formation)> visibleFormations,
        EntityId selectedFormationId,
        EntityId currentValue)
    {
        var options = new List<SelectOptionDefinition>
        {
            new()
            {
                Label = "(None)",
                Value = string.Empty,
            },
        };

        options.AddRange(visibleFormations
            .Where(entry => entry.EntityId != selectedFormationId)
            .Select(entry => new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, entry.EntityId),
                Value = entry.EntityId.Id.ToString(CultureInfo.InvariantCulture),
            })
            .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase));

        // If the current value is not already among the options, for example because its formation
        // is not visible, it is appended after the sorted list. Without this the picker could not
        // show the value it already holds. Values are compared as invariant-culture id strings.
        if (currentValue != EntityId.Invalid && options.All(option => option.Value?.ToString() != currentValue.Id.ToString(CultureInfo.InvariantCulture)))
        {
            options.Add(new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, currentValue),
                Value = currentValue.Id.ToString(CultureInfo.InvariantCulture),
            });
        }

        return options;
    }

    /// <summary>
    /// Scans every LeaderAssignmentComponent and returns the first entity visited whose
    /// CurrentAssignment is the formation. Later matches are ignored once one is found. Returns
    /// EntityId.Invalid when none match.
    /// </summary>
    private static EntityId ResolveAssignedCommanderId(IWorld world, EntityId formationId)
    {
        var leaderId = EntityId.Invalid;
        world.ForEach<LeaderAssignmentComponent>(
            (EntityId entityId, ref LeaderAssignmentComponent assignment) =>
            {
                if (leaderId != EntityId.Invalid
                    || assignment.CurrentAssignment != formationId)
                {
                    return;
                }

                leaderId = entityId;
            });

        return leaderId;
    }

    private static EntityId ResolveFormationRaceId(IWorld world, GroundFormation formation)
        => formation.RaceEntityId;

    /// <summary>
    /// Counts element entities rather than units. Two elements holding 3 and 5 units give 2 here,
    /// while CountUnitsInFormation gives 8.
    /// </summary>
    private static int CountFormationElements(IWorld world, EntityId formationId)
    {
        var count = 0;
        world.ForEach<GroundFormationElement>(
            (EntityId entityId, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != formationId)
                {
                    return;
                }

                count++;
            });

        return count;
    }

    internal static List<Dictionary<string, object?>> BuildOobFormationUnitList(
        IWorld world,
        IGameRegistry registry,
        GroundForcesSessionState state)
    {
        // A selected location takes precedence over a selected formation. When neither is set the
        // grid gets no rows.
        if (state.SelectedOobLocationId != EntityId.Invalid)
        {
            return BuildColonyUnitList(world, state.SelectedOobLocationId, state.SelectedOobElementId);
        }

        if (state.SelectedFormationId != EntityId.Invalid)
        {
            return BuildFormationUnitList(world, registry, state.SelectedFormationId, state);
        }

        return [];
    }

    private static List<Dictionary<string, object?>> BuildFormationUnitList(
        IWorld world,
        IGameRegistry registry,
        EntityId formationId,
        GroundForcesSessionState state)
    {
        var rows = new List<Dictionary<string, object?>>();

        var formationEntity = world.GetEntity(formationId);
        // Returns an empty list when the id no longer resolves to an entity that has a
        // GroundFormation.
        if (formationEntity is null || !formationEntity.Has<GroundFormation>())
        {
            return rows;
        }

        var formation = formationEntity.Get<GroundFormation>();

        var attachments = new List<(EntityId EntityId, GroundFormation Formation)>();
        // Gathers only direct children, meaning formations whose ParentFormationId equals the raw
        // id of this one. Grandchildren are not included.
        world.ForEach<GroundFormation>(
            (EntityId entityId, ref GroundFormation entry) =>
            {
                if (entry.ParentFormationId != formationId.Id)
                {
                    return;
                }

                attachments.Add((entityId, entry));
            });

        rows.Add(SectionBreak());

        // The header and the totals row are emitted only when attachments exist; without
        // attachments the layout is just the summary row followed by the element rows.
        if (attachments.Count > 0)
        {
            rows.Add(SectionHeader("Formation and Direct Attachments"));
        }

        rows.Add(FormationSummaryRow(world, registry, formationId, formation, indent: false));

        // The parent summary comes first, and the attachments follow as indented rows sorted by
        // resolved name.
        foreach (var attachment in attachments.OrderBy(entry => ResolveEntityName(world, entry.EntityId), StringComparer.OrdinalIgnoreCase))
        {
            var attachmentId = attachment.EntityId;
            var attachmentFormation = attachment.Formation;
            rows.Add(FormationSummaryRow(world, registry, attachmentId, attachmentFormation, indent: true));
        }

        if (attachments.Count > 0)
        {
            rows.Add(SectionBreak());
            // Totals are added only when there are attachments to sum, since otherwise they would
            // repeat the summary row.
            rows.Add(TotalOrganizationRow(world, formationId, formation, attachments));
        }

        rows.Add(SectionBreak());

        // The selected formation's own elements come first, sorted by name within the formation.
        foreach (var elementRow in BuildElementRowsForFormation(world, formationId, state.SelectedOobElementId))
        {
            rows.Add(elementRow);
        }

        if (attachments.Count > 0)
        {
            rows.Add(SectionBreak());
            rows.Add(SectionHeader("Complete Organization Unit List"));

            // Attachment elements are grouped per attachment in the order ForEach collected them,
            // and each group is sorted by name on its own.
            foreach (var elementRow in attachments.SelectMany(attachment => BuildElementRowsForFormation(world, attachment.EntityId, state.SelectedOobElementId)))
            {
                rows.Add(elementRow);
            }
        }

        return rows;
    }

    /// <summary>
    /// Lists every formation whose PopulationId matches the colony and collapses all of their
    /// elements into one row per unit class and rank. Returns an empty list when no formation is
    /// stationed at the colony.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildColonyUnitList(
        IWorld world,
        EntityId colonyId,
        EntityId selectedElementId)
    {
        var rows = new List<Dictionary<string, object?>>();

        var formationsHere = new List<(EntityId, GroundFormation)>();
        world.ForEach<GroundFormation>(
            (EntityId eid, ref GroundFormation f) =>
            {
                if (f.PopulationId != colonyId.Id)
                {
                    return;
                }

                formationsHere.Add((eid, f));
            });

        if (formationsHere.Count == 0)
        {
            return rows;
        }

        // Keyed by (class, rank). Each value keeps the first element seen as the row's id, plus a
        // running unit total.
        var merged = new Dictionary<(EntityId classId, int rank), (EntityId firstElementId, int count)>();
        foreach (var formationId in formationsHere.Select(f => f.Item1))
        {
            world.ForEach<GroundFormationElement>(
                (EntityId elementId, ref GroundFormationElement element) =>
                {
                    if (element.FormationEntityId != formationId)
                    {
                        return;
                    }

                    var key = (element.UnitClassDefEntityId, element.Rank);
                    if (merged.TryGetValue(key, out var existing))
                    {
                        // Adds to an existing entry. Elements of the same class and rank holding 3
                        // and 5 units become one row of 8 that carries the first visited element's
                        // id.
                        merged[key] = (existing.firstElementId, existing.count + element.UnitCount);
                    }
                    else
                    {
                        merged[key] = (elementId, element.UnitCount);
                    }
                });
        }

        var mergedRows = merged
            .Select(kvp => BuildMergedElementRow(world, kvp.Key.classId, kvp.Value.firstElementId, kvp.Value.count, 0, selectedElementId))
            .OrderBy(r => r["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        rows.Add(SectionBreak());
        // The totals are computed from the formatted merged rows, so they must be built before
        // this row.
        rows.Add(TotalPopulationForcesRow(world, mergedRows));
        rows.Add(SectionBreak());
        rows.AddRange(mergedRows);

        return rows;
    }

    /// <summary>
    /// Category-header row that carries a title in the name column.
    /// </summary>
    private static Dictionary<string, object?> SectionHeader(string title)
        => new()
        {
            ["Classes"] = new[] { "ps-grid-row--category-header" },
            ["name"] = title,
        };

    /// <summary>
    /// Category-header row with no name, used as a visual separator between blocks.
    /// </summary>
    private static Dictionary<string, object?> SectionBreak()
        => new()
        {
            ["Classes"] = new[] { "ps-grid-row--category-header" },
        };

    /// <summary>
    /// Summary row for one formation. Its stats are summed from the formation's own elements only,
    /// not from its child formations. Supply, morale and fortification are shown as "-" because
    /// they are per-element values.
    /// </summary>
    private static Dictionary<string, object?> FormationSummaryRow(
        IWorld world,
        IGameRegistry registry,
        EntityId formationId,
        GroundFormation formation,
        bool indent)
    {
        var label = ResolveEntityName(world, formationId);
        // Indented attachments get six leading spaces, so the grid shows them as nested under the
        // parent.
        var displayLabel = indent ? $"      {label}" : label;

        return new Dictionary<string, object?>
        {
            ["dataId"] = formationId,
            ["abbr"] = ResolveFormationAbbreviation(world, formationId, formation),
            ["name"] = displayLabel,
            ["units"] = FormatInt(CountUnitsInFormation(world, formationId)),
            ["supply"] = "-",
            ["morale"] = "-",
            ["fort"] = "-",
            ["size"] = FormatFloat(SumFormationStat(world, formationId, uc => uc.Size)),
            ["cost"] = FormatFloat(SumFormationStat(world, formationId, uc => uc.Cost)),
            ["hp"] = FormatFloat(SumFormationStat(world, formationId, uc => uc.HitPoints)),
            ["gsp"] = FormatFloat(SumFormationStat(world, formationId, uc => uc.WeaponStrengthMod)),
            ["attributes"] = string.Empty,
            ["ar"] = ResolveActualRankAbbrev(world, registry, formationId),
            ["rr"] = ResolveRequiredRankAbbrev(world, registry, formation),
        };
    }

    /// <summary>
    /// Prepends the parent to its direct attachments so that every column sums the parent together
    /// with each child.
    /// </summary>
    private static Dictionary<string, object?> TotalOrganizationRow(
        IWorld world,
        EntityId formationId,
        GroundFormation formation,
        List<(EntityId EntityId, GroundFormation Formation)> attachments)
    {
        var allFormations = attachments
            .Prepend((EntityId: formationId, Formation: formation))
            .ToList();

        var totalUnits = allFormations.Sum(f => CountUnitsInFormation(world, f.EntityId));

        return new Dictionary<string, object?>
        {
            ["Classes"] = new[] { "ps-grid-row--category-header" },
            ["name"] = "Total Organization",
            ["units"] = FormatInt(totalUnits),
            ["size"] = FormatFloat(allFormations.Sum(f => SumFormationStat(world, f.EntityId, uc => uc.Size))),
            ["cost"] = FormatFloat(allFormations.Sum(f => SumFormationStat(world, f.EntityId, uc => uc.Cost))),
            ["hp"] = FormatFloat(allFormations.Sum(f => SumFormationStat(world, f.EntityId, uc => uc.HitPoints))),
            ["gsp"] = FormatFloat(allFormations.Sum(f => SumFormationStat(world, f.EntityId, uc => uc.WeaponStrengthMod))),
        };
    }

    /// <summary>
    /// Adds up the already formatted merged rows by parsing their strings back into numbers. A cell
    /// that fails to parse adds 0.
    /// </summary>
    private static Dictionary<string, object?> TotalPopulationForcesRow(
        IWorld world,
        List<Dictionary<string, object?>> mergedRows)
    {
        double totalSize = 0, totalCost = 0, totalHp = 0, totalGsp = 0;
        int totalUnits = 0;

        foreach (var row in mergedRows)
        {
            totalUnits += ParseInt(row["units"]);
            totalSize += ParseFloat(row["size"]);
            totalCost += ParseFloat(row["cost"]);
            totalHp += ParseFloat(row["hp"]);
            totalGsp += ParseFloat(row["gsp"]);
        }

        return new Dictionary<string, object?>
        {
            ["Classes"] = new[] { "ps-grid-row--category-header" },
            ["name"] = "Total Population Forces",
            ["units"] = FormatInt(totalUnits),
            ["supply"] = "-",
            ["morale"] = "-",
            ["fort"] = "-",
            ["size"] = FormatFloat(totalSize),
            ["cost"] = FormatFloat(totalCost),
            ["hp"] = FormatFloat(totalHp),
            ["gsp"] = FormatFloat(totalGsp),
        };
    }

    /// <summary>
    /// Collects one row per element of the formation, sorted by displayed class name
    /// case-insensitively.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildElementRowsForFormation(
        IWorld world,
        EntityId formationId,
        EntityId selectedElementId)
    {
        var rows = new List<Dictionary<string, object?>>();

        world.ForEach<GroundFormationElement>(
            (EntityId eid, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != formationId)
                {
                    return;
                }

                rows.Add(BuildElementRow(world, eid, element, selectedElementId));
            });

        return rows.OrderBy(r => r["name"]?.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The row is named after the element's unit class. Size, cost, hp and gsp are the class's
    /// per-unit values multiplied by UnitCount, for example Size 2.5 and 4 units give 10. The
    /// "IsSelected" flag marks the element chosen in the session.
    /// </summary>
    private static Dictionary<string, object?> BuildElementRow(
        IWorld world,
        EntityId elementId,
        GroundFormationElement element,
        EntityId selectedElementId)
    {
        var unitClass = ResolveUnitClass(world, element.UnitClassDefEntityId);
        var units = element.UnitCount;

        return new Dictionary<string, object?>
        {
            ["id"] = elementId.Id,
            ["dataId"] = elementId,
            ["abbr"] = ResolveClassAbbreviation(world, element.UnitClassDefEntityId),
            ["name"] = ResolveEntityName(world, element.UnitClassDefEntityId),
            ["units"] = units.ToString(CultureInfo.InvariantCulture),
            ["supply"] = element.CurrentSupply.ToString(CultureInfo.InvariantCulture),
            ["morale"] = element.Morale.ToString(CultureInfo.InvariantCulture),
            ["fort"] = FormatFloat(element.FortificationLevel),
            ["size"] = FormatFloat(unitClass.Size * units),
            ["cost"] = FormatFloat(unitClass.Cost * units),
            ["hp"] = FormatFloat(unitClass.HitPoints * units),
            ["gsp"] = FormatFloat(unitClass.WeaponStrengthMod * units),
            ["attributes"] = BuildClassAttributeText(unitClass),
            ["ar"] = string.Empty,
            ["rr"] = string.Empty,
            ["IsSelected"] = elementId == selectedElementId,
        };
    }

    /// <summary>
    /// Same columns as BuildElementRow, but for a merged group, so morale and fortification show
    /// "-". The selection and id refer to the group's first element.
    /// </summary>
    private static Dictionary<string, object?> BuildMergedElementRow(
        IWorld world,
        EntityId classId,
        EntityId firstElementId,
        int count,
        int supply,
        EntityId selectedElementId)
    {
        var unitClass = ResolveUnitClass(world, classId);

        return new Dictionary<string, object?>
        {
            ["id"] = firstElementId.Id,
            ["dataId"] = firstElementId,
            ["abbr"] = ResolveClassAbbreviation(world, classId),
            ["name"] = ResolveEntityName(world, classId),
            ["units"] = count.ToString(CultureInfo.InvariantCulture),
            ["supply"] = supply.ToString(CultureInfo.InvariantCulture),
            ["morale"] = "-",
            ["fort"] = "-",
            ["size"] = FormatFloat(unitClass.Size * count),
            ["cost"] = FormatFloat(unitClass.Cost * count),
            ["hp"] = FormatFloat(unitClass.HitPoints * count),
            ["gsp"] = FormatFloat(unitClass.WeaponStrengthMod * count),
            ["attributes"] = BuildClassAttributeText(unitClass),
            ["IsSelected"] = firstElementId == selectedElementId,
        };
    }

    private static GroundUnitClassDef ResolveUnitClass(IWorld world, EntityId classId)
    {
        var entity = world.GetEntity(classId);
        // Falls back to a default GroundUnitClassDef when the class entity is missing, so its
        // numeric stats read as zero and the element still gets a row.
        return entity is null || !entity.Has<GroundUnitClassDef>()
            ? default
            : entity.Get<GroundUnitClassDef>();
    }

    /// <summary>
    /// Sums UnitCount over every element that points at the formation. A formation with no elements
    /// gives 0.
    /// </summary>
    private static int CountUnitsInFormation(IWorld world, EntityId formationId)
    {
        var total = 0;

        world.ForEach<GroundFormationElement>(
            (EntityId _, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != formationId)
                {
                    return;
                }

                total += element.UnitCount;
            });

        return total;
    }

    /// <summary>
    /// Adds each element's per-unit class stat multiplied by its unit count. Elements whose class
    /// cannot be resolved add whatever the default class def holds.
    /// </summary>
    private static float SumFormationStat(
        IWorld world,
        EntityId formationId,
        Func<GroundUnitClassDef, float> selector)
    {
        var total = 0f;

        world.ForEach<GroundFormationElement>(
            (EntityId _, ref GroundFormationElement element) =>
            {
                if (element.FormationEntityId != formationId)
                {
                    return;
                }

                var unitClass = ResolveUnitClass(world, element.UnitClassDefEntityId);
                total += selector(unitClass) * element.UnitCount;
            });

        return total;
    }

    private static string ResolveFormationAbbreviation(IWorld world, EntityId formationId, GroundFormation formation)
    {
        var name = ResolveEntityName(world, formationId);
        // A blank or whitespace name yields an empty abbreviation instead of calling
        // BuildAbbreviation.
        return !string.IsNullOrWhiteSpace(name) ? BuildAbbreviation(name) : string.Empty;
    }

    /// <summary>
    /// Shows the rank title of the assigned commander. It returns "-" when no leader is assigned or
    /// when NamingService returns a blank title.
    /// </summary>
    private static string ResolveActualRankAbbrev(IWorld world, IGameRegistry registry, EntityId formationId)
    {
        var commanderId = ResolveAssignedCommanderId(world, formationId);
        if (commanderId == EntityId.Invalid)
        {
            return "-";
        }

        var rankTitle = NamingService.GetRankTitle(world, registry, commanderId);

        return !string.IsNullOrWhiteSpace(rankTitle) ? rankTitle : "-";
    }

    private static string ResolveRequiredRankAbbrev(IWorld world, IGameRegistry registry, GroundFormation formation)
    {
        // A required rank of zero or below means no rank is required and is shown as "-".
        if (formation.RequiredRank <= 0)
        {
            return "-";
        }

        var raceId = ResolveFormationRaceId(world, formation);
        // Rank names are looked up for the formation's race, and "-" is used when that race has no
        // entry for the required rank.
        var rankLookup = BuildGroundRankNameLookup(world, registry, raceId);
        return rankLookup.TryGetValue(formation.RequiredRank, out var abbr) ? abbr : "-";
    }

    private static int ParseInt(object? value)
        => int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
