using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Resolves the player's capital body and system entity for the post-login Init System popup.
/// </summary>
internal static class IntroCapitalBodyResolver
{
    private const double KilometersPerAu = 1.496e+08;

    /// <summary>
    /// Resolves the player's primary capital body for the post-login Init System popup.
    /// </summary>
    /// <param name="world">The current world.</param>
    /// <param name="bodyEntityId">The resolved capital body entity id.</param>
    /// <param name="systemEntityId">The resolved owning system entity id.</param>
    /// <param name="bodyName">The resolved body name.</param>
    /// <param name="worldXAu">The capital body's X position in astronomical units.</param>
    /// <param name="worldYAu">The capital body's Y position in astronomical units.</param>
    /// <param name="bodyRadiusKm">The capital body radius in kilometers.</param>
    /// <returns><see langword="true"/> when a suitable capital body was resolved.</returns>
    internal static bool TryResolve(
        IWorld world,
        out long bodyEntityId,
        out long systemEntityId,
        out string bodyName,
        out double worldXAu,
        out double worldYAu,
        out double bodyRadiusKm)
    {
        // The out values get defaults first, so every false return leaves zero ids, an empty name
        // and zero coordinates.
        bodyEntityId = 0L;
        systemEntityId = 0L;
        bodyName = string.Empty;
        worldXAu = 0d;
        worldYAu = 0d;
        bodyRadiusKm = 0d;

        var raceId = LeadersUiQueries.ResolvePlayerRaceId(world);
        // A race id of 0 means there is no player race, so there is no capital to look up.
        if (raceId == 0L)
        {
            return false;
        }

        EntityId bodyEid = default;
        double bX = 0d;
        double bY = 0d;
        bool found = false;

        world.ForEach((EntityId bid, ref ColonyComponent colony, ref PositionComponent pos) =>
        {
            // ForEach visits every match, so this flag keeps the first capital found for the race
            // and skips the rest.
            if (found)
            {
                return;
            }
            if (colony.IsCapital && colony.OwnerRaceId.Id == raceId)
            {
                bodyEid = bid;
                // Coordinates with magnitude of at least 1000 are taken as kilometers and divided
                // by km per AU; smaller values are taken as already in AU. For example, 1.496e+08
                // km gives 1.0 AU, while 0.7 stays 0.7.
                bX = System.Math.Abs(pos.X) >= 1000.0 ? pos.X / KilometersPerAu : pos.X;
                bY = System.Math.Abs(pos.Y) >= 1000.0 ? pos.Y / KilometersPerAu : pos.Y;
                found = true;
            }
        });

        if (!found)
        {
            return false;
        }

        bodyEntityId = bodyEid.Id;
        worldXAu = bX;
        worldYAu = bY;

        // Name and radius are optional; if the entity or a component is missing, the empty name or
        // zero radius stays while the result is still true.
        var bodyEntity = world.GetEntity(bodyEid);
        if (bodyEntity != null)
        {
            if (bodyEntity.Has<MetadataComponent>())
            {
                bodyName = bodyEntity.Get<MetadataComponent>().Name.ToString();
            }
            if (bodyEntity.Has<CelestialBodyComponent>())
            {
                bodyRadiusKm = bodyEntity.Get<CelestialBodyComponent>().Radius;
            }
        }

        systemEntityId = FleetFactory.ResolveSystemEntityId(world, bodyEid).Id;

        return true;
    }
}
