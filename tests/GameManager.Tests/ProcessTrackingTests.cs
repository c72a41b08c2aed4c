/*
 * Runs the real service and plays a fake game: each app bundle holds a copy of /bin/sleep, so
 * running it keeps a process alive for a chosen number of seconds. The test subscribes to the
 * hub's process and game events, recording each as an "event path" string in a concurrent queue.
 * It adds one bundle to the user's list and runs it, then checks the start events, RunningCount in
 * appsetting.json, the pid in the running list, the child event for a second instance, the stop
 * events with duration, and the play statistics. Finally it runs an unlisted bundle and checks
 * that only process events appear for it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class ProcessTrackingTests
{
    /// <summary>A bundle NAME.app whose executable Contents/MacOS/NAME is a copy of sleep.</summary>
    private static string NewSleepApp(string name)
    {
        // Each call gets its own temp directory, so two bundles with the same name never collide;
        // the layout is tmp/NAME.app/Contents/MacOS.
        var macOs = Path.Combine(Directory.CreateTempSubdirectory("gms-app-").FullName, name + ".app", "Contents", "MacOS");
        Directory.CreateDirectory(macOs);
        // The executable sits inside the bundle, so the running process path lies under the bundle
        // path the test later adds as LaunchExe.
        File.Copy("/bin/sleep", Path.Combine(macOs, name));
        // Two GetDirectoryName steps climb from MacOS to Contents to the bundle, for example
        // tmp/gms-app-x/Test.app.
        return Path.GetDirectoryName(Path.GetDirectoryName(macOs));
    }

    /// <summary>
    /// Derives the executable from the bundle name (Test.app gives Contents/MacOS/Test) and passes
    /// the seconds as sleep's argument.
    /// </summary>
    private static Process Run(string app, int seconds) =>
        Process.Start(Path.Combine(app, "Contents", "MacOS", Path.GetFileNameWithoutExtension(app)), seconds.ToString());

    private static async Task Until(Func<bool> condition, string what)
    {
        // Polls up to 150 times at 100 ms, about 15 s; the condition is checked once more after
        // the loop, so a last-moment success still passes.
        for (var i = 0; i < 150 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition(), "timed out waiting for " + what);
    }

    [Fact]
    public async Task ListedGameRunIsTrackedAndRecorded()
    {
        var game = NewSleepApp("Test");
        var other = NewSleepApp("Other");
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();
        var events = new ConcurrentQueue<string>();
        // Set by the OnGameStoppedWithDurationEvent handler and read after the game stops.
        var duration = TimeSpan.Zero;
        // Registers a handler for event name with payload type T and enqueues "name path", so
        // later asserts can match events by plain string.
        void Track<T>(string name, Func<T, string> path) => connection.On<T>(name, e => events.Enqueue(name + " " + path(e)));
        Track<ProcessInfoEventArgs>("OnProcessStartedEvent", e => e.ProcessInfo.FilePath);
        Track<ProcessInfoEventArgs>("OnProcessStoppedEvent", e => e.ProcessInfo.FilePath);
        Track<GameSignatureEventArgs>("OnGameStartedEvent", e => e.GameSignature.LaunchExe);
        Track<GameSignatureWithPidEventArgs>("OnGameStartedWithPidEvent", e => e.GameSignatureWithPid.Signature.LaunchExe);
        Track<ChildStartedEventArgs>("OnChildStartedEvent", e => e.ChildStartPathPid.GamePath);
        Track<GameSignatureEventArgs>("OnGameStoppedEvent", e => e.GameSignature.LaunchExe);
        Track<GameSignatureWithPidEventArgs>("OnGameStoppedWithPidEvent", e => e.GameSignatureWithPid.Signature.LaunchExe);
        Track<GameSignatureWithDurationEventArgs>("OnGameStoppedWithDurationEvent", e =>
        {
            duration = e.GameSignatureWithDuration.Duration;
            return e.GameSignatureWithDuration.Signature.LaunchExe;
        });

        // Only LaunchExe is sent; the returned signature supplies the GameInfo used for the
        // statistics queries below.
        var added = await connection.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>("AddGameToUserGameListReturnGS",
            new GameSignature { LaunchExe = game });
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, added.Item1);
        var gameInfo = new GameInfo(added.Item2);
        // Reads RunningCount as a string from the service's settings file; it is expected to be
        // "1" while the game runs and "0" after it stops.
        string RunningCount() => (string)JObject.Parse(File.ReadAllText(Path.Combine(service.DataFolder, "appsetting.json")))["RunningCount"];

        // The game runs 4 s; a second instance started meanwhile is its child.
        var started = DateTime.Now;
        var main = Run(game, 4);
        // Both start events are awaited before anything else is asserted.
        await Until(() => events.Contains("OnGameStartedWithPidEvent " + game) && events.Contains("OnProcessStartedEvent " + game), "start events");
        Assert.Contains("OnGameStartedEvent " + game, events);
        Assert.Equal("1", RunningCount());
        var running = await connection.InvokeAsync<List<GameSignatureWithPid>>("GetCurrentRunningGamesListAsync");
        // The single running entry for the bundle must carry the first process's id, cast to uint
        // for the comparison.
        Assert.Equal((uint)main.Id, Assert.Single(running, r => r.Signature.LaunchExe == game).Pid);
        // This second instance runs 1 s, so it ends while the 4 s main process is still running.
        Run(game, 1);
        await Until(() => events.Contains("OnChildStartedEvent " + game), "child event");

        await main.WaitForExitAsync();
        await Until(() => events.Contains("OnGameStoppedWithDurationEvent " + game), "stop events");
        Assert.Contains("OnGameStoppedEvent " + game, events);
        Assert.Contains("OnGameStoppedWithPidEvent " + game, events);
        Assert.Contains("OnProcessStoppedEvent " + game, events);
        // The 4 s sleep plus detection delay must give 4 to 7 seconds.
        Assert.InRange(duration.TotalSeconds, 4, 7);
        Assert.Equal(1, await connection.InvokeAsync<int>("GetUserTotalGameplayCount", gameInfo));
        // Total played time is compared with the whole seconds of the reported duration; for
        // example, 4.6 s gives 4.
        Assert.Equal((int)duration.TotalSeconds, await connection.InvokeAsync<int>("GetTotalPlayedTime", gameInfo));
        Assert.InRange(await connection.InvokeAsync<DateTime>("GetUserLastInteractTime", gameInfo), started, DateTime.Now);
        Assert.Equal(gameInfo.INFO_EntryGUID, (await connection.InvokeAsync<GameLastPlayedInfo>("GetLastPlayedGame")).GameInfo.INFO_EntryGUID);
        Assert.Single(await connection.InvokeAsync<List<GameLastPlayedInfo>>("GetRecentPlayedGames", 5));
        Assert.Equal(gameInfo.INFO_EntryGUID, (await connection.InvokeAsync<List<GameSettings>>("GetMostPlayedGames"))[0].INFO_EntryGUID);
        Assert.Equal("0", RunningCount());

        // A program in no list gives only the process events.
        await Run(other, 1).WaitForExitAsync();
        await Until(() => events.Contains("OnProcessStoppedEvent " + other), "process events of the unlisted program");
        Assert.Equal(new[] { "OnProcessStartedEvent " + other, "OnProcessStoppedEvent " + other }, events.Where(e => e.EndsWith(" " + other)));
        // Only one game start in the whole run, so the child instance was not counted as a new
        // game.
        Assert.Equal(1, events.Count(e => e.StartsWith("OnGameStartedEvent ")));
    }
}
