namespace Torlavan4X.Core.Features.Orbital.Data;

/// <summary>
/// Ids of the actions a ship's movement resources queue.
/// </summary>
public static class ActionIds
{
    public const int Explore = 1;
    public const int Orbit = 2;
}

/// <summary>
/// How a queued action is ordered: Sequence actions run one after another, in their order index.
/// </summary>
public enum ActionOrderType
{
    Sequence
}
