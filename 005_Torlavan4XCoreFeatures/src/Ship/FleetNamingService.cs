/*
 * Builds a fleet name from a hull abbreviation and a ship name, trimming both and treating null as
 * empty.
 */
namespace Torlavan4X.Core.Features.Ship;

public static class FleetNamingService
{
    public static string GenerateFleetName(string hullAbbreviation, string shipName)
    {
        var trimmedAbbreviation = hullAbbreviation?.Trim() ?? string.Empty;
        var trimmedShipName = shipName?.Trim() ?? string.Empty;

        // A blank part drops out; (" DD", "Vale ") gives "DD Vale".
        if (string.IsNullOrWhiteSpace(trimmedAbbreviation))
        {
            return trimmedShipName;
        }

        if (string.IsNullOrWhiteSpace(trimmedShipName))
        {
            return trimmedAbbreviation;
        }

        return $"{trimmedAbbreviation} {trimmedShipName}";
    }
}
