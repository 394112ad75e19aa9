/*
 * A colony's political status: the id of its status definition, accumulated status points and a
 * flag blocking status changes. CreateImperial starts at the ImperialStatusAuroraId definition
 * with zero points.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Colony.Components;

[ModComponent("torlavan4x.core.political_status")]
public struct PoliticalStatusComponent : IComponent
{
    public const int ImperialStatusAuroraId = 1;

    public int StatusDefId;
    public double StatusPoints;
    public bool NoStatusChange;

    public static PoliticalStatusComponent CreateImperial()
    {
        return new PoliticalStatusComponent
        {
            StatusDefId = ImperialStatusAuroraId,
            StatusPoints = 0.0,
            NoStatusChange = false
        };
    }
}
