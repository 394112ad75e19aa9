using System.Globalization;

namespace Torlavan.Api.UI;

/// <summary>
/// Number formats shared by the UI. All use the invariant culture, so the decimal point is "." and
/// the group separator "," whatever the machine locale is.
/// </summary>
public static class FormatHelper
{
    /// <summary>
    /// Grouped, with up to two decimals and no trailing zeros: 1234.5 gives "1,234.5" and 12 gives
    /// "12". Used for costs and counts alike.
    /// </summary>
    public static string FormatCost(double value) =>
        value.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Grouped and padded to the given number of decimals: 2.5 with 2 gives "2.50" and 12345.678
    /// with 1 gives "12,345.7".
    /// </summary>
    public static string FormatDecimal(double value, int decimals) =>
        value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Padded to the given number of decimals without group separators: 12345.678 with 2 gives
    /// "12345.68".
    /// </summary>
    public static string FormatFixedDecimal(double value, int decimals) =>
        value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounded to a whole number and grouped: 1234567.8 gives "1,234,568".
    /// </summary>
    public static string FormatInteger(double value) =>
        value.ToString("#,##0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is a fraction, so 0.25 gives "25%".
    /// </summary>
    public static string FormatPercentage(double value) =>
        value.ToString("0%", CultureInfo.InvariantCulture);

    /// <summary>
    /// A whole number of tons: 5000 gives "5,000 tons".
    /// </summary>
    public static string FormatTons(double value) => FormatInteger(value) + " tons";
}
