/*
 * Builds a fake HOME with one game per discovery source and checks that a service scan reports
 * each game and stores it with its source. The sources are a plain folder under Application
 * Support, Steam manifests and shortcuts.vdf, Epic launcher files, a Battle.net agent log, and an
 * app bundle whose Info.plist has the games category. HOME sits inside its own temp folder, so the
 * sibling Shared and appinfo folders and the default Mac.app are removed along with it. The
 * helpers are public and reused by the Steam app info tests. A second test checks scan states:
 * stop while idle, start, stop, and a finish event that reports no completion.
 */
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class ScanTests
{
    /// <summary>A HOME (own parent: ../Shared, ../appinfo) with a game for each strategy that finds games.</summary>
    public static string MakeHome(string macApp = null)
    {
        // Layout is tmp/gms-x/home; the parent also holds Shared, appinfo and, by default,
        // Mac.app.
        var home = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("gms-").FullName, "home")).FullName;
        // The default bundle lies beside HOME and is deleted with it; the full scan test passes a
        // path under /Applications instead and deletes that bundle itself.
        macApp ??= Path.Combine(home, "..", "Mac.app");
        var support = Path.Combine(home, "Library", "Application Support");
        // Creates the joined path, including any parents, and returns its full path.
        string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;
        // An empty bundle folder under Application Support, expected back as "Sample Quest:
        // DIRECT".
        Dir(support, "Sample Quest", "Sample Quest.app");
        // A library file with no library entries.
        File.WriteAllText(Path.Combine(Dir(support, "Steam", "steamapps"), "libraryfolders.vdf"), "\"LibraryFolders\"\n{\n\t\"contentstatsid\"\t\"1\"\n}\n");
        AddSteamGame(home, "480", "Sample Steam Racer");
        AddSteamGame(home, "481", "Other Steam Game");
        var shortcutExe = Dir(home, "Games", "Shortcut Game.app");
        // Binary shortcut file whose exe and StartDir values are quoted; exe points at Shortcut
        // Game.app, expected back with source STEAM_SHORTCUT.
        File.WriteAllText(Path.Combine(Dir(support, "Steam", "userdata", "1", "config"), "shortcuts.vdf"),
            $"\0shortcuts\0\0\u00020\0\u0001AppName\0Shortcut Game\0\u0001exe\0\"{shortcutExe}\"\0\u0001StartDir\0\"{home}/Games\"\0\b\b\b\b");
        var epicGame = Dir(home, "Games", "EpicGame");
        Dir(epicGame, "Epic Game.app");
        // The installed list and the manifest share the AppName "epicgame" and the install folder;
        // the manifest supplies the display name "Epic Game", expected with source EPIC.
        File.WriteAllText(Path.Combine(Dir(support, "Epic", "UnrealEngineLauncher"), "LauncherInstalled.dat"),
            $"{{\"InstallationList\":[{{\"AppName\":\"epicgame\",\"InstallLocation\":\"{epicGame}\"}}]}}");
        File.WriteAllText(Path.Combine(Dir(support, "Epic", "EpicGamesLauncher", "Data", "Manifests"), "a.item"),
            $"{{\"AppName\":\"epicgame\",\"MainGameAppName\":\"epicgame\",\"DisplayName\":\"Epic Game\",\"CatalogItemId\":\"c1\",\"InstallLocation\":\"{epicGame}\"}}");
        var bnet = Dir(home, "Games", "Sample Craft");
        Dir(bnet, "Sample Craft.app");
        // The agent log under ../Shared gives the install_dir and the relative_path of the game
        // binary, expected back as "Sample Craft" with source BATTLENET.
        File.WriteAllText(Path.Combine(Dir(home, "..", "Shared", "Battle.net", "Agent"), "Agent-1.log"),
            $"[I 2026-01-01 10:00:00] Request GET /game/smpl\n[I 2026-01-01 10:00:00] Response 200\n\"product\": \"smpl\",\n\"install_dir\": \"{bnet}\",\n" +
            "\"binaries\": {\n\"game\": {\n\"relative_path\": \"Sample Craft.app\"\n}\n}\n}\n");
        // The Info.plist names the bundle "Mac Test Game" and marks it with the games category,
        // expected back with source MAC_APP_STORE.
        File.WriteAllText(Path.Combine(Dir(macApp, "Contents"), "Info.plist"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>CFBundleName</key><string>Mac Test Game</string>" +
            "<key>CFBundleIdentifier</key><string>com.test.macgame</string><key>LSApplicationCategoryType</key><string>public.app-category.games</string></dict></plist>");
        return home;
    }

    /// <summary>An installed Steam app and its app info for the SteamKit2 stand-in.</summary>
    public static void AddSteamGame(string home, string id, string name)
    {
        // Writes an installed app: common/NAME/NAME.app with an empty executable and Info.plist,
        // plus appmanifest_ID.acf whose installdir is NAME.
        var steamapps = Path.Combine(home, "Library", "Application Support", "Steam", "steamapps");
        var macOs = Directory.CreateDirectory(Path.Combine(steamapps, "common", name, name + ".app", "Contents", "MacOS")).FullName;
        File.WriteAllText(Path.Combine(macOs, "game"), "");
        File.WriteAllText(Path.Combine(macOs, "..", "Info.plist"), "");
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"{name}\"\n\t\"SizeOnDisk\"\t\t\"100\"\n}}\n");

        // The app info file ../appinfo/ID.vdf names the launch executable NAME.app with arguments
        // "-id ID", which the Steam app info tests expect as LaunchExe and LaunchParams.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(home, "..", "appinfo")).FullName, id + ".vdf"),
            $"\"appinfo\"\n{{\n\t\"appid\"\t\"{id}\"\n\t\"common\"\n\t{{\n\t\t\"name\"\t\"{name}\"\n\t\t\"type\"\t\"Game\"\n\t\t\"gameid\"\t\"{id}\"\n\t}}\n" +
            $"\t\"config\"\n\t{{\n\t\t\"installdir\"\t\"{name}\"\n\t\t\"launch\"\n\t\t{{\n\t\t\t\"0\"\n\t\t\t{{\n\t\t\t\t\"executable\"\t\"{name}.app\"\n\t\t\t\t\"arguments\"\t\"-id {id}\"\n\t\t\t}}\n\t\t}}\n\t}}\n}}\n");
    }

    /// <summary>Deletes the folder of a HOME made by MakeHome.</summary>
    public sealed class Root(string home) : IDisposable
    {
        /// <summary>
        /// Deletes HOME's parent, which removes Shared, appinfo and the default Mac.app along with
        /// HOME.
        /// </summary>
        public void Dispose() => Directory.Delete(Path.GetDirectoryName(home), true);
    }

    /// <summary>
    /// Points the service's STEAM_APPINFO_DIR at the folder AddSteamGame writes to.
    /// </summary>
    public static Dictionary<string, string> AppInfoEnvironment(string home) => new() { ["STEAM_APPINFO_DIR"] = Path.Combine(home, "..", "appinfo") };

    [Fact]
    public async Task ScanFindsTheGamesOfEachStrategyAndSavesThem()
    {
        // A unique name avoids clashing with real apps or other runs; it is removed in finally.
        var macApp = $"/Applications/ScanTest{Guid.NewGuid():N}.app";
        var home = MakeHome(macApp);
        try
        {
            await using var service = await ServiceProcess.StartAsync(home, AppInfoEnvironment(home));
            var connection = await service.ConnectUserAsync();
            var events = new List<string>();
            var finished = new TaskCompletionSource<bool>();
            connection.On<GameScanningEventArgs>("OnScanningStartedEvent", _ => events.Add("started"));
            connection.On<GameSignatureEventArgs>("OnGameFoundEvent", e => events.Add("found " + e.GameSignature.DisplayName));
            // The bool argument of the finish event is its completion flag, passed to the awaiting
            // task.
            connection.On<PartialGameSignatureList, bool>("OnGameScanFinishedEvent", (_, done) => finished.TrySetResult(done));

            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("StartScan"));
            // Right after starting, the service reports scanning, and a second start returns
            // GS_SCAN_IN_PROGRESS.
            Assert.True(await connection.InvokeAsync<bool>("IsScanning"));
            Assert.Equal(GameScannerErrorCode.GS_SCAN_IN_PROGRESS, await connection.InvokeAsync<GameScannerErrorCode>("StartScan"));
            // The scan must finish within 60 s and report completed.
            Assert.True(await finished.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            // Polls until IsScanning is false, so the stored list is read only after the scan has
            // ended.
            while (await connection.InvokeAsync<bool>("IsScanning"))
            {
                await Task.Delay(100);
            }

            Assert.Equal("started", events[0]);

            var games = new List<GameSignature>();
            // The local list comes back as a stream of pages starting at 0, and the pages are
            // concatenated.
            await foreach (var page in connection.StreamAsync<PartialGameSignatureList>("GetLocalGameListPartial", 0))
            {
                games.AddRange(page.SignatureList);
            }

            // Enum interpolation gives the member name, for example "Epic Game: EPIC".
            var found = games.Select(g => $"{g.DisplayName}: {g.SourceEx}").ToList();
            foreach (var expected in new[] { "Sample Quest: DIRECT", "Sample Steam Racer: STEAM", "Other Steam Game: STEAM",
                "Shortcut Game: STEAM_SHORTCUT", "Epic Game: EPIC", "Sample Craft: BATTLENET", "Mac Test Game: MAC_APP_STORE" })
            {
                Assert.Contains(expected, found);
                // Split(':')[0] keeps the name part, which must also have come through
                // OnGameFoundEvent.
                Assert.Contains("found " + expected.Split(':')[0], events);
            }
        }
        finally
        {
            // The /Applications bundle lies outside HOME's folder, so it is deleted here and not
            // through Root.
            Directory.Delete(macApp, true);
            Directory.Delete(Path.GetDirectoryName(home), true);
        }
    }

    [Fact]
    public async Task StopScanEndsTheScanAsNotCompleted()
    {
        var home = MakeHome();
        using var root = new Root(home);
        await using var service = await ServiceProcess.StartAsync(home);
        var connection = await service.ConnectUserAsync();
        var completed = new List<bool>();
        // Handlers can run on other threads, so additions are locked.
        connection.On<PartialGameSignatureList, bool>("OnGameScanFinishedEvent", (_, done) => { lock (completed) completed.Add(done); });

        // Stopping with no scan running returns GS_SCAN_IDLE.
        Assert.Equal(GameScannerErrorCode.GS_SCAN_IDLE, await connection.InvokeAsync<GameScannerErrorCode>("StopScan"));
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("StartScan"));
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("StopScan"));
        while (await connection.InvokeAsync<bool>("IsScanning"))
        {
            await Task.Delay(100);
        }

        // Leaves time for a late finish event before checking the flags.
        await Task.Delay(500);
        Assert.NotEmpty(completed);
        // At least one finish event arrived and none reported completion.
        Assert.DoesNotContain(true, completed);
    }
}
