using System.Windows.Input;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>
/// Matches key presses against shortcuts written as WPF names them, e.g. "F1", "Ctrl+Shift+A" or
/// "Alt+1"; a shortcut that does not parse is not registered.
/// </summary>
public class KeyboardShortcutService : IKeyboardShortcutService
{
    private readonly Dictionary<string, (Key Key, ModifierKeys Modifiers, Action Callback)> _shortcuts = new(StringComparer.OrdinalIgnoreCase);
    private bool _searchBoxFocused;

    public event Action<MediaButton>? OnButtonTriggered;

    public void Register(string shortcut, Action callback)
    {
        int split = shortcut.LastIndexOf('+');
        try
        {
            var key = (Key)new KeyConverter().ConvertFromInvariantString(shortcut[(split + 1)..].Trim())!;
            var modifiers = split < 0 ? ModifierKeys.None : (ModifierKeys)new ModifierKeysConverter().ConvertFromInvariantString(shortcut[..split])!;
            _shortcuts[shortcut] = (key, modifiers, callback);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
        }
    }

    public void Unregister(string shortcut) => _shortcuts.Remove(shortcut);

    public void RegisterAll(IEnumerable<MediaButton> buttons)
    {
        foreach (var button in buttons.Where(b => !string.IsNullOrWhiteSpace(b.KeyboardShortcut)))
            Register(button.KeyboardShortcut!, () => OnButtonTriggered?.Invoke(button));
    }

    public void UnregisterAll() => _shortcuts.Clear();

    public bool HandleKeyDown(Key key, ModifierKeys modifiers)
    {
        if (_searchBoxFocused) return false;
        var match = _shortcuts.Values.FirstOrDefault(s => s.Key == key && s.Modifiers == modifiers);
        match.Callback?.Invoke();
        return match.Callback is not null;
    }

    public void SetSearchBoxFocused(bool focused) => _searchBoxFocused = focused;
}
