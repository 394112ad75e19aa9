/*
 * Defines the static column catalogue, value formatters, sort keys and payload parsers that the
 * system viewer uses to build and react to its celestial body grid. Each formatter reads one
 * environment or orbit component from an entity and returns "--" when that component is absent.
 * The numeric formatters also return "--" when the value is non-positive, which hides zero values.
 * The payload helpers take the loosely shaped JSON that grid events deliver and pull out ids,
 * strings, string lists and booleans, trying several property spellings in turn.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Each entry pairs a string key with a required gravity and atmosphere value: three entries
    /// use 10,000,000 and 1.0, and the other eight use 8,000,000 and 0.9.
    /// </summary>
    private static readonly (string Name, double RequiredGravity, double RequiredAtmosphere)[] HomeworldPresets =
    [
        ("p4x.duranium", 10_000_000.0, 1.0),
        ("p4x.neutronium", 8_000_000.0, 0.9),
        ("p4x.corbomite", 8_000_000.0, 0.9),
        ("p4x.tritanium", 8_000_000.0, 0.9),
        ("p4x.boronide", 8_000_000.0, 0.9),
        ("p4x.mercassium", 8_000_000.0, 0.9),
        ("p4x.vendarite", 8_000_000.0, 0.9),
        ("p4x.sorium", 10_000_000.0, 1.0),
        ("p4x.uridium", 8_000_000.0, 0.9),
        ("p4x.corundium", 10_000_000.0, 1.0),
        ("p4x.gallicite", 8_000_000.0, 0.9)
    ];

    /// <summary>
    /// Holds exactly the four GroupKey values that appear in AllBodyColumns.
    /// </summary>
    private static readonly string[] ColumnGroupOrder =
    [
        "identity",
        "environment",
        "orbital",
        "physical"
    ];

    /// <summary>
    /// Entries are not sorted by group (Max Pop and the later orbital columns follow physical
    /// ones), so anything that groups columns must match on GroupKey rather than rely on array
    /// position. Width is empty for every column, and numeric columns pass "Right" while text
    /// columns leave Align null.
    /// </summary>
    private static readonly BodyGridColumnSpec[] AllBodyColumns =
    [
        new("identity", "Name", "name", ""),
        new("identity", "Type", "body_type", ""),
        new("identity", "Status", "status", ""),
        new("environment", "Colony Cost", "colony_cost", "", "Right"),
        new("environment", "Population", "population", "", "Right"),
        new("environment", "Terrain", "terrain", ""),
        new("environment", "Hydro", "hydrosphere", "", "Right"),
        new("environment", "Atmosphere", "atmosphere", "", "Right"),
        new("environment", "Pressure", "pressure", "", "Right"),
        new("environment", "Temp", "temperature", "", "Right"),
        new("environment", "Gravity", "gravity", "", "Right"),
        new("orbital", "Distance", "distance", "", "Right"),
        new("physical", "Diameter", "diameter", "", "Right"),
        new("physical", "Tidal Lock", "tidal_lock", ""),
        new("environment", "Max Pop", "max_pop", "", "Right"),
        new("orbital", "Perihelion", "perihelion", "", "Right"),
        new("orbital", "Aphelion", "aphelion", "", "Right"),
        new("orbital", "Eccentric", "eccentric", "", "Right"),
        new("orbital", "Inclination", "inclination", "", "Right"),
        new("orbital", "Orbital Period", "orbital_period", "", "Right"),
        new("physical", "Tectonics", "tectonics", ""),
        new("physical", "Mag Field", "mag_field", "", "Right"),
        new("physical", "HGH Factor", "hgh_factor", "", "Right"),
        new("physical", "AGH Factor", "agh_factor", "", "Right"),
        new("physical", "Albedo", "albedo", "", "Right"),
        new("physical", "Day", "day_length", "", "Right"),
        new("physical", "Mass", "mass", "", "Right"),
        new("physical", "Density", "density", "", "Right"),
        new("physical", "Esc Velocity", "escape_velocity", "", "Right"),
        new("physical", "Axial Tilt", "axial_tilt", "", "Right"),
        new("physical", "Base Temp", "base_temp", "", "Right"),
        new("physical", "Radiation", "radiation", "", "Right"),
        new("physical", "Dust", "dust", "", "Right"),
        new("orbital", "LG Time (Y)", "lg_time", "", "Right")
    ];

    private static string FormatTectonics(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var activity = entity.Get<BodyEnvironmentComponent>().TectonicActivity;

        // Only codes 2 to 6 get a label; 0, 1 and any other value show "--". For example, 4 shows
        // "Plate Tectonics".
        return activity switch
        {
            0 => "--",
            1 => "--",
            2 => "Hot Spot",
            3 => "Plastic",
            4 => "Plate Tectonics",
            5 => "Platelet Tectonics",
            6 => "Extreme",
            _ => "--"
        };
    }

    private static string FormatMagneticField(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var value = entity.Get<BodyEnvironmentComponent>().MagneticField;
        // A field of zero or below shows "--" rather than "0.00". The invariant culture keeps a
        // period as the decimal separator whatever the user's locale, so 1.234 shows "1.23".
        return value <= 0.0
            ? "--"
            : value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatDayLength(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var hours = entity.Get<BodyEnvironmentComponent>().DayLengthHours;
        if (hours <= 0.0)
        {
            return "--";
        }

        // The unit steps up as the value grows: 10 h shows "10.0 h", 36 h becomes 1.5 days and
        // shows "1.5 d", and 9000 h is 375 days, which shows "1.0 yr". This year is 365 days,
        // unlike the 365.25 days FormatLgTime uses.
        if (hours < 24.0)
        {
            return $"{hours.ToString("0.0", CultureInfo.InvariantCulture)} h";
        }

        var days = hours / 24.0;
        if (days < 365.0)
        {
            return $"{days.ToString("0.0", CultureInfo.InvariantCulture)} d";
        }

        var years = days / 365.0;
        return $"{years.ToString("0.0", CultureInfo.InvariantCulture)} yr";
    }

    private static string FormatAxialTilt(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var value = entity.Get<BodyEnvironmentComponent>().AxialTilt;
        return value <= 0.0
            ? "--"
            : value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatBaseTemp(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var kelvin = entity.Get<BodyEnvironmentComponent>().BaseTemperature;
        if (kelvin <= 0.0)
        {
            return "--";
        }

        // Stored as Kelvin and shown in Celsius to one decimal place, so 288.15 K is passed on as
        // 15.0.
        return $"{FormatHelper.FormatDecimal(kelvin - 273.15, 1)}°C";
    }

    private static string FormatLgTime(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
        {
            return "--";
        }

        var periodSeconds = entity.Get<OrbitComponent>().OrbitalPeriod;
        if (periodSeconds <= 0.0)
        {
            return "--";
        }

        // A 365.25-day year is 31,557,600 seconds.
        const double secondsPerYear = 365.25 * 24 * 60 * 60;
        var years = periodSeconds / secondsPerYear;
        // Periods under 0.01 years (about 3.65 days) get four decimals so they don't round to
        // 0.00; for example, 86,400 s is about 0.0027 years.
        return years < 0.01
            ? years.ToString("0.0000", CultureInfo.InvariantCulture)
            : years.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatTerrain(IEntityRef entity, CelestialBodyComponent body)
    {
        // These body types show "--" even if they carry environment data.
        if (body.Type is CelestialType.GasGiant or CelestialType.Superjovian or CelestialType.Asteroid or CelestialType.Comet)
        {
            return "--";
        }

        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var environment = entity.Get<BodyEnvironmentComponent>();
        // A DominantTerrain of 0 or below skips the registry lookup and shows "Barren".
        if (environment.DominantTerrain > 0)
        {
            return GroundCombatDataRegistry.GetTerrainType(environment.DominantTerrain).Name;
        }

        return "Barren";
    }

    private static double ResolveDiameterInKm(IEntityRef entity)
    {
        // DimensionsComponent takes priority; the radius-based value is only a fallback. Negative
        // inputs are clamped to 0, and an entity with neither component also yields 0.
        if (entity.Has<DimensionsComponent>())
        {
            return Math.Max(0.0, entity.Get<DimensionsComponent>().DiameterInKm);
        }

        if (entity.Has<CelestialBodyComponent>())
        {
            return Math.Max(0.0, entity.Get<CelestialBodyComponent>().Radius * 2.0);
        }

        return 0.0;
    }

    private static int ResolveSortTier(CelestialType type)
    {
        // A lower tier sorts first: stars, then planets, gas giants, superjovians, moons,
        // asteroids and comets. Any other type gets tier 7 and sorts last.
        return type switch
        {
            CelestialType.Star => 0,
            CelestialType.Planet => 1,
            CelestialType.GasGiant => 2,
            CelestialType.Superjovian => 3,
            CelestialType.Moon => 4,
            CelestialType.Asteroid => 5,
            CelestialType.Comet => 6,
            _ => 7
        };
    }

    private static double ResolveSortDistance(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
        {
            return 0.0;
        }

        var orbit = entity.Get<OrbitComponent>();
        // When DistanceInKm is set, the distance is scaled to millions of km (150,000,000 km
        // becomes 150); otherwise it is used as stored. Bodies without an orbit sort at 0.
        return orbit.DistanceInKm
            ? orbit.Distance / 1_000_000.0
            : orbit.Distance;
    }

    private static EntityId ParseBodyIdFromPayload(object? payload)
    {
        // A payload the parser cannot read yields EntityId.Invalid instead of null.
        return UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
    }


    private sealed partial record BodyRowModel(
        EntityId BodyId,
        string Name,
        Dictionary<string, object?> Row,
        bool HasVisibleMinerals,
        CelestialType BodyType,
        int SortTier,
        double SortDistance);

    /// <summary>
    /// Carries a jump point survey state together with the entity it was read from, so both travel
    /// as one value.
    /// </summary>
    private struct JpSurveyStateRef
    {
        public readonly IEntityRef Entity;
        public readonly Torlavan4X.Core.Features.Survey.Components.JumpPointSurveyState State;

        public JpSurveyStateRef(
            IEntityRef entity,
            Torlavan4X.Core.Features.Survey.Components.JumpPointSurveyState state)
        {
            Entity = entity;
            State = state;
        }
    }

    private static bool TryParseEntityId(JsonElement json, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        if (json.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // The || chain stops at the first property name that exists. If "entityId" is present but
        // is not a positive integer, "id" is never tried, and control falls through to the dataId
        // check.
        if (json.TryGetProperty("entityId", out var idElement) ||
            json.TryGetProperty("EntityId", out idElement) ||
            json.TryGetProperty("id", out idElement) ||
            json.TryGetProperty("Id", out idElement))
        {
            if (idElement.ValueKind == JsonValueKind.Number &&
                idElement.TryGetInt64(out var numericId) &&
                numericId > 0)
            {
                // The second constructor argument is always 0, the same form that
                // NormalizeEntityId produces.
                entityId = new EntityId(numericId, 0);
                return true;
            }
        }

        if (json.TryGetProperty("dataId", out var dataIdElement) ||
            json.TryGetProperty("DataId", out dataIdElement))
        {
            // A nested dataId object is parsed by recursion, so {"dataId":{"id":7}} yields id 7.
            if (dataIdElement.ValueKind == JsonValueKind.Object && TryParseEntityId(dataIdElement, out entityId))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryGetNestedProperty(JsonElement json, string propertyName, out JsonElement property)
    {
        return UiPayloadParser.TryGetProperty(json, propertyName, out property);
    }

    private static string? TryGetPayloadString(object? payload, params string[] propertyNames)
    {
        // A bare JSON string is returned as is. For an object, the first listed name whose value
        // is a string wins.
        if (payload is JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.String)
            {
                return json.GetString();
            }

            if (json.ValueKind == JsonValueKind.Object)
            {
                foreach (var propertyName in propertyNames)
                {
                    if (json.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
                    {
                        return property.GetString();
                    }
                }
            }
        }

        // Anything else falls back to ToString(); for a JsonElement object that is its raw JSON
        // text. A null payload gives null.
        return payload?.ToString();
    }

    private static List<string> TryGetPayloadStringArray(object? payload, params string[] propertyNames)
    {
        if (payload is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            foreach (var propertyName in propertyNames)
            {
                // Only the first listed property holding an array is used. Non-string and blank
                // elements are dropped and the rest are trimmed and lower-cased, so [" Foo ", 3,
                // ""] gives ["foo"]. No match gives an empty list.
                if (json.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array)
                {
                    var result = new List<string>();
                    foreach (var element in value.EnumerateArray())
                    {
                        if (element.ValueKind == JsonValueKind.String)
                        {
                            var parsed = element.GetString();
                            if (!string.IsNullOrWhiteSpace(parsed))
                            {
                                result.Add(parsed.Trim().ToLowerInvariant());
                            }
                        }
                    }

                    return result;
                }
            }
        }

        return [];
    }

    private static bool? TryGetPayloadBool(object? payload, params string[] propertyNames)
    {
        if (payload is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            foreach (var propertyName in propertyNames)
            {
                // A property holding anything other than a JSON boolean or a parsable string moves
                // on to the next name. bool.TryParse ignores case, so "True" and "true" both
                // count.
                if (json.TryGetProperty(propertyName, out var value))
                {
                    if (value.ValueKind == JsonValueKind.True)
                    {
                        return true;
                    }

                    if (value.ValueKind == JsonValueKind.False)
                    {
                        return false;
                    }

                    if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsedBool))
                    {
                        return parsedBool;
                    }
                }
            }
        }

        // Null means no listed property held a usable boolean, which callers can tell apart from
        // an explicit false.
        return null;
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Invalid stays Invalid; any other id keeps its Id and has its second part reset to 0, so
        // ids from different sources compare equal.
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Align defaults to null, which the catalogue uses for left-aligned text columns.
    /// </summary>
    private readonly record struct BodyGridColumnSpec(
        string GroupKey,
        string Header,
        string Field,
        string Width,
        string? Align = null);

    /// <summary>
    /// Holds per-category tallies of a parent's child bodies, plus counts of habitable and
    /// near-habitable ones.
    /// </summary>
    private record struct ChildCounts(
        int Planets,
        int Moons,
        int Asteroids,
        int Comets,
        int Habitable,
        int NearHabitable);
}
