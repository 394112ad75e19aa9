using Torlavan.Api.Data;

namespace Torlavan.Api.UI;

/// <summary>
/// What an anchor contribution's widget factory may read while a layout is resolved. ConnectionId
/// is null when the layout is not rendered for one session.
/// </summary>
public interface IAnchorRenderContext
{
    IWorld World { get; }
    IGameRegistry Registry { get; }
    string? ConnectionId { get; }
}
