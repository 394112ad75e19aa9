/*
 * Holds a leader's promotion score and the years since the last promotion.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_promotion_score")]
public struct LeaderPromotionScoreComponent : IComponent
{
    public float Score;
    public int YearsSincePromotion;
}
