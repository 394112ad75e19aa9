/*
 * Formats population counts as billions ("b") or millions ("m") to two decimals, using invariant
 * culture so the separators never change with locale.
 */
using System.Globalization;

namespace Torlavan.Api.UI;

public static class PopulationFormatter
{
    public static string Format(long count) => Format((double)count);

    public static string Format(double count)
    {
        // 2,500,000,000 gives "2.50b". 999,999,999 stays below the threshold and rounds to
        // "1,000.00m".
        if (count >= 1_000_000_000)
        {
            var billions = count / 1_000_000_000.0;
            return billions.ToString("0.00", CultureInfo.InvariantCulture) + "b";
        }

        var millions = count / 1_000_000.0;
        return millions.ToString("#,##0.00", CultureInfo.InvariantCulture) + "m";
    }

    /// <summary>
    /// Never switches to billions: 1,500,000,000 gives "1,500.00m".
    /// </summary>
    public static string FormatMillions(double count)
    {
        var millions = count / 1_000_000.0;
        return millions.ToString("#,##0.00", CultureInfo.InvariantCulture) + "m";
    }
}
