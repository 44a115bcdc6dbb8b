using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SoundBoard.App.Helpers;

/// <summary>
/// Seconds as typed text: a dot or a comma marks the decimals whatever the desktop's locale. Text
/// that is no finite number converts back to nothing, which the binding reports as invalid.
/// </summary>
public sealed class SecondsConverter : IValueConverter
{
    public static bool TryParse(string? text, out double seconds) =>
        double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && double.IsFinite(seconds);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double seconds ? seconds.ToString("0.0###", CultureInfo.InvariantCulture) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        TryParse(value as string, out var seconds) ? seconds : DependencyProperty.UnsetValue;
}
