/*
 * Produces localized strings that remember how they were built, so they can be re-rendered when
 * the language changes. Each returned string instance is linked to an Origin (key plus arguments,
 * or parts to concatenate). Set and Live turn a linked string into a one-way MultiBinding that
 * re-renders whenever DesktopLocalization.Language changes. Untracked values are assigned
 * directly.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;

namespace SoundBoard.App
{
    /// <summary>Creates culture-sensitive text that automatically updates when the application language changes.</summary>
    public static class DesktopText
    {
        /// <summary>
        /// ConditionalWeakTable matches keys by reference, so only the exact string instance
        /// returned here is recognized. An equal string built elsewhere is not.
        /// </summary>
        private static readonly ConditionalWeakTable<string, Origin> Origins = new();
        /// <summary>
        /// Caches one argument-free Origin per key, so repeated Get calls reuse it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Origin> SimpleOrigins = new();
        private static string Remember(string value, Origin origin)
        {
            // Empty strings are shared instances, so recording one would attach a single origin to
            // every empty string. When an instance is already linked, GetValue keeps its first
            // origin.
            if (value.Length > 0)
                _ = Origins.GetValue(value, _ => origin);
            return value;
        }
        public static string Get(string key) => Remember(DesktopLocalization.Instance[key], SimpleOrigins.GetOrAdd(key, k => new Origin(k, [])));
        public static string Format(string key, params object[] values)
        {
            Origin origin = new(key, values);
            return Remember(origin.Render(), origin);
        }
        /// <summary>
        /// If the template came from Get, it is re-formatted through its key so the result also
        /// stays live. Otherwise it is a plain culture-aware string.Format.
        /// </summary>
        public static string FormatTemplate(string template, params object[] values)
        {
            return Origins.TryGetValue(template, out Origin origin) && origin.Key != null
                ? Format(origin.Key, values)
                : string.Format(CultureInfo.CurrentCulture, template, values);
        }
        /// <summary>
        /// Renders each part through Refresh, so tracked parts are re-localized independently and
        /// untracked parts pass through unchanged.
        /// </summary>
        public static string Concat(object left, object right)
        {
            Origin origin = new(null, [left, right], true);
            return Remember(origin.Render(), origin);
        }
        /// <summary>
        /// Re-renders a tracked string in the current language; any other value is returned as is.
        /// </summary>
        public static object Refresh(object value) => value is string text && Origins.TryGetValue(text, out Origin origin) ? origin.Render() : value;
        public static void Set(DependencyObject target, string property, object value)
        {
            // Looks up the public static "<name>Property" field, including inherited ones; for
            // example "Content" finds ContentProperty.
            DependencyProperty? dp = target.GetType().GetField(property + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
            if (dp == null)
                throw new ArgumentException("Unknown text property: " + property);
            Set(target, dp, value);
        }
        public static void SetAutomationName(DependencyObject target, string value) => Set(target, AutomationProperties.NameProperty, value);
        private static void Set(DependencyObject target, DependencyProperty dp, object value)
        {
            if (value is string text && Origins.TryGetValue(text, out Origin origin))
            {
                // Skips rebinding when the target already has a live binding whose source is this
                // same string instance, compared by reference.
                if (BindingOperations.GetMultiBinding(target, dp) is MultiBinding current &&
                    current.Converter == LiveTextConverter.Instance &&
                    current.Bindings.FirstOrDefault() is Binding b &&
                    b.Source == value)
                    return;
                MultiBinding binding = new() { Converter = LiveTextConverter.Instance, Mode = BindingMode.OneWay };
                binding.Bindings.Add(new Binding { Source = value });
                // The Language binding only makes the converter run again when the language
                // changes. Its value is ignored.
                binding.Bindings.Add(new Binding(nameof(DesktopLocalization.Language)) { Source = DesktopLocalization.Instance });
                BindingOperations.SetBinding(target, dp, binding);
            }
            else
            {
                target.SetValue(dp, value);
            }
        }
        public static T Live<T>(T target) where T : DependencyObject
        {
            // TextBox.Text is skipped, so editable text is never replaced by a one-way binding.
            foreach (string name in new[] { "Text", "Content", "Header", "Title", "ToolTip" })
            {
                if (name == "Text" && target is System.Windows.Controls.TextBox)
                    continue;
                DependencyProperty? dp = target.GetType().GetField(name + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
                // Only locally set tracked strings are converted; styled or bound values are left
                // alone.
                if (dp != null && target.ReadLocalValue(dp) is string text && Origins.TryGetValue(text, out _))
                    Set(target, name, text);
            }
            return target;
        }
        /// <summary>
        /// Render has three cases: concatenate refreshed parts, plain lookup when there are no
        /// values, or format with refreshed values. Nested tracked arguments are therefore also
        /// re-localized.
        /// </summary>
        private sealed record Origin(string? Key, object[] Values, bool Concatenated = false)
        {
            public string Render() => Concatenated
                ? string.Concat(Values.Select(Refresh))
                : Values.Length == 0
                    ? DesktopLocalization.Instance[Key!]
                    : string.Format(CultureInfo.CurrentCulture, DesktopLocalization.Instance[Key!], [.. Values.Select(Refresh)]);
        }

    }
}
