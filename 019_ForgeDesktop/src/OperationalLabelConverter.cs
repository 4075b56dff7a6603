/*
 * Converts a Pascal-case value's text into spaced upper-case words for display; for example,
 * "CheckedOut" becomes "CHECKED OUT". Null becomes an empty string, and converting back throws.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Forge.Desktop;

public sealed partial class OperationalLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
            return string.Empty;

        var text = PascalCaseBoundary().Replace(value.ToString() ?? string.Empty, " $1");
        return text
            .Replace("Avery", "Avery", StringComparison.Ordinal)
            .ToUpperInvariant();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// This matches every capital letter except one at the very start, so "ABC" becomes "A B C".
    /// </summary>
    [GeneratedRegex("(?<!^)([A-Z])")]
    private static partial Regex PascalCaseBoundary();
}
