/*
 * Wraps the website's hub API. Every call goes to one endpoint with an action query parameter,
 * carries the bearer Token when one is set, and turns non-success responses into
 * HttpRequestException with a readable message and the status code. JSON calls go through
 * SendAsync. Logout ignores the reply, and download streams the package body into a new file while
 * reporting percentage progress.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Services;

public sealed class HubClient : IDisposable
{
    /// <summary>
    /// Applies to every request made through this client, the small JSON calls included.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(30),
    };
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The website's API folder, taken from PELNODOR_API when it is set.
    /// </summary>
    public static readonly string ApiBase = Environment.GetEnvironmentVariable("PELNODOR_API") ?? "https://pelnodor.example/api/";
    private static readonly Uri Endpoint = new(ApiBase + "hub.php");

    public string? Token { get; set; }

    private HttpRequestMessage Request(HttpMethod method, string action, string? query = null)
    {
        // The action is escaped here, but query is appended as given, so callers must escape its
        // values, as DownloadAsync does for the product id.
        var url = new Uri(Endpoint.AbsoluteUri + "?action=" + Uri.EscapeDataString(action)
            + (query == null ? "" : "&" + query));
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return request;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is disposed together with the response, so each message can be sent only
        // once.
        using (request)
        using (HttpResponseMessage response = await _http.SendAsync(request, ct))
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(await FriendlyErrorAsync(response, ct), null, response.StatusCode);
            var value = await response.Content.ReadFromJsonAsync<T>(_json, ct);
            // A JSON null body becomes an InvalidDataException rather than a null result.
            return value ?? throw new InvalidDataException("Leere Serverantwort.");
        }
    }

    /// <summary>
    /// Prefers the server's JSON error string. A body that is not JSON, not an object, or whose
    /// error is not a string throws inside the try and falls back to text based on the status. For
    /// example, a 503 carrying an HTML page yields the generic HTTP 503 message.
    /// </summary>
    private static async Task<string> FriendlyErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (document.RootElement.TryGetProperty("error", out JsonElement error))
                return error.GetString() ?? "Unbekannter API-Fehler.";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Nicht-JSON-Fehler von Apache/WAF haben keine öffentliche JSON-Nachricht.
        }

        if (response.StatusCode == HttpStatusCode.NotFound)
            return "Website-API nicht gefunden (HTTP 404): https://pelnodor.example/api/hub.php. Prüfe, ob die Serverdateien am richtigen Ort hochgeladen wurden.";

        return $"Website-API: HTTP {(int)response.StatusCode} ({response.ReasonPhrase}). Prüfe die Serverinstallation.";
    }

    public Task<CatalogResponse> GetCatalogAsync(CancellationToken ct)
        => SendAsync<CatalogResponse>(Request(HttpMethod.Get, "catalog"), ct);

    public Task<MeResponse> GetMeAsync(CancellationToken ct)
        => SendAsync<MeResponse>(Request(HttpMethod.Get, "me"), ct);

    public Task<PairStartResponse> StartPairingAsync(CancellationToken ct)
    {
        HttpRequestMessage request = Request(HttpMethod.Post, "pair-start");
        // Sends an empty JSON object so the POST still has a JSON body.
        request.Content = JsonContent.Create(new { }, options: _json);
        return SendAsync<PairStartResponse>(request, ct);
    }

    public Task<PairPollResponse> PollAsync(string deviceCode, CancellationToken ct)
    {
        HttpRequestMessage request = Request(HttpMethod.Post, "pair-poll");
        request.Content = JsonContent.Create(new { deviceCode }, options: _json);
        return SendAsync<PairPollResponse>(request, ct);
    }

    /// <summary>
    /// The status is never checked, so a failed logout on the server does not throw here; only
    /// transport errors and cancellation do.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        using HttpRequestMessage request = Request(HttpMethod.Post, "logout");
        request.Content = JsonContent.Create(new { }, options: _json);
        using HttpResponseMessage response = await _http.SendAsync(request, ct);
    }

    public async Task DownloadAsync(HubProduct product, string zipDestination,
        IProgress<double> progress, CancellationToken ct)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get, "download", "product=" + Uri.EscapeDataString(product.Id));
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await FriendlyErrorAsync(response, ct), null, response.StatusCode);
        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        // Anything but zip or octet-stream is rejected, so an HTML page sent with status 200 is
        // never saved as a package.
        if (mediaType != "application/zip" && mediaType != "application/octet-stream")
            throw new InvalidDataException("Unerwarteter Download-Typ.");

        long? total = response.Content.Headers.ContentLength;
        await using Stream input = await response.Content.ReadAsStreamAsync(ct);
        // CreateNew throws if the destination already exists, so the caller must pass a fresh
        // path.
        await using var output = new FileStream(zipDestination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, useAsync: true);
        var buffer = new byte[131072];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // Percent is reported only when the length header is present and positive; 262,144 of
            // 1,048,576 bytes gives 25. Min caps the value at 100 if more arrives than was
            // announced.
            if (total > 0) progress.Report(Math.Min(100, done * 100.0 / total.Value));
        }
        // Always finishes at 100, even when no length was sent.
        progress.Report(100);
    }

    public void Dispose() => _http.Dispose();
}
