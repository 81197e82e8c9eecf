/*
 * Checks how ProductTile turns ownership, the free flag and an installed record into a version
 * label, a state text and an action text. It also checks that MeResponse decides ownership from
 * the licence list in the account JSON.
 */
using System.Text.Json;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Tests;

public class ProductTileTests
{
    /// <summary>
    /// With product version 1.3.0: a product that is not owned always gets the Freeware label, and
    /// IsFree only changes the action. An installed 1.2.0 is the only update row. An installed
    /// record with an empty version still counts as installed, and TranslateVersion labels it
    /// 1.3.0.
    /// </summary>
    [Theory]
    [InlineData(false, false, null, "Freeware", "NICHT FREIGESCHALTET", "Zum Shop")]
    [InlineData(false, true, null, "Freeware", "NICHT FREIGESCHALTET", "Lizenz holen")]
    [InlineData(true, false, null, "1.3.0", "BEREIT ZUR INSTALLATION", "Installieren")]
    [InlineData(true, false, "1.3.0", "1.3.0", "INSTALLIERT", "Neu installieren")]
    [InlineData(true, false, "1.2.0", "1.2.0", "UPDATE VERFÜGBAR", "Aktualisieren")]
    [InlineData(true, false, "", "1.3.0", "INSTALLIERT", "Neu installieren")]
    public void TileShowsStateActionAndVersionLabel(bool owned, bool free, string? installedVersion, string label, string state, string action)
    {
        var product = new HubProduct { Id = "synth", Version = "1.3.0", IsFree = free, FileName = "Synth.vst3" };
        var installed = installedVersion is null ? null : new InstalledProduct { Id = "synth", Version = installedVersion, FileName = "Synth.vst3" };
        // As MainWindow.RefreshAsync builds the label for a signed-in account.
        var version = installed != null ? InstalledProduct.TranslateVersion(installed, product) : (owned ? product.Version : "Freeware");

        var tile = new ProductTile(product, owned, version, installed);

        Assert.Equal((owned, label, state, action), (tile.Owned, tile.VersionLabel, tile.StateText, tile.ActionText));
        // HasUpdate must be true for the update row and false for every other row.
        Assert.Equal(state == "UPDATE VERFÜGBAR", tile.HasUpdate);
    }

    [Fact]
    public void AccountOwnsTheProductsOfItsLicenceList()
    {
        var me = JsonSerializer.Deserialize<MeResponse>("""{"email":"a@b.c","licenses":["synth"]}""", JsonSerializerOptions.Web)!;

        Assert.True(me.Owns("synth"));
        Assert.False(me.Owns("drums"));
    }
}
