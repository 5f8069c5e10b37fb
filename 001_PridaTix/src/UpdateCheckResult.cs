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
