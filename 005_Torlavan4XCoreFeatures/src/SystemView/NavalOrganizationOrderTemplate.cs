/*
 * Saves, loads and deletes fleet order templates for the fleet selected in the session by
 * delegating to OrderTemplateService. Each operation first resolves the selected node to an entity
 * with a FleetComponent and returns false if that fails. The service's message is dropped and only
 * its success flag is returned. A successful load switches the destination mode to system
 * locations.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static class NavalOrganizationOrderTemplate
{
    internal static bool SaveOrderTemplate(IWorld world, NavalOrganizationSessionState session, object? payload)
    {
        if (!TryResolveSelectedFleet(world, session, out var fleetId, out var fleet)) return false;

        // TryGetString also falls back to a "value" property or the raw string payload before the
        // default name applies.
        var name = NavalOrganizationPayloadReader.TryGetString(payload, "name") ?? "New Template";
        var (success, _) = OrderTemplateService.SaveTemplate(world, fleetId, name, fleet.RaceEntityId, fleet.SystemEntityId);
        return success;
    }

    internal static bool LoadOrderTemplate(IWorld world, NavalOrganizationSessionState session, object? payload)
    {
        if (!TryResolveSelectedFleet(world, session, out var fleetId, out var fleet)) return false;

        // The template id arrives as text. A missing or non-numeric id returns false without
        // calling the service.
        if (!long.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "templateId"), out var templateId)) return false;

        var (success, _) = OrderTemplateService.LoadTemplate(world, fleetId, templateId, fleet.RaceEntityId);
        if (success)
        {
            session.DestinationMode = DestinationMode.SystemLocations;
        }
        return success;
    }

    internal static bool DeleteOrderTemplate(IWorld world, NavalOrganizationSessionState session, object? payload)
    {
        // Deleting needs the fleet only for its race id, so the fleet's entity id is discarded.
        if (!TryResolveSelectedFleet(world, session, out _, out var fleet)) return false;

        if (!long.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "templateId"), out var templateId)) return false;

        var (success, _) = OrderTemplateService.DeleteTemplate(world, templateId, fleet.RaceEntityId);
        return success;
    }

    /// <summary>
    /// On any failure both outputs stay default and false is returned.
    /// </summary>
    private static bool TryResolveSelectedFleet(IWorld world, NavalOrganizationSessionState session, out EntityId fleetId, out FleetComponent fleet)
    {
        fleetId = default;
        fleet = default;
        if (session.SelectedNode == null) return false;
        fleetId = session.SelectedNode.Value.EntityId;
        var entity = world.GetEntity(fleetId);
        if (entity == null || !entity.Has<FleetComponent>()) return false;
        fleet = entity.Get<FleetComponent>();
        return true;
    }
}
