/*
 * Starts the stand-in website API (stubs/HubServer, built with the solution) on 127.0.0.1 at the
 * port that TestEnvironment chose, and stops it after the tests.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

namespace PelnoDor.Hub.Tests;

public sealed class HubServerFixture : IDisposable
{
    private readonly Process _server;

    public HubServerFixture()
    {
        // Walks up from the test output folder until it reaches the folder that holds
        // PelnoDor.Hub.slnx, so the server DLL can be found by its path in the source tree.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PelnoDor.Hub.slnx"))) root = Path.GetDirectoryName(root)!;
        // Takes the test assembly's own build configuration, such as Debug or Release, so the path
        // points at the server built alongside these tests; the net10.0 folder name is fixed.
        var configuration = typeof(HubServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var server = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root, "stubs", "HubServer", "bin", configuration, "net10.0", "HubServer.dll"),
                "--urls", BaseUrl, "--Logging:LogLevel:Default=Warning" },
        };
        _server = Process.Start(server)!;
        // Tries to connect every 100 ms until the port accepts. The exception filter lets a
        // SocketException escape and fail the fixture after 300 retries (about 30 seconds), or as
        // soon as the server process has exited.
        for (var attempt = 0; ; attempt++)
        {
            try { using var probe = new TcpClient("127.0.0.1", TestEnvironment.ApiPort); return; }
            catch (SocketException) when (attempt < 300 && !_server.HasExited) { Thread.Sleep(100); }
        }
    }

    public string BaseUrl => $"http://127.0.0.1:{TestEnvironment.ApiPort}";

    public void Dispose()
    {
        // Kills the server and anything it started, then waits for the exit before releasing the
        // process handle.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
    }
}
