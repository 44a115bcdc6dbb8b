/*
 * Lets the user pick a playlist share invitation. A click stores the item's PlaylistShareResponse
 * in SelectedInvitation and closes the window; if the window is closed any other way, the property
 * stays null.
 */
using System.Windows;
using System.Windows.Controls;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

public partial class NotificationsWindow : Window
{
    public PlaylistShareResponse? SelectedInvitation { get; private set; }

    public NotificationsWindow()
    {
        InitializeComponent();
    }

    private void Invitation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is PlaylistShareResponse invitation)
        {
            SelectedInvitation = invitation;
            Close();
        }
    }
}
