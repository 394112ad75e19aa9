/*
 * Record struct pairing a system id with its name and colony count.
 */
namespace Torlavan4X.Core.Features.Ship;

internal record struct ReachableSystemEntry
{
    public long SystemId;
    public string Name;
    public int ColonyCount;
}
