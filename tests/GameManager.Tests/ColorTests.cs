/*
 * Tests how a started service, reached over a SignalR user connection, works out a game's default
 * colour from an image. The images are generated 40x40 PNGs, an app bundle's .icns, a Steam .url
 * shortcut's icon file and a stored game's icon. Each test starts its own service and connection.
 * A colour is expected as #AARRGGBB hex with alpha FF, or as a name such as Black when the file
 * cannot be read.
 */
using System.IO.Compression;
using System.Text;
using Ixtelin.GameScannerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using static Ixtelin.GameScannerCommon.Common;

namespace GameManager.Tests;

public class ColorTests
{
    /// <summary>A 40x40 RGB PNG of the colour each pixel gets from pixel(x, y).</summary>
    private static string Png(Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        // Each call writes to a fresh temp subfolder, so images never overwrite one another and
        // each path stays valid for the whole run.
        var path = Path.Combine(Directory.CreateTempSubdirectory("gms-png-").FullName, "icon.png");
        var rows = new MemoryStream();
        // leaveOpen is true so rows can still be read after the zlib stream is disposed; disposing
        // flushes the last compressed block, so rows is read only after this block ends.
        using (var zlib = new ZLibStream(rows, CompressionLevel.Optimal, true))
        {
            for (var y = 0; y < 40; y++)
            {
                // Every scanline starts with a filter-type byte; 0 leaves the row's 40 RGB triples
                // unfiltered, making 121 bytes a row.
                zlib.WriteByte(0);
                for (var x = 0; x < 40; x++)
                {
                    var (r, g, b) = pixel(x, y);
                    zlib.Write(new[] { r, g, b });
                }
            }
        }

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // Bitwise CRC-32 over the type and data but not the length, starting from all ones and
            // inverted on output, as PNG requires.
            uint crc = 0xFFFFFFFF;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }

            // BitConverter gives host byte order, so reversing it on a little-endian machine
            // yields the big-endian length PNG stores; the length counts the data only.
            png.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
            png.Write(body);
            png.Write(BitConverter.GetBytes(~crc).Reverse().ToArray());
        }

        // IHDR must come first and IEND last.
        Chunk("IHDR", new byte[] { 0, 0, 0, 40, 0, 0, 0, 40, 8, 2, 0, 0, 0 });
        Chunk("IDAT", rows.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    // Mostly red with a green corner; mostly white with a black band and a blue square.
    private static readonly string Red = Png((x, y) => x < 10 && y < 10 ? ((byte)20, (byte)200, (byte)20) : ((byte)200, (byte)30, (byte)30));
    /// <summary>
    /// Both images are built once when the class loads and are passed to the service by path.
    /// </summary>
    private static readonly string WhiteWithBlue = Png((x, y) => y < 8 ? ((byte)0, (byte)0, (byte)0)
        : x >= 20 && y >= 20 && x < 32 && y < 32 ? ((byte)20, (byte)40, (byte)220) : ((byte)255, (byte)255, (byte)255));

    [Fact]
    public async Task ImageColorIsItsDominantColorBesidesWhiteAndBlack()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();

        // 200,30,30 is C8,1E,1E in hex and outweighs the 100-pixel green corner. In the second
        // image the white area and black band are skipped, leaving the 12x12 square 20,40,220,
        // which is 14,28,DC.
        Assert.Equal("#FFC81E1E", await connection.InvokeAsync<string>("GetDefaultColorFromImage", Red));
        Assert.Equal("#FF1428DC", await connection.InvokeAsync<string>("GetDefaultColorFromImage", WhiteWithBlue));
        Assert.Equal("#FF1428DC", await connection.InvokeAsync<string>("GetDefaultColorFromGameSignature",
            new GameSignature { DisplayIconPath = WhiteWithBlue }));
    }

    [Fact]
    public async Task MissingImageGivesTheDefaultColor()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();

        // An unreadable path is not an error: the call returns the colour name Black rather than a
        // hex value.
        Assert.Equal("Black", await connection.InvokeAsync<string>("GetDefaultColorFromImage", "/nonexistent/icon.png"));
    }

    [Fact]
    public async Task AppBundleColorComesFromItsIcon()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();

        // The .icns file and its one ic07 entry each start with a type and a big-endian length that counts those 8 bytes.
        static byte[] BigEndian(int n) => BitConverter.GetBytes(n).Reverse().ToArray();
        var png = File.ReadAllBytes(Png((_, _) => ((byte)20, (byte)60, (byte)210)));
        var app = GameListTests.NewApp("Blue Heron");
        File.WriteAllText(Path.Combine(app, "Contents", "Info.plist"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<plist version=\"1.0\"><dict><key>CFBundleIconFile</key><string>AppIcon</string></dict></plist>");
        // For an n-byte PNG the file length is n+16 and the ic07 length is n+8; a 100-byte image
        // gives 116 and 108.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(app, "Contents", "Resources")).FullName, "AppIcon.icns"),
            "icns"u8.ToArray().Concat(BigEndian(16 + png.Length)).Concat("ic07"u8.ToArray()).Concat(BigEndian(8 + png.Length)).Concat(png).ToArray());

        Assert.Equal("#FF143CD2", await connection.InvokeAsync<string>("GetDefaultColorFromExe", app));
        // A bundle with no icon gets the generic image, which is grey.
        Assert.Equal("#FF808080", await connection.InvokeAsync<string>("GetDefaultColorFromExe", GameListTests.NewApp("Other Game")));
    }

    [Fact]
    public async Task SteamShortcutColorComesFromItsIconFile()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();

        var url = Path.Combine(service.Home, "Racer.url");
        // The shortcut's IconFile points at the blue-square image, so its colour matches that
        // image's.
        File.WriteAllText(url, $"[InternetShortcut]\r\nURL=steam://rungameid/480\r\nIconFile={WhiteWithBlue}\r\n");
        Assert.Equal("#FF1428DC", await connection.InvokeAsync<string>("GetDefaultColorFromSteamUrl", url));
    }

    [Fact]
    public async Task GameColorIsComputedAndKept()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();
        var app = GameListTests.NewApp("Color Game");
        // Item2 is the stored signature, wrapped in GameInfo so it can address the game's
        // settings.
        var game = new GameInfo((await connection.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>("AddGameToUserGameListReturnGS",
            new GameSignature { LaunchExe = app })).Item2);

        // A color set to empty is worked out again from the game's icon when read.
        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("SetGameColor", game, ""));
        // The same value must come from GetGameColor, the stored settings and GetGameRender.
        var color = await connection.InvokeAsync<string>("GetGameColor", game);
        Assert.Equal(await connection.InvokeAsync<string>("GetDefaultColorFromExe", app), color);
        Assert.Equal(color, (await connection.InvokeAsync<GameSettings>("GetGameSettings", game)).ATT_GameColor);
        Assert.Equal(color, await connection.InvokeAsync<string>("GetGameRender", game));
    }

    [Fact]
    public async Task UpdateDisplayIconCopiesTheIconAndTellsClients()
    {
        await using var service = await ServiceProcess.StartAsync();
        var connection = await service.ConnectUserAsync();
        var added = (await connection.InvokeAsync<Tuple<GameScannerErrorCode, GameSignature>>("AddGameToUserGameListReturnGS",
            new GameSignature { LaunchExe = GameListTests.NewApp("Icon Game") })).Item2;
        var updated = new TaskCompletionSource<GameSignatureUpdatedEventArgs>();
        // The handler is attached before the call so the event cannot be missed; TrySetResult
        // keeps the first event and ignores later ones.
        connection.On<GameSignatureUpdatedEventArgs>("OnUserGameSignatureUpdatedEvent", e => updated.TrySetResult(e));

        Assert.Equal(GameScannerErrorCode.GS_SUCCESS, await connection.InvokeAsync<GameScannerErrorCode>("UpdateDisplayIcon", new GameInfo(added), Red));
        var e = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(nameof(GameSignature.DisplayIconPath), e.PropertyName);
        // The icon is copied into a GameIcons folder; the copy is byte-identical and yields Red's
        // colour.
        Assert.Equal("GameIcons", Path.GetFileName(Path.GetDirectoryName(e.GameSignature.DisplayIconPath)));
        Assert.Equal(File.ReadAllBytes(Red), File.ReadAllBytes(e.GameSignature.DisplayIconPath));
        Assert.Equal("#FFC81E1E", await connection.InvokeAsync<string>("GetDefaultColorFromGameSignature", e.GameSignature));
    }
}
