/*
 * Fetches a JSON firmware catalogue, checks it against fixed compatibility and integrity rules,
 * picks the releases that suit a device's board, and downloads one release's three image files
 * into a fresh temporary directory. CheckAsync reads the catalogue through the size-capped
 * ReadAsync and then runs Validate. Available merges current and previous releases for one
 * hardware id. DownloadAsync validates the release again, fetches each file relative to the
 * catalogue address, and checks each file's size and SHA-256. It then compares the partition table
 * with a copy bundled beside the application.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SoundBoard.App.Services;

public sealed class EspFirmwareUpdates
{
    public const string CatalogUrl = "https://www.renraro.studio/downloads/firmware/catalog.json";
    /// <summary>The catalogue asked, AppSettings.EspFirmwareCatalogUrl.</summary>
    public static string Catalog { get; set; } = CatalogUrl;
    public const string Layout = "n16r8-fat-320000-ce0000-v1";
    public const string Gpio3 = "esp32s3-n16r8-aywhp-gpio3";
    public const string Gpio4 = "esp32s3-n16r8-sp3485-gpio4";
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and throws. The
    /// 45-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(45) };
    private readonly HttpClient http;
    private static readonly string[] Names = ["application.bin", "bootloader.bin", "partition-table.bin"];
    public EspFirmwareUpdates(HttpClient? client = null) { http = client ?? SharedHttp; }
    /// <summary>
    /// Strips a fixed prefix before parsing. Unparsable text gives null, and a null comparison is
    /// false for every relational operator, so IsNewer returns false when either version cannot be
    /// parsed.
    /// </summary>
    private static Version? VersionOf(string text)
        => Version.TryParse(text.Replace("mediaboard-dmx-probe-", ""), out var value) ? value : null;
    public static string? HardwareFor(EspDmxDevice? device)
    {
        if (device is null) return null;
        // A hardware id reported by the device wins over any guess from its firmware version.
        if (device.FirmwareHardware is Gpio3 or Gpio4) return device.FirmwareHardware;
        var version = VersionOf(device.Firmware);
        // Firmware 0.9.4 maps to Gpio3 and 0.7.0 through 0.9.3 maps to Gpio4; for example "0.8.2"
        // gives Gpio4. Any other or unparsable version gives null.
        if (version == new Version(0, 9, 4)) return Gpio3;
        return version >= new Version(0, 7, 0) && version <= new Version(0, 9, 3) ? Gpio4 : null;
    }
    public static bool IsNewer(EspFirmwareRelease release, string installed)
        => VersionOf(installed) is { } current && VersionOf(release.Version) > current;
    public static EspFirmwareRelease[] Available(EspFirmwareCatalog catalog, string hardware)
    {
        Validate(catalog);
        return [.. (catalog.Releases ?? [])
            .Concat(catalog.PreviousReleases ?? [])
            .Where(r => r.Hardware == hardware)
            .OrderByDescending(r => VersionOf(r.Version))
            .Take(2)];
    }
    public static void Validate(EspFirmwareCatalog catalog)
    {
        // Schema must be 1 and Releases non-null with at most 8 entries. Only two hardware ids
        // pass the loop, and each may appear only once.
        if (catalog.Schema != 1 || catalog.Releases is null || catalog.Releases.Length > 8) throw new InvalidDataException("Firmware catalog schema");
        var names = new HashSet<string>();
        foreach (var r in catalog.Releases)
        {
            if (r is null || r.Hardware is not (Gpio3 or Gpio4) || !names.Add(r.Hardware)
                || r.Chip != "esp32s3" || r.Layout != Layout || !Regex.IsMatch(r.Version ?? "", @"^\d+\.\d+\.\d+$")
                || VersionOf(r.Version) == null || r.Files is null || r.Files.Length != 3)
                throw new InvalidDataException("Firmware compatibility");
            if (r.Files.Any(f => f is null) || !r.Files.Select(f => f.Name).Order().SequenceEqual(Names.Order()))
                throw new InvalidDataException("Firmware files");
            foreach (var f in r.Files)
            {
                // Size caps per file: 3 MiB for the application, 32 KiB for the bootloader and 4
                // KiB for the partition table.
                var max = f.Name == "application.bin" ? 3145728 : f.Name == "bootloader.bin" ? 32768 : 4096;
                if (f.Size < 1 || f.Size > max || !Regex.IsMatch(f.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                    throw new InvalidDataException("Firmware integrity metadata");
            }
        }
        if (catalog.PreviousReleases is { Length: > 0 } previous)
        {
            // Previous releases pass the same checks. Passing null stops the recursion after one
            // level.
            Validate(new(catalog.Schema, previous, null));
            foreach (var release in previous)
            {
                var selected = catalog.Releases.SingleOrDefault(x => x.Hardware == release.Hardware);
                // Each previous release needs a current release for the same hardware with a
                // strictly higher version. A previous 1.2.0 beside a current 1.2.0 throws.
                if (selected is null || VersionOf(release.Version) >= VersionOf(selected.Version))
                    throw new InvalidDataException("Firmware previous version");
            }
        }
    }
    public async Task<EspFirmwareCatalog> CheckAsync(CancellationToken token = default)
    {
        // The catalogue may be at most 64 KiB. A JSON literal null deserializes to null and
        // throws.
        var catalog = JsonSerializer.Deserialize<EspFirmwareCatalog>(await ReadAsync(new(Catalog), 65536, token),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException();
        Validate(catalog);
        return catalog;
    }
    private async Task<byte[]> ReadAsync(Uri uri, int limit, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The declared length lets the method fail before reading. The header may be absent, so
        // the loop below enforces the same limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Firmware download size");
        await using var source = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[32768];
        for (int read; (read = await source.ReadAsync(buffer, token)) > 0;)
        {
            if (output.Length + read > limit) throw new InvalidDataException("Firmware download size");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public async Task<string> DownloadAsync(EspFirmwareRelease release, CancellationToken token = default)
    {
        // Wraps the single release in a schema-1 catalogue so a caller-supplied release meets the
        // same rules as the catalogue.
        Validate(new(1, [release], null));
        // Each download gets its own GUID-named directory, so parallel downloads cannot overwrite
        // each other.
        var dir = Path.Combine(Path.GetTempPath(), "RenraRo", "Firmware", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Any failure, including cancellation, deletes the whole directory and rethrows. The
        // caller receives a path only after every file has been verified.
        try
        {
            foreach (var f in release.Files)
            {
                // Resolves hardware/version/name against the catalogue URL, so the files sit under
                // the catalogue's directory.
                var uri = new Uri(new Uri(Catalog), $"{release.Hardware}/{release.Version}/{f.Name}");
                // The declared size is the read limit, so a longer body fails inside ReadAsync and
                // a shorter one fails the length check below.
                var bytes = await ReadAsync(uri, f.Size, token);
                if (bytes.Length != f.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Firmware SHA256");
                await File.WriteAllBytesAsync(Path.Combine(dir, f.Name), bytes, token);
            }
            var expected = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "DmxFirmware", "partition-table.bin"), token);
            var actual = await File.ReadAllBytesAsync(Path.Combine(dir, "partition-table.bin"), token);
            // The downloaded partition table must match the bundled one byte for byte.
            if (!expected.SequenceEqual(actual)) throw new InvalidDataException("Firmware partition layout");
            return dir;
        }
        catch { Directory.Delete(dir, true); throw; }
    }
}
