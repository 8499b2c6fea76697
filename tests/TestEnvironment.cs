using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The tests change environment variables, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartTube.Windows.Tests;

public static class TestEnvironment
{
    /// <summary>
    /// Before any test: no YOUTUBE_* setting of the machine reaches a real address, and the data
    /// folder is a fresh temporary one, never the user's.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        foreach (var name in new[] { "API_KEY", "API_URL", "CLIENT_ID", "CLIENT_SECRET", "AUTH_URL", "TOKEN_URL" })
            Environment.SetEnvironmentVariable("YOUTUBE_" + name, null);
        NewDataFolder();
    }

    /// <summary>Points XDG_DATA_HOME at a new folder that exists, and returns the app's folder in it.</summary>
    public static string NewDataFolder()
    {
        var root = Directory.CreateTempSubdirectory("smarttube-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        return Path.Combine(root, "SmartTube.Windows");
    }

    public static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test output.");
        return directory.FullName;
    }
}

/// <summary>Starts the Data API and sign-in stand-in in stubs/YouTubeApi on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    public const string ApiKey = "stand-in-api-key";
    private readonly Process _process;

    public StandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        // Built beside the tests, in the same configuration (bin/<configuration>/net10.0).
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(TestEnvironment.RepositoryRoot(), "stubs", "YouTubeApi", "bin", configuration, "net10.0", "YouTubeApi.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", BaseUrl }, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();

        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(BaseUrl + "videos").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string BaseUrl { get; }

    /// <summary>Sets the app's settings to this stand-in, with its key unless told otherwise.</summary>
    public void Use(string? apiKey = ApiKey)
    {
        Environment.SetEnvironmentVariable("YOUTUBE_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("YOUTUBE_API_KEY", apiKey);
        Environment.SetEnvironmentVariable("YOUTUBE_AUTH_URL", BaseUrl + "authorize");
        Environment.SetEnvironmentVariable("YOUTUBE_TOKEN_URL", BaseUrl + "token");
        Environment.SetEnvironmentVariable("YOUTUBE_CLIENT_ID", "stand-in-client");
        Environment.SetEnvironmentVariable("YOUTUBE_CLIENT_SECRET", "stand-in-secret");
    }

    public void Dispose() => _process.Kill(entireProcessTree: true);
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;
