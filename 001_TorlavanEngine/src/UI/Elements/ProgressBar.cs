using System.Linq;

namespace Torlavan.Engine.UI.Elements
{
    /// <summary>
    /// A visual progress indicator that shows the completion status of an operation.
    /// Supports both determinate (specific percentage) and indeterminate (unknown completion time) modes.
    /// </summary>
    /// <example>
    /// <![CDATA[
    /// <ProgressBar Value="75" Maximum="100" Variant="Success" ShowLabel="true" />
    /// <ProgressBar IsIndeterminate="true" AriaLabel="Loading data..." />
    /// ]]>
    /// </example>
    public class ProgressBar : UiElement
    {
        /// <summary>
        /// Gets or sets the current progress value.
        /// </summary>
        /// <value>
        /// The current progress value, ranging from <see cref="Minimum"/> to <see cref="Maximum"/>.
        /// </value>
        public float Value { get; set; }

        /// <summary>
        /// Gets or sets the maximum progress value.
        /// </summary>
        /// <value>
        /// The maximum progress value.
        /// Default is 100, representing 100% completion.
        /// </value>
        public float Maximum { get; set; } = 100f;

        /// <summary>
        /// Gets or sets the minimum progress value.
        /// </summary>
        /// <value>
        /// The minimum progress value (typically 0).
        /// </value>
        public float Minimum { get; set; }

        /// <summary>
        /// Gets or sets the visual style variant of the progress bar.
        /// </summary>
        public string Variant { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display the progress percentage as text.
        /// </summary>
        /// <value>
        /// True to show a numeric percentage label; otherwise, false.
        /// </value>
        public bool ShowLabel { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to use a compact (thinner) visual style.
        /// </summary>
        public bool IsCompact { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the progress bar shows indeterminate (infinite) progress.
        /// </summary>
        public bool IsIndeterminate { get; set; }

        /// <summary>
        /// Gets or sets the accessibility label for screen readers.
        /// </summary>
        public string AriaLabel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the progress bar is paused.
        /// </summary>
        public bool IsPaused { get; set; }
    }
}
