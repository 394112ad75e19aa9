namespace Torlavan4X.Core.Features.Orbital.Data;

/// <summary>
/// The speed a time estimate assumes. DropoutSpeed is the speed a fleet comes out of a jump at,
/// its maximum speed, which is what the transit gives it back.
/// </summary>
public enum DropoutSpeedMode
{
    DropoutSpeed
}
