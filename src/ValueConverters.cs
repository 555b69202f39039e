/*
 * Supplies value converters for XAML bindings that turn strings and bools into brushes, visibility
 * and negated bools. Every converter except InverseBoolConverter throws from ConvertBack, so those
 * must be bound one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PelteLix;

/// <summary>"#RRGGBB" → SolidColorBrush.</summary>
public sealed class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            // ColorConverter also accepts named colours and "#AARRGGBB", for example "Red" or
            // "#80FF0000".
            if (value is string s && !string.IsNullOrWhiteSpace(s))
            {
                var color = (Color)ColorConverter.ConvertFromString(s);
                return new SolidColorBrush(color);
            }
        }
        catch { }
        // Null, blank, non-string or unparseable input falls back to a fixed colour instead of
        // failing the binding.
        return new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>bool → Visibility (true ⇒ Collapsed).</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only an actual true collapses the element; false, null or any non-bool leaves it visible.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c) => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>bool → negated bool.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c) => !(value is bool b && b);
    /// <summary>
    /// ConvertBack also negates, so two-way bindings work; a non-bool input gives true either way.
    /// </summary>
    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => !(value is bool b && b);
}

/// <summary>Non-empty string → Visible, otherwise Collapsed.</summary>
public sealed class NonEmptyStringToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Non-string values and whitespace-only strings count as empty and collapse the element.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
