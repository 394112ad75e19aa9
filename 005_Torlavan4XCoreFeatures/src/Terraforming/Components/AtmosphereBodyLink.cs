using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Terraforming.Components;

// Links a per-body atmosphere entity back to the host body.
[ModComponent("torlavan4x.core.atmosphere_body_link")]
internal struct AtmosphereBodyLink : IComponent
{
    /// <summary>
    /// Entity id of the body that owns this atmosphere.
    /// </summary>
    public long BodyEntityId;
}
