/*
 * Tests per-game settings through a SignalR user connection to a started service. Settings are set
 * and read back, and they survive a restart on the same home directory. A new game starts with
 * defaults, and settings can be removed for one game or cleared for all. AddGameAsync adds an app
 * and wraps the returned signature in the GameInfo that the settings calls take.
 * AssertSettingsAsync checks every value the first test sets.
 */
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class GameSettingsTests
{
    /// <summary>
    /// Fails at once unless the add returns GS_SUCCESS, so a failed add is not taken for a settings
    /// failure.
    /// </summary>
    private static async Task<GameInfo> AddGameAsync(HubConnection connection, string app)
    {
        var added = await connection.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>("AddGameToUserGameListReturnGS",
            new GameSignature { LaunchExe = app });
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, added.Item1);
        return new GameInfo(added.Item2);
    }

    /// <summary>
    /// Called on the first service and again on the restarted one, so passing twice shows the
    /// values outlive the first process.
    /// </summary>
    private static async Task AssertSettingsAsync(HubConnection c, GameInfo game, string folder)
    {
        Assert.Equal("Alias", await c.InvokeAsync<string>("GetAlias", game));
        Assert.Equal(GameAttributeState.TRUE, await c.InvokeAsync<GameAttributeState>("GetFavoriteState", game));
        Assert.Equal(GameAttributeState.TRUE, await c.InvokeAsync<GameAttributeState>("GetHiddenState", game));
        Assert.Equal(GameAttributeState.TRUE, await c.InvokeAsync<GameAttributeState>("GetHwBoostState", game));
        // Overlay is not among the setters in the first test's loop; the test expects its TRUE
        // state to come from the last argument of UpdateGameParameters.
        Assert.Equal(GameAttributeState.TRUE, await c.InvokeAsync<GameAttributeState>("GetOverlayState", game));
        Assert.Equal("Red", await c.InvokeAsync<string>("GetGameColor", game));
        Assert.Equal("-x", await c.InvokeAsync<string>("GetUserLaunchParameters", game));
        Assert.Equal(folder, await c.InvokeAsync<string>("GetWorkingDirectory", game));
        Assert.Equal("Alias", (await c.InvokeAsync<GameSettings>("GetGameSettings", game)).ATT_DisplayAlias);
        // Only one game is added in this home, so exactly one settings entry is expected; nothing
        // is launched, so played time and launch count stay 0.
        Assert.Single((await c.InvokeAsync<GameSettingsList>("GetGameSettingsList")).SettingsList);
        Assert.Equal(0, await c.InvokeAsync<int>("GetTotalPlayedTime", game));
        Assert.Equal(0, await c.InvokeAsync<int>("GetUserTotalGameplayCount", game));
    }

    [Fact]
    public async Task SettingsAreStoredAndKeptAcrossRestarts()
    {
        var app = GameListTests.NewApp("Settings Game");
        var folder = Path.GetDirectoryName(app);
        // The same home is passed to both starts, so the second process finds what the first
        // stored.
        var home = Directory.CreateTempSubdirectory("gms-home-").FullName;
        var first = await ServiceProcess.StartAsync(home);
        var c = await first.ConnectUserAsync();
        var updates = 0;
        // The handler may run on another thread, hence Interlocked.
        c.On<GameSettingsListWithUserIdEventArgs>("OnGameSettingsListUpdatedEvent", _ => Interlocked.Increment(ref updates));
        var game = await AddGameAsync(c, app);

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>("UpdateGameParameters", game, "Alias", "-x", true));
        foreach (var setter in new[] { "SetFavoriteState", "SetHiddenState", "SetHWBoostState" })
        {
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>(setter, game, true));
        }

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>("SetGameColor", game, "Red"));
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>("SetWorkingDirectory", game, folder));
        await AssertSettingsAsync(c, game, folder);
        // A blank GameInfo names no game, so the setter returns GS_BAD_INFO.
        Assert.Equal(GameScannerErrorCode.GS_BAD_INFO, await c.InvokeAsync<GameScannerErrorCode>("SetAlias", new GameInfo(), "Nobody"));
        // The add and six successful setting calls come before this check, which requires at least
        // seven events.
        Assert.True(updates >= 7);
        // Stopped explicitly rather than by await using, so the first process ends before the
        // second opens the same home.
        await first.StopAsync();

        await using var service = await ServiceProcess.StartAsync(home);
        var again = await service.ConnectUserAsync();
        await AssertSettingsAsync(again, game, folder);
    }

    [Fact]
    public async Task NewGameGetsDefaultsAndSettingsCanBeRemovedAndCleared()
    {
        await using var service = await ServiceProcess.StartAsync();
        var c = await service.ConnectUserAsync();
        var game = await AddGameAsync(c, GameListTests.NewApp("Defaults Game"));
        var other = await AddGameAsync(c, GameListTests.NewApp("Other Game"));

        var defaults = await c.InvokeAsync<GameSettings>("GetGameSettings", game);
        Assert.Equal(game.INFO_EntryGUID, defaults.INFO_EntryGUID);
        Assert.NotEqual(game.INFO_EntryGUID, other.INFO_EntryGUID);
        // A new game has overlay off while its support option reports TRUE.
        Assert.Equal(GameAttributeState.FALSE, await c.InvokeAsync<GameAttributeState>("GetOverlayState", game));
        Assert.Equal(GameAttributeOption.TRUE, await c.InvokeAsync<GameAttributeOption>("GetOverlaySupportOption", game.INFO_EntryGUID, ""));
        // The interact time is expected within the last five minutes of the add, while the user's
        // last interact time stays default.
        Assert.True(await c.InvokeAsync<DateTime>("GetInteractTime", game) > DateTime.Now.AddMinutes(-5));
        Assert.Equal(default, await c.InvokeAsync<DateTime>("GetUserLastInteractTime", game));

        // Removal affects only this game: its settings read back as null while the other game's
        // remain.
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>("RemoveGameSettings", game));
        Assert.Null(await c.InvokeAsync<GameSettings>("GetGameSettings", game));
        Assert.NotNull(await c.InvokeAsync<GameSettings>("GetGameSettings", other));

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await c.InvokeAsync<GameScannerErrorCode>("ClearGameSettings"));
        Assert.Empty((await c.InvokeAsync<GameSettingsList>("GetGameSettingsList")).SettingsList);
    }
}
