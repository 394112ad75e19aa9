/*
 * Builds the list of titled sections and fields for a property grid through chained calls. Section
 * opens a new section that later Field calls append to, and Field opens an untitled section if
 * none is open yet. HideSection marks the most recently opened section invisible, and Build
 * returns the list built so far.
 */
using Torlavan.Api.UI.Serialization;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Shared.UI;

public sealed class PropertyGridBuilder
{
    /// <summary>
    /// Points at the last section added; both Field and HideSection act on it.
    /// </summary>
    private PropertySection? _currentSection;
    private readonly List<PropertySection> _sections = new List<PropertySection>();

    public static PropertyGridBuilder Create() => new PropertyGridBuilder();

    public PropertyGridBuilder Section(string? title = null)
    {
        _currentSection = new PropertySection { Title = title, Fields = new List<PropertyField>() };
        _sections.Add(_currentSection);
        return this;
    }

    /// <summary>
    /// Each optional parameter is copied directly onto the new PropertyField, and fields keep the
    /// order in which they are added.
    /// </summary>
    public PropertyGridBuilder Field(string label, string value = "", string? valueStyle = null, string? hint = null, bool? boolValue = null, bool isIndented = false, bool isWrapped = false, string? mineralId = null, string? tooltip = null, bool isVisible = true, bool inherit = false, bool mono = false, bool readOnly = false)
    {
        if (_currentSection == null)
        {
            Section(null);
        }

        _currentSection!.Fields.Add(new PropertyField
        {
            Label = label,
            Value = value,
            ValueStyle = valueStyle,
            Hint = hint,
            BoolValue = boolValue,
            IsIndented = isIndented,
            IsWrapped = isWrapped,
            MineralId = mineralId,
            Tooltip = tooltip,
            IsVisible = isVisible,
            Inherit = inherit,
            IsMono = mono,
            IsReadOnly = readOnly
        });
        return this;
    }

    public PropertyGridBuilder HideSection()
    {
        // Does nothing if called before any section exists.
        if (_currentSection != null) _currentSection.IsVisible = false;
        return this;
    }

    /// <summary>
    /// Returns the builder's own list rather than a copy, so any Section or Field calls made
    /// afterwards also change the list that was returned.
    /// </summary>
    public List<PropertySection> Build() => _sections;
}
