/*
 * Derives from VirtualizingStackPanel and forces a new measure pass every time the items
 * collection changes.
 */
using System.Windows.Controls;

namespace SoundBoard.App.Helpers;

public class VirtualizingWrapPanel : VirtualizingStackPanel
{
    protected override void OnItemsChanged(object sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender, args);
        InvalidateMeasure();
    }
}
