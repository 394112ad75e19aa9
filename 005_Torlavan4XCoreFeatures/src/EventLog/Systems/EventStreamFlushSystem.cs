using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.EventLog.Systems;

/// <summary>
/// Flushes the pending event buffer to all open event stream connections.
/// Runs in PostUpdate so all events from Update are flushed together.
/// The subscriber delegates to EventLogFeature.FlushPendingEvents() which does
/// the real streaming work.
/// </summary>
[ModSystem(SystemGroup.Update)]
[RunPhase(SystemRunPhase.PostUpdate)]
[RunOrder(9000)]
public sealed class EventStreamFlushSystem : ISystem
{
    /// <summary>
    /// Runs late in PostUpdate (order 9000) so events raised during Update are sent in one batch
    /// per frame.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        EventLogFeature.FlushPendingEvents();
    }
}
