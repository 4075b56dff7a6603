/*
 * Turns a bound DateTimeOffset or DateTime into local display text through ServerLocalTime, with
 * the converter parameter used as an optional label prefix.
 */
using System;
using System.Windows.Data;

namespace Forge.Desktop
{
public sealed class LocalTimeDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var label = parameter?.ToString();
        var formatted = value switch
        {
            DateTimeOffset offset => ServerLocalTime.Format(offset),
            DateTime dateTime => ServerLocalTime.Format(dateTime),
            _ => string.Empty,
        };

        // Any other value, null included, formats as empty; with label Created this shows Created:
        // Never, and without a label nothing.
        if (string.IsNullOrWhiteSpace(formatted))
        {
            return string.IsNullOrWhiteSpace(label) ? string.Empty : $"{label}: Never";
        }

        return string.IsNullOrWhiteSpace(label) ? formatted : $"{label}: {formatted}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}
}
