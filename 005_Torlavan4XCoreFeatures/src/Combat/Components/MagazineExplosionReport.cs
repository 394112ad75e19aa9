using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Private per-tick report: magazine explosion report (BR p.350-352).</summary>
[ModComponent("torlavan4x.core.magazine_explosion_report")]
internal struct MagazineExplosionReport : IComponent
{
    /// <summary>
    /// The chain depth keeps the first explosion apart from the ships it set off, so one cascade
    /// can produce several reports.
    /// </summary>
    public EntityId ShipEntityId;     // The ship that exploded.

    /// <summary>Final strength of the catastrophic explosion.</summary>
    public double ExplosionStrength;

    /// <summary>Depth of chain-reaction recursion (0 for the ship's own explosion, 1, 2...).</summary>
    public int ChainDepth;
}
