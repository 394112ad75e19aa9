/*
 * Record struct holding a jump point's entity id plus its from and to system ids.
 */
namespace Torlavan4X.Core.Features.Ship;

using Torlavan.Api;

internal record struct TransitOrderData
{
    public EntityId JumpPointId;
    public long FromSystemId;
    public long ToSystemId;
}
