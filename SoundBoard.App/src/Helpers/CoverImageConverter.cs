using System.Globalization;
using System.Windows.Data;
using SoundBoard.App.Services;

namespace SoundBoard.App.Helpers;

/// <summary>A button's cover as a cached thumbnail, which keeps no hold on the file.</summary>
public class CoverImageConverter : IValueConverter
{
    private static readonly ImageCacheService Cache = new();

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string path ? Cache.GetImage(path) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}
