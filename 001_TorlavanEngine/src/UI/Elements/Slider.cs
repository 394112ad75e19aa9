namespace Torlavan.Engine.UI.Elements
{
    /// <summary>
    /// A draggable slider control that allows users to select a numeric value within a specified range.
    /// </summary>
    public class Slider : UiElement
    {
        /// <summary>
        /// Gets or sets the current numeric value of the slider.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Gets or sets the minimum allowed value of the slider.
        /// Default value is 0.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed value of the slider.
        /// Default value is 100.
        /// </summary>
        public double Max { get; set; } = 100;

        /// <summary>
        /// Gets or sets the step increment between allowed slider values.
        /// Default value is 1.
        /// </summary>
        public double Step { get; set; } = 1;

        /// <summary>
        /// Gets or sets a value indicating whether the slider can be interacted with.
        /// Default value is true.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the current slider value should be displayed to the user.
        /// Default value is true.
        /// </summary>
        public bool ShowValue { get; set; } = true;
    }
}
