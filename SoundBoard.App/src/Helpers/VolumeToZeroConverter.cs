/*
 * Converts a double volume to true when it is effectively silent, using a 0.001 tolerance instead
 * of exact zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoundBoard.App.Helpers;

public class VolumeToZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double vol)
        {
            // Negative values also count as silent here: 0.0005 gives true and 0.002 gives false.
            return vol <= 0.001;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
