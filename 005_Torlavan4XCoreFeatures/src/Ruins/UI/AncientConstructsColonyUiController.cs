/*
 * Fills the ancient constructs data grid of a colony screen layout. It clears the grid, takes the
 * owner of the first colony it visits as the player, and adds one row for each body carrying an
 * ancient construct the player may see. Each row shows the system and body names, the population
 * and lab count of the player's colony on that body, and the construct's state. Field and bonus
 * stay hidden while the construct is dormant. If the grid is missing, nothing happens; if no owned
 * colony exists, the grid is left empty.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ruins.Components;

namespace Torlavan4X.Core.Features.Ruins.UI;

internal static class AncientConstructsColonyUiController
{
    /// <summary>
    /// Placeholder shown for missing names, systems and population.
    /// </summary>
    private const string UnknownText = "—";

    internal static void PopulateTab(
        WidgetDefinition layout,
        IFeatureContext featureContext)
    {
        DataGridDefinition? grid =
            WidgetUtils.FindById(layout, "datagrid_ancient_constructs") as DataGridDefinition;
        if (grid == null)
            return;

        // Clearing first keeps repeated calls from piling up duplicate rows.
        grid.Rows ??= new List<Dictionary<string, object>>();
        grid.Rows.Clear();

        IWorld world = featureContext.World;

        // Find the player faction ID for construct discovery filtering
        EntityId playerRaceId = default;
        // ForEach cannot stop early, so later colonies are skipped by the default check. The
        // result depends on visiting order.
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (playerRaceId == default)
                playerRaceId = colony.OwnerRaceId;
        });

        if (playerRaceId == default)
            return;

        world.ForEach<AncientConstructComponent>((bodyId, ref ruin) =>
        {
            IEntityRef? bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity == null)
                return;

            // Check discovery — skip undiscovered constructs
            if (bodyEntity.Has<ConstructDiscoveryComponent>())
            {
                // Reached only when a discovery record exists. A body with no record at all skips
                // this check and is always listed.
                ConstructDiscoveryComponent discovery = bodyEntity.Get<ConstructDiscoveryComponent>();
                if (!discovery.Contains(playerRaceId))
                    return;
            }

            string bodyName = ResolveEntityName(bodyEntity);
            string systemName = ResolveSystemName(world, bodyId);

            // Find player colony on this body
            string populationDisplay = UnknownText;
            // Without a player colony, labs show "0" while population shows the placeholder.
            string labsDisplay = "0";

            IEntityRef? colonyEntity = FindColonyOnBody(world, bodyId, playerRaceId);
            if (colonyEntity != null)
            {
                if (colonyEntity.Has<PopulationComponent>())
                {
                    ref PopulationComponent pop = ref colonyEntity.Get<PopulationComponent>();
                    populationDisplay = PopulationFormatter.Format(
                        PopulationStatus.GetTotalPopulation(in pop));
                }

                if (colonyEntity.Has<ColonyIndustryCapacityComponent>())
                {
                    ColonyIndustryCapacityComponent capacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
                    labsDisplay = capacity.ResearchLabCount.ToString();
                }
            }

            // Dormant constructs show "Unknown" and "?" so that their field and bonus are not
            // revealed.
            string activeDisplay = ruin.IsActive ? "Active" : "Dormant";
            string fieldDisplay = ruin.IsActive ? ResearchFieldNames.GetFullName(ruin.ResearchField) : "Unknown";
            string bonusDisplay = ruin.IsActive ? FormatBonus(ruin.ResearchBonus) : "?";

            // "id" holds the body's numeric id rather than a display value.
            grid.Rows.Add(new Dictionary<string, object>
            {
                ["id"] = bodyId.Id,
                ["system"] = systemName,
                ["body"] = bodyName,
                ["population"] = populationDisplay,
                ["labs"] = labsDisplay,
                ["active"] = activeDisplay,
                ["field"] = fieldDisplay,
                ["bonus"] = bonusDisplay,
            });
        });
    }

    /// <summary>
    /// First checks whether the body entity is itself a colony owned by the race. Otherwise it
    /// scans all colonies and returns the first owned one whose resolved body is this body, or
    /// null.
    /// </summary>
    private static IEntityRef? FindColonyOnBody(IWorld world, EntityId bodyId, EntityId raceId)
    {
        IEntityRef? direct = world.GetEntity(bodyId);
        if (direct != null && direct.Has<ColonyComponent>())
        {
            ColonyComponent colony = direct.Get<ColonyComponent>();
            if (colony.OwnerRaceId == raceId)
                return direct;
        }

        // Scan all colonies for matching owner and body
        IEntityRef? result = null;
        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            // Skips the rest of the scan once a match is found, since ForEach cannot break.
            if (result != null)
                return;
            if (colony.OwnerRaceId != raceId)
                return;
            IEntityRef? colonyBody = RuinQueries.GetColonyBody(world, colonyId);
            if (colonyBody != null && colonyBody.Id == bodyId)
                result = world.GetEntity(colonyId);
        });

        return result;
    }

    private static string ResolveSystemName(IWorld world, EntityId entityId)
    {
        // An invalid system id, or a system with no metadata, yields the placeholder.
        EntityId systemId = FleetFactory.ResolveSystemEntityId(world, entityId);
        if (systemId == EntityId.Invalid)
            return UnknownText;

        IEntityRef? systemEntity = world.GetEntity(systemId);
        if (systemEntity == null || !systemEntity.Has<MetadataComponent>())
            return UnknownText;

        return systemEntity.Get<MetadataComponent>().Name.ToString().Trim();
    }

    private static string ResolveEntityName(IEntityRef entity)
    {
        FixedString32 name = entity.Has<MetadataComponent>()
            ? entity.Get<MetadataComponent>().Name
            : default;

        // A missing or blank name yields the placeholder; otherwise the name is trimmed.
        return string.IsNullOrWhiteSpace((string)name) ? UnknownText : name.ToString().Trim();
    }

    /// <summary>
    /// Turns a multiplier into a whole percent, rounding halves away from zero: 1.125 gives 12.5,
    /// which becomes "13%". Multipliers below 1 come out negative.
    /// </summary>
    private static string FormatBonus(double researchBonus)
    {
        double percent = Math.Round((researchBonus - 1.0) * 100.0, 0, MidpointRounding.AwayFromZero);
        return $"{percent:0}%";
    }
}
