/*
 * Launches the built service dll with dotnet under a chosen HOME plus extra environment variables,
 * and collects stdout and stderr lines into one queue. StartAsync waits for the setup line, then
 * reads the hub port from appsetting.json in the data folder. Port must be set this way before
 * ConnectAsync can build the hub URL. Connections are recorded so StopAsync can dispose them
 * before sending SIGTERM, falling back to killing the process tree after 15 s. DisposeAsync stops
 * the service and then deletes HOME.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

/// <summary>
/// The service started as the README says (its built executable) under a temporary HOME, and
/// SignalR clients of its hub.
/// </summary>
public sealed class ServiceProcess : IAsyncDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding GameManager.sln.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    private readonly Process process;
    private readonly List<HubConnection> connections = new();

    /// <summary>
    /// Filled from both output streams by event handlers on other threads while tests read it.
    /// </summary>
    public ConcurrentQueue<string> Output { get; } = new();

    public string Home { get; }

    /// <summary>
    /// Derived from HOME, so the service's settings file, including port and RunningCount, lands
    /// under the temp HOME.
    /// </summary>
    public string DataFolder => Path.Combine(Home, "Library", "Application Support", "Ixtelin", "GameManager3");

    public int Port { get; private set; }

    private ServiceProcess(string home, IDictionary<string, string> environment)
    {
        Home = home;
        // The Debug net10.0 build must exist before the tests run.
        var dll = Path.Combine(RepoRoot, "Ixtelin.GameManagerService", "bin", "Debug", "net10.0", "GameManagerService.dll");
        var startInfo = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Replacing HOME keeps the service's per-user files inside the temp folder.
        startInfo.Environment["HOME"] = home;
        // A null environment is treated as empty; later pairs overwrite same-named variables.
        foreach (var pair in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[pair.Key] = pair.Value;
        }

        process = Process.Start(startInfo);
        // Null Data marks the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Starts the service and waits until its container is set up.</summary>
    public static async Task<ServiceProcess> StartAsync(string home = null, IDictionary<string, string> environment = null)
    {
        // Without a given HOME a new temp one is made; DisposeAsync deletes whichever HOME is
        // used.
        home ??= Directory.CreateTempSubdirectory("gms-home-").FullName;
        var service = new ServiceProcess(home, environment);
        // The port file is read only after the setup line has appeared; int.Parse throws if the
        // port value is absent.
        await service.WaitForOutputAsync("SUCCEED...SetupContainer", TimeSpan.FromSeconds(60));
        service.Port = int.Parse(JsonHelperPort(service.DataFolder));
        return service;
    }

    private static string JsonHelperPort(string dataFolder)
    {
        var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "appsetting.json")));
        return (string)json["port"];
    }

    public async Task WaitForOutputAsync(string text, TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();
        // Rescans the whole queue every 100 ms; an exited process counts as a timeout, and the
        // exception carries the last 80 output lines.
        while (!Output.Any(line => line.Contains(text)))
        {
            if (process.HasExited || stopwatch.Elapsed > timeout)
            {
                throw new TimeoutException($"No \"{text}\" from the service. Output:\n" + string.Join("\n", Output.TakeLast(80)));
            }

            await Task.Delay(100);
        }
    }

    /// <summary>A client connected with the protocol the service uses: Newtonsoft JSON, enums as names.</summary>
    public async Task<HubConnection> ConnectAsync()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl($"http://127.0.0.1:{Port}/GameManagerServiceHub")
            .AddNewtonsoftJsonProtocol(options =>
            {
                // Enums travel as names, and DefaultContractResolver keeps property names as
                // declared rather than camel-cased.
                options.PayloadSerializerSettings.Converters.Add(new StringEnumConverter());
                options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver();
            })
            .Build();
        await connection.StartAsync();
        // Recorded so StopAsync can dispose the connection.
        connections.Add(connection);
        return connection;
    }

    /// <summary>A client registered as user1 of the app "app".</summary>
    public async Task<HubConnection> ConnectUserAsync(string userId = "user1")
    {
        var connection = await ConnectAsync();
        // Registers as the given user of app "app" with client version 1, and requires GS_SUCCESS.
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS,
            await connection.InvokeAsync<GameScannerErrorCode>("ConfigSetUniqueUserIdWithClientVersion", "app", userId, 1));
        return connection;
    }

    /// <summary>Stops the service with SIGTERM, as a user's Ctrl+C or the system would.</summary>
    public async Task StopAsync()
    {
        // Hub connections are disposed and forgotten before the process is signalled.
        foreach (var connection in connections)
        {
            await connection.DisposeAsync();
        }

        connections.Clear();
        if (!process.HasExited)
        {
            // Runs the system kill command with SIGTERM, waits up to 15 s for exit, then kills the
            // whole process tree.
            Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
            if (!process.WaitForExit(15000))
            {
                process.Kill(true);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        try
        {
            // An IOException while deleting HOME is swallowed so disposal does not fail the test.
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "GameManager.sln")))
        {
            dir = dir.Parent;
        }

        return dir.FullName;
    }
}
