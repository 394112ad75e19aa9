/*
 * Event value carrying a UI command with its connection, player and optional payload.
 */
namespace Torlavan.Api.Events
{
    public readonly record struct UiCommandEvent(
        string ConnectionId,
        string PlayerId,
        string Command,
        object? Payload
    );
}
