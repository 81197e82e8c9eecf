using System.Net;
using PelnoDor.Hub.Models;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Tests;

public class WebsiteApiTests : IClassFixture<HubServerFixture>, IDisposable
{
    private readonly HubServerFixture _server;
    /// <summary>
    /// Starts without a token; SignInAsync or the pairing test sets one.
    /// </summary>
    private readonly HubClient _api = new();
    private readonly HttpClient _browser = new();

    public WebsiteApiTests(HubServerFixture server) => _server = server;

    [Fact]
    public async Task CatalogueListsProductsWithHashAndClaimPage()
    {
        var catalog = await _api.GetCatalogAsync(CancellationToken.None);

        Assert.NotEmpty(catalog.Products);
        Assert.All(catalog.Products, product =>
        {
            Assert.Matches("^[0-9a-fA-F]{64}$", product.Sha256);
            Assert.StartsWith("https://pelnodor.net/", product.ClaimUrl);
            // CheckName must give back each catalogue file name unchanged.
            Assert.Equal(product.FileName, PluginInstaller.CheckName(product));
        });
    }

    [Fact]
    public async Task PairingIsPendingUntilApprovedAndTheTokenSignsIn()
    {
        var pair = await _api.StartPairingAsync(CancellationToken.None);
        Assert.StartsWith("https://pelnodor.net/", pair.VerificationUrl);
        Assert.Equal("pending", (await _api.PollAsync(pair.DeviceCode, CancellationToken.None)).Status);

        (await _browser.GetAsync(_server.BaseUrl + "/approve?code=" + pair.UserCode)).EnsureSuccessStatusCode();
        // The browser only ever sees the user code, while the client polls with the device code.
        // Once the poll reports approved, the server drops the pairing.
        var poll = await _api.PollAsync(pair.DeviceCode, CancellationToken.None);
        Assert.Equal("approved", poll.Status);
        _api.Token = poll.Token;

        var me = await _api.GetMeAsync(CancellationToken.None);
        Assert.False(string.IsNullOrEmpty(me.Email));
        // Only this test grants kombinuid, so on the shared server it stays unlicensed until the
        // grant below.
        Assert.False(me.Owns("kombinuid"));
        await GrantAsync("kombinuid");
        Assert.True((await _api.GetMeAsync(CancellationToken.None)).Owns("kombinuid"));
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        await SignInAsync();

        await _api.LogoutAsync(CancellationToken.None);

        // After logout the server has forgotten the token, so the client must raise an
        // HttpRequestException carrying the 401 status and the server's error text as its message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetMeAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Equal("Nicht angemeldet oder Sitzung abgelaufen.", error.Message);
    }

    [Fact]
    public async Task LicensedProductDownloadsVerifiesAndInstalls()
    {
        await SignInAsync();
        await GrantAsync("sidechanger");
        var product = (await _api.GetCatalogAsync(CancellationToken.None)).Products.Single(p => p.Id == "sidechanger");
        var work = TestEnvironment.NewFolder();
        Directory.CreateDirectory(work);
        var zip = Path.Combine(work, "package.zip");
        // Collects every progress report so the last one can be checked after the download.
        var progress = new ProgressLog();

        await _api.DownloadAsync(product, zip, progress, CancellationToken.None);
        await PluginInstaller.VerifyArchiveAsync(zip, product.Sha256, CancellationToken.None);
        PluginInstaller.InstallZip(zip, product, "user", Path.Combine(work, "unpacked"));

        // The last report must be 100, so progress ends at the top of its scale.
        Assert.Equal(100, progress.Values.Last());
        Assert.True(PluginInstaller.IsOnDisk(new InstalledProduct { Id = product.Id, Scope = "user", FileName = product.FileName }));
    }

    [Fact]
    public async Task DownloadWithoutLicenceIsRefusedWithTheServersText()
    {
        await SignInAsync();
        // No test in this class grants pelnodor-net, so the server refuses with 403. The client
        // must pass the server's text on as the exception message.
        var product = (await _api.GetCatalogAsync(CancellationToken.None)).Products.Single(p => p.Id == "pelnodor-net");

        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            _api.DownloadAsync(product, Path.Combine(TestEnvironment.NewFolder(), "package.zip"), new ProgressLog(), CancellationToken.None));
        Assert.Equal("Für dieses Produkt besteht keine Lizenz.", error.Message);
    }

    [Fact]
    public async Task ManagerReleaseIsFoundAndNewerThanAnOlderVersion()
    {
        using var updates = new ManagerUpdateClient();

        var release = await updates.CheckAsync(CancellationToken.None);

        Assert.NotNull(release);
        // Holds as long as the release version in the server's hubdata.json is above 1.1.2.
        Assert.True(VersionComparer.IsNewer(release.Version, "1.1.2"));
    }

    private async Task SignInAsync()
    {
        var pair = await _api.StartPairingAsync(CancellationToken.None);
        (await _browser.GetAsync(_server.BaseUrl + "/approve?code=" + pair.UserCode)).EnsureSuccessStatusCode();
        // The first poll after approval carries the token; its status is not checked here.
        _api.Token = (await _api.PollAsync(pair.DeviceCode, CancellationToken.None)).Token;
    }

    // Stands in for a purchase on the website.
    private async Task GrantAsync(string productId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _server.BaseUrl + "/test/grant?product=" + productId);
        // Sends the client's current token, so this only works after sign-in. Without a token the
        // server answers 401 and EnsureSuccessStatusCode throws.
        request.Headers.Authorization = new("Bearer", _api.Token);
        (await _browser.SendAsync(request)).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _api.Dispose();
        _browser.Dispose();
    }

    /// <summary>
    /// Keeps every reported value in the order it arrived.
    /// </summary>
    private sealed class ProgressLog : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
