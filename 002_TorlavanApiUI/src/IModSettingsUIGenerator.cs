using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api.UI;

/// <summary>
/// Builds the settings screen of a mod from the settings attributes of its settings type. Returns
/// null when the type has no settings to show.
/// </summary>
public interface IModSettingsUIGenerator
{
    WidgetDefinition? Generate(string modId, Type settingsType, object settingsInstance);
}
