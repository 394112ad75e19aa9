/*
 * Defines one rank level for a race and leader type, with naval and ground names and
 * abbreviations.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.rank_definition")]
public struct RankDefinitionEntityComponent : IComponent
{
	public int Level;
	public FixedString32 NavalName;
	public FixedString32 GroundName;
	public FixedString32 NavalAbbrev;
	public FixedString32 GroundAbbrev;
	public LeaderType LeaderType;
	public EntityId OwnerRaceId;
}
