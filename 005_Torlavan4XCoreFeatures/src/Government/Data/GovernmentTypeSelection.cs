namespace Torlavan4X.Core.Features.Government.Data;

/// <summary>
/// Picks government types for newly generated races.
/// </summary>
public static class GovernmentTypeSelection
{
    /// <summary>
    /// Any of the registered government types, each equally likely.
    /// </summary>
    public static GovernmentTypeDefinition SelectRandomGovernmentType(Random random)
    {
        var all = GovernmentTypeRegistry.GetAll();
        if (all.Count == 0)
            throw new InvalidOperationException("No government types are defined.");

        return all[random.Next(all.Count)];
    }
}
