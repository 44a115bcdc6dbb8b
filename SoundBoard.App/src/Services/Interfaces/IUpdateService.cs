/*
 * Contract for the update workflow: fetch the latest release, compare it with the current version,
 * download the installer with progress, verify it against the release info, and launch it after
 * the application exits. The path string returned by DownloadInstallerAsync is the input to
 * VerifyInstallerAsync and StartInstallerAfterExit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface IUpdateService
{
    string CurrentVersion { get; }
    Task<AppUpdateInfo?> GetLatestReleaseAsync(CancellationToken cancellationToken = default);
    bool IsNewerThanCurrent(AppUpdateInfo update);
    Task<string> DownloadInstallerAsync(AppUpdateInfo update, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    Task VerifyInstallerAsync(string installerPath, AppUpdateInfo update, CancellationToken cancellationToken = default);
    void StartInstallerAfterExit(string installerPath);
}
