/*
 * Shows playlist share invitations. Clicking one stores it in SelectedInvitation and closes the
 * window, so the caller reads that property after closing, and it stays null otherwise.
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
        if (sender is FrameworkElement { DataContext: PlaylistShareResponse invitation })
        {
            SelectedInvitation = invitation;
            Close();
        }
    }
}
