/*
 * Round-trips a one-game signature list through the encrypting serializer and through the plain
 * XML serializer, using a temporary file for each test. The encrypted test writes with a fresh AES
 * key and checks that the game name does not appear in the file text. It then reads the file back
 * with the same key and checks that a second, independent key reads back null. Each test deletes
 * its file at the end.
 */
using System.Security.Cryptography;
using Ixtelin.GameScannerCommon;
using log4net;


namespace GameManager.Tests;

/// <summary>
/// The encrypted list files rest on CryptoXmlSerializer and XmlSerializer.
/// </summary>
public class ListFileTests
{
    /// <summary>
    /// One logger, passed to both serializers.
    /// </summary>
    private static readonly ILog Logger = LogManager.GetLogger(typeof(ListFileTests));

    /// <summary>
    /// Builds a list for "user1" holding one game, with a new GUID on each call.
    /// </summary>
    private static GameSignatureList SampleList()
    {
        var game = new GameSignature { DisplayName = "Sample Game", EntryGUID = Guid.NewGuid(), LaunchExe = "/Applications/Sample.app" };
        return new GameSignatureList("user1", new List<GameSignature> { game });
    }

    [Fact]
    public void EncryptedListReadsBackOnlyWithItsKey()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        var serializer = new CryptoXmlSerializer(Logger);
        using var aes = Aes.Create();
        var list = SampleList();

        serializer.Serialize(aes, list, path);

        // The plain display name must not appear in the file text, which shows the content is not
        // stored as readable XML.
        Assert.DoesNotContain("Sample Game", File.ReadAllText(path));
        var read = serializer.DeserializePath<GameSignatureList>(aes, path, false);
        Assert.Equal("user1", read.UserId);
        Assert.Equal(list.SignatureList[0].EntryGUID, Assert.Single(read.SignatureList).EntryGUID);
        Assert.Equal("Sample Game", read.SignatureList[0].DisplayName);

        // Aes.Create makes a new random key, so this key differs from the one used to write; the
        // test expects reading with it to give null rather than to throw.
        using var otherKey = Aes.Create();
        Assert.Null(serializer.DeserializePath<GameSignatureList>(otherKey, path, false));
        File.Delete(path);
    }

    [Fact]
    public void PlainListReadsBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        var serializer = new XmlSerializer(Logger);
        var list = SampleList();

        serializer.Serialize(list, path);

        var read = serializer.DeserializePath<GameSignatureList>(path, false);
        Assert.Equal("Sample Game", Assert.Single(read.SignatureList).DisplayName);
        File.Delete(path);
    }
}
