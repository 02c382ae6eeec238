using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The tests change process-wide environment variables (PATH, the server URL), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsMaintenanceTool.Tests;

/// <summary>
/// Before any test runs: the user's settings, licence, temp and Windows folders are pointed at a
/// scratch folder, the Windows program stand-ins go first on PATH, and the server URL at a closed
/// local port, so no test touches the user's files or an outside host.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "wmt-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string RepoRoot = FindRepoRoot();
    public static string UnreachableUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("TEMP", "temp"), ("WINDIR", "windows") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Scratch, folder)).FullName);
        Directory.CreateDirectory(SettingsFolder);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "windows-tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        UnreachableUrl = $"http://127.0.0.1:{FreePort()}";
        Environment.SetEnvironmentVariable("WMT_ACTIVATION_SERVER_URL", UnreachableUrl);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Scratch, true); } catch { } };
    }

    public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsMaintenanceTool");

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Scratch, "work", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes each file, creating its folders, under root.</summary>
    public static void WriteFiles(string root, params string[] relativePaths)
    {
        foreach (var path in relativePaths)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, "x");
        }
    }

    /// <summary>Sets PATH to the given value until disposed.</summary>
    public static IDisposable WithPath(string path)
    {
        var original = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path);
        return new Restore(() => Environment.SetEnvironmentVariable("PATH", original));
    }

    /// <summary>Puts an executable sh script under the given program name first on PATH until disposed.</summary>
    public static IDisposable WithTool(string programName, string script)
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, programName);
        File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return WithPath(folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
        return dir.FullName;
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>
/// stubs/activation_server.py on a free local port, with the program pointed at it until disposed.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer(string? latestJsonPath = null)
    {
        var port = TestEnvironment.FreePort();
        var start = new ProcessStartInfo("python3") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(TestEnvironment.RepoRoot, "stubs", "activation_server.py"));
        start.ArgumentList.Add(port.ToString());
        if (latestJsonPath != null) start.ArgumentList.Add(latestJsonPath);
        _process = Process.Start(start)!;

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }
        Environment.SetEnvironmentVariable("WMT_ACTIVATION_SERVER_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WMT_ACTIVATION_SERVER_URL", TestEnvironment.UnreachableUrl);
        _process.Kill();
        _process.Dispose();
    }
}
