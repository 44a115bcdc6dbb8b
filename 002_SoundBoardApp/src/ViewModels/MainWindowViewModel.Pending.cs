// TEMPORARY bridge, not part of the finished program: it stands in for what the cloud area
// (CloudBackupCommand, RefreshInvitationsAsync) and the account area (UpgradeCommand) write, so
// that the view model builds before they land. Each definition clashes with the real one; delete
// it when that lands.
using System.Windows.Input;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel
    {
        public ICommand? UpgradeCommand => null;
        public ICommand? CloudBackupCommand => null;
        private Task RefreshInvitationsAsync() => Task.CompletedTask;
    }
}
