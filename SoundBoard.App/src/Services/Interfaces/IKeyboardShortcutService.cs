/*
 * Contract for shortcut handling: register callbacks by shortcut string or all buttons at once,
 * pass key presses to HandleKeyDown, and receive OnButtonTriggered with the button that fired.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface IKeyboardShortcutService
{
    void Register(string shortcut, Action callback);
    void Unregister(string shortcut);
    void RegisterAll(IEnumerable<MediaButton> buttons);
    void UnregisterAll();
    bool HandleKeyDown(Key key, ModifierKeys modifiers);
    void SetSearchBoxFocused(bool focused);
    
    event Action<MediaButton>? OnButtonTriggered;
}
