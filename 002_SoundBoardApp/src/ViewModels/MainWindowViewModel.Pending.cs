// TEMPORARY bridge, not part of the finished program: it stands in for what the cloud area
// (CloudSyncService.ReadPreviouslyReceivedPlaylistIds, PlaylistSharingWindow, CloudBackupCommand,
// RefreshInvitationsAsync) writes, so that the view model builds before they land. Each
// definition clashes with the real one; delete it when that lands.
using System.Windows.Input;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services
{
    public partial class CloudSyncService
    {
        public IReadOnlySet<Guid> ReadPreviouslyReceivedPlaylistIds() => new HashSet<Guid>();
    }
}

namespace SoundBoard.App.Views
{
    public class PlaylistSharingWindow : System.Windows.Window
    {
        public PlaylistSharingWindow(Services.CloudSyncService service, Guid userId, Playlist playlist, ICommand? upgradeCommand, string resourceKind)
        {
        }

        public bool SyncRequested => false;
    }
}

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel
    {
        public ICommand? CloudBackupCommand => null;
        private Task RefreshInvitationsAsync() => Task.CompletedTask;
    }
}
