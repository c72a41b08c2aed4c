/*
 * Starts the service under a fresh HOME, registers a client as "user1" of "app" over a plain
 * connection, and checks the reported service version and that the output logged an "MGL version"
 * line.
 */
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class StartTests
{
    [Fact]
    public async Task ServiceStartsAndRegistersAClient()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectAsync();

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS,
            await connection.InvokeAsync<GameScannerErrorCode>("ConfigSetUniqueUserIdWithClientVersion", "app", "user1", 1));
        Assert.Equal("1.0.0.0", await connection.InvokeAsync<string>("GetServiceVersion"));
        Assert.Contains(service.Output, line => line.Contains("MGL version"));
    }
}
