using System.Text;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

/// <summary>
/// Steam app info the database (Resources/SteamGameInfo.db of the build) lacks, served by the
/// SteamKit2 stand-in from STEAM_APPINFO_DIR. The ids are new on every run, as the database keeps
/// what the service stores.
/// </summary>
public class SteamAppInfoTests
{
    /// <summary>
    /// The database file is read as raw bytes to find the stored name.
    /// </summary>
    private static readonly string Database = Path.Combine(ServiceProcess.RepoRoot, "Ixtelin.GameManagerService", "bin", "Debug", "Resources", "SteamGameInfo.db");

    /// <summary>
    /// A nine-digit id from 100000000 to 899999999, so entries stored by earlier runs do not match.
    /// </summary>
    private static string NewId() => Random.Shared.Next(100_000_000, 900_000_000).ToString();

    /// <summary>
    /// Collects every page of a streamed list method, starting at 0.
    /// </summary>
    private static async Task<List<GameSignature>> ListAsync(HubConnection connection, string method)
    {
        var games = new List<GameSignature>();
        await foreach (var page in connection.StreamAsync<PartialGameSignatureList>(method, 0))
        {
            games.AddRange(page.SignatureList);
        }

        return games;
    }

    [Fact]
    public async Task ScanAsksTheSteamNetworkForAnUnknownAppAndStoresIt()
    {
        var home = ScanTests.MakeHome();
        using var root = new ScanTests.Root(home);
        string id = NewId(), unknown = NewId(), name = "Info Game " + id;
        ScanTests.AddSteamGame(home, id, name);
        ScanTests.AddSteamGame(home, unknown, "Nobody Knows " + unknown);
        // The unknown app keeps its manifest and game folder but has no app info file.
        File.Delete(Path.Combine(home, "..", "appinfo", unknown + ".vdf"));
        await using var service = await ServiceProcess.StartAsync(home, ScanTests.AppInfoEnvironment(home));
        var connection = await service.ConnectUserAsync();
        var finished = new TaskCompletionSource();
        connection.On<PartialGameSignatureList, bool>("OnGameScanFinishedEvent", (_, _) => finished.TrySetResult());

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("StartScan"));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));

        var games = await ListAsync(connection, "GetLocalGameListPartial");
        // Exactly one scanned game carries the id.
        var game = Assert.Single(games, g => g.SourceExId == id);
        Assert.Equal(name, game.DisplayName);
        // The launch path is the bundle under steamapps/common, built from installdir and the
        // launch executable.
        Assert.EndsWith($"/common/{name}/{name}.app", game.LaunchExe);
        Assert.Equal("-id " + id, game.LaunchParams);
        Assert.DoesNotContain(games, g => g.SourceExId == unknown);
        // The whole database is decoded as UTF-8 text so the name can be searched for.
        Assert.Contains(name, Encoding.UTF8.GetString(File.ReadAllBytes(Database)));
    }

    [Fact]
    public async Task SteamUrlShortcutGetsNameAndLaunchExeFromTheSteamNetwork()
    {
        var home = ScanTests.MakeHome();
        using var root = new ScanTests.Root(home);
        string id = NewId(), unknown = NewId(), name = "Url Game " + id;
        ScanTests.AddSteamGame(home, id, name);
        // Without its manifest the app is not installed in steamapps, so its name and path can
        // come only from app info.
        File.Delete(Path.Combine(home, "Library", "Application Support", "Steam", "steamapps", $"appmanifest_{id}.acf"));
        await using var service = await ServiceProcess.StartAsync(home, ScanTests.AppInfoEnvironment(home));
        var connection = await service.ConnectUserAsync();

        string Url(string appId)
        {
            var path = Path.Combine(home, appId + ".url");
            File.WriteAllText(path, $"[InternetShortcut]\nURL=steam://rungameid/{appId}\n");
            return path;
        }

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS,
            await connection.InvokeAsync<GameScannerErrorCode>("AddGameToUserGameList", new GameSignature { LaunchExe = Url(id) }));
        // Not resolved as a Steam game; the .url then falls through to the plain add (GLSM.6).
        await connection.InvokeAsync<GameScannerErrorCode>("AddGameToUserGameList", new GameSignature { LaunchExe = Url(unknown) });

        var games = await ListAsync(connection, "GetUserGameListPartial");
        var game = Assert.Single(games, g => g.SourceExId == id);
        Assert.Equal(name, game.DisplayName);
        Assert.EndsWith($"/common/{name}/{name}.app", game.LaunchExe);
        // g != game compares references, so any STEAM entry other than the resolved one fails, as
        // does any entry with the unknown id.
        Assert.DoesNotContain(games, g => g.SourceExId == unknown || g.SourceEx == GameSignature.GameSourceEx.STEAM && g != game);
    }
}
