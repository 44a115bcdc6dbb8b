using System.Windows;
using System.Windows.Media;

namespace SoundBoard.App.Helpers;

/// <summary>Walks up from an element: its visual parent, else its logical one (text elements have no visual parent).</summary>
public static class DependencyTree
{
    public static DependencyObject? GetParent(DependencyObject child) =>
        (child is Visual ? VisualTreeHelper.GetParent(child) : null) ?? LogicalTreeHelper.GetParent(child);
}
