/*
 * Internal sort keys for naval organization logistics, numbered 0 to 4.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal enum NavalOrganizationLogisticsSortType
{
    FuelAvailable,
    MSPMax,
    DeploymentTime,
    OrdnanceMagazine,
    TimeSinceOverhaul
}
