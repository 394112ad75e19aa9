/*
 * Records, for one tick, how many missiles of one salvo a single point-defence weapon on a
 * defending ship destroyed.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Private per-tick report: a point-defence weapon engagement result.</summary>
[ModComponent("torlavan4x.core.point_defense_engagement_report")]
internal struct PointDefenseEngagementReport : IComponent
{
    public EntityId DefenderShipEntityId;
    public EntityId SalvoEntityId;
    public EntityId WeaponEntityId;
    public int MissilesDestroyed;
}
