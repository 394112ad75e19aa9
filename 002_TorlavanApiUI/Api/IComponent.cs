namespace Torlavan.Api;

/// <summary>
/// Marker for the component structs an entity holds.
/// </summary>
public interface IComponent
{
}
