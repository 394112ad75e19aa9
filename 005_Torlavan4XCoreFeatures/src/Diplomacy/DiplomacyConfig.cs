using System;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy
{
    /// <summary>
    /// Centralised, data-driven knobs for the diplomacy simulation: communication, point accumulation and thresholds.
    /// </summary>
    [Serializable]
    public class DiplomacyConfig
    {
        /// <summary>
        /// Communication strength settings.
        /// </summary>
        [JsonPropertyName("communication")]
        public CommunicationConfig Communication { get; set; } = new CommunicationConfig();

        /// <summary>
        /// Point accumulation settings.
        /// </summary>
        [JsonPropertyName("pointAccumulation")]
        public PointAccumulationConfig PointAccumulation { get; set; } = new PointAccumulationConfig();

        /// <summary>
        /// Threshold settings.
        /// </summary>
        [JsonPropertyName("thresholds")]
        public ThresholdConfig Thresholds { get; set; } = new ThresholdConfig();
    }
}
