/*
 * Holds one shipyard work order as a mod component. It records the yard, colony and race it
 * belongs to, the task kind, the ship, class, refit class, fleet and admin involved, and BP
 * completed against the total. The parameterless constructor starts it as an unpaused construction
 * task with zero BP, no flags set, priority zero and every entity reference Invalid.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Shipyard.Components;

[ModComponent("torlavan4x.core.shipyard_task")]
public struct ShipyardTask : IComponent
{
    public EntityId ShipyardId;
    public EntityId ColonyId;
    public EntityId RaceId;

    public ShipyardTaskType TaskType;
    public EntityId ShipId;
    public EntityId ClassId;
    public EntityId RefitClassId;
    public EntityId FleetId;
    public EntityId AdminId;

    public double TotalBP;
    public double CompletedBP;
    public bool Paused;
    public bool UseComponents;
    public bool IsCommercial;
    public bool IsFreighter;

    public int Priority;

    public ShipyardTask()
    {
        TaskType = ShipyardTaskType.Construction;
        TotalBP = 0.0;
        CompletedBP = 0.0;
        Paused = false;
        UseComponents = false;
        IsCommercial = false;
        IsFreighter = false;
        Priority = 0;
        ShipyardId = EntityId.Invalid;
        ColonyId = EntityId.Invalid;
        RaceId = EntityId.Invalid;
        ShipId = EntityId.Invalid;
        ClassId = EntityId.Invalid;
        RefitClassId = EntityId.Invalid;
        FleetId = EntityId.Invalid;
        AdminId = EntityId.Invalid;
    }
}
