/*
 * Feature with empty enable and disable hooks; enabling it changes nothing.
 */
using Torlavan.Api;
using Torlavan.Engine.Assets;

namespace Torlavan.Engine.Features
{
    public class ContentLoadingFeature : IFeature
    {
        public void OnEnable(IFeatureContext context)
        {
        }

        public void OnDisable() { }
    }
}
