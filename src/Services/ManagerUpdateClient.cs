/*
 * Asks the release endpoint for the newest manager build and returns it only after checking every
 * field against fixed limits. A 404 or 204 means no release and yields null; any other failure
 * status throws.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Services;

public sealed class ManagerUpdateClient : IDisposable
{
    public const string DownloadUrl = "https://pelnodor.example/api/manager-release.php?download=1";
    private static readonly string ReleaseUrl = HubClient.ApiBase + "manager-release.php";
    /// <summary>
    /// This 12-second limit covers the whole check request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public async Task<ManagerRelease?> CheckAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.GetAsync(ReleaseUrl, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.NoContent)
            return null;
        response.EnsureSuccessStatusCode();
        ManagerRelease? release = await response.Content.ReadFromJsonAsync<ManagerRelease>(cancellationToken);
        // Rejects the reply if any field is out of range. The version must be non-blank and at
        // most 40 characters, and the notes must be present and at most 1500 characters. The
        // SHA-256 must be 64 hex digits, and the size must run from 1 byte to 300 MiB (314,572,800
        // bytes). The download URL must exactly equal DownloadUrl.
        if (release is null
            || string.IsNullOrWhiteSpace(release.Version)
            || release.Version.Length > 40
            || release.Notes is null || release.Notes.Length > 1500
            || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$")
            || release.SizeBytes <= 0 || release.SizeBytes > 300L * 1024 * 1024
            || !string.Equals(release.DownloadUrl, DownloadUrl, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Ungültige Antwort der Manager-Updateverwaltung.");
        }
        return release;
    }

    public void Dispose() => _http.Dispose();
}
