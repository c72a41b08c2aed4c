/*
 * Bundles the crypto XML, JSON and plain XML serializers into one read-only holder.
 */
namespace Ixtelin.GameScannerCommon
{
    public interface ISerializers
    {
        ICryptoXmlSerializer CryptoXmlSerializer { get; }

        IJsonSerializer JsonSerializer { get; }
        IXmlSerializer XmlSerializer { get; }
    }
}
