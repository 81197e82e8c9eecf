/*
 * Runs the plugin library window. When the window loads it refreshes the catalogue and checks the
 * manager version in parallel, then builds one ProductTile per product into an observable
 * collection whose default view is filtered by the sidebar tab and the search text. Account
 * linking polls a device code until the server returns a token, which is stored and followed by a
 * refresh. Install and remove share a single-slot semaphore, and each updates the persisted
 * installed list only after checking the result on disk. Every async handler is started
 * fire-and-forget through SafeAsync, which turns failures into a status line and a message box.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelnoDor.Hub.Models;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// Carries the bearer token. It is loaded from stored state at start, replaced after pairing,
    /// and cleared on logout or when the account request returns 401.
    /// </summary>
    private readonly HubClient _api = new();
    private readonly ObservableCollection<ProductTile> _products = new();
    private readonly ManagerUpdateClient _managerUpdates = new();
    /// <summary>
    /// Set only by CheckManagerVersionAsync. A non-null value means a newer release was found, and
    /// it controls whether both download buttons are visible.
    /// </summary>
    private ManagerRelease? _availableManagerRelease;
    /// <summary>
    /// Prevents overlapping checks, because Loaded, the refresh button and the settings button can
    /// each start one.
    /// </summary>
    private bool _managerCheckRunning;
    /// <summary>
    /// Cancelled when the window closes. Network calls and the pairing source are tied to it, so
    /// their work stops with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Has a count of 1 and is taken with zero wait by both install and remove, so a second click
    /// gets a status message instead of waiting in a queue.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);
    /// <summary>
    /// Replaced on every pairing start and linked to _lifetime, so closing the window also stops
    /// polling.
    /// </summary>
    private CancellationTokenSource? _pairCancellation;
    /// <summary>
    /// Holds the Tag of the last sidebar button: "all", "owned", "installed" or "updates". Any
    /// other value shows every tile.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Records which plugins are installed and where. LocalState persists it after each install and
    /// removal.
    /// </summary>
    private List<InstalledProduct> _installed = new();
    private bool _loggedIn;
    /// <summary>
    /// False once the catalogue request has failed. Pairing and installing refuse to run while it
    /// is false.
    /// </summary>
    private bool _catalogOnline;
    /// <summary>
    /// Kept so the overlay's browser button can reopen the same verification page.
    /// </summary>
    private string? _pairLink;

    public MainWindow()
    {
        InitializeComponent();
        ProductsList.ItemsSource = _products;
        // The filter only runs when the view is refreshed, so UpdateVisibleCount must follow any
        // change to the search text, the tab or a tile's state.
        CollectionViewSource.GetDefaultView(_products).Filter = FilterProduct;
        // Records whose files no longer exist are dropped in memory here. The shorter list is
        // saved only at the next install or removal.
        _installed = LocalState.LoadInstalled().Where(PluginInstaller.IsOnDisk).ToList();
        _api.Token = LocalState.LoadToken();
        LoginButton.Content = "Konto verbinden";
        Loaded += (_, _) => { _ = SafeAsync(RefreshAsync); _ = SafeAsync(CheckManagerVersionAsync); };
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The token is cancelled before the clients are disposed, so pending operations see the
        // cancellation first.
        _lifetime.Cancel();
        _pairCancellation?.Cancel();
        _api.Dispose();
        _managerUpdates.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Cancellation ends silently, so closing the window or cancelling pairing raises no dialog.
    /// Any other exception message is shown to the user as is, which is why the exceptions thrown
    /// in this class carry user-facing German sentences.
    /// </summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = "Fehler: " + ex.Message;
            MessageBox.Show(this, ex.Message, "PelnoDor.NET Plugin Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The search text must match the name, description or category, ignoring case, and then the
    /// tab rule applies. Example: the query "synth" on the "owned" tab keeps only owned tiles that
    /// contain "synth". On "updates" a tile also has to be owned, so updates for unlicensed plugins
    /// stay hidden.
    /// </summary>
    private bool FilterProduct(object obj)
    {
        if (obj is not ProductTile tile) return false;
        var query = SearchBox?.Text?.Trim() ?? "";
        var matchesQuery = string.IsNullOrEmpty(query)
            || tile.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || tile.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
            || tile.Category.Contains(query, StringComparison.OrdinalIgnoreCase);
        if (!matchesQuery) return false;
        return _filter switch
        {
            "owned" => tile.Owned,
            "installed" => tile.Installed,
            "updates" => tile.HasUpdate && tile.Owned,
            _ => true
        };
    }

    private void UpdateVisibleCount()
    {
        // Refresh re-runs FilterProduct over all tiles, and the count then enumerates the filtered
        // view. Example: 12 tiles of which 3 pass gives "3 von 12 Plugins".
        var view = CollectionViewSource.GetDefaultView(_products);
        view.Refresh();
        CountText.Text = $"{view.Cast<object>().Count()} von {_products.Count} Plugins";
    }

    private async Task CheckManagerVersionAsync()
    {
        // The flag is read and set on the UI thread before the first await, so a call that arrives
        // while another check is awaiting returns at once.
        if (_managerCheckRunning) return;
        _managerCheckRunning = true;
        CheckManagerButton.IsEnabled = false;
        try
        {
            ManagerUpdateStatus.Text = "Prüfe Programmversion auf pelnodor.net ...";
            var release = await _managerUpdates.CheckAsync(_lifetime.Token);
            // ToString(3) yields major.minor.build. The fixed string is used only when the
            // assembly has no version.
            var currentText = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.2";
            if (release is null)
            {
                _availableManagerRelease = null;
                ManagerUpdateStatus.Text = "Noch keine Programmversion im Adminbereich veröffentlicht. Installiert: v" + currentText;
                return;
            }
            // The release is kept only when VersionComparer reports the server version as newer.
            // An equal or older server version counts as up to date.
            if (VersionComparer.IsNewer(release.Version, currentText))
            {
                _availableManagerRelease = release;
                ManagerUpdateStatus.Text = "Neue Version v" + release.Version + " verfügbar (installiert: v" + currentText + "). "
                    + (string.IsNullOrEmpty(release.Notes) ? "" : "Neu: " + release.Notes);
            }
            else
            {
                _availableManagerRelease = null;
                ManagerUpdateStatus.Text = "Plugin Manager v" + currentText + " ist aktuell (Server: v" + release.Version + ").";
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or InvalidDataException or JsonException)
        {
            _availableManagerRelease = null;
            ManagerUpdateStatus.Text = "Programm-Updateprüfung nicht erreichbar. Plugin-Funktionen bleiben verfügbar.";
        }
        finally
        {
            // Visibility is taken from the field on every path, so a failure that reset the field
            // also hides both download buttons.
            var show = _availableManagerRelease is not null;
            AppUpdateButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            DownloadManagerButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) AppUpdateButton.Content = "⬇   Plugin Manager v" + _availableManagerRelease!.Version;
            CheckManagerButton.IsEnabled = true;
            _managerCheckRunning = false;
        }
    }

    private void CheckManager_Click(object sender, RoutedEventArgs e) => _ = SafeAsync(CheckManagerVersionAsync);

    /// <summary>
    /// Only asks the user and opens a browser download. Nothing here replaces the running program.
    /// </summary>
    private void ManagerUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_availableManagerRelease is null) return;
        var answer = MessageBox.Show(this,
            "Für den PelnoDor.NET Plugin Manager ist Version " + _availableManagerRelease.Version + " verfügbar.\n\n"
            + "Die ZIP wird über die offizielle PelnoDor.NET-Website heruntergeladen. Bitte den Manager vor dem Ersetzen der EXE schließen.\n\nJetzt herunterladen?",
            "Plugin Manager aktualisieren", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
            OpenWebsite("https://pelnodor.net/api/manager-release.php?download=1");
    }

    /// <summary>
    /// Has three outcomes. When signed in, tiles show ownership from the account. When the
    /// catalogue loads but the token is rejected with 401, the token is cleared and every tile is
    /// unowned. When an HttpRequestException reaches the outer handler, the offline list is used
    /// instead. Account errors other than 401 fail the inner filter, reach that outer handler, and
    /// also switch to the offline list.
    /// </summary>
    private async Task RefreshAsync()
    {
        CatalogResponse catalog;
        try
        {
            catalog = await _api.GetCatalogAsync(_lifetime.Token);
            _catalogOnline = true;
            AccountHeading.Text = "Kontoverbindung ...";
            AccountDescription.Text = "Anmeldestatus wird auf pelnodor.net geprüft.";
            MeResponse me;
            try
            {
                me = await _api.GetMeAsync(_lifetime.Token);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The token is cleared both in memory and in storage, so the next start does not
                // send the rejected token again.
                _api.Token = null;
                LocalState.ClearToken();
                _loggedIn = false;
                AccountHeading.Text = "Website anmelden";
                AccountDescription.Text = "Für Käufe, Downloads und Lizenzprüfung erforderlich. Downloads sind immer SHA-256-geprüfte Einzel-ZIPs.";
                LoginButton.Content = "Konto verbinden";
                AccountAction.Content = "Verbinden";
                StatusText.Text = "Anmeldung erforderlich. Öffne die Zuordnungsseite auf pelnodor.net.";
                _products.Clear();
                foreach (var product in catalog.Products)
                {
                    var owned = false;
                    var installed = _installed.FirstOrDefault(i => i.Id == product.Id);
                    var version = installed is not null ? InstalledProduct.TranslateVersion(installed, product) : (owned ? product.Version : "Freeware");
                    // The tile gets the matching installation record even when signed out, so its
                    // installed state still shows.
                    _products.Add(new ProductTile(product, owned, version, installed));
                }
                UpdateVisibleCount();
                return;
            }
            _loggedIn = true;


            _products.Clear();
            foreach (var product in catalog.Products)
            {
                // Ownership comes from the account response. The label is the installed version as
                // translated against the catalogue entry; otherwise it is the catalogue version
                // for owned products and "Freeware" for the rest.
                var owned = me.Owns(product.Id);
                var installed = _installed.FirstOrDefault(i => i.Id == product.Id);

                var version = installed != null ? InstalledProduct.TranslateVersion(installed, product) : (owned ? product.Version : "Freeware");
                _products.Add(new ProductTile(product, owned, version, installed));
            }
            AccountHeading.Text = "Angemeldet: " + me.Email;
            AccountDescription.Text = "Lizenzen, Käufe, Downloads und Rechnungsbetreff sind mit dieser pelnodor.net-Anmeldung verknüpft.";
            LoginButton.Content = "Abmelden";
            AccountAction.Content = "Abmelden";
            StatusText.Text = _products.Count(p => p.HasUpdate) > 0
                ? _products.Count(p => p.HasUpdate) + " Update(s) verfügbar."
                : "Bibliothek synchronisiert.";
        }
        catch (HttpRequestException)
        {
            // Marking the catalogue offline blocks pairing and installing until a later refresh
            // succeeds.
            _catalogOnline = false;
            _loggedIn = false;
            ManagerUpdateStatus.Text = "Updateprüfung wartet auf den pelnodor.net-Server.";
            AccountDescription.Text = "Vorschaumodus: abgesicherte Remote-Endpunkte und SHA-256-Garantien werden noch nicht geladen.";
            _products.Clear();
            // In this list free products count as owned. A non-free product without an
            // installation would show "Noch nicht verfügbar".
            foreach (var offlineProduct in OfflineCatalog())
            {
                var installed = _installed.FirstOrDefault(i => i.Id == offlineProduct.Id);

                var version = installed != null ? InstalledProduct.TranslateVersion(installed, offlineProduct) : (offlineProduct.IsFree ? offlineProduct.Version : "Noch nicht verfügbar");
                _products.Add(new ProductTile(offlineProduct, offlineProduct.IsFree, version, installed));
            }
            StatusText.Text = "Die Plugin-Website ist gerade nicht erreichbar.";
        }
        finally
        {
            UpdateVisibleCount();
        }
    }

    /// <summary>
    /// A fixed list shown when the site cannot be reached. Installing from it is blocked anyway by
    /// the _catalogOnline check in ProductActionAsync.
    /// </summary>
    private static List<HubProduct> OfflineCatalog() =>
    [
        new() { Id = "pelnodor-net", Name = "PelnoDor.NET", Version = "1.1.0", Category = "Instrument / Synthesizer", Description = "Klassisches Synthesizer-Instrument mit Filter, Hüllkurve, Keyboard und Oszilloskop.", PriceText = "Freeware · €0,00", IsFree = true, FileName = "PelnoDor.NET.vst3", ClaimUrl = "https://pelnodor.net/licence.php?product=pelnodor-net" },
        new() { Id = "kombinuid", Name = "Kombinuid", Version = "1.2.0", Category = "Hybrid-Synthesizer", Description = "Fünf PelnoDor-Klassiker vereint: sechs Oszillatoren, Piano-Layer, Modulation und Effekte.", PriceText = "Freeware · €0,00", IsFree = true, FileName = "Kombinuid.vst3", ClaimUrl = "https://pelnodor.net/licence.php?product=kombinuid" },
        new() { Id = "sidechanger", Name = "Sidechanger", Version = "1.4.6", Category = "Audioeffekt", Description = "Ducking, Pumping, LFO-Bewegung und frequenzabhängige Dynamik für deine Tracks.", PriceText = "Freeware · €0,00", IsFree = true, FileName = "Sidechanger.vst3", ClaimUrl = "https://pelnodor.net/licence.php?product=sidechanger" }
    ];

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // A button without a string Tag falls back to "all". Choosing any tab also leaves the
        // settings page.
        _filter = (sender as Button)?.Tag as string ?? "all";
        LibraryPanel.Visibility = Visibility.Visible;
        SettingsPanel.Visibility = Visibility.Collapsed;
        UpdateVisibleCount();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint lies over the text box and shows only while the box is empty. The null checks
        // skip the work while those elements are not yet assigned.
        if (SearchHint != null) SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (ProductsList is not null && CountText is not null) UpdateVisibleCount();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        LibraryPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) { _ = SafeAsync(RefreshAsync); _ = SafeAsync(CheckManagerVersionAsync); }
    private void Website_Click(object sender, RoutedEventArgs e) => OpenWebsite("https://pelnodor.net/");
    private void AccountPage_Click(object sender, RoutedEventArgs e) => OpenWebsite("https://pelnodor.net/account.php");

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => _ = SafeAsync(() =>
    {
        // The scope is read from the radio buttons at click time. Only the per-user folder is
        // created on demand. A missing system-wide folder raises an error, which SafeAsync shows.
        var scope = MachineInstallRadio.IsChecked == true ? "machine" : "user";
        var path = PluginInstaller.FolderForScope(scope);
        if (!Directory.Exists(path))
        {
            if (scope == "machine")
                throw new DirectoryNotFoundException("Der systemweite VST3-Ordner ist noch nicht vorhanden. Er wird bei der ersten Installation angelegt.");
            Directory.CreateDirectory(path);
        }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    });

    private static void OpenWebsite(string url)
    {
        // Accepts only absolute https URLs whose host equals the site host exactly, ignoring case,
        // so subdomains fail as well. Any other link, including claim or verification URLs sent by
        // the server, throws instead of being launched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, "pelnodor.net", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Der Link gehört nicht zur offiziellen PelnoDor.NET-Website.");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// The choice between logout and pairing is made when the button is clicked.
    /// </summary>
    private void Login_Click(object sender, RoutedEventArgs e) => _ = SafeAsync(_loggedIn ? LogoutAsync : StartPairAsync);

    private async Task LogoutAsync()
    {
        _pairCancellation?.Cancel();
        // A failed server logout is ignored. The finally block always drops the local token, and
        // the refresh that follows rebuilds the list.
        try { await _api.LogoutAsync(_lifetime.Token); }
        catch (HttpRequestException) { }
        finally { _api.Token = null; LocalState.ClearToken(); }
        await RefreshAsync();
    }

    private async Task StartPairAsync()
    {
        // Pairing needs the catalogue to be online, so in offline mode it stops here with a
        // message instead of making a request.
        if (!_catalogOnline)
            throw new InvalidOperationException("Die Website-API ist nicht erreichbar. Bitte zunächst die PHP-Serverdateien einrichten.");

        // Any earlier pairing is cancelled first, so only one polling loop runs at a time.
        _pairCancellation?.Cancel();
        _pairCancellation?.Dispose();
        _pairCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var ct = _pairCancellation.Token;

        var pair = await _api.StartPairingAsync(ct);
        // Both codes are needed: the device code for polling and the user code for display.
        if (string.IsNullOrEmpty(pair.DeviceCode) || string.IsNullOrEmpty(pair.UserCode))
            throw new InvalidDataException("Ungültige Anmeldeantwort des Servers.");

        _pairLink = pair.VerificationUrl;
        PairCode.Text = pair.UserCode;
        PairStatus.Text = "Warte auf Bestätigung im Browser ...";
        PairingOverlay.Visibility = Visibility.Visible;
        // A verification URL that OpenWebsite rejects throws here, outside the try below, so that
        // error reaches SafeAsync.
        OpenWebsite(_pairLink);

        try
        {
            // The server lifetime is clamped to between 30 and 900 seconds. Example: 1800 becomes
            // 15 minutes and 0 becomes 30 seconds. With one poll every 3 seconds, that allows at
            // most about 300 polls.
            var timeout = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(pair.ExpiresIn, 30, 900));
            while (DateTimeOffset.UtcNow < timeout && !ct.IsCancellationRequested)
            {
                // The wait comes before each poll, so the first poll happens 3 seconds after the
                // browser opens.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                var poll = await _api.PollAsync(pair.DeviceCode, ct);
                if (poll.Status == "pending") continue;
                // Only "approved" with a non-empty token completes pairing. The token is saved
                // before the refresh so the refresh already runs signed in.
                if (poll.Status == "approved" && !string.IsNullOrEmpty(poll.Token))
                {
                    _api.Token = poll.Token;
                    LocalState.SaveToken(poll.Token);
                    PairingOverlay.Visibility = Visibility.Collapsed;
                    await RefreshAsync();
                    return;
                }
                // Any other status, or approval without a token, ends the loop with an error.
                throw new InvalidOperationException("Anmeldecode abgelaufen oder ungültig. Bitte erneut verbinden.");
            }
            // Reached when the time runs out. A cancellation instead leaves the overlay alone,
            // because the cancel button has already hidden it.
            if (!ct.IsCancellationRequested)
                PairStatus.Text = "Der Code ist abgelaufen. Bitte abbrechen und erneut starten.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The error is shown in the overlay and the status line but not rethrown, so no
            // message box appears and the overlay stays open.
            PairStatus.Text = ex.Message;
            StatusText.Text = "Anmeldung: " + ex.Message;
        }
    }

    private void CancelPair_Click(object sender, RoutedEventArgs e)
    {
        // The overlay closes at once. The loop stops at its next delay or poll because both take
        // the token.
        _pairCancellation?.Cancel();
        PairingOverlay.Visibility = Visibility.Collapsed;
    }

    private void OpenPairBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (_pairLink is null) return;
        _ = SafeAsync(() =>
        {
            OpenWebsite(_pairLink);
            return Task.CompletedTask;
        });
    }

    private void OpenInstalledFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ProductTile tile || tile.Installation is null) return;
        _ = SafeAsync(() =>
        {
            // The installation is read again when the delegate runs, and the files are checked,
            // before the folder that contains the plugin is opened.
            var installed = tile.Installation;
            if (installed == null || !PluginInstaller.IsOnDisk(installed))
                throw new FileNotFoundException("Das Plugin wurde am gespeicherten Installationsort nicht gefunden. Bitte aktualisieren und erneut installieren.");

            var path = PluginInstaller.PathFor(installed);
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
            StatusText.Text = "Installiert unter: " + path;
            return Task.CompletedTask;
        });
    }

    private void ProductAction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is ProductTile product) _ = SafeAsync(() => ProductActionAsync(product));
    }

    /// <summary>
    /// Its checks run in order: offline mode throws, a signed-out user starts pairing instead, and
    /// an unowned product opens its claim page. Only then is the shared lock taken, and the finally
    /// block below always releases it.
    /// </summary>
    private async Task ProductActionAsync(ProductTile tile)
    {
        if (!_catalogOnline)
            throw new InvalidOperationException("Vorschaumodus: keine Lizenzprüfung und keine Downloads möglich.");
        if (!_loggedIn)
        {
            await StartPairAsync();
            return;
        }
        if (!tile.Owned)
        {
            OpenWebsite(tile.Product.ClaimUrl);
            StatusText.Text = "Lizenz auf pelnodor.net erwerben/freischalten und danach 'Aktualisieren' wählen.";
            return;
        }
        if (!await _downloadLock.WaitAsync(0))
        {
            StatusText.Text = "Eine Installation läuft bereits. Bitte erst diese abschließen.";
            return;
        }
        tile.IsBusy = true;
        // Each run gets its own temporary folder, which is deleted in the finally block. An elevated
        // manager uses one directly in the Windows temp folder, so unelevated processes can't change
        // the package after its SHA-256 check.
        var temp = PluginInstaller.IsAdministrator()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "PelnoDorNET-Hub-" + Guid.NewGuid().ToString("N"))
            : Path.Combine(Path.GetTempPath(), "PelnoDorNET-Hub", Guid.NewGuid().ToString("N"));
        try
        {
            // The server must supply a checksum. Without one, nothing is downloaded.
            if (string.IsNullOrWhiteSpace(tile.Product.Sha256))
                throw new InvalidDataException("Noch kein verifizierter Installer auf dem Server vorhanden.");
            var scope = MachineInstallRadio.IsChecked == true ? "machine" : "user";
            // A reinstall must keep the scope it already has. Example: if the plugin is installed
            // for the user and "Systemweit" is selected, this throws until the plugin is removed.
            if (tile.Installation is not null && tile.Installation.Scope != scope)
                throw new InvalidOperationException("Das Plugin liegt bereits unter: " + PluginInstaller.PathFor(tile.Installation) + "\n"
                    + "Um den Installationsort zu wechseln, bitte zuerst das Plugin deinstallieren. "
                    + "Danach unter Einstellungen den gewünschten Ort auswählen und erneut installieren.");
            // Updates keep the existing scope. Fresh installs use the radio button choice.
            var installScope = tile.Installation?.Scope ?? scope;
            Directory.CreateDirectory(temp);
            var zip = Path.Combine(temp, "package.zip");
            StatusText.Text = "Geschützten Download anfordern: " + tile.Name;
            // The Progress is created on the UI thread, so its callback runs there and sets the
            // percentage shown by the tile's progress bar, whose maximum is 100.
            var progress = new Progress<double>(percent => tile.Progress = percent);
            await _api.DownloadAsync(tile.Product, zip, progress, _lifetime.Token);
            StatusText.Text = "Überprüfe SHA-256 und installiere " + tile.Name + " ...";
            // Verification runs before any extraction, on both the elevated and the direct path.
            await PluginInstaller.VerifyArchiveAsync(zip, tile.Product.Sha256, _lifetime.Token);
            if (installScope == "machine" && !PluginInstaller.IsAdministrator())
            {
                StatusText.Text = "Windows fragt jetzt Administratorrechte für die VST3-Installation an ...";
                // Returns false when the user declines the administrator prompt. Status messages
                // from the elevated process are passed to the status line.
                var approved = await ElevatedPluginOperations.InstallMachineAsync(zip, tile.Product,
                    message => StatusText.Text = message);
                if (!approved)
                {
                    StatusText.Text = "Administrator-Abfrage abgebrochen. Das Plugin wurde nicht installiert.";
                    return;
                }
            }
            else
                await Task.Run(() => PluginInstaller.InstallZip(zip, tile.Product, installScope, Path.Combine(temp, "unpacked")), _lifetime.Token);
            // The record is built from catalogue data. CheckName supplies the file name that
            // IsOnDisk and PathFor look for.
            var installed = new InstalledProduct
            {
                Id = tile.Product.Id,
                Version = tile.Product.Version,
                Scope = installScope,
                FileName = PluginInstaller.CheckName(tile.Product)
            };
            // The disk is checked on both install paths before the record is kept.
            if (!PluginInstaller.IsOnDisk(installed))
                throw new InvalidDataException("Installation nicht bestätigt: Das VST3-Plugin enthält am Zielort keine nachweisbaren Windows-x64-Programmdateien. " + PluginInstaller.PathFor(installed));
            // Any earlier record for the same product and scope is replaced, so a reinstall never
            // leaves two entries.
            _installed.RemoveAll(x => x.Id == tile.Product.Id && x.Scope == installScope);
            _installed.Add(installed);
            LocalState.SaveInstalled(_installed);
            tile.SetInstallation(installed);
            UpdateVisibleCount();
            StatusText.Text = tile.Name + " V" + tile.Product.Version + " installiert unter: " + PluginInstaller.PathFor(installed) + " – DAW neu starten und Plugin-Scan durchführen.";
        }
        finally
        {
            // Resetting the progress, releasing the lock and deleting the temporary folder all
            // happen on every exit. Cleanup errors are ignored so they do not hide the result of
            // the install.
            tile.IsBusy = false;
            tile.Progress = 0;
            _downloadLock.Release();
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is ProductTile product) _ = SafeAsync(() => RemoveAsync(product));
    }

    private async Task RemoveAsync(ProductTile tile)
    {
        // The installation is captured once, so the rest of the method works on that record even
        // if the tile changes.
        var installation = tile.Installation;
        if (installation is null)
            return;
        var answer = MessageBox.Show(this, "'" + tile.Name + "' wirklich deinstallieren? Bitte die DAW vorher schließen.",
            "Plugin entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The confirmation dialog comes before the lock is taken, so an open dialog never blocks
        // an install.
        if (answer != MessageBoxResult.Yes) return;
        if (!await _downloadLock.WaitAsync(0))
        {
            StatusText.Text = "Eine Installation oder Deinstallation läuft bereits.";
            return;
        }
        tile.IsBusy = true;
        try
        {
            // The system-wide folder needs administrator rights, so without them the removal runs
            // in an elevated process.
            if (installation.Scope == "machine" && !PluginInstaller.IsAdministrator())
            {
                StatusText.Text = "Windows fragt jetzt Administratorrechte zum Entfernen von " + tile.Name + " an ...";
                var approved = await ElevatedPluginOperations.RemoveMachineAsync(installation,
                    message => StatusText.Text = message);
                if (!approved)
                {
                    StatusText.Text = "Administrator-Abfrage abgebrochen. Das Plugin bleibt installiert.";
                    return;
                }
            }
            else
            {
                PluginInstaller.Remove(installation);
            }
            // Both removal paths are checked on disk. If files remain, the exception leaves the
            // record and the tile unchanged.
            if (PluginInstaller.IsOnDisk(installation))
                throw new IOException("Das Plugin wurde nicht vollständig entfernt: " + PluginInstaller.PathFor(installation));
            // The record is dropped and saved only after the files are confirmed gone.
            _installed.RemoveAll(x => x.Id == installation.Id && x.Scope == installation.Scope);
            LocalState.SaveInstalled(_installed);
            tile.SetInstallation(null);
            UpdateVisibleCount();
            StatusText.Text = tile.Name + " wurde entfernt.";
        }
        finally
        {
            tile.IsBusy = false;
            // The lock is released on every exit, including a declined prompt or a failed removal.
            _downloadLock.Release();
        }
    }
}
