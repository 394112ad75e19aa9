/*
 * Carries the event type, background and text colors, a custom-colors flag and a visibility flag
 * for an event log color editing view.
 */
namespace Torlavan4X.Core.Features.EventLog;

internal sealed class EventLogColorPickerState
{
    public int EventTypeId { get; set; }
    public string EventTypeName { get; set; } = string.Empty;
    public string BackgroundColor { get; set; } = "#0b0d16";
    public string TextColor { get; set; } = "#e2e6f0";
    public bool HasCustomColors { get; set; }
    public bool IsVisible { get; set; }
}
