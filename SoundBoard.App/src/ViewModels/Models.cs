/*
 * View models for plan-limit usage, search tabs and tag filters. AuthLimitViewModel shows one
 * named limit as "name (current / max)" with a percentage clamped to 0–100. Once
 * UpdateCloudStorage is called it switches to byte formatting and to a plan message when no
 * storage is included. SearchTabViewModel builds its tab title from the query. TagFilterOption
 * forwards each real change of its selection to a callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class AuthLimitViewModel : BaseViewModel
{
    public const string CloudStorageLimitName = "cloudStorage";
    private long _current;
    private long _maximum;
    private string? _message;
    private bool _formatAsBytes;
    private bool _isProgressVisible = true;

    /// <summary>
    /// Progress is hidden from the start only for maxDmxButtons with a maximum of 0, which displays
    /// as "∞". The field is set directly because nothing is bound yet.
    /// </summary>
    public AuthLimitViewModel(string name, int maximum)
    {
        Name = name;
        Maximum = maximum;
        _isProgressVisible = !IsUnlimitedDmx;
    }

    public string Name { get; }
    public string DisplayName => GetDisplayName(Name);
    public long Maximum
    {
        get => _maximum;
        private set
        {
            // Negative values are stored as 0, and the dependent display properties are notified
            // only when the stored value actually changes.
            if (SetProperty(ref _maximum, Math.Max(0, value), nameof(Maximum)))
            {
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(UsagePercent));
            }
        }
    }

    /// <summary>
    /// Only the DMX limit treats 0 as unlimited; any other limit with maximum 0 shows "0" and a
    /// usage of 0%.
    /// </summary>
    private bool IsUnlimitedDmx => Maximum == 0 && string.Equals(Name, "maxDmxButtons", StringComparison.OrdinalIgnoreCase);
    public string Value => IsUnlimitedDmx ? "∞" : FormatValue(Maximum);
    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        private set => SetProperty(ref _isProgressVisible, value);
    }
    public long Current
    {
        get => _current;
        set
        {
            if (SetProperty(ref _current, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(UsagePercent));
            }
        }
    }
    public string DisplayText => !string.IsNullOrWhiteSpace(_message)
        ? _message
        : DesktopText.Concat(DisplayName, $" ({FormatValue(Current)} / {Value})");
    /// <summary>
    /// For example, Current 150 with Maximum 100 gives 150, clamped to 100. A Maximum of 0 gives 0
    /// instead of dividing by zero.
    /// </summary>
    public double UsagePercent => Maximum > 0 ? Math.Max(0, Math.Min(100, Current * 100.0 / Maximum)) : 0;

    public void UpdateCloudStorage(long storageUsedBytes, long maxStorageBytes)
    {
        // _formatAsBytes is set before Maximum and Current so their change notifications already
        // produce byte text.
        _formatAsBytes = true;
        Maximum = maxStorageBytes;
        Current = storageUsedBytes;
        IsProgressVisible = maxStorageBytes > 0;
        _message = maxStorageBytes > 0
            ? null
            : DesktopText.Get("UI_Current_plan_does_not_include_1117767d");
        // Raised explicitly because _message and _formatAsBytes are plain fields, and because
        // Maximum and Current raise nothing when their values are unchanged.
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(UsagePercent));
    }

    private static string GetDisplayName(string name)
        => name.Equals("maxButtons", StringComparison.OrdinalIgnoreCase) ? DesktopText.Get("UI_Media_buttons_f6243b1e")
            : name.Equals("maxDmxButtons", StringComparison.OrdinalIgnoreCase) ? DesktopText.Get("UI_DMX_buttons_b73e9b89")
            : name.Equals("maxPlaylists", StringComparison.OrdinalIgnoreCase) ? DesktopText.Get("UI_Playlists_dcd0a4d2")
            : name.Equals(CloudStorageLimitName, StringComparison.OrdinalIgnoreCase) ? DesktopText.Get("UI_Cloud_storage_9644abb4")
            : name;

    private string FormatValue(long value) => _formatAsBytes ? FormatFileSize(value) : value.ToString();

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, with at most one decimal:
    /// 1536 gives "1.5 KB", a negative value gives "0 B", and 2048 TB stays "2048 TB".
    /// </summary>
    internal static string FormatFileSize(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = Math.Max(0, bytes);
        var index = 0;
        while (size >= 1024 && index < suffixes.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return $"{size:0.#} {suffixes[index]}";
    }
}

public sealed class SearchTabViewModel : ObservableObject
{
    private string _query = "";
    private bool _isSelected;

    public string Query
    {
        get => _query;
        set
        {
            if (SetProperty(ref _query, value))
            {
                OnPropertyChanged(nameof(Title));
            }
        }
    }

    /// <summary>
    /// Tags and TagQuery raise no change notifications; only Query updates Title.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public string TagQuery { get; set; } = "";
    /// <summary>
    /// A blank query shows the localized default title. Queries longer than 100 characters show
    /// their first 100 characters followed by "...".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Query)
        ? DesktopText.Get("UI_Search_49c266ba")
        : Query.Length <= 100 ? Query : Query.Substring(0, 100) + "...";
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class TagFilterOption : ObservableObject
{
    private bool _selected;
    private readonly Action<string, bool> _changed;

    public string Name { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // The callback runs only when the value actually changes. The constructor sets the
            // field directly, so the initial selection never triggers it.
            if (SetProperty(ref _selected, value))
            {
                _changed(Name, value);
            }
        }
    }

    public TagFilterOption(string name, bool selected, Action<string, bool> changed)
    {
        Name = name;
        _selected = selected;
        _changed = changed;
    }
}
