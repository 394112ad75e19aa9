using Torlavan.Api.UI;

namespace Torlavan.Engine.UI.Elements;

/// <summary>Inline alert / callout with one of four severity levels. Optionally rendered as a
/// toast or a full-width banner.</summary>
public class Alert : UiElement
{
    /// <summary>
    /// Severity is free text; the trailing comment lists the values it is expected to hold.
    /// </summary>
    public string Severity { get; set; } = "Info";      // Info, Success, Warning, Error
    public string Message { get; set; } = "";
    /// <summary>
    /// Dismissible unless turned off.
    /// </summary>
    public bool IsDismissible { get; set; } = true;

    /// <summary>Optional explicit title shown above the message.</summary>
    public string? Title { get; set; }

    /// <summary>Auto-dismiss after this many milliseconds. Null = sticky.</summary>
    public int? AutoCloseMs { get; set; }

    /// <summary>Optional action button — clicking it fires this command with <see cref="ActionPayload"/>.</summary>
    public string? ActionCommand { get; set; }
    /// <summary>
    /// ActionText is the caption of the action button. ActionPayload travels with ActionCommand.
    /// </summary>
    public string? ActionText { get; set; }
    public object? ActionPayload { get; set; }

    /// <summary>When set, rendered as a toast.</summary>
    public bool IsToast { get; set; }

    /// <summary>When set, rendered as a full-width banner.</summary>
    public bool IsBanner { get; set; }

    /// <summary>Optional leading icon.</summary>
    public Icon? Icon { get; set; }
}
