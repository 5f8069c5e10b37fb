using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Text.Json;

namespace PridaTix;

/// <summary>
/// Outcome of one update check; as a record, it compares by value.
/// </summary>
internal sealed record UpdateCheckResult(
    bool Configured,
    bool UpdateAvailable,
    string? LatestVersion,
    bool Critical,
    string? Notes,
    Uri? DownloadUri
);
/// <summary>
/// Reads the manifest address from appsettings.json ("UpdateManifestUrl"); an empty address means
/// not configured. The manifest is JSON: version, critical, notes, download_url.
/// </summary>
internal static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal static async Task<UpdateCheckResult> CheckAsync()
    {
        var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        var address = settings["UpdateManifestUrl"];
        if (string.IsNullOrWhiteSpace(address)) return new(false, false, null, false, null, null);
        // A failed fetch or a manifest without a valid version throws; MainForm reports it only
        // for a check the user started.
        using var manifest = JsonDocument.Parse(await Http.GetStringAsync(address));
        var root = manifest.RootElement;
        var latest = root.GetProperty("version").GetString()!;
        var own = typeof(UpdateService).Assembly.GetName().Version!;
        var download = root.TryGetProperty("download_url", out var url) && url.GetString() is { Length: > 0 } link ? new Uri(link) : null;
        return new(true, Version.Parse(latest) > new Version(own.Major, own.Minor, own.Build), latest,
            root.TryGetProperty("critical", out var critical) && critical.GetBoolean(),
            root.TryGetProperty("notes", out var notes) ? notes.GetString() : null, download);
    }
}
