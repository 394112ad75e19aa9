namespace Torlavan.Api;

/// <summary>
/// In-process publish/subscribe of struct events, keyed by event type.
/// </summary>
public interface IEventBus
{
    void Publish<T>(T eventData) where T : struct;

    void Subscribe<T>(Action<T> handler) where T : struct;

    void Unsubscribe<T>(Action<T> handler) where T : struct;
}
