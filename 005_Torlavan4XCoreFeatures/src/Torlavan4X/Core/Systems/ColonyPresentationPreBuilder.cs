/*
 * Turns the world's active research projects, unpaused industry queue items and unpaused shipyard
 * tasks into one compact text per colony, returned as a dictionary keyed by the colony id's
 * numeric value. Each Build method groups entries by colony while walking one component type, then
 * closes every group, so a colony with no entries gets no key. An entry is a two-element array of
 * a display name and a whole-number percent, and a group reads like [["Lasers",25],["Armor",50]].
 * The private helpers turn technology ids, template ids and design entities into names and costs,
 * each falling back to the raw id or zero when nothing resolves.
 */
using Torlavan.Api;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Systems;

internal static class ColonyPresentationPreBuilder
{
    /// <summary>
    /// Groups percent-complete entries for each active research project by colony, naming each one
    /// through ResolveTechName.
    /// </summary>
    public static Dictionary<long, string> BuildResearch(
        IWorld world,
        IGameRegistry registry)
    {
        var builders = new Dictionary<long, StringBuilder>();

        world.ForEach((Torlavan.Api.EntityId _, ref ResearchProjectAssignment project) =>
        {
            if (!project.IsActive) return;

            long colonyKey = project.ColonyId.Id;
            // The first entry for a colony opens its bracket; every later one is preceded by a
            // comma, so no trailing comma is left when the group is closed below.
            if (!builders.TryGetValue(colonyKey, out var sb))
            {
                sb = new StringBuilder("[");
                builders[colonyKey] = sb;
            }
            else
            {
                sb.Append(',');
            }

            // Integer percent that truncates, e.g. 30 of 120 RP gives 3000 / 120 = 25; a zero or
            // negative total cost shows as 0 instead of dividing.
            int pct = project.TotalCostRP > 0
                ? (project.ProgressRP * 100) / project.TotalCostRP
                : 0;

            string techId = project.TechnologyId.ToString();
            string techName = ResolveTechName(world, registry, techId);
            sb.Append(FormattableString.Invariant($"[\"{techName}\",{pct}]"));
        });

        // Closes each colony's open bracket; a StringBuilder only exists for colonies that
        // received at least one entry.
        var result = new Dictionary<long, string>(builders.Count);
        foreach (var kvp in builders)
        {
            kvp.Value.Append(']');
            result[kvp.Key] = kvp.Value.ToString();
        }
        return result;
    }

    /// <summary>
    /// Groups unpaused industry queue items by colony; the name is taken from the first source that
    /// yields one, in order: template, ordnance design, component design, ship class, then the
    /// humanized template id.
    /// </summary>
    public static Dictionary<long, string> BuildIndustry(
        IWorld world,
        IGameRegistry gameRegistry)
    {
        // A null game registry leaves templateRegistry null, which skips the template lookup and
        // leaves the name empty and the cost at 0.
        var templateRegistry = gameRegistry?.Get<IndustryTemplateDefinition>();
        var builders = new Dictionary<long, StringBuilder>();

        world.ForEach((Torlavan.Api.EntityId _, ref IndustryQueueItemComponent item) =>
        {
            if (item.IsPaused) return;

            long colonyKey = item.ColonyId.Id;
            if (!builders.TryGetValue(colonyKey, out var sb))
            {
                sb = new StringBuilder("[");
                builders[colonyKey] = sb;
            }
            else
            {
                sb.Append(',');
            }

            string name = string.Empty;
            double totalCost = 0;
            string templateId = item.TemplateId.ToString();

            if (templateRegistry != null &&
                !string.IsNullOrWhiteSpace(templateId) &&
                TryResolveTemplate(templateRegistry, templateId, out var template))
            {
                name = template.Name;
                totalCost = template.BpCost;
            }

            // Each design lookup below runs only while the name is still empty and the referenced
            // id is above zero.
            if (string.IsNullOrEmpty(name) && item.OrdnanceDesignId.Id > 0)
            {
                var ordRef = world.GetEntity(item.OrdnanceDesignId);
                if (ordRef != null && ordRef.Has<OrdnanceDesign>())
                {
                    ref readonly var design = ref ordRef.Get<OrdnanceDesign>();
                    var resolvedName = design.DesignName.ToString();
                    if (string.IsNullOrWhiteSpace(resolvedName))
                        resolvedName = design.AutoDesignation.ToString();
                    if (!string.IsNullOrWhiteSpace(resolvedName))
                        name = resolvedName;
                }
            }

            if (string.IsNullOrEmpty(name) && item.ComponentDesignId.Id > 0)
            {
                var compRef = world.GetEntity(item.ComponentDesignId);
                if (compRef != null && compRef.Has<ComponentDesign>())
                {
                    ref readonly var design = ref compRef.Get<ComponentDesign>();
                    var resolvedName = design.ComponentName.ToString();
                    if (string.IsNullOrWhiteSpace(resolvedName))
                        resolvedName = design.AutoDesignation.ToString();
                    if (!string.IsNullOrWhiteSpace(resolvedName))
                        name = resolvedName;

                    // Only a component design can supply a cost when the template gave none;
                    // ordnance and ship-class names leave totalCost at 0, and the percent then
                    // shows 0.
                    if (totalCost <= 0)
                    {
                        totalCost = ResolveComponentBpCost(in design);
                    }
                }
            }

            if (string.IsNullOrEmpty(name) && item.ShipClassId.Id > 0)
            {
                var classRef = world.GetEntity(item.ShipClassId);
                if (classRef != null && classRef.Has<ShipClass>())
                {
                    var className = classRef.Get<ShipClass>().ClassName.ToString();
                    if (!string.IsNullOrWhiteSpace(className))
                        name = className;
                }
            }

            if (string.IsNullOrEmpty(name))
            {
                name = HumanizeTemplateId(templateId);
            }

            // The fractional ratio is scaled, truncated and capped, e.g. 150 of 200 BP gives 75,
            // while 250 of 200 gives 125 and is clamped to 100.
            int pct = totalCost > 0
                ? Math.Min((int)(item.ProgressBp / totalCost * 100), 100)
                : 0;

            // Items of more than one unit get a count suffix, e.g. an amount of 3 turns "Laser"
            // into "Laser x3".
            string amountSuffix = item.Amount > 1 ? $" x{item.Amount}" : "";
            sb.Append(FormattableString.Invariant($"[\"{name}{amountSuffix}\",{pct}]"));
        });

        var result = new Dictionary<long, string>(builders.Count);
        foreach (var kvp in builders)
        {
            kvp.Value.Append(']');
            result[kvp.Key] = kvp.Value.ToString();
        }
        return result;
    }

    /// <summary>
    /// Groups unpaused shipyard tasks by colony, using the ship class name when the task points to
    /// a class entity that has one.
    /// </summary>
    public static Dictionary<long, string> BuildShipyard(IWorld world)
    {
        var builders = new Dictionary<long, StringBuilder>();

        world.ForEach((Torlavan.Api.EntityId _, ref ShipyardTask task) =>
        {
            if (task.Paused) return;

            long colonyKey = task.ColonyId.Id;
            if (!builders.TryGetValue(colonyKey, out var sb))
            {
                sb = new StringBuilder("[");
                builders[colonyKey] = sb;
            }
            else
            {
                sb.Append(',');
            }

            int pct = task.TotalBP > 0
                ? (int)(task.CompletedBP * 100 / task.TotalBP)
                : 0;

            // Stays as the label when ClassId is invalid, the entity is missing or lacks
            // ShipClass, or the class name is blank.
            string name = "Shipyard Task";
            if (task.ClassId != Torlavan.Api.EntityId.Invalid)
            {
                var classRef = world.GetEntity(task.ClassId);
                if (classRef != null && classRef.Has<ShipClass>())
                {
                    var className = classRef.Get<ShipClass>().ClassName.ToString();
                    if (!string.IsNullOrWhiteSpace(className))
                        name = className;
                }
            }

            sb.Append(FormattableString.Invariant($"[\"{name}\",{pct}]"));
        });

        var result = new Dictionary<long, string>(builders.Count);
        foreach (var kvp in builders)
        {
            kvp.Value.Append(']');
            result[kvp.Key] = kvp.Value.ToString();
        }
        return result;
    }

    /// <summary>
    /// Resolves a RP-cost project's TechnologyId to a human display name.
    /// Direct techs from the game registry have a proper name. Per-component
    /// and per-ordnance design tech IDs (<c>component_design:ENTITY_ID</c>,
    /// <c>ordnance_design:ENTITY_ID</c>) are resolved to the design's name,
    /// or its auto designation. Anything else falls back to the raw ID.
    /// </summary>
    private static string ResolveTechName(IWorld world, IGameRegistry registry, string techId)
    {
        if (string.IsNullOrEmpty(techId))
            return string.Empty;

        // For "component_design:42" the text after the last colon parses to 42, which becomes an
        // entity id with 0 as its second argument; a non-numeric tail or an entity without a
        // usable name returns the whole id.
        if (techId.StartsWith("component_design:",
                StringComparison.OrdinalIgnoreCase))
        {
            var colon = techId.LastIndexOf(':');
            if (colon > 0 && int.TryParse(techId.AsSpan(colon + 1), out int compId))
            {
                var entity = world.GetEntity(new Torlavan.Api.EntityId(compId, 0));
                if (entity != null && entity.Has<ComponentDesign>())
                {
                    var name = entity.Get<ComponentDesign>().ComponentName.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                    name = entity.Get<ComponentDesign>().AutoDesignation.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }
            return techId;
        }

        if (techId.StartsWith("ordnance_design:",
                StringComparison.OrdinalIgnoreCase))
        {
            var colon = techId.LastIndexOf(':');
            if (colon > 0 && int.TryParse(techId.AsSpan(colon + 1), out int ordId))
            {
                var entity = world.GetEntity(new Torlavan.Api.EntityId(ordId, 0));
                if (entity != null && entity.Has<OrdnanceDesign>())
                {
                    var name = entity.Get<OrdnanceDesign>().DesignName.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                    name = entity.Get<OrdnanceDesign>().AutoDesignation.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }
            return techId;
        }

        // Ids without a design prefix go to the technology registry; a negative handle or an empty
        // name falls through to returning the raw id.
        if (registry != null)
        {
            int handle = TechnologyRegistry.GetTechHandle(registry, techId);
            if (handle >= 0)
            {
                var name = TechnologyRegistry.GetTechName(registry, handle);
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
        }

        return techId;
    }

    /// <summary>
    /// Converts a PascalCase scheme/template identifier into a human-readable
    /// label, treating underscores as word separators.
    /// </summary>
    private static string HumanizePascalCase(ReadOnlySpan<char> s)
    {
        if (s.IsEmpty) return string.Empty;

        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '_')
            {
                sb.Append(' ');
                continue;
            }

            // An uppercase letter after the first position starts a new word; the character
            // following a space is uppercased and every other character is lowercased, so
            // "MissileLauncher" becomes "Missile Launcher" and "heavy_gun" becomes "Heavy Gun".
            if (i > 0 && char.IsUpper(c))
                sb.Append(' ');

            sb.Append(i == 0 || (sb.Length > 0 && sb[sb.Length - 1] == ' ')
                ? char.ToUpper(c)
                : char.ToLower(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Humanizes only the part after the last dot or colon, e.g. "industry.MissileLauncher" splits
    /// at index 9 and gives "Missile Launcher".
    /// </summary>
    private static string HumanizeTemplateId(string templateId)
    {
        int dot = templateId.LastIndexOf('.');
        int colon = templateId.LastIndexOf(':');
        int split = Math.Max(dot, colon) + 1;

        // With neither separator, split is 0, and a separator at the very end makes split equal
        // the length; both cases return the id unchanged.
        if (split > 0 && split < templateId.Length)
            return HumanizePascalCase(templateId.AsSpan(split));

        return templateId;
    }

    /// <summary>
    /// Linear scan in registry order that returns the first candidate whose Id or one of whose
    /// aliases equals the id, ignoring case; a candidate's Id is checked before its own aliases,
    /// but an earlier candidate's alias wins over a later candidate's Id.
    /// </summary>
    private static bool TryResolveTemplate(
        IRegistry<IndustryTemplateDefinition> registry,
        string id,
        out IndustryTemplateDefinition template)
    {
        template = null;

        foreach (var candidate in registry.GetAll())
        {
            if (string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                template = candidate;
                return true;
            }

            if (candidate.Aliases != null)
            {
                foreach (string alias in candidate.Aliases)
                {
                    if (string.Equals(alias, id, StringComparison.OrdinalIgnoreCase))
                    {
                        template = candidate;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static double ResolveComponentBpCost(in ComponentDesign design)
    {
        //Do not clobber the Component BP cost with 0 if the JSON is malformed or empty.
        string jsonStr = design.StatsJson.ToString();
        // Without stats JSON the design's DevelopmentCost is used, and a non-positive cost becomes
        // 0.
        if (string.IsNullOrWhiteSpace(jsonStr))
            return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;

        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            // Only a numeric top-level "cost" property counts; a missing or non-numeric property,
            // or a parse failure caught below, falls back to DevelopmentCost.
            if (doc.RootElement.TryGetProperty("cost", out var cEl) && cEl.ValueKind == JsonValueKind.Number)
                return cEl.GetDouble();
        }
        catch { /* fallback below */ }

        return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;
    }
}
