/*
 * Holds an additional amount and its build cost as one immutable value with value equality.
 */
namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public readonly record struct ComponentDiff(double AdditionalAmount, double BuildCost);
