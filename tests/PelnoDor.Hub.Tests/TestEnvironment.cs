/*
 * Runs before any test: points the folders that the code builds from the user's folders at a
 * temporary folder, and the website API setting at the port on which HubServerFixture starts the
 * stand-in, before any of the code reads them.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace PelnoDor.Hub.Tests;

static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelnodor-tests-" + Guid.NewGuid().ToString("N"));
    public static int ApiPort { get; private set; }

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ApiPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("PELNODOR_API", $"http://127.0.0.1:{ApiPort}/api/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    public static string NewFolder() => Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
}
