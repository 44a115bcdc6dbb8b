/*
 * Provides the WPF converter and markup extension that display tracked strings live. A
 * MultiBinding pairs a value with the Language property, and each language change re-runs the
 * converter. The converter refreshes the first value or falls back to a localized NullKey.
 */
using System.Globalization;

using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using System.Xaml;

namespace SoundBoard.App
{
    public sealed class LiveTextConverter : IMultiValueConverter
    {
        public static LiveTextConverter Instance { get; } = new();
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 0)
                return "";
            // When the first value is null or unset and a key is given, the text for that key is
            // shown. Otherwise the value goes through Refresh, and the Language value in values[1]
            // is ignored.
            return values[0] == null || values[0] == DependencyProperty.UnsetValue ? parameter is string key ? DesktopText.Get(key) : DesktopText.Refresh(values[0]) : DesktopText.Refresh(values[0]);
        }
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class LiveExtension : MarkupExtension
    {
        public LiveExtension(BindingBase value) => Value = value;
        public BindingBase Value { get; set; }
        public string? NullKey { get; set; }
        /// <summary>
        /// Combines the caller's binding with a Language binding, so XAML text updates without
        /// calling DesktopText.Set.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            MultiBinding binding = new()
            {
                Converter = LiveTextConverter.Instance,
                ConverterParameter = NullKey,
                Mode = BindingMode.OneWay,
                Bindings = { Value, new Binding(nameof(DesktopLocalization.Language)) { Source = DesktopLocalization.Instance } }
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
