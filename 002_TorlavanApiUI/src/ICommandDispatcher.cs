namespace Torlavan.Api.UI;

/// <summary>
/// Routes UI commands by id to the handler registered for them; the handler gets the command's
/// context and its payload.
/// </summary>
public interface ICommandDispatcher
{
    void Register(string commandId, Action<CommandContext, object?> handler);

    void Unregister(string commandId);
}
