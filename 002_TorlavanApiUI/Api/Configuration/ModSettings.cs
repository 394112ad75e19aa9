namespace Torlavan.Api.Configuration;

/// <summary>
/// Per-mod settings objects: the types marked with <see cref="ModSettingsAttribute"/>, stored as JSON.
/// </summary>
public interface IModSettingsService
{
    bool TryGetSettingsType(string modId, out Type? settingsType);

    T GetSettings<T>(string modId) where T : class, new();

    object GetSettings(string modId, Type settingsType);

    void SaveSettings(string modId);

    void ResetToDefaults(string modId);

    /// <summary>
    /// Sets the property at <paramref name="propertyPath"/> from a UI value, checking its
    /// <see cref="RangeAttribute"/>; false with <paramref name="error"/> when refused.
    /// </summary>
    bool TrySetFromUi(string modId, Type settingsType, string propertyPath, object? rawValue, out string? error);
}

/// <summary>
/// Marks a class as the settings of the mod with this id.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class ModSettingsAttribute : Attribute
{
    public ModSettingsAttribute(string modId) => ModId = modId;

    public string ModId { get; }
}

/// <summary>
/// Shows a settings property in the settings UI under this name.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class SettingAttribute : Attribute
{
    public SettingAttribute(string displayName) => DisplayName = displayName;

    public string DisplayName { get; }

    public string? Description { get; set; }
}

/// <summary>
/// The category a setting is listed under within its group.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class CategoryAttribute : Attribute
{
    public CategoryAttribute(string name) => Name = name;

    public string Name { get; }
}

/// <summary>
/// The group (section) a setting is listed in.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class SettingGroupAttribute : Attribute
{
    public SettingGroupAttribute(string name) => Name = name;

    public string Name { get; }
}

/// <summary>
/// The allowed range of a numeric setting and the step of its slider.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class RangeAttribute : Attribute
{
    public RangeAttribute(double min, double max)
    {
        Min = min;
        Max = max;
    }

    public double Min { get; }

    public double Max { get; }

    public double Step { get; set; } = 1;
}
