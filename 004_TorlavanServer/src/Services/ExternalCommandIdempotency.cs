using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Torlavan.Api.External.V1;

namespace Torlavan.Server.Services;

/// <summary>
/// Remembers the response to each (player, command id) so a retried external command is not run
/// twice: the retry gets the first response, marked cached.
/// </summary>
public sealed class ExternalCommandIdempotency
{
    private readonly ConcurrentDictionary<(string PlayerId, string CommandId), ExternalCommandResponse> _responses = new();

    public bool TryGet(string playerId, string commandId, [NotNullWhen(true)] out ExternalCommandResponse? response)
    {
        if (_responses.TryGetValue((playerId, commandId), out var first))
        {
            response = new ExternalCommandResponse
            {
                Ok = first.Ok,
                Result = first.Result,
                Code = first.Code,
                Error = first.Error,
                Cached = true,
            };
            return true;
        }

        response = null;
        return false;
    }

    /// <summary>Keeps the first response stored for the pair.</summary>
    public void Store(string playerId, string commandId, ExternalCommandResponse response)
        => _responses.TryAdd((playerId, commandId), response);
}
