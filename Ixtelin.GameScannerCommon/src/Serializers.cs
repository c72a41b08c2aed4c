/*
 * Bundles the JSON, XML and encrypting XML serializers behind one ISerializers object. Each
 * instance is supplied once through the constructor and exposed read-only, so consumers take a
 * single dependency instead of three.
 */
namespace Ixtelin.GameScannerCommon
{
    public class Serializers : ISerializers
    {
        private readonly ICryptoXmlSerializer cryptoXmlSerializer;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IXmlSerializer xmlSerializer;

        public Serializers(
            IJsonSerializer jsonSerializer, 
            IXmlSerializer xmlSerializer, 
            ICryptoXmlSerializer cryptoXmlSerializer)
        {
            this.jsonSerializer = jsonSerializer;
            this.xmlSerializer = xmlSerializer;
            this.cryptoXmlSerializer = cryptoXmlSerializer;
        }

        public ICryptoXmlSerializer CryptoXmlSerializer
        {
            get { return cryptoXmlSerializer; }
        }

        public IJsonSerializer JsonSerializer
        {
            get { return jsonSerializer; }
        }

        public IXmlSerializer XmlSerializer
        {
            get { return xmlSerializer; }
        }
    }
}
