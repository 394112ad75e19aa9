/*
 * Pairs a feature context with a command context so class-design commands can reach their
 * connection's session state and reload the class-design UI.
 */
using Torlavan.Api;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

internal readonly record struct ClassDesignCommandRuntime(
    IFeatureContext FeatureContext,
    CommandContext CommandContext)
{
    internal string ConnectionId => CommandContext.ConnectionId;

    /// <summary>
    /// Looked up on every access rather than stored in the struct.
    /// </summary>
    internal ClassDesignSessionState State => ClassDesignUiFeature.GetOrCreateSessionState(ConnectionId);

    /// <summary>
    /// Does nothing when ClassDesignUiFeature.Ui is null.
    /// </summary>
    internal void Reload(NavMode mode = NavMode.Replace)
        => ClassDesignUiFeature.Ui?.ReloadClassDesign(FeatureContext, ConnectionId, mode);
}
