/*
 * Immutable records for sensor input and output: DetectionTarget holds one contact's identity, its
 * current and previous position, speed, signatures and jammer and transponder state, and
 * DetectionResult holds the contact method, signature, resolution and entry coordinates. Each
 * constructor copies every argument into a get-only property, so a value never changes after it is
 * created.
 */
using Torlavan4X.Core.Features.Sensors.Enums;

namespace Torlavan4X.Core.Features.Sensors.Systems;

internal readonly struct DetectionTarget
{
    public DetectionTarget(
        long targetEntityId,
        long systemId,
        long factionId,
        ContactType contactType,
        double positionX,
        double positionY,
        double previousPositionX,
        double previousPositionY,
        int speed,
        float crossSection,
        float thermalSignature,
        float emSignature,
        int jammerStrength,
        bool jammerActive,
        bool transponderActive)
    {
        TargetEntityId = targetEntityId;
        SystemId = systemId;
        FactionId = factionId;
        ContactType = contactType;
        PositionX = positionX;
        PositionY = positionY;
        PreviousPositionX = previousPositionX;
        PreviousPositionY = previousPositionY;
        Speed = speed;
        CrossSection = crossSection;
        ThermalSignature = thermalSignature;
        EmSignature = emSignature;
        JammerStrength = jammerStrength;
        JammerActive = jammerActive;
        TransponderActive = transponderActive;
    }

    public long TargetEntityId { get; }
    public long SystemId { get; }
    public long FactionId { get; }
    public ContactType ContactType { get; }
    public double PositionX { get; }
    public double PositionY { get; }
    /// <summary>
    /// The previous and current positions have the same shape as the start and end points of the
    /// straight path that DetectionSupport.TryFindEarliestContact tests against a sensor's range.
    /// </summary>
    public double PreviousPositionX { get; }
    public double PreviousPositionY { get; }
    public int Speed { get; }
    public float CrossSection { get; }
    public float ThermalSignature { get; }
    public float EmSignature { get; }
    /// <summary>
    /// DetectionSupport.CalculateActiveRange counts a jammer only when the jammer flag is set and
    /// its strength exceeds the sensor's ECCM level. For example, strength 3 against level 1 scales
    /// the range by 0.75² = 0.5625.
    /// </summary>
    public int JammerStrength { get; }
    public bool JammerActive { get; }
    public bool TransponderActive { get; }
}

internal readonly struct DetectionResult
{
    public DetectionResult(ContactMethod method, float signature, int resolution, double entryX, double entryY)
    {
        Method = method;
        Signature = signature;
        Resolution = resolution;
        EntryX = entryX;
        EntryY = entryY;
    }

    public ContactMethod Method { get; }
    public float Signature { get; }
    public int Resolution { get; }
    public double EntryX { get; }
    public double EntryY { get; }
}
