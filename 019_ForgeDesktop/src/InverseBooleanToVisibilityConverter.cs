using System;
using System.Windows;
using System.Windows.Data;

namespace Forge.Desktop
{
/// <summary>
/// Flips a boolean into a WPF Visibility: true collapses, anything else shows.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-bool values and false all show the element; only a boxed true collapses it.
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws.
        throw new NotSupportedException();
    }
}
}
