/*
 * Integration tests that start the game manager service as its own process under a temporary home
 * folder, connect SignalR hub clients to it and check the user, local and master game lists
 * through hub calls, streams and events. NewApp, Call and ReadAsync are helpers shared by the
 * tests. The first test stops the service and starts it again on the same home folder, so what it
 * checks after the restart is what the service kept on disk.
 */
using System.IO.Compression;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class GameListTests
{
    private const GameScannerErrorCode Ok = GameScannerErrorCode.GS_SUCCESS;

    /// <summary>
    /// Each call makes a new temp folder, so every fake app has its own parent folder; the app is a
    /// folder ending in ".app" with a Contents subfolder.
    /// </summary>
    internal static string NewApp(string name)
    {
        var app = Path.Combine(Directory.CreateTempSubdirectory("gms-app-").FullName, name + ".app");
        Directory.CreateDirectory(Path.Combine(app, "Contents"));
        return app;
    }

    /// <summary>
    /// InvokeCoreAsync takes args as the method's argument list, so each element becomes a separate
    /// hub argument rather than one array argument.
    /// </summary>
    internal static Task<GameScannerErrorCode> Call(HubConnection hub, string method, params object[] args) =>
        hub.InvokeCoreAsync<GameScannerErrorCode>(method, args);

    /// <summary>
    /// Streams the list from offset 0 and flattens the pages in the order they arrive into one
    /// list.
    /// </summary>
    internal static async Task<List<GameSignature>> ReadAsync(HubConnection hub, string method) =>
        (await hub.StreamAsync<PartialGameSignatureList>(method, 0).ToListAsync()).SelectMany(p => p.SignatureList).ToList();

    [Fact]
    public async Task UserGameListIsKeptAcrossRestarts()
    {
        var matching = NewApp("Sample Steam Racer");
        var other = NewApp("Unlisted Game");
        var home = Directory.CreateTempSubdirectory("gms-home-").FullName;
        var first = await ServiceProcess.StartAsync(home);
        var c = await first.ConnectUserAsync();
        var updates = 0;
        c.On<PartialGameSignatureList, string>("OnUserGameListXmlUpdatedEvent", (_, _) => Interlocked.Increment(ref updates));

        var added = await c.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>("AddGameToUserGameListReturnGS",
            new GameSignature { LaunchExe = matching, SourceEx = GameSignature.GameSourceEx.STEAM, SourceExId = "480" });
        Assert.Equal(Ok, added.Item1);
        // The test pins the EntryGUID the service returns for this app with Steam id 480.
        Assert.Equal(Guid.Parse("5a3e0c5e-0002-4d7e-9d6a-000000000002"), added.Item2.EntryGUID);
        // A launch path that does not exist is rejected with GS_BAD_INFO and is not added.
        Assert.Equal(GameScannerErrorCode.GS_BAD_INFO, (await c.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>(
            "AddGameToUserGameListReturnGS", new GameSignature { LaunchExe = "/none.app" })).Item1);
        Assert.Equal(Ok, await Call(c, "AddGameToUserGameList", new GameSignature { LaunchExe = other }));
        // A plain empty file, not an .app folder, is still accepted as a launch path.
        var tool = Path.Combine(Path.GetDirectoryName(other)!, "tool");
        File.WriteAllText(tool, "");
        Assert.Equal(Ok, await Call(c, "AddGameToUserGameList", new GameSignature { LaunchExe = tool }));

        var games = await ReadAsync(c, "GetUserGameListPartial");
        // The user list keeps the order in which games were added.
        Assert.Equal(new[] { matching, other, tool }, games.Select(g => g.LaunchExe));
        Assert.Equal(other, (await c.InvokeAsync<GameSignature>("GetGameSignature", games[1].EntryGUID)).LaunchExe);
        Assert.Equal(Ok, await Call(c, "RemoveGameInUserGameList", games[0]));
        // The update events arrive asynchronously, so the test waits before counting them and asks
        // for at least three rather than an exact number.
        await Task.Delay(500);
        Assert.True(updates >= 3);
        await first.StopAsync();

        // Same home folder as the first run: the removed game is gone, and adding it again puts it
        // at the end of the list.
        await using var service = await ServiceProcess.StartAsync(home);
        var again = await service.ConnectUserAsync();
        Assert.Equal(Ok, await Call(again, "AddGameToUserGameList", new GameSignature { LaunchExe = matching }));
        Assert.Equal(new[] { other, tool, matching }, (await ReadAsync(again, "GetUserGameListPartial")).Select(g => g.LaunchExe));
        Assert.Equal(Ok, await Call(again, "ClearUserGameList"));
        Assert.Empty(await ReadAsync(again, "GetUserGameListPartial"));
    }

    [Fact]
    public async Task DetectedGamesAndUwpAppsMatchTheMasterList()
    {
        await using var service = await ServiceProcess.StartAsync();
        var c = await service.ConnectUserAsync();

        foreach (var hub in new[] { c, await service.ConnectAsync() })
        {
            // GetUwpApps yields exactly one list, and that list is empty, on the user hub and on
            // the second connection alike.
            Assert.Empty(Assert.Single(await hub.StreamAsync<List<UwpAppInfo>>("GetUwpApps").ToListAsync()));
        }

        // A folder under the home's Application Support is added as a detected game and is
        // expected back as "Sample Quest" with source DIRECT.
        var quest = Directory.CreateDirectory(Path.Combine(service.Home, "Library", "Application Support", "Sample Quest", "Sample Quest.app")).FullName;
        Assert.Equal(Ok, await Call(c, "AddDetectedGame", quest));
        var app = NewApp("Store");
        var info = new UwpAppInfo { DisplayName = "Store", InstalledLocation = Path.GetDirectoryName(app), ExeFileName = "Store.app", FamilyName = "SampleStore.App_8wekyb3d8bbwe" };
        Assert.Equal(Ok, await Call(c, "AddUwpApp", info));
        // The 64-bit launch path of a Battle.net game that also lists a 32-bit one.
        var craft = Path.GetDirectoryName(NewApp("Craft"));
        Directory.CreateDirectory(Path.Combine(craft, "Craft64.app"));
        // The verbatim string keeps the backslashes, so on a platform where they are not
        // separators this is one file whose name contains them. The JSON names install_dir with
        // both a 32-bit and a 64-bit launch path, and the 64-bit one is the path added below.
        File.WriteAllText(Path.Combine(service.Home, "Library", "Application Support", @"Battle.net\Agent\agent.db"),
            $"{{\"/game/craft\":{{\"resource\":{{\"GameData\":{{\"install_dir\":\"{craft}\",\"binary_launch_path\":\"Craft.app\",\"binary_launch_path64\":\"Craft64.app\"}}}}}}}}");
        Assert.Equal(Ok, await Call(c, "AddGameToUserGameList", new GameSignature { LaunchExe = Path.Combine(craft, "Craft64.app") }));
        Assert.Equal(new[] { "Sample Quest: DIRECT", "Sample Store App: UWP", "Craft64: BATTLENET" },
            (await ReadAsync(c, "GetUserGameListPartial")).Select(g => $"{g.DisplayName}: {g.SourceEx}"));
    }

    [Fact]
    public async Task LocalGameListIsReadAndTrimmed()
    {
        var home = Directory.CreateTempSubdirectory("gms-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Library", "Application Support", "Sample Quest", "Sample Quest.app"));
        await using var service = await ServiceProcess.StartAsync(home);
        var c = await service.ConnectUserAsync();
        // Set by OnGameScanFinishedEvent; after it fires, the test still polls IsScanning until
        // the scan reports that it has stopped.
        var finished = new TaskCompletionSource<bool>();
        var updates = new List<int>();
        c.On<PartialGameSignatureList, bool>("OnGameScanFinishedEvent", (_, done) => finished.TrySetResult(done));
        c.On<PartialGameSignatureList>("OnLocalGameListXmlUpdatedEvent", p => { lock (updates) updates.Add(p.TotalSize); });
        Assert.Equal(Ok, await Call(c, "StartScan"));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        while (await c.InvokeAsync<bool>("IsScanning"))
        {
            await Task.Delay(100);
        }

        var quest = Assert.Single(await ReadAsync(c, "GetLocalGameListPartial"), g => g.DisplayName == "Sample Quest");
        Assert.Equal(Ok, await Call(c, "RemoveGameInLocalGamelist", quest));
        // A second removal of the same entry reports GS_LOCAL_LIST_ITEM_NOT_FOUND.
        Assert.Equal(GameScannerErrorCode.GS_LOCAL_LIST_ITEM_NOT_FOUND, await Call(c, "RemoveGameInLocalGamelist", quest));
        Assert.DoesNotContain(await ReadAsync(c, "GetLocalGameListPartial"), g => g.DisplayName == "Sample Quest");
        Assert.Equal(Ok, await Call(c, "ClearLocalGameList"));
        Assert.Empty(await ReadAsync(c, "GetLocalGameListPartial"));
        await Task.Delay(500);
        // TotalSize of the last local list update must be 0 after ClearLocalGameList.
        lock (updates) Assert.Equal(0, updates.Last());
    }

    [Fact]
    public async Task MasterGameListIsReadInPages()
    {
        await using var service = await ServiceProcess.StartAsync();
        var c = await service.ConnectUserAsync();

        var pages = await c.StreamAsync<PartialGameSignatureList>("GetMasterGameListPartial", 0).ToListAsync();
        // The 24 master entries come in two pages, 16 then 8, and every page reports the full
        // total of 24.
        Assert.Equal(new[] { 16, 8 }, pages.Select(p => p.SignatureList.Count));
        Assert.All(pages, p => Assert.Equal(24, p.TotalSize));
        Assert.Equal("1.0.0", await c.InvokeAsync<string>("GetMasterGameListVersion"));
        var reloaded = new TaskCompletionSource<GameListPathEventArgs>();
        c.On<GameListPathEventArgs>("OnMasterGameListXmlUpdateEvent", e => reloaded.TrySetResult(e));
        var mgl = Path.Combine(service.DataFolder, "MasterGameList.xml");
        File.WriteAllBytes(mgl, File.ReadAllBytes(mgl));
        // The content is rewritten unchanged and the write time is moved one minute ahead; the
        // test expects this to raise OnMasterGameListXmlUpdateEvent within 30 seconds.
        File.SetLastWriteTime(mgl, DateTime.Now.AddMinutes(1));
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(30));

        var xml = Path.Combine(service.Home, "mgl.xml");
        // All 24 entries are written to an XML file and a gzip copy of it, so both file readers
        // get the same list.
        new XmlSerializer(null).Serialize(new GameSignatureList(null, pages.SelectMany(p => p.SignatureList).ToList()), xml);
        using (var gz = new GZipStream(File.Create(xml + ".gz"), CompressionMode.Compress))
        {
            gz.Write(File.ReadAllBytes(xml));
        }

        // Reading from offset 16 returns the last 8 of the 24 entries.
        Assert.Equal(8, (await c.InvokeAsync<PartialGameSignatureList>("GetMasterGameListPartialFromXmlFile", 16, xml)).SignatureList.Count);
        var fromGz = await c.InvokeAsync<PartialGameSignatureList>("GetMasterGameListPartialFromGzFile", 0, xml + ".gz");
        Assert.Equal((24, "Sample Quest", "/Application Support/Sample Quest/"),
            (fromGz.TotalSize, fromGz.SignatureList[0].DisplayName, fromGz.SignatureList[0].DefaultFolder));
        // A gzip file that does not exist gives an empty result with TotalSize 0, and no error
        // reaches the caller.
        Assert.Equal(0, (await c.InvokeAsync<PartialGameSignatureList>("GetMasterGameListPartialFromGzFile", 0, "/none.gz")).TotalSize);
    }
}
