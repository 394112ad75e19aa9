using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Terraforming.Systems;

/// <summary>
/// Payload for terraforming commands: which gas, whether the command adds or removes
/// it, and the target atmosphere level.
///
/// <para><see cref="None"/> is the immutable "nothing to do" sentinel
/// (<c>GasId == 0</c>).</para>
/// </summary>
/// <param name="GasId">Reference id of the gas being changed (0 for the <see cref="None"/> sentinel).</param>
/// <param name="Mode">How the command changes the gas.</param>
/// <param name="TargetAtmLevel">Target atmosphere level; 0 when not used.</param>
internal readonly record struct TerraformSelection(int GasId, TerraformMode Mode, double TargetAtmLevel)
{
    /// <summary>"Nothing to do" sentinel.</summary>
    public static TerraformSelection None => new(GasId: 0, Mode: TerraformMode.Add, TargetAtmLevel: 0);
}
