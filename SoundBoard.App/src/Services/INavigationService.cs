/*
 * Switches the visible view, which is selected by a string name.
 */
namespace SoundBoard.App.Services;

public interface INavigationService
{
    void Navigate(string viewName);
}
