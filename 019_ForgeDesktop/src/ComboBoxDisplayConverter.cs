using System.Globalization;
using System.Windows.Data;
using Forge.Domain;

namespace Forge.Desktop;

/// <summary>Shows organizations by name and any other value by its text.</summary>
public sealed class ComboBoxDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Organization organization ? organization.Name : value?.ToString() ?? string.Empty;

    /// <summary>
    /// The converter works one way only, for display, so converting back always throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
