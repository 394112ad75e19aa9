namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Ids of the ground unit capabilities that ground combat checks (GroundUnitCapability.CapabilityType,
/// the ids of the capability table in ground_combat_data.json).
/// </summary>
internal static class GroundCapabilityIndex
{
    public const int HighGravity = 2;
    public const int LowGravity = 3;
    public const int ExtremeTemperature = 4;
    public const int Mountain = 5;
    public const int Jungle = 6;
    public const int Desert = 7;
    public const int ExtremePressure = 8;
    public const int Rift = 9;
}
