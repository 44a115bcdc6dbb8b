using System.Windows;

namespace SoundBoard.App;

public partial class App : Application
{
    /// <summary>The program's services, built at start before any window that needs them.</summary>
    public static IServiceProvider Services { get; private set; } = null!;
}
