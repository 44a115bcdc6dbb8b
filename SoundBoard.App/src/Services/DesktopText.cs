/*
 * Lets localised strings stay live after a language change. Each string built by Get, Format or
 * Concat is recorded, by string instance, with the key and arguments that produced it, so Refresh
 * can rebuild it in the current language. Set and Live turn such strings on WPF properties into
 * MultiBindings with LiveTextConverter. Because the Language property of DesktopLocalization is
 * one of the bound sources, each language change makes the converter rebuild the text.
 * LiveExtension provides the same binding from XAML.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;

namespace SoundBoard.App.Services;

/// <summary>Keeps a code origin for each localisation string until it reaches the target control.</summary>
public static class DesktopText
{
    /// <summary>
    /// Entries are keyed by string reference, not value, and disappear once the string instance is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<string, Origin> Origins = new();
    /// <summary>
    /// Holds one Origin per key, so repeated Get calls share the same Origin instead of allocating
    /// a new one.
    /// </summary>
    static readonly ConcurrentDictionary<string, Origin> SimpleOrigins = new();

    sealed record Origin(string? Key, object?[] Values, bool Concatenated = false)
    {
        public string Render()
        {
            // Arguments are refreshed recursively, so a nested localised argument is re-translated
            // as well.
            if (Concatenated) return string.Concat(Values.Select(Refresh));
            return Values.Length == 0
                ? DesktopLocalization.Instance[Key!]
                : string.Format(CultureInfo.CurrentCulture, DesktopLocalization.Instance[Key!], Values.Select(Refresh).ToArray());
        }
    }

    static string Remember(string value, Origin origin)
    {
        // Empty results are not recorded. If this exact instance already has an origin, the first
        // one is kept.
        if (value.Length > 0) Origins.GetValue(value, _ => origin);
        return value;
    }

    public static string Get(string key) => Remember(DesktopLocalization.Instance[key], SimpleOrigins.GetOrAdd(key, k => new(k, [])));
    public static string Format(string key, params object?[] values)
    {
        var origin = new Origin(key, values);
        return Remember(origin.Render(), origin);
    }
    /// <summary>
    /// If the template itself came from Get or Format, it is re-formatted by its key so the result
    /// stays live. Otherwise it is a plain format with no origin.
    /// </summary>
    public static string FormatTemplate(string template, params object?[] values) =>
        Origins.TryGetValue(template, out var origin) && origin.Key is not null
            ? Format(origin.Key, values)
            : string.Format(CultureInfo.CurrentCulture, template, values);
    public static string Concat(object? left, object? right)
    {
        var origin = new Origin(null, [left, right], true);
        return Remember(origin.Render(), origin);
    }
    /// <summary>
    /// Strings with no recorded origin, and all non-strings, are returned as they are.
    /// </summary>
    public static object? Refresh(object? value) => value is string text && Origins.TryGetValue(text, out var origin) ? origin.Render() : value;
    public static void Set(DependencyObject target, string property, object? value)
    {
        // Looks up the public static "<name>Property" field, including inherited ones, so "Text"
        // resolves to TextProperty. An unknown name throws ArgumentException.
        if (target.GetType().GetField(property + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(null) is not DependencyProperty dp)
            throw new ArgumentException("Unknown text property: " + property);
        Set(target, dp, value);
    }

    public static void SetAutomationName(DependencyObject target, string value) => Set(target, AutomationProperties.NameProperty, value);

    static void Set(DependencyObject target, DependencyProperty dp, object? value)
    {
        if (value is string text && Origins.TryGetValue(text, out _))
        {
            // Skips rebinding when the property is already live-bound to this same string
            // instance. Binding.Source is compared by reference.
            if (BindingOperations.GetMultiBinding(target, dp) is { } multiBinding
                && ReferenceEquals(multiBinding.Converter, LiveTextConverter.Instance)
                && multiBinding.Bindings.FirstOrDefault() is Binding binding
                && binding.Source == value)
                return;
            var multi = new MultiBinding { Converter = LiveTextConverter.Instance, Mode = BindingMode.OneWay };
            multi.Bindings.Add(new Binding { Source = value });
            // The Language binding supplies no text. It is there only so the converter re-runs
            // when the language changes.
            multi.Bindings.Add(new Binding(nameof(DesktopLocalization.Language)) { Source = DesktopLocalization.Instance });
            BindingOperations.SetBinding(target, dp, multi);
        }
        else target.SetValue(dp, value);
    }

    public static T Live<T>(T target) where T : DependencyObject
    {
        foreach (var property in new[] { "Text", "Content", "Header", "Title", "ToolTip" })
        {
            // Text on a TextBox is user-editable, so it is left as a plain value.
            if (property == "Text" && target is System.Windows.Controls.TextBox) continue;
            if (target.GetType().GetField(property + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(null) is not DependencyProperty dp) continue;
            // Only local values that are recorded strings are converted. Bound, inherited or
            // untracked values are left alone.
            if (target.ReadLocalValue(dp) is string text && Origins.TryGetValue(text, out _)) Set(target, property, text);
        }
        return target;
    }
}

public sealed class LiveTextConverter : IMultiValueConverter
{
    public static LiveTextConverter Instance { get; } = new();
    /// <summary>
    /// The second value, the language, is ignored. When the bound value is null or unset and a key
    /// is given, the key's current text is shown instead.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Length == 0 ? "" : (values[0] is null || values[0] == DependencyProperty.UnsetValue) && parameter is string key ? DesktopText.Get(key) : DesktopText.Refresh(values[0])!;
    /// <summary>
    /// Bindings built here are always OneWay, so nothing is ever converted back.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

[System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
public sealed class LiveExtension(BindingBase value) : System.Windows.Markup.MarkupExtension
{
    public BindingBase Value { get; set; } = value;
    /// <summary>
    /// The localisation key shown when the bound value is null or unset.
    /// </summary>
    public string? NullKey { get; set; }
    /// <summary>
    /// Wraps the XAML binding together with the Language binding in the same way Set does, with
    /// NullKey passed as the converter parameter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new MultiBinding { Converter = LiveTextConverter.Instance, ConverterParameter = NullKey, Mode = BindingMode.OneWay, Bindings = { Value, new Binding(nameof(DesktopLocalization.Language)) { Source = DesktopLocalization.Instance } } }.ProvideValue(serviceProvider);
}
