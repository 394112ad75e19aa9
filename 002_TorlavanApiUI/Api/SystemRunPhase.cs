namespace Torlavan.Api;

/// <summary>
/// The phase of a frame in which the game loop runs a system. The loop runs four phases, in this
/// order: input, simulation (once per fixed step), render, cleanup. Every other name is a synonym
/// of one of the four, chosen by what it means.
/// </summary>
public enum SystemRunPhase
{
    /// <summary>Input, command handling and set-up; runs before, between and after the simulation steps, also while paused.</summary>
    InputSystems = 0,

    /// <summary>Game simulation; runs once per fixed step with the step length as delta time.</summary>
    SimulationSystems = 1,

    /// <summary>After the simulation: presentation, broadcasting and derived state, once per frame.</summary>
    RenderSystems = 2,

    /// <summary>End of the frame.</summary>
    CleanupSystems = 3,

    // Input
    Initialization = InputSystems,
    EventProcessing = InputSystems,
    OnPlayerInput = InputSystems,
    PostInitialization = InputSystems,

    // Simulation
    Default = SimulationSystems,
    Update = SimulationSystems,
    Simulation = SimulationSystems,
    SimulationUpdate = SimulationSystems,
    SimulationTick = SimulationSystems,
    Sim = SimulationSystems,
    SimTick = SimulationSystems,
    Tick = SimulationSystems,
    FixedUpdate = SimulationSystems,
    PreSim = SimulationSystems,
    PreSimulation = SimulationSystems,
    PreUpdate = SimulationSystems,
    PreTurnSetup = SimulationSystems,
    BeforeAgents = SimulationSystems,
    Commands = SimulationSystems,
    DomainUpdate = SimulationSystems,
    Empire = SimulationSystems,
    Evaluate = SimulationSystems,
    Execute = SimulationSystems,
    Intelligence = SimulationSystems,
    Move = SimulationSystems,
    Movement = SimulationSystems,
    MovementUpdate = SimulationSystems,
    PostOrders = SimulationSystems,
    ShipNavigation = SimulationSystems,
    SubsystemAllFleetsPreStandard = SimulationSystems,
    SystemPlanning = SimulationSystems,
    Systems = SimulationSystems,
    Turn = SimulationSystems,
    TurnProcessing = SimulationSystems,

    // After the simulation
    /// <summary>
    /// Runs every frame, also while paused, with the frame's game time as delta time (0 while
    /// paused): what its systems need (fuel and training by game time, the HUD refreshed while paused).
    /// </summary>
    Pre = RenderSystems,
    PostSimulation = RenderSystems,
    PostSimulate = RenderSystems,
    AfterSimulation = RenderSystems,
    AfterSimulationTick = RenderSystems,
    AfterUpdate = RenderSystems,
    PostUpdate = RenderSystems,
    LateUpdate = RenderSystems,
    Late = RenderSystems,
    LateLogicComponents = RenderSystems,
    PostSynchronization = RenderSystems,
    BroadcastPass = RenderSystems,
    Presentation = RenderSystems,
    Display = RenderSystems,
    View = RenderSystems,

    // End of the frame
    EndTurn = CleanupSystems,
}
