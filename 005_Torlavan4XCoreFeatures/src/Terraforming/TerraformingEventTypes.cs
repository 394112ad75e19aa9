/*
 * Internal integer codes for two terraforming events, target reached and gas removed.
 */
namespace Torlavan4X.Core.Features.Terraforming;

internal static class TerraformingEventTypes
{
    public const int TargetReached = 77;
    public const int GasRemoved = 76;
}
