using Torlavan.Api;

namespace Torlavan4X.Core.Components;

/// <summary>
/// Where a star system sits on the galaxy map: its GalacticPositionComponent, or its position in
/// space when it has none.
/// </summary>
public static class GalacticPosition
{
    /// <summary>
    /// (0, 0) for a missing entity or one with neither component.
    /// </summary>
    public static (double X, double Y) Get(IEntityRef? entity)
    {
        if (entity is null)
            return (0, 0);

        if (entity.Has<GalacticPositionComponent>())
        {
            var galactic = entity.Get<GalacticPositionComponent>();
            return (galactic.X, galactic.Y);
        }

        if (entity.Has<PositionComponent>())
        {
            var position = entity.Get<PositionComponent>();
            return (position.X, position.Y);
        }

        return (0, 0);
    }
}
