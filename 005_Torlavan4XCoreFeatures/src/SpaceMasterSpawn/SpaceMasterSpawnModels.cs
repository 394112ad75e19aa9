// -----------------------------------
// File: SpaceMasterSpawnModels.cs
// Location: TorlaVan4X.Core/Features/SpaceMasterSpawn/SpaceMasterSpawnModels.cs
//
// Data models for the SpaceMaster hostile-race spawn system.
// These are placed in Core (not Engine) so they can be referenced from
// both Core commands and the engine-side spawn handler without circular deps.
// -----------------------------------

using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.SpaceMasterSpawn
{
	/// <summary>
	/// Defines the components and hull for a single ship class template.
	/// Component item-IDs must exist in the loaded Aurora catalog.
	/// </summary>
	/// <param name="Name">Human-readable class name, e.g. "PDC Escort".</param>
	/// <param name="HullDescriptionId">Aurora Char2-as-int HullDescription id.</param>
	/// <param name="Components">
	/// Ordered list of (componentItemId, quantity) pairs.
	/// Item ids should match the TechSystem item ids in the Aurora catalog.
	/// </param>
	public sealed record ShipClassTemplate(
		string Name,
		int HullDescriptionId,
		(string ItemId, int Quantity)[] Components);

	/// <summary>
	/// A named fleet composition: each entry is (className, shipName).
	/// Class names must match a <see cref="ShipClassTemplate.Name"/> in the active
	/// template set.
	/// </summary>
	public sealed record FleetCompositionDef(
		string Name,
		(string ClassName, string ShipName)[] Ships);

	/// <summary>
	/// Full spawn request supplied by the SpaceMaster UI or CLI.
	/// </summary>
	/// <param name="X">Spawn X coordinate in engine metres.</param>
	/// <param name="Y">Spawn Y coordinate in engine metres.</param>
	/// <param name="Composition">Chosen fleet composition (named or custom).</param>
	/// <param name="FleetName">Optional fleet display name (Hostile fleet).</param>
	/// <param name="RaceName">Optional race name; used only when auto-creating a Hostile race.</param>
	public sealed record SpawnRequest(
		double X,
		double Y,
		FleetComposition Composition,
		string FleetName = "Hostile Fleet",
		string RaceName = "Unknown Hostiles");

	/// <summary>
	/// Result returned from the engine-side spawn handler
	/// after a successful spawn.
	/// </summary>
	/// <param name="RaceEntityId">Entity ID of the RaceInfo (existing or auto-created).</param>
	/// <param name="FleetEntityId">Entity ID of the spawned FleetInfo.</param>
	/// <param name="ShipEntityIds">One entry per spawned ship.</param>
	/// <param name="Messages">Informational messages emitted during the spawn.</param>
	public sealed record SpawnResult(
		EntityId RaceEntityId,
		EntityId FleetEntityId,
		List<EntityId> ShipEntityIds,
		List<string> Messages);
}
