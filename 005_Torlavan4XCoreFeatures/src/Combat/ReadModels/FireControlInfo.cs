using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.ReadModels;

/// <summary>
/// Lightweight DTO for a fire control assigned to a ship.
/// </summary>
internal sealed record FireControlInfo(
    EntityId EntityId,
    EntityId ComponentDesignEntityId,
    string DesignName,
    int Index,
    FireControlType FireControlType,
    EntityId TargetEntityId,
    bool OpenFire,
    int PointDefenceMode,
    int PointDefencePriority,
    int PdFireConcentration,
    double MinimumAmmRange);
