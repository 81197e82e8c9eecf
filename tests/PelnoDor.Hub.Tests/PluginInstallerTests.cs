/*
 * Exercises PluginInstaller with ZIP files built on the fly by MakeZip. The first test verifies a
 * package's hash, installs it twice into the per-user folder, then removes it. Other tests check
 * four kinds of archive that must throw InvalidDataException: a path escape, a symbolic link, a
 * wrong bundle name, and two candidate bundles. Each must leave nothing on disk. Further tests
 * cover wrong or malformed hashes, and install records whose scope or file name make PathFor
 * throw.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PelnoDor.Hub.Models;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Tests;

public class PluginInstallerTests
{
    private static readonly HubProduct Synth = new() { Id = "synth", Version = "1.2.0", FileName = "Synth.vst3" };

    [Fact]
    public async Task PerUserInstallReinstallAndRemove()
    {
        var work = TestEnvironment.NewFolder();
        var zip = MakeZip(work, false, "Synth.vst3/Contents/x86_64-win/Synth.vst3", "Synth.vst3/Contents/Resources/info.txt");
        // Passes upper-case hex from Convert.ToHexString, while WebsiteApiTests passes the
        // server's lower-case hex, so both cases are exercised.
        await PluginInstaller.VerifyArchiveAsync(zip, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))), CancellationToken.None);
        var record = new InstalledProduct { Id = "synth", Version = "1.2.0", Scope = "user", FileName = PluginInstaller.CheckName(Synth) };

        // Each install gets its own unpack folder. The Single assertion below then proves that the
        // second install replaced the first instead of leaving a second entry whose name contains
        // Synth.vst3.
        PluginInstaller.InstallZip(zip, Synth, "user", Path.Combine(work, "first"));
        PluginInstaller.InstallZip(zip, Synth, "user", Path.Combine(work, "second"));

        Assert.True(PluginInstaller.IsOnDisk(record));
        var folder = PluginInstaller.FolderForScope("user");
        Assert.Equal(Path.Combine(folder, "Synth.vst3"), PluginInstaller.PathFor(record));
        Assert.Single(Directory.EnumerateFileSystemEntries(folder, "*Synth.vst3*"));
        PluginInstaller.Remove(record);
        Assert.False(PluginInstaller.IsOnDisk(record));
    }

    /// <summary>
    /// Rows, in order: an entry that climbs out with "../"; a symbolic-link entry; a bundle whose
    /// name differs from the product's Synth.vst3; and two entries under different parents that
    /// could each be the bundle.
    /// </summary>
    [Theory]
    [InlineData(false, "../Synth.vst3")]
    [InlineData(true, "Synth.vst3")]
    [InlineData(false, "Other.vst3")]
    [InlineData(false, "a/Synth.vst3", "b/Synth.vst3/Contents/x86_64-win/Synth.vst3")]
    public void InstallZipRefusesUnsafeOrAmbiguousArchives(bool symlink, params string[] entries)
    {
        var work = TestEnvironment.NewFolder();
        var zip = MakeZip(work, symlink, entries);

        Assert.Throws<InvalidDataException>(() => PluginInstaller.InstallZip(zip, Synth, "user", Path.Combine(work, "unpacked")));
        // This record names the same per-user location, so it checks that the refused archive left
        // no Synth.vst3 behind.
        Assert.False(PluginInstaller.IsOnDisk(new InstalledProduct { Scope = "user", FileName = "Synth.vst3" }));
    }

    /// <summary>
    /// The first row has the length of a SHA-256 hex string but is not the archive's hash; the
    /// second is not a valid hash at all. Each error message must start with the given German
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", "Sicherheitsprüfung")]
    [InlineData("abc", "Kein gültiger SHA-256")]
    public async Task WrongOrMalformedHashBlocksTheInstall(string hash, string message)
    {
        var zip = MakeZip(TestEnvironment.NewFolder(), false, "Synth.vst3");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => PluginInstaller.VerifyArchiveAsync(zip, hash, CancellationToken.None));
        Assert.StartsWith(message, error.Message);
    }

    /// <summary>
    /// Rows: an unknown scope, a file name that climbs out of the folder, and a name without the
    /// .vst3 ending. For each, PathFor must throw, while IsOnDisk must answer false rather than
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("everyone", "Synth.vst3")]
    [InlineData("user", "../Synth.vst3")]
    [InlineData("user", "Synth.dll")]
    public void InvalidRecordHasNoPathAndIsNotOnDisk(string scope, string fileName)
    {
        var record = new InstalledProduct { Scope = scope, FileName = fileName };

        Assert.Throws<InvalidDataException>(() => PluginInstaller.PathFor(record));
        Assert.False(PluginInstaller.IsOnDisk(record));
    }

    private static string MakeZip(string folder, bool symlink, params string[] entries)
    {
        // Needed because TestEnvironment.NewFolder only builds a path and does not create it.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "package.zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entries)
        {
            var entry = archive.CreateEntry(name);
            // Unix file mode of a symbolic link in the high 16 bits.
            if (symlink) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var writer = new StreamWriter(entry.Open());
            writer.Write("plugin binary");
        }
        return path;
    }
}
