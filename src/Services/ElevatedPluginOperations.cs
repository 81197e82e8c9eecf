/*
 * Runs system-wide plugin installs and removals in a second, elevated instance of the running
 * executable, which reports back through a shared transfer folder. The unelevated side creates a
 * randomly named stage folder under the common application-data root. For installs it copies the
 * package there, then starts the same executable with the runas verb, passing an operation switch,
 * the stage path, and the hash and file name. The elevated side enters through RunWorker, checks
 * the stage path and its own rights, does the work, and writes phase and result text files into
 * the stage. The waiting side polls those files for progress and error text and deletes the stage
 * once the child has exited or failed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PelnoDor.Hub.Models;

namespace PelnoDor.Hub.Services;

/// <summary>
/// Erhöht ausschließlich die aktuelle, unveränderte PelnoDor.Hub.exe.
/// </summary>
internal static class ElevatedPluginOperations
{
    /// <summary>
    /// Both processes resolve this same path, and ValidateStage accepts only folders directly
    /// beneath it.
    /// </summary>
    private static readonly string StagingRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PelnoDor.NET", "PluginManager", "UacTransfer");
    private const string InstallCommand = "--rs-hub-admin-install";
    private const string RemoveCommand = "--rs-hub-admin-remove";
    private const string PackageName = "package.zip";
    private const string ResultName = "worker-result.txt";
    private const string PhaseName = "worker-phase.txt";

    /// <summary>
    /// True only for the two worker switches; any other string, including null, gives false.
    /// </summary>
    public static bool IsWorkerCommand(string command) => command == InstallCommand || command == RemoveCommand;

    /// <summary>
    /// The zip is copied into the stage because the elevated child reads it from there, while the
    /// expected hash and the name from PluginInstaller.CheckName travel as arguments. Returns false
    /// when the elevation prompt is declined, and throws when the worker fails or times out.
    /// </summary>
    public static async Task<bool> InstallMachineAsync(string zipPath, HubProduct product, Action<string>? onProgress = null)
    {
        string checkName = PluginInstaller.CheckName(product);
        string stage = CreateStage();
        try
        {
            File.Copy(zipPath, Path.Combine(stage, PackageName));
            return await LaunchWorkerAsync(InstallCommand, onProgress, stage, product.Sha256, checkName);
        }
        finally { CleanupStage(stage); }
    }

    public static async Task<bool> RemoveMachineAsync(InstalledProduct installed, Action<string>? onProgress = null)
    {
        if (installed.Scope != "machine") throw new InvalidOperationException("Kein systemweites Plugin.");
        string checkName = PluginInstaller.CheckName(new HubProduct { FileName = installed.FileName });
        string stage = CreateStage();
        // The stage is passed first because LaunchWorkerAsync takes args[0] as the folder it
        // polls.
        try { return await LaunchWorkerAsync(RemoveCommand, onProgress, stage, checkName); }
        finally { CleanupStage(stage); }
    }

    private static string CreateStage()
    {
        Directory.CreateDirectory(StagingRoot);
        // Checked after creation, so a root that already exists as a link or junction is refused
        // before anything is written under it.
        EnsureNotLink(StagingRoot);
        // The N format gives 32 lowercase hex digits, the exact shape ValidateStage demands of the
        // folder name in the child.
        string stage = Path.Combine(StagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        return stage;
    }

    private static void CleanupStage(string stage)
    {
        // Errors are swallowed so that cleanup in a finally block never replaces the worker's
        // result or exception.
        try { if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void EnsureNotLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Sicherheitsprüfung: Verknüpfte Transferpfade sind nicht erlaubt.");
    }

    /// <summary>
    /// Runs in the elevated child on a path taken from its command line. The path must sit directly
    /// under StagingRoot, compared case-insensitively after normalising, and must be named like an
    /// N-format Guid. A folder one level deeper fails, and so does a name containing uppercase
    /// letters. Root and stage are then both refused if either is a reparse point.
    /// </summary>
    private static string ValidateStage(string stage)
    {
        string root = Path.GetFullPath(StagingRoot).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(Path.GetFileName(full), @"^[0-9a-f]{32}$"))
            throw new InvalidDataException("Ungültiger Transferordner für den Administratorprozess.");
        EnsureNotLink(root);
        EnsureNotLink(full);
        return full;
    }

    /// <summary>
    /// Best effort: a null stage, meaning validation has not yet passed, or a write error simply
    /// skips the update.
    /// </summary>
    private static void WritePhase(string? stage, string phase)
    {
        if (stage == null) return;
        try { File.WriteAllText(Path.Combine(stage, PhaseName), phase); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An absent or unreadable file yields an empty string, which callers treat as no status yet.
    /// </summary>
    private static string ReadPhase(string stage)
    {
        try
        {
            string file = Path.Combine(stage, PhaseName);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
        }
        catch (IOException) { return string.Empty; }
        catch (UnauthorizedAccessException) { return string.Empty; }
    }

    /// <summary>
    /// args[0] must be the stage folder. All args are appended after the operation switch, so the
    /// child sees the switch, the stage and the rest, and RunWorker indexes from 1. A nonzero exit
    /// code becomes an exception carrying the worker's result text.
    /// </summary>
    private static async Task<bool> LaunchWorkerAsync(string operation, Action<string>? onProgress, params string[] args)
    {
        string worker = Environment.ProcessPath
            ?? throw new InvalidOperationException("PelnoDor.Hub.exe konnte nicht ermittelt werden.");
        // The current process path must be an existing .exe, because that same file is what gets
        // started elevated.
        if (!File.Exists(worker) || !worker.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Der UAC-Worker benötigt die gebaute PelnoDor.Hub.exe.");

        // The runas verb, which raises the Windows elevation prompt, only works with
        // UseShellExecute set.
        var startInfo = new ProcessStartInfo(worker) {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(worker)!,
        };
        startInfo.ArgumentList.Add(operation);
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        string stage = args[0];

        try
        {
            onProgress?.Invoke("Warte auf Windows-Administratorfreigabe ...");
            using Process child = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows konnte den Administratorprozess nicht starten.");
            // After three minutes this cancels both the exit wait and the poll delay.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            string lastPhase = string.Empty;
            try
            {
                var exitTask = child.WaitForExitAsync(deadline.Token);
                while (!exitTask.IsCompleted)
                {
                    // Wakes on exit or after 350 ms to re-read the phase. WhenAny does not throw
                    // when the delay is cancelled, so the loop ends once exitTask completes as
                    // cancelled.
                    await Task.WhenAny(exitTask, Task.Delay(350, deadline.Token));
                    string phase = ReadPhase(stage);
                    // Only new, non-empty phases are forwarded, so the same text is not repeated
                    // on every poll.
                    if (phase.Length > 0 && phase != lastPhase)
                    {
                        lastPhase = phase;
                        onProgress?.Invoke("Administratorprozess: " + phase);
                    }
                }
                // Rethrows cancellation of the exit wait as OperationCanceledException for the
                // timeout handler.
                await exitTask;
            }
            catch (OperationCanceledException)
            {
                // Kill errors are ignored; the timeout is reported either way, with the last phase
                // the worker wrote.
                try { if (!child.HasExited) child.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                catch (UnauthorizedAccessException) { }
                string timeoutPhase = ReadPhase(stage);
                throw new TimeoutException("Der Administratorprozess hat innerhalb von 3 Minuten nicht geantwortet. Letzte Phase: "
                    + (timeoutPhase.Length > 0 ? timeoutPhase : "kein Status vom Worker") + ". Prüfe, ob ein erhöhter PelnoDor.Hub.exe-Prozess noch läuft.");
            }

            // RunWorker exits with 2 and leaves a result file; if that file can't be read, the
            // last phase is shown instead.
            if (child.ExitCode != 0)
            {
                string resultPath = Path.Combine(stage, ResultName);
                string reason = "";
                try { if (File.Exists(resultPath)) reason = File.ReadAllText(resultPath).Trim(); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                string failedPhase = ReadPhase(stage);
                throw new InvalidOperationException($"Administrator-Aktion fehlgeschlagen (Code {child.ExitCode})."
                    + (reason.Length > 0 ? "\n" + reason : " Letzte Phase: " + (failedPhase.Length > 0 ? failedPhase : "keine Meldung")));
            }
            onProgress?.Invoke("Administratorprozess erfolgreich beendet; überprüfe VST3-Dateien ...");
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native code 1223 is raised by Process.Start when the elevation prompt is declined;
            // that case returns false instead of throwing.
            onProgress?.Invoke("Windows-Administratorabfrage abgebrochen.");
            return false;
        }
    }

    /// <summary>Wird ausschließlich vom bereits erhöhten PelnoDor.Hub.exe aufgerufen.</summary>
    public static int RunWorker(string[] args)
    {
        // Returns 0 on success and 2 on any exception. On failure it writes the exception type as
        // the phase, and the type plus message to the result file. stage stays null until
        // validation passes, so a bad path writes no files.
        string? stage = null;
        try
        {
            if (args.Length < 2) throw new InvalidDataException("Ungültige Worker-Argumente.");
            stage = ValidateStage(args[1]);
            WritePhase(stage, "Prüfe Administratorrechte");
            // Rights are checked after the first phase write, so a launch without rights still
            // reports where it stopped.
            if (!PluginInstaller.IsAdministrator())
                throw new UnauthorizedAccessException("Für die systemweite VST3-Installation sind Administratorrechte notwendig.");

            // Install expects exactly the switch, stage, hash and name; any other count falls
            // through to the unknown-command error.
            if (args[0] == InstallCommand && args.Length == 4)
            {
                string source = Path.Combine(stage, PackageName);
                EnsureNotLink(source);
                string expectedHash = args[2];
                var product = new HubProduct { FileName = args[3] };
                string checkName = PluginInstaller.CheckName(product);
                // The package is copied into a fresh, randomly named folder directly in the Windows
                // temp folder, where unelevated processes can neither list nor change what this
                // process writes, and both hashing and unpacking read that copy. The file that
                // passed the SHA-256 check is therefore the one installed, even if the stage copy
                // changes later.
                string transferDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "PelnoDorNET-Hub-Elevated-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(transferDir);
                    string privateZip = Path.Combine(transferDir, PackageName);
                    File.Copy(source, privateZip);
                    WritePhase(stage, "Prüfe heruntergeladene ZIP-Datei (SHA-256)");
                    PluginInstaller.VerifyArchiveSync(privateZip, expectedHash);
                    WritePhase(stage, "Entpacke und installiere VST3 im Systemordner");
                    PluginInstaller.InstallZip(privateZip, product, "machine", Path.Combine(transferDir, "unpacked"));
                    var record = new InstalledProduct { Scope = "machine", FileName = checkName };
                    WritePhase(stage, "Prüfe installierte VST3-Dateien");
                    // Confirms that files exist at the machine path for the normalised name;
                    // otherwise the run fails with that path in the message.
                    if (!PluginInstaller.IsOnDisk(record))
                        throw new InvalidDataException("Keine gültige VST3-Installation unter: " + PluginInstaller.PathFor(record));
                }
                finally
                {
                    // Temp cleanup errors are ignored so they cannot turn a successful install
                    // into a failure.
                    try { if (Directory.Exists(transferDir)) Directory.Delete(transferDir, recursive: true); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                WritePhase(stage, "Installation erfolgreich");
                return 0;
            }

            // Remove expects exactly the switch, stage and name.
            if (args[0] == RemoveCommand && args.Length == 3)
            {
                var installed = new InstalledProduct { Scope = "machine", FileName = args[2] };
                WritePhase(stage, "Entferne VST3 aus dem Systemordner");
                PluginInstaller.Remove(installed);
                // Removal counts as done only once IsOnDisk no longer finds the plugin.
                if (PluginInstaller.IsOnDisk(installed))
                    throw new IOException("Das Plugin wurde nicht vollständig entfernt.");
                WritePhase(stage, "Deinstallation erfolgreich");
                return 0;
            }
            throw new InvalidDataException("Unbekannter Administrator-Auftrag.");
        }
        catch (Exception ex)
        {
            WritePhase(stage, "FEHLER: " + ex.GetType().Name);
            try { if (stage != null) File.WriteAllText(Path.Combine(stage, ResultName), ex.GetType().Name + ": " + ex.Message); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return 2;
        }
    }
}
