/*
 * Keeps per-user state under local application data: the session token encrypted with Windows
 * DPAPI for the current user, and the installed-plugin list as indented JSON. Loads are forgiving
 * and fall back to no token or an empty list.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Services;

public static class LocalState
{
    public static readonly string StateFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelnoDor.NET", "PluginManager");
    private static readonly string SessionFile = Path.Combine(StateFolder, "session.dat");
    private static readonly string InstalledFile = Path.Combine(StateFolder, "installed.json");
    /// <summary>
    /// Extra entropy that must match when decrypting; changing it makes every saved session
    /// unreadable, which LoadToken treats like a missing file.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelnoDor.NET.Hub.v1.CurrentUser");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string? LoadToken()
    {
        if (!File.Exists(SessionFile)) return null;
        try
        {
            byte[] protectedBytes = File.ReadAllBytes(SessionFile);
            // Fails for a file written by another Windows user or with different entropy, and then
            // returns null just as for a missing file.
            byte[] clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            // Eine nicht entschlüsselbare ältere/fremde Datei wird nicht übernommen.
            return null;
        }
    }

    public static void SaveToken(string token)
    {
        Directory.CreateDirectory(StateFolder);
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(SessionFile, protectedBytes);
    }

    public static void ClearToken()
    {
        if (File.Exists(SessionFile)) File.Delete(SessionFile);
    }

    public static List<InstalledProduct> LoadInstalled()
    {
        try
        {
            if (!File.Exists(InstalledFile)) return [];
            string text = File.ReadAllText(InstalledFile);
            // A JSON null document also yields an empty list.
            return JsonSerializer.Deserialize<List<InstalledProduct>>(text, Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return [];
        }
    }

    public static void SaveInstalled(IEnumerable<InstalledProduct> installed)
    {
        Directory.CreateDirectory(StateFolder);
        // The list is written to a side file and then moved over the old one, so an interrupted
        // write leaves the previous list intact.
        string temp = InstalledFile + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(installed.ToList(), Json));
        File.Move(temp, InstalledFile, overwrite: true);
    }
}
