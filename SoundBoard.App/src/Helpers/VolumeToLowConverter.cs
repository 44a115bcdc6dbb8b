/*
 * Converts a double volume to true only when it lies in the low band above zero and up to 0.3.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoundBoard.App.Helpers;

public class VolumeToLowConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double vol)
        {
            // For example, 0.3 gives true, while 0 and 0.31 give false; any non-double input falls
            // through to false.
            return vol > 0 && vol <= 0.3;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
