using Torlavan.Api.Network;

namespace Torlavan.Api.Modding;

/// <summary>
/// Marks a feature method as the handler of a UI command id. The engine registers it with the
/// command dispatcher and refuses the call to a player without <see cref="RequiredRole"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class ModCommandAttribute : Attribute
{
    public ModCommandAttribute(string id, PlayerRole requiredRole = PlayerRole.Player)
    {
        Id = id;
        RequiredRole = requiredRole;
    }

    public string Id { get; }

    public PlayerRole RequiredRole { get; }
}

/// <summary>
/// Marks a component struct with the key it is saved and loaded under.
/// </summary>
[AttributeUsage(AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class ModComponentAttribute : Attribute
{
    public ModComponentAttribute(string key) => Key = key;

    public string Key { get; }
}

/// <summary>
/// Marks a class as a module system and names the group it belongs to.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class ModSystemAttribute : Attribute
{
    public ModSystemAttribute(SystemGroup group = SystemGroup.Simulation) => Group = group;

    public SystemGroup Group { get; }
}

/// <summary>
/// The group of a module system. The groups are six; every other name is a synonym of one of them,
/// chosen by what it means.
/// </summary>
public enum SystemGroup
{
    /// <summary>Game simulation.</summary>
    Simulation = 0,

    /// <summary>Set-up work before the simulation.</summary>
    PreSimulation = 1,

    /// <summary>One-time initialisation of the game state.</summary>
    Initialization = 2,

    /// <summary>Views, UI state and what is sent to clients.</summary>
    Presentation = 3,

    /// <summary>Engine-level systems every game needs.</summary>
    Core = 4,

    /// <summary>Systems that only serve calls made to them and do no per-frame work.</summary>
    OnDemand = 5,

    // Simulation
    AiController = Simulation,
    AIPlan = Simulation,
    Colony = Simulation,
    CoreGameplay = Simulation,
    Domain = Simulation,
    Economy = Simulation,
    FixedUpdate = Simulation,
    Frame = Simulation,
    Gameplay = Simulation,
    Logic = Simulation,
    Mechanics = Simulation,
    ModGameSim = Simulation,
    Movement = Simulation,
    MovementReal = Simulation,
    Operations = Simulation,
    Pipeline = Simulation,
    PopulationAndProduction = Simulation,
    Recurring = Simulation,
    Ship = Simulation,
    Sim = Simulation,
    Simulate = Simulation,
    SimulationEvents = Simulation,
    SimulationPreDiscovery = Simulation,
    Surveys = Simulation,
    Universe = Simulation,
    Update = Simulation,
    UpdateGroup = Simulation,
    WorldSimulation = Simulation,

    // Before the simulation
    PreSimEvents = PreSimulation,
    PreSimFlow = PreSimulation,
    PreUpdate = PreSimulation,

    // Presentation
    Display = Presentation,
    EndLoop = Presentation,
    PostFrame = Presentation,
    Synchronization = Presentation,
    UI = Presentation,
    View = Presentation,
}
