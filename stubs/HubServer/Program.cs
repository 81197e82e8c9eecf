/*
 * Stand-in for the PelnoDor.NET website's API, so that the manager's online jobs run and can be
 * tested where the website can't be reached. It is not the website: it serves hub.php (catalogue,
 * account, device pairing, logout, download) and manager-release.php for one account, keeps its
 * state in memory and reads its products, account and release from hubdata.json beside it. Each
 * package is a small ZIP built at start, holding a VST3 bundle with one non-empty file.
 * GET /approve?code=<userCode> stands in for the website's sign-in page that approves a pairing.
 * The account starts with no licence; only POST /test/grant, which the tests call, adds one.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

const int PairSeconds = 600;
const string ReleaseDownloadUrl = "https://pelnodor.example/api/manager-release.php?download=1";

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonSerializer.Deserialize<HubData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hubdata.json")), JsonSerializerOptions.Web)!;
var packages = data.Products.ToDictionary(p => p.Id,
    p => Zip(p.FileName + "/Contents/x86_64-win/" + p.FileName, p.Name + " " + p.Version));
var releaseFile = Zip("PelnoDor.Hub.exe", "PelnoDor.NET Plugin Manager " + data.Release?.Version);
var hashes = packages.ToDictionary(p => p.Key, p => Convert.ToHexStringLower(SHA256.HashData(p.Value)));
var releaseHash = Convert.ToHexStringLower(SHA256.HashData(releaseFile));
var tokens = new ConcurrentDictionary<string, bool>();
var licences = new ConcurrentDictionary<string, bool>();
var pairings = new ConcurrentDictionary<string, Pairing>();

app.MapGet("/api/hub.php", (HttpContext ctx, string action, string? product) =>
{
    var signedIn = SignedInToken(ctx) != null;
    switch (action)
    {
        case "catalog":
            return Results.Json(new
            {
                products = data.Products.Select(p => new
                {
                    p.Id, p.Name, p.Version, p.Description, p.Category, p.PriceText, p.IsFree,
                    Owned = signedIn && licences.ContainsKey(p.Id), p.FileName,
                    Sha256 = hashes[p.Id],
                    SizeBytes = packages[p.Id].LongLength,
                    ClaimUrl = "https://pelnodor.net/licence.php?product=" + p.Id,
                })
            });
        case "me":
            if (!signedIn) return NotSignedIn();
            return Results.Json(new { data.Account.Name, data.Account.Email, Verified = true, Licenses = licences.Keys.Order() });
        case "download":
            if (!signedIn) return NotSignedIn();
            if (product == null || !packages.TryGetValue(product, out var package)) return Error(404, "Unbekanntes Produkt.");
            if (!licences.ContainsKey(product)) return Error(403, "Für dieses Produkt besteht keine Lizenz.");
            return Results.File(package, "application/zip");
    }
    return Error(400, "Unbekannte Aktion.");
});

app.MapPost("/api/hub.php", async (HttpContext ctx, string action) =>
{
    switch (action)
    {
        case "pair-start":
            var pairing = new Pairing(RandomNumberGenerator.GetHexString(32, lowercase: true),
                RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), DateTimeOffset.UtcNow.AddSeconds(PairSeconds));
            pairings[pairing.DeviceCode] = pairing;
            Console.WriteLine($"Zuordnung bestätigen: {ctx.Request.Scheme}://{ctx.Request.Host}/approve?code={pairing.UserCode}");
            return Results.Json(new
            {
                pairing.DeviceCode, pairing.UserCode, ExpiresIn = PairSeconds,
                VerificationUrl = "https://pelnodor.net/pair.php?code=" + pairing.UserCode,
            });
        case "pair-poll":
            var poll = await ctx.Request.ReadFromJsonAsync<PollRequest>();
            if (poll?.DeviceCode == null || !pairings.TryGetValue(poll.DeviceCode, out var pending)
                || pending.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { Status = "expired" });
            if (pending.Token == null) return Results.Json(new { Status = "pending" });
            pairings.TryRemove(poll.DeviceCode, out _);
            return Results.Json(new { Status = "approved", pending.Token });
        case "logout":
            if (SignedInToken(ctx) is { } token) tokens.TryRemove(token, out _);
            return Results.Json(new { Ok = true });
    }
    return Error(400, "Unbekannte Aktion.");
});

app.MapGet("/approve", (string code) =>
{
    var pairing = pairings.Values.FirstOrDefault(p => p.UserCode == code && p.Expires >= DateTimeOffset.UtcNow);
    if (pairing == null) return Results.NotFound("Code unbekannt oder abgelaufen.");
    if (pairing.Token == null)
    {
        pairing.Token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        tokens[pairing.Token] = true;
    }
    return Results.Text("Gerät verbunden. Der Plugin Manager meldet sich beim nächsten Abruf an.");
});

// Only the tests call this: it stands in for a purchase on the website.
app.MapPost("/test/grant", (HttpContext ctx, string product) =>
{
    if (SignedInToken(ctx) == null) return NotSignedIn();
    licences[product] = true;
    return Results.NoContent();
});

app.MapGet("/api/manager-release.php", (string? download) =>
{
    if (data.Release == null) return Error(404, "Keine Programmversion veröffentlicht.");
    if (download == "1") return Results.File(releaseFile, "application/zip", "PelnoDor.Hub.zip");
    return Results.Json(new
    {
        data.Release.Version, data.Release.Notes, DownloadUrl = ReleaseDownloadUrl,
        Sha256 = releaseHash, SizeBytes = releaseFile.LongLength,
    });
});

app.Run();

string? SignedInToken(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.ContainsKey(header[7..]) ? header[7..] : null;
}

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static IResult NotSignedIn() => Error(401, "Nicht angemeldet oder Sitzung abgelaufen.");

static byte[] Zip(string entryName, string content)
{
    using var buffer = new MemoryStream();
    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
        writer.Write(content);
    return buffer.ToArray();
}

record HubData(Account Account, Release? Release, List<Product> Products);
record Account(string Name, string Email);
record Release(string Version, string Notes);
record Product(string Id, string Name, string Version, string Description, string Category, string PriceText, bool IsFree, string FileName);
record PollRequest(string? DeviceCode);
record Pairing(string DeviceCode, string UserCode, DateTimeOffset Expires)
{
    public string? Token { get; set; }
}
