using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.ReadModels;

/// <summary>
/// Lightweight DTO for a weapon mounted on a ship.
/// </summary>
internal sealed record WeaponInfo(
    EntityId EntityId,
    string DesignName,
    int Index,
    FireControlType FireControlType,
    EntityId AssignedFireControlId,
    double RechargeSeconds);
