using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Private per-tick report written the first time a salvo is taken as an intercept target.
/// </summary>
[ModComponent("torlavan4x.core.salvo_intercepted_report")]
internal struct SalvoInterceptedReport : IComponent
{
    /// <summary>
    /// This records where the salvo was and who launched it at the moment it was first taken as an
    /// intercept target.
    /// </summary>
    public EntityId LaunchShipEntityId;
    public long LaunchRaceEntityId;
    public EntityId OrdnanceDesignEntityId;
    public EntityId TargetEntityId;
    /// <summary>
    /// The race and system ids are raw longs, matching the ids kept in MissileSalvo.
    /// </summary>
    public long SystemEntityId;
    public double PositionX;
    public double PositionY;
}
