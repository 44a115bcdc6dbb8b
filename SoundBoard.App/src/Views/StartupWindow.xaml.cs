/*
 * A startup splash window that shows stage text and progress, and blocks closing until
 * initialization is marked finished.
 */
using System.Threading.Tasks;
using System.Windows;

namespace SoundBoard.App.Views;

public partial class StartupWindow
{
    public bool InitializationFinished { get; set; }

    public StartupWindow()
    {
        InitializeComponent();
        // Every close attempt is cancelled until InitializationFinished is true, so the owner must
        // set it before calling Close.
        Closing += (_, e) => e.Cancel = !InitializationFinished;
    }

    public async Task ReportAsync(string stage, double progress, bool busy = false)
    {
        StageText.Text = stage;
        Progress.Value = progress;
        Progress.IsIndeterminate = busy;
        // Yielding at Background priority lets the dispatcher render the updated text and bar
        // before the caller continues.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
    }
}
