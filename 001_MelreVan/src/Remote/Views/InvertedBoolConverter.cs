/*
 * Negates a bool for bindings in both directions: true becomes false, and anything else, including
 * null or a non-bool value, becomes true.
 */
using System.Globalization;

namespace MelreVan.Remote.Views;

/// <summary>bool → !bool both ways (App.xaml key <c>Not</c>).</summary>
public class InvertedBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
