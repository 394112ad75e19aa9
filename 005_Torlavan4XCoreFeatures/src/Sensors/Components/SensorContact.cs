using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Sensors.Enums;

namespace Torlavan4X.Core.Features.Sensors.Components;

/// <summary>
/// ECS component attached to contact entities. Represents one sensor detection contact visible to a faction.
/// </summary>
[ModComponent("torlavan4x.core.sensor_contact")]
public struct SensorContact : IComponent
{
    // Identity
    public int ContactId;
    /// <summary>
    /// These ids are raw longs rather than EntityId values.
    /// </summary>
    public long SystemId;
    public long DetectingFactionId;
    public long ContactFactionId;

    // Detection
    public ContactMethod ContactMethod;
    public ContactType ContactType;
    public float Signature;
    public double PositionX;
    public double PositionY;
    /// <summary>
    /// Position before the current update. Paired with PositionX/Y, it gives the movement between
    /// updates.
    /// </summary>
    public double PreviousPositionX;
    public double PreviousPositionY;
    public int Speed;
    public int Resolution;
    public float ContinualContactTime;
    /// <summary>
    /// Times are doubles in sim time, like the other game-time fields.
    /// </summary>
    public double CreationTime;
    public double LastUpdateTime;
    public double ReestablishedTime;

    // Lookup
    public long TargetEntityId;
}
