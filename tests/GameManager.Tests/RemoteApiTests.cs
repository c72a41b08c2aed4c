/*
 * Integration tests that start a separate EgidApiServer process on a free loopback port, then
 * start the service under test with a fresh home folder and point it at that process. The server
 * is given a gzip master game list file in a temp folder and the credentials qa/secret. The tests
 * reach the service through a SignalR hub connection: they write the served list with WriteMgl or
 * add games, then stream or invoke hub methods and assert the statuses. xUnit builds a new
 * instance for each test, so each test gets its own server process, temp folder and service.
 * DisposeAsync tears these down in reverse order.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

/// <summary>The master game list and game info from the remote API, through the stand-in stubs/EgidApiServer.</summary>
public class RemoteApiTests : IAsyncLifetime
{
    /// <summary>
    /// Each instance gets its own temp folder, and the server reads its list from this path.
    /// DisposeAsync deletes the whole parent folder.
    /// </summary>
    private readonly string mglGz = Path.Combine(Directory.CreateTempSubdirectory("egid-").FullName, "mgl.gz");
    private readonly int port;
    private readonly Process stub;
    /// <summary>
    /// Assigned only by StartServiceAsync, so it stays null in any test that never starts the
    /// service.
    /// </summary>
    private ServiceProcess service;

    public RemoteApiTests()
    {
        // Port 0 makes the OS choose a free port. Stopping the listener releases that port so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server must already be built in Debug under the repository's stubs folder, or
        // Process.Start runs dotnet on a missing file.
        var dll = Path.Combine(ServiceProcess.RepoRoot, "stubs", "EgidApiServer", "bin", "Debug", "net10.0", "EgidApiServer.dll");
        // Standard output is redirected so the constructor can watch for the listening line below.
        stub = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls http://127.0.0.1:{port} --MglPath \"{mglGz}\" --Username qa --Password secret --Logging:LogLevel:Microsoft.AspNetCore=Warning")
        { RedirectStandardOutput = true, UseShellExecute = false });
        // Blocks until the server reports it is listening, so tests never call it too early. If
        // the process exits first, ReadLine returns null and the constructor throws instead of
        // hanging.
        while (!stub.StandardOutput.ReadLine().Contains("Now listening on"))
        {
        }
    }

    /// <summary>A newer master game list of one game, gzip of its plain XML, as the stand-in serves it.</summary>
    private void WriteMgl(string version)
    {
        // "Remote Game" is the display name that the first test later matches with a user game.
        var game = new GameSignature { EntryGUID = Guid.NewGuid(), DisplayName = "Remote Game", GameTitle = "Remote Game", OverlayEnabled = "1" };
        // This Version is the value that GetMasterGameListVersion is compared against after a
        // download.
        var list = new GameSignatureList(null, new List<GameSignature> { game }) { Info = new GameListInfo { Version = version } };
        var xml = new XmlSerializer(log4net.LogManager.GetLogger("tests")).Serialize(list);
        // The using declarations dispose in reverse order. The writer flushes its text into the
        // gzip stream, then the gzip stream finishes and closes the file, so the list is complete
        // when the method returns.
        using var gzip = new GZipStream(File.Create(mglGz), CompressionMode.Compress);
        using var writer = new StreamWriter(gzip);
        writer.Write(xml);
    }

    private async Task<HubConnection> StartServiceAsync(bool polling)
    {
        // A new home folder per start gives each service empty data, apart from the Settings.xml
        // written just below with the chosen polling flag.
        var home = Directory.CreateTempSubdirectory("gms-home-").FullName;
        var data = Path.Combine(home, "Library", "Application Support", "Ixtelin", "GameManager3");
        Directory.CreateDirectory(data);
        new XmlSerializer(log4net.LogManager.GetLogger("tests"))
            .Serialize(new ServiceSettings { PollingEnabled = polling }, Path.Combine(data, "Settings.xml"));
        // Both remote endpoints point at the one server, under different path prefixes.
        service = await ServiceProcess.StartAsync(home, new Dictionary<string, string>
        {
            ["ServiceEndPoint"] = $"http://127.0.0.1:{port}/mgl-api",
            ["EgmtEndPoint"] = $"http://127.0.0.1:{port}/egmt-api",
        });
        return await service.ConnectUserAsync();
    }

    /// <summary>
    /// Returns the first streamed item and leaves the loop, which disposes the enumerator. An empty
    /// stream yields default, which is null for reference types.
    /// </summary>
    private static async Task<T> First<T>(IAsyncEnumerable<T> stream)
    {
        await foreach (var item in stream)
        {
            return item;
        }

        return default;
    }

    /// <summary>
    /// Only the user varies and the password is always "secret", so passing another user checks
    /// that unknown credentials are rejected.
    /// </summary>
    private static Task<GameInfoCollectionDownloadResult> List(HubConnection connection, string method, string user = "qa") =>
        First(connection.StreamAsync<GameInfoCollectionDownloadResult>(method, user, "secret", 50, 0u, "Added"));

    private static async Task<Guid> AddGameAsync(HubConnection connection)
    {
        var game = new GameSignature { EntryGUID = Guid.NewGuid(), DisplayName = "Added Game" };
        // The upload must succeed; the returned EntryGUID is what the staging and push tests look
        // for.
        Assert.Equal(EgidUploadStatus.UploadSucceeded, await connection.InvokeAsync<EgidUploadStatus>(
            "AddGameInfoAsync", "qa", "secret", game, EgidAccountType.Admin));
        return game.EntryGUID;
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Checks up to 100 times, 200 ms apart, which is about 20 seconds plus call time. The
        // final assert then fails the test if the condition never held.
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(200);
        }

        Assert.True(await condition());
    }

    [Fact]
    public async Task DownloadLatestMasterGameListSavesANewerListOnce()
    {
        var connection = await StartServiceAsync(polling: false);
        // Both handlers are registered before the download starts, so neither event can fire
        // unseen.
        var updated = new TaskCompletionSource();
        connection.On<GameListPathEventArgs>("OnMasterGameListXmlUpdateEvent", _ => updated.TrySetResult());
        var rescanned = new TaskCompletionSource();
        connection.On<PartialGameSignatureList, bool>("OnGameScanFinishedEvent", (_, _) => rescanned.TrySetResult());
        WriteMgl("2.0.0");

        Assert.Equal(EgidDownloadStatus.DownloadSucceeded,
            await First(connection.StreamAsync<EgidDownloadStatus>("DownloadLatestMasterGameList")));
        // WaitAsync throws TimeoutException if no update event arrives within 20 seconds.
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("2.0.0", await connection.InvokeAsync<string>("GetMasterGameListVersion"));
        // A second download of the same 2.0.0 list reports UpdateNotAvailable, which shows that
        // the list was saved only once.
        Assert.Equal(EgidDownloadStatus.UpdateNotAvailable,
            await First(connection.StreamAsync<EgidDownloadStatus>("DownloadLatestMasterGameList")));

        // A user game that matches the new list's entry, whose overlay is enabled and on by default, starts with it on.
        await rescanned.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // Waits for scanning to stop before the user game is added.
        await WaitForAsync(async () => !await connection.InvokeAsync<bool>("IsScanning"));
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await GameListTests.Call(connection, "AddGameToUserGameList",
            new GameSignature { LaunchExe = GameListTests.NewApp("Remote"), DisplayName = "Remote Game" }));
        var game = new GameInfo(Assert.Single(await GameListTests.ReadAsync(connection, "GetUserGameListPartial")));
        Assert.Equal(GameAttributeState.TRUE, await connection.InvokeAsync<GameAttributeState>("GetOverlayState", game));
    }

    [Fact]
    public async Task DownloadedListThatCannotBeSavedFails()
    {
        var connection = await StartServiceAsync(polling: false);
        WriteMgl("2.0.0");
        // The saved list is replaced by a directory of the same name, so every attempt to write
        // the file fails.
        var mgl = Path.Combine(service.DataFolder, "MasterGameList.xml");
        File.Delete(mgl);
        Directory.CreateDirectory(mgl);

        // Each of the five writes waits a minute before the next.
        Assert.Equal(EgidDownloadStatus.DownloadFailed,
            await First(connection.StreamAsync<EgidDownloadStatus>("DownloadLatestMasterGameList")));
    }

    [Fact]
    public async Task PollerFetchesANewerListAtStart()
    {
        // The list is served before the service starts, so the poller can find version 3.0.0 on
        // its first run.
        WriteMgl("3.0.0");
        var connection = await StartServiceAsync(polling: true);

        await WaitForAsync(async () => await connection.InvokeAsync<string>("GetMasterGameListVersion") == "3.0.0");
    }

    [Fact]
    public async Task AddedGameIsListedInStaging()
    {
        var connection = await StartServiceAsync(polling: false);
        var entryGuid = await AddGameAsync(connection);

        var staging = await List(connection, "DownloadStagingGameInfo");
        Assert.Equal(EgidDownloadStatus.DownloadSucceeded, staging.Status);
        Assert.Equal(1, staging.TotalCount);
        Assert.Equal(entryGuid, Assert.Single(staging.Result).EntryGUID);
        Assert.Equal("Added Game", staging.Result[0].GameTitle);
    }

    [Fact]
    public async Task UpdateGameInfoChangesTheStagedGame()
    {
        var connection = await StartServiceAsync(polling: false);
        await AddGameAsync(connection);
        // The staged copy is renamed and sent back, and a fresh download must show the new title.
        var game = (await List(connection, "DownloadStagingGameInfo")).Result[0];
        game.GameTitle = "Added Game Renamed";

        var result = await connection.InvokeAsync<GameInfoUploadResult>("UpdateGameInfo", "qa", "secret", game, EgidAccountType.Admin);

        Assert.Equal(EgidUploadStatus.UploadSucceeded, result.Status);
        Assert.Equal("Added Game Renamed", (await List(connection, "DownloadStagingGameInfo")).Result[0].GameTitle);
    }

    [Fact]
    public async Task PushMovesTheStagedGameToProduction()
    {
        var connection = await StartServiceAsync(polling: false);
        var entryGuid = await AddGameAsync(connection);

        // The push is keyed by EntryGUID. Afterwards production holds the one game and staging is
        // empty.
        var result = await connection.InvokeAsync<PushToProductionUploadResult>("PushGameInfoToProductionAsync", "qa", "secret", entryGuid);

        Assert.Equal(EgidUploadStatus.UploadSucceeded, result.Status);
        Assert.Equal(entryGuid, Assert.Single((await List(connection, "DownloadProductionGameInfo")).Result).EntryGUID);
        Assert.Empty((await List(connection, "DownloadStagingGameInfo")).Result);
    }

    [Fact]
    public async Task WrongCredentialsFail()
    {
        var connection = await StartServiceAsync(polling: false);
        var game = new GameSignature { EntryGUID = Guid.NewGuid(), DisplayName = "Added Game" };

        // Wrong password on upload, then the unknown user "nobody" on download; both must fail.
        Assert.Equal(EgidUploadStatus.UploadFailed, await connection.InvokeAsync<EgidUploadStatus>(
            "AddGameInfoAsync", "qa", "wrong", game, EgidAccountType.Admin));
        Assert.Equal(EgidDownloadStatus.DownloadFailed, (await List(connection, "DownloadStagingGameInfo", "nobody")).Status);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Null when the test never started the service or failed before the assignment.
        if (service != null)
        {
            await service.DisposeAsync();
        }

        // WaitForExit makes sure the process has ended before its list folder is deleted.
        stub.Kill();
        stub.WaitForExit();
        Directory.Delete(Path.GetDirectoryName(mglGz), true);
    }
}
