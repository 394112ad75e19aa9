namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// A command payload that carries only an id, written as {"Id": ...}.
/// </summary>
public sealed record IdPayload<T>(T Id);
