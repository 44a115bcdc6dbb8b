using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services
{
    public sealed partial class CloudSyncService : ICloudSyncService, IDisposable
    {
    }
}
