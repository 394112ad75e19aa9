/*
 * Carries everything about one logged game event: the race, system, population, commander and
 * fleet it concerns, its category and position, beam attack geometry, timing, and display hints
 * such as toast action, notification level and default colours.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat;

namespace Torlavan4X.Core.Features.EventLog.Components;

public struct GameEventOccurred
{
    public int EventTypeId;
    public string Message;
    public EntityId RaceId;
    public EntityId SystemId;
    public EntityId PopulationId;
    public EntityId CommanderId;
    public EntityId FleetId;
    public EventCategory Category;
    public double X;
    public double Y;
    public double AttackerX;
    public double AttackerY;
    public double RangeKm;
    public BeamWeaponType WeaponType;
    public bool IsSmOnly;
    public double Timestamp;
    public string ToastAction;
    public bool Persistent;
    public string NotificationLevel;
    public string EventDescription;
    public string DefaultBgColor;
    public string DefaultFgColor;
}
