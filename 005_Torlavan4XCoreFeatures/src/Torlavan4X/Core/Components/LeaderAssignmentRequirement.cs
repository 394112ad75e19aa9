namespace Torlavan4X.Core.Components;

/// <summary>
/// What a post asks of the leader who fills it. Rank levels count down in seniority, so MinRank is
/// the most junior rank level accepted and MaxRank the most senior; 0 turns either check off, as
/// does 0 for MinAdminRating.
/// </summary>
public struct LeaderAssignmentRequirement
{
    public LeaderType RequiredType;
    public int MinRank;
    public int MaxRank;
    public FixedString32 RequiredAbility;
    public int MinAdminRating;
    public bool RequiresSectorGovernor;

    /// <summary>
    /// No limits beyond the leader type, which is the first one (naval commander).
    /// </summary>
    public static LeaderAssignmentRequirement None => default;
}
