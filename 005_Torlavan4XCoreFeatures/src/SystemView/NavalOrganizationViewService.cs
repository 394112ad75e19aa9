/*
 * Immutable value records for a naval organization view: a selected hierarchy node, the outcome of
 * a change with an optional node to select, report exclusion filters, a map focus point and a
 * fleet history context. Filters change only through copies, so callers must keep the returned
 * value.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.SystemView;

internal readonly record struct NavalOrganizationSelection(
    NavalOrganizationNodeType NodeType,
    EntityId EntityId)
{
    /// <summary>
    /// Recomputed on each access from NodeType and the entity's Id, so equal selections give equal
    /// node ids.
    /// </summary>
    public string NodeId => NavalOrganizationHierarchyProjection.BuildNodeId(NodeType, EntityId.Id);
}

internal readonly record struct NavalOrganizationMutationResult(
    bool Success,
    string Message,
    NavalOrganizationSelection? SelectedNode = null);

internal readonly record struct NavalOrganizationReportFilters(
    bool ExcludeSupplyShips,
    bool ExcludeTankers,
    bool ExcludeFighters,
    bool ExcludeFacs,
    bool ExcludeShipyard,
    bool ExcludeNonArmed)
{
    /// <summary>
    /// Hides supply ships, tankers, fighters and shipyard entries; keeps FACs and non-armed ships.
    /// </summary>
    public static NavalOrganizationReportFilters Default => new(
        ExcludeSupplyShips: true,
        ExcludeTankers: true,
        ExcludeFighters: true,
        ExcludeFacs: false,
        ExcludeShipyard: true,
        ExcludeNonArmed: false);

    public NavalOrganizationReportFilters With(string filterId, bool value)
    {
        // An unrecognized id returns the filters unchanged instead of throwing; With("tankers",
        // false) returns a copy with only ExcludeTankers cleared.
        return filterId switch
        {
            "supply_ship" => this with { ExcludeSupplyShips = value },
            "tankers" => this with { ExcludeTankers = value },
            "fighters" => this with { ExcludeFighters = value },
            "facs" => this with { ExcludeFacs = value },
            "shipyard" => this with { ExcludeShipyard = value },
            "non_armed" => this with { ExcludeNonArmed = value },
            _ => this
        };
    }
}

internal readonly record struct NavalOrganizationMapFocus(
    EntityId FleetId,
    EntityId SystemId,
    double WorldX,
    double WorldY);

internal readonly record struct NavalOrganizationFleetHistoryContext(
    EntityId FleetId,
    EntityId RaceId,
    EntityId SystemId,
    EntityId CommanderId,
    double WorldX,
    double WorldY);
