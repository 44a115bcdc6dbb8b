// TEMPORARY bridge, not part of the finished program: it stands in for what the account area
// (UpgradeCommand) writes, so that the view model builds before it lands. The definition clashes
// with the real one; delete it when that lands.
using System.Windows.Input;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel
    {
        public ICommand? UpgradeCommand => null;
    }
}
