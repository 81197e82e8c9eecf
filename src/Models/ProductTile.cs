/*
 * Plain data holders cover catalogue products, the manager's own release, account details,
 * device-pairing replies and local installation records. ProductTile pairs one catalogue product
 * with its optional installation for display. It derives all its texts and flags from Product,
 * Owned, Installation, IsPreviewOnly and IsBusy. Installation changes only through SetInstallation
 * and busy state only through IsBusy, so those two places raise PropertyChanged for every value
 * that depends on them.
 */
using System.ComponentModel;
using System.Windows;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Models;

public sealed class HubProduct
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string PriceText { get; set; } = "";
    public bool IsFree { get; set; }
    public bool Owned { get; set; }
    /// <summary>
    /// CheckName requires this to match the plugin-name pattern and contain no directory part
    /// before an install proceeds.
    /// </summary>
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string ClaimUrl { get; set; } = "";
}

public sealed class ManagerRelease
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
}

public sealed class CatalogResponse
{
    public List<HubProduct> Products { get; set; } = [];
}

public sealed class MeResponse
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Verified { get; set; }
    /// <summary>
    /// Ids of the products the account holds a licence for.
    /// </summary>
    public List<string> Licenses { get; set; } = [];

    public bool Owns(string productId) => Licenses.Contains(productId);
}

public sealed class PairStartResponse
{
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUrl { get; set; } = "";
    public int ExpiresIn { get; set; }
}

public sealed class PairPollResponse
{
    public string Status { get; set; } = "";
    public string? Token { get; set; }
}

public sealed class InstalledProduct
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// PluginInstaller accepts only "user" and "machine"; any other value makes PathFor and Remove
    /// throw and IsOnDisk return false.
    /// </summary>
    public string Scope { get; set; } = "user";

    /// <summary>
    /// The version label of an installed product: the recorded version, or the catalogue's version
    /// when the record holds none.
    /// </summary>
    public static string TranslateVersion(InstalledProduct installed, HubProduct product)
        => string.IsNullOrEmpty(installed.Version) ? product.Version : installed.Version;
}

public sealed class ProductTile : INotifyPropertyChanged
{
    public HubProduct Product { get; }
    public InstalledProduct? Installation { get; private set; }
    public bool IsPreviewOnly { get; }
    /// <summary>
    /// The version label worked out when the tile was built.
    /// </summary>
    public string VersionLabel { get; } = "";

    public string Name => Product.Name;
    /// <summary>
    /// With "1.3.0" online and "1.2.0" installed this reads "Online: V1.3.0   •   Installiert:
    /// V1.2.0   •   Windows x64   •   VST3"; without an installation the middle segment is left
    /// out.
    /// </summary>
    public string VersionText => "Online: V" + Product.Version + (Installation is null ? "" : "   •   Installiert: V" + Installation.Version) + "   •   Windows x64   •   VST3";
    public string Description => Product.Description;
    public string Category => Product.Category.ToUpperInvariant();
    public string PriceText => Product.PriceText;
    public bool Owned { get; }
    public bool Installed => Installation is not null;
    /// <summary>
    /// Goes through PathFor, so a record with an invalid scope or file name makes reading this
    /// property throw.
    /// </summary>
    public string InstallationPath => Installation is null ? "" : PluginInstaller.PathFor(Installation);
    /// <summary>
    /// False when nothing is installed or when either version string fails to parse.
    /// </summary>
    public bool HasUpdate => Installation is not null && VersionComparer.IsNewer(Product.Version, Installation.Version);
    /// <summary>
    /// Preview overrides everything; otherwise ownership, then installation, then update decide, so
    /// an owned product installed at 1.2.0 with 1.3.0 online shows "UPDATE VERFÜGBAR" and the
    /// action "Aktualisieren".
    /// </summary>
    public string StateText => IsPreviewOnly ? "VORSCHAU · NICHT VERBUNDEN" : Owned ? Installed ? HasUpdate ? "UPDATE VERFÜGBAR" : "INSTALLIERT" : "BEREIT ZUR INSTALLATION" : "NICHT FREIGESCHALTET";
    /// <summary>
    /// Unowned products split on IsFree: free ones offer "Lizenz holen", paid ones "Zum Shop".
    /// </summary>
    public string ActionText => IsPreviewOnly ? "Server einrichten" : Owned ? Installed ? HasUpdate ? "Aktualisieren" : "Neu installieren" : "Installieren" : Product.IsFree ? "Lizenz holen" : "Zum Shop";

    bool _isBusy;
    /// <summary>
    /// CanAct and CanRemove read IsBusy, so they are re-announced whenever it changes.
    /// </summary>
    public bool IsBusy { get => _isBusy; set { _isBusy = value; Notify(); Notify(nameof(CanAct)); Notify(nameof(CanRemove)); } }
    // Hub preview tiles never become actionable; server catalogue entries keep their real ownership/install state.
    public bool CanAct => !IsBusy && !IsPreviewOnly;
    /// <summary>
    /// Depends on an installation, not on ownership, so an installed product stays removable even
    /// when it is not owned.
    /// </summary>
    public bool CanRemove => !IsBusy && Installed;

    double _progress;
    public double Progress { get => _progress; set { _progress = value; Notify(); Notify(nameof(ProgressText)); } }
    /// <summary>
    /// Empty while not busy; a Progress of 42.6 shows "Download: 43%" because the format rounds to
    /// whole numbers.
    /// </summary>
    public string ProgressText => IsBusy ? $"Download: {Progress:0}%" : "";
    public Visibility RemoveVisibility => Installed ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// previewOnly defaults to false, giving a tile that reflects real ownership and install state.
    /// </summary>
    public ProductTile(HubProduct product, InstalledProduct? installation, bool previewOnly = false)
    {
        Product = product;
        Installation = installation;
        IsPreviewOnly = previewOnly;
        Owned = product.Owned;
    }

    /// <summary>
    /// Ownership comes from the account rather than from the catalogue entry.
    /// </summary>
    public ProductTile(HubProduct product, bool owned, string version, InstalledProduct? installation)
        : this(product, installation)
    {
        Owned = owned;
        VersionLabel = version;
    }

    /// <summary>
    /// Re-announces every property derived from the installation, so bindings show the new state
    /// without rebuilding the tile.
    /// </summary>
    public void SetInstallation(InstalledProduct? installed)
    {
        Installation = installed;
        foreach (var name in new[] {nameof(Installed), nameof(HasUpdate), nameof(StateText), nameof(ActionText), nameof(RemoveVisibility), nameof(CanRemove), nameof(InstallationPath), nameof(VersionText)})
            Notify(name);
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Notify() inside a setter
    /// announces that property.
    /// </summary>
    void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
