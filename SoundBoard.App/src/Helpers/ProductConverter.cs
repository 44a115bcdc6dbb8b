using System.Globalization;
using System.Windows.Data;

namespace SoundBoard.App.Helpers;

/// <summary>Multiplies the bound numbers, e.g. a segment's position at 100 % by the timeline's zoom scale.</summary>
public sealed class ProductConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Aggregate(1.0, (product, value) => product * (value is double number ? number : 0));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
