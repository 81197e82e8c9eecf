/*
 * Checks that LocalState saves one installed-product record and loads it back with all four fields
 * intact, and that an installed.json cut off mid-object loads as an empty list instead of
 * throwing.
 */
using PelnoDor.Hub.Models;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Tests;

public class LocalStateTests
{
    [Fact]
    public void InstalledListIsSavedAndLoadedAgain()
    {
        LocalState.SaveInstalled([new InstalledProduct { Id = "synth", Version = "1.2.0", FileName = "Synth.vst3", Scope = "machine" }]);

        var loaded = Assert.Single(LocalState.LoadInstalled());
        Assert.Equal(("synth", "1.2.0", "Synth.vst3", "machine"), (loaded.Id, loaded.Version, loaded.FileName, loaded.Scope));
    }

    [Fact]
    public void UnreadableInstalledListLoadsEmpty()
    {
        Directory.CreateDirectory(LocalState.StateFolder);
        // Cut-off JSON, so the file cannot be parsed.
        File.WriteAllText(Path.Combine(LocalState.StateFolder, "installed.json"), "[{\"id\":");

        Assert.Empty(LocalState.LoadInstalled());
    }
}
