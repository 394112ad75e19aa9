/*
 * Builds survey sensor stats from the single tech in slot 0, whose parameter 1 gives the survey
 * points. Size, crew and htk are fixed constants. Build cost comes from a step table keyed on the
 * survey points and also serves as the uridium requirement. The category id decides whether the
 * points are reported as gravitational or geological.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations
{
    public sealed class SurveySensorCalculator : CalculatorBase
    {
        public const string CalculationId = "survey_sensor";
        private const string GeoCategoryId = "Core:SurveySensors";
        private const string GravCategoryId = "Core:SurveySensorsGrav";

        private const double SizeHs = 5.0;
        private const int Crew = 10;
        private const int Htk = 1;

        public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
        {
            var stats = new ComponentStats(new Dictionary<string, double>());

            int tech = GetTechHandle(input, 0);
            // A negative handle returns an empty stats set, so callers get no entries rather than
            // zeros.
            if (tech < 0)
                return stats;

            double surveyPoints = GetTechParam(registry, tech, 1, 0.0);
            double cost = ResolveBuildCost(surveyPoints);
            double devCost = CalculateDevelopmentCost(input, registry);

            // Only an exact ordinal match on the grav category picks the grav stat; every other
            // category falls back to geo.
            string strengthStatName = string.Equals(input.CategoryId, GravCategoryId, StringComparison.Ordinal)
                ? "grav_survey_points"
                : "geo_survey_points";

            stats.Set(strengthStatName, surveyPoints);
            stats.Set("survey_speed", surveyPoints);
            stats.Set("size_hs", SizeHs);
            stats.Set("size_tons", HsToTons(SizeHs));
            stats.Set("htk", Htk);
            stats.Set("cost", cost);
            stats.Set("crew", Crew);
            stats.Set("development_cost", devCost);
            stats.Set("mat_uridium", cost);

            return stats;
        }

        public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
        {
            // Mirrors the guard in Calculate, so a negative handle costs 0 instead of reaching the
            // base formula.
            if (GetTechHandle(input, 0) < 0)
                return 0.0;

            return base.CalculateDevelopmentCost(input, registry);
        }

        private static double ResolveBuildCost(double surveyPoints)
        {
            // Each bound is inclusive, so 1.0 costs 100 and 1.5 costs 150; anything above 3 costs
            // 300.
            if (surveyPoints <= 0.2)
                return 50.0;
            if (surveyPoints <= 1.0)
                return 100.0;
            if (surveyPoints <= 2.0)
                return 150.0;
            if (surveyPoints <= 3.0)
                return 200.0;

            return 300.0;
        }
    }
}
