/*
 * Immutable result pairing a count of updated peers with an optional error message.
 */
namespace Torlavan4X.Core.Features.SystemView
{
    /// <summary>
    /// As a readonly record struct, two results are equal when both values match.
    /// </summary>
    public readonly record struct AssignResult(int PeersUpdated, string? Error);
}
