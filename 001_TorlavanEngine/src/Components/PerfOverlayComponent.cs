/*
 * Component struct with an Enabled flag, three double frame-time fields and an overlay text
 * string.
 */
using Torlavan.Api;

namespace Torlavan.Engine.Components;

public struct PerfOverlayComponent : IComponent
{
    public bool Enabled;
    public double LastFrameMs;
    public double AvgFrameMs;
    public double MaxFrameMs;
    public string OverlayText;
}
