namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Collects select options in order. An option added with makeDefault goes first, so it is the one
/// a select shows when no value is set.
/// </summary>
public sealed class SelectOptionBuilder
{
    private readonly List<SelectOptionDefinition> _options;

    public SelectOptionBuilder()
    {
        _options = new List<SelectOptionDefinition>();
    }

    public SelectOptionBuilder(int capacity)
    {
        _options = new List<SelectOptionDefinition>(capacity);
    }

    public SelectOptionBuilder Add(string label, object? value, string? status = null, bool makeDefault = false)
    {
        var option = new SelectOptionDefinition { Label = label, Value = value, Status = status };
        if (makeDefault)
        {
            _options.Insert(0, option);
        }
        else
        {
            _options.Add(option);
        }

        return this;
    }

    /// <summary>
    /// Returns a new list each call, so later Adds do not change lists already built.
    /// </summary>
    public List<SelectOptionDefinition> Build() => new(_options);
}
