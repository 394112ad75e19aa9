namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Leader bonus type ids that a colony's leader lends to ground combat on that colony; the same ids
/// that leader ability progression raises for ground commanders.
/// </summary>
internal static class GroundLeaderBonusCategory
{
    public const int Offence = 30;
    public const int Defence = 10;
    /// <summary>
    /// The ground training bonus, which sets how well formations hold their morale.
    /// </summary>
    public const int Morale = 12;
}
