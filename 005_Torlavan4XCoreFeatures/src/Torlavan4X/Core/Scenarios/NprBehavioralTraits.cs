namespace Torlavan4X.Core.Scenarios;

/// <summary>
/// Computer-run species personality, each trait on a 1 to 5 scale.
/// </summary>
public struct NprBehavioralTraits
{
    public int Determination;   // 1-5: growth speed
    public int Diplomacy;       // 1-5: willingness to treat with humans
    public int Expansionism;    // 1-5: preference for far-flung systems
    public int Militancy;       // 1-5: combat doctrine
    public int Trade;           // 1-5: freighters, commercial colony creation
    public int Xenophobia;      // 1-5: general aggression with humans
}
