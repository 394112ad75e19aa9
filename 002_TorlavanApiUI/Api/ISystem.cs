namespace Torlavan.Api;

/// <summary>
/// A system the game loop updates in the phase its <see cref="RunPhaseAttribute"/> names.
/// </summary>
public interface ISystem
{
    void Update(IWorld world, GameTime time);
}
