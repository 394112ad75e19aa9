namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>Kind of weapons a fire control directs.</summary>
public enum FireControlType : byte
{
    /// <summary>
    /// This is backed by a byte, so any new kind must fit in 0–255.
    /// </summary>
    Beam = 0,
    Missile = 1,
}
