/*
 * Validates, unpacks and installs VST3 plugins into a per-user or machine-wide folder, and checks
 * or removes existing installs. Names and scopes from the catalogue or from local records must
 * pass the plugin-name pattern and the "user"/"machine" check before any path is built. Machine
 * scope also needs an administrator token. An install runs in a fixed order: it vets each ZIP
 * entry, extracts to a staging folder and locates exactly one item named after the plugin. It then
 * copies that item beside the target and swaps it in, keeping a backup of the previous copy.
 * Reparse points are refused wherever the code copies, moves or deletes.
 */
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Services;

public static class PluginInstaller
{
    /// <summary>
    /// Any scope other than "machine" maps to the per-user folder, so callers that must reject
    /// unknown scopes check them before calling.
    /// </summary>
    public static string FolderForScope(string scope) => scope == "machine"
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Common\VST3");

    /// <summary>
    /// True only when the current process token is in the built-in Administrators role;
    /// machine-wide install and remove throw when this is false.
    /// </summary>
    public static bool IsAdministrator()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    // server scope is untrusted local state: allow only known scopes + plain filenames so no
    // traversal (e.g. "..\startup\evil") can ever redirect an elevated copy/delete elsewhere
    private static readonly System.Text.RegularExpressions.Regex ValidPluginName =
        new(@"^[A-Za-z0-9][A-Za-z0-9 ._+()-]{0,100}\.vst3$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Throws instead of returning a path when scope or name is invalid, so the result always sits
    /// directly inside one of the two scope folders; the pattern allows no slash or backslash, so
    /// "Synth.vst3" passes and "sub\Synth.vst3" fails.
    /// </summary>
    public static string PathFor(InstalledProduct item)
    {
        if (item.Scope is not ("user" or "machine") || !ValidPluginName.IsMatch(item.FileName))
            throw new InvalidDataException("Ungültige lokale Plugin-Installationsinformation.");
        return Path.Combine(FolderForScope(item.Scope), item.FileName);
    }

    /// <summary>
    /// A plugin counts as present either as a non-empty, non-link file, or as a non-link bundle
    /// folder whose Contents\x86_64-win holds at least one non-empty, non-link file; an empty
    /// bundle or a junction reads as not installed.
    /// </summary>
    public static bool IsOnDisk(InstalledProduct item)
    {
        // Repeats PathFor's checks so an invalid local record yields false here rather than an
        // exception.
        if (!ValidPluginName.IsMatch(item.FileName) || item.Scope is not ("user" or "machine")) return false;
        var path = PathFor(item);
        if (File.Exists(path))
        {
            var file = new FileInfo(path);
            return (file.Attributes & FileAttributes.ReparsePoint) == 0 && file.Length > 0;
        }
        if (!Directory.Exists(path)) return false;
        var pathInfo = new DirectoryInfo(path);
        if ((pathInfo.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        var bundle = Path.Combine(path, "Contents", "x86_64-win");
        return Directory.Exists(bundle) && Directory.EnumerateFiles(bundle).Any(file => new FileInfo(file).Length > 0
            && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0);
    }

    /// <summary>
    /// Returns the catalogue name unchanged once it matches the pattern and has no directory part;
    /// InstallZip uses it both to find the item in the archive and to name the destination.
    /// </summary>
    public static string CheckName(HubProduct product)
    {
        if (!ValidPluginName.IsMatch(product.FileName) || product.FileName != Path.GetFileName(product.FileName))
            throw new InvalidDataException("Ungültiger VST3-Dateiname im Produktkatalog.");
        return product.FileName;
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and throws on mismatch; the expected value must be
    /// exactly 64 hex characters (32 bytes), so an empty or malformed value blocks installation
    /// rather than skipping the check.
    /// </summary>
    public static void VerifyArchiveSync(string path, string expectedHash)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Kein gültiger SHA-256-Prüfwert vom Server. Installation gesperrt.");
        using var stream = File.OpenRead(path);
        var actual = SHA256.HashData(stream);
        var expected = Convert.FromHexString(expectedHash);
        // Compares the two digests in time that does not depend on where they first differ.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new InvalidDataException("Sicherheitsprüfung fehlgeschlagen: SHA-256 stimmt nicht mit dem Serverkatalog überein.");
    }

    /// <summary>
    /// Same check as VerifyArchiveSync with asynchronous reads; cancelling the token stops hashing
    /// with an OperationCanceledException.
    /// </summary>
    public static async Task VerifyArchiveAsync(string path, string expectedHash, CancellationToken ct)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Kein gültiger SHA-256-Prüfwert vom Server. Installation gesperrt.");
        await using var stream = File.OpenRead(path);
        var actual = await SHA256.HashDataAsync(stream, ct);
        var expected = Convert.FromHexString(expectedHash);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new InvalidDataException("Sicherheitsprüfung fehlgeschlagen: SHA-256 stimmt nicht mit dem Serverkatalog überein.");
    }

    // A public archive is attacker-controlled. Only the declared .vst3 may be staged or replace a plugin; no extras.
    private const long MaxExpandedBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Archives with more entries are rejected before any entry is inspected; MaxExpandedBytes (8
    /// GiB) caps the sum of declared uncompressed sizes.
    /// </summary>
    private const int MaxEntries = 20000;

    /// <summary>
    /// Every entry is vetted before anything is extracted, so one bad entry aborts with only the
    /// empty staging folder created.
    /// </summary>
    public static void InstallZip(string zipFile, HubProduct product, string scope, string extractionFolder)
    {
        var name = CheckName(product);
        if (scope is not ("machine" or "user")) throw new InvalidOperationException("Ungültige Installationsart.");
        if (scope == "machine" && !IsAdministrator())
            throw new UnauthorizedAccessException("Für die systemweite Installation den Manager ausdrücklich als Administrator starten.");

        Directory.CreateDirectory(extractionFolder);
        using (var archive = ZipFile.OpenRead(zipFile))
        {
            if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("Archiv enthält zu viele Einträge.");
            long total = 0;
            // The trailing separator keeps the prefix test exact: with base "C:\tmp\x\" an entry
            // resolving to "C:\tmp\x2\a" fails, which a bare "C:\tmp\x" prefix would accept.
            var baseFolder = Path.GetFullPath(extractionFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                var normalized = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // Rooted names and any name containing a colon, such as a drive-letter path, are
                // refused before the resolved-path check.
                if (normalized.StartsWith(Path.DirectorySeparatorChar) || normalized.Contains(':') || normalized.Contains('\\') && Path.DirectorySeparatorChar != '\\') throw new InvalidDataException("Ungültiger Archivpfad.");
                // Resolving against the staging folder collapses ".." segments, so "a/../../b"
                // ends outside the base and is rejected.
                if (!Path.GetFullPath(Path.Combine(extractionFolder, normalized)).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsicherer Archivpfad (Zip-Slip).");
                // For archives made on Unix the high 16 bits of ExternalAttributes hold the file
                // mode, and type bits 0xA000 under mask 0xF000 mark a symbolic link.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Symbolische Links im ZIP sind nicht erlaubt.");
                // checked makes an overflowing sum throw OverflowException instead of wrapping to
                // a small value below the limit.
                total = checked(total + entry.Length);
                if (total > MaxExpandedBytes) throw new InvalidDataException("Archiv ist nach Entpacken zu groß.");
            }
            // With overwriteFiles false, a same-named file already in the extraction folder makes
            // extraction throw an IOException.
            archive.ExtractToDirectory(extractionFolder, overwriteFiles: false);
        }
        // Collects every folder and file in the extracted tree named exactly like the plugin,
        // ignoring case. A match inside a matched folder, such as the binary
        // "Synth.vst3/Contents/x86_64-win/Synth.vst3" of a bundle, belongs to that bundle and is
        // not counted; two separate matches are rejected, as is an archive with none.
        var matches = Directory.EnumerateDirectories(extractionFolder, "*", SearchOption.AllDirectories).Where(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase))
            .Concat(Directory.EnumerateFiles(extractionFolder, "*", SearchOption.AllDirectories).Where(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase))).ToList();
        var targetPaths = matches.Where(p => !matches.Any(m => p.StartsWith(m + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();
        if (targetPaths.Count != 1)
            throw new InvalidDataException($"Erwartetes Plugin '{name}' nicht eindeutig im ZIP gefunden (Treffer: {targetPaths.Count}).");
        var source = targetPaths[0];

        var scopeFolder = FolderForScope(scope);
        Directory.CreateDirectory(scopeFolder);
        var destination = Path.Combine(scopeFolder, name);
        // The random token makes staging and backup names unique per run, and placing them in the
        // scope folder keeps them on the destination's volume, so the moves below stay within one
        // volume.
        var token = Guid.NewGuid().ToString("N");
        var tempTarget = Path.Combine(scopeFolder, "." + name + ".new-" + token);
        var backup = Path.Combine(scopeFolder, "." + name + ".old-" + token);
        bool moved = false;
        try
        {
            // The new copy is written in full before the old one is touched, so a failed copy
            // leaves the installed plugin in place.
            if (Directory.Exists(source)) CopyDirectory(source, tempTarget);
            else File.Copy(source, tempTarget);
            // The old plugin is moved aside rather than deleted, and moved tells the catch block
            // that a backup exists to restore.
            if (Directory.Exists(destination))
            {
                EnsureNotReparsePoint(destination);
                Directory.Move(destination, backup); moved = true;
            }
            else if (File.Exists(destination))
            {
                EnsureNotReparsePoint(destination);
                File.Move(destination, backup); moved = true;
            }
            if (Directory.Exists(tempTarget)) Directory.Move(tempTarget, destination);
            else File.Move(tempTarget, destination);
            // A leftover backup only costs disk space, so an IOException while deleting it does
            // not fail an install that already succeeded.
            try { DeleteEither(backup); } catch (IOException) { }
        }
        catch
        {
            // On failure the staging copy is removed, and if the old plugin was moved aside while
            // nothing reached the destination, the backup is moved back before the original
            // exception propagates.
            DeleteEither(tempTarget);
            if (moved && !File.Exists(destination) && !Directory.Exists(destination))
            { if (Directory.Exists(backup)) Directory.Move(backup, destination); else if (File.Exists(backup)) File.Move(backup, destination); }
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the path from a validated scope and name, requires administrator rights for machine
    /// scope and refuses a link target; a path that does not exist deletes nothing and does not
    /// throw.
    /// </summary>
    public static void Remove(InstalledProduct installed)
    {
        if (installed.Scope is not ("user" or "machine")) throw new InvalidDataException("Ungültiges Installationsziel.");
        if (!ValidPluginName.IsMatch(installed.FileName)) throw new InvalidDataException("Ungültiger Plugin-Name.");
        if (installed.Scope == "machine" && !IsAdministrator())
            throw new UnauthorizedAccessException("Zum Entfernen der systemweiten Installation Administratorrechte nötig.");
        var path = Path.Combine(FolderForScope(installed.Scope), installed.FileName);
        EnsureNotReparsePoint(path);
        DeleteEither(path);
    }

    /// <summary>
    /// Does nothing when the path is absent; otherwise throws when the file or folder itself is a
    /// reparse point such as a symbolic link or junction.
    /// </summary>
    static void EnsureNotReparsePoint(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Verknüpfungen/Junctions als Installationsziel sind nicht erlaubt.");
    }

    /// <summary>
    /// Deletes a folder recursively or a single file, whichever exists, and does nothing when
    /// neither does.
    /// </summary>
    static void DeleteEither(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Recreates every subfolder first, then copies each file to the same relative path; a link
    /// anywhere in the source tree aborts the copy, and File.Copy without overwrite throws if a
    /// target file already exists.
    /// </summary>
    static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Links im Plugin sind nicht erlaubt.");
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            if ((new FileInfo(file).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Links im Plugin sind nicht erlaubt.");
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }
}
