namespace Torlavan.Api;

/// <summary>
/// The phase the game loop runs the system in; a system without it runs in
/// <see cref="SystemRunPhase.SimulationSystems"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class RunPhaseAttribute : Attribute
{
    public RunPhaseAttribute(SystemRunPhase phase) => Phase = phase;

    public SystemRunPhase Phase { get; }
}

/// <summary>
/// Orders the systems within one phase, lowest first.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class RunOrderAttribute : Attribute
{
    public RunOrderAttribute(int order) => Order = order;

    public int Order { get; }
}

/// <summary>
/// Runs the system at most once per this many simulated seconds.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class RunIntervalAttribute : Attribute
{
    public RunIntervalAttribute(double intervalSeconds) => IntervalSeconds = intervalSeconds;

    public double IntervalSeconds { get; }
}

/// <summary>
/// The longest simulated step the system accepts; a longer step is split into sub-steps.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class MaxStepDtAttribute : Attribute
{
    public MaxStepDtAttribute(double maxStepSeconds) => MaxStepSeconds = maxStepSeconds;

    public double MaxStepSeconds { get; }
}

/// <summary>
/// The system is not registered while an enabled feature replaces the named capability.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class OverridableByCapabilityAttribute : Attribute
{
    public OverridableByCapabilityAttribute(string capability) => Capability = capability;

    public string Capability { get; }
}
