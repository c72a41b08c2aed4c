/*
 * A protobuf-serialized server entry holding an address, a port and protocol flags. The
 * parameterless constructor leaves Address empty and Port zero; the other constructor sets all
 * three values.
 */
using ProtoBuf;

namespace Ixtelin.GameManagerServiceLib
{
    [ProtoContract]
    public class BasicServerListProto
    {
        [ProtoMember(1)]
        public string Address { get; set; } = string.Empty;

        public BasicServerListProto()
        {

        }
        public BasicServerListProto(string Address, int Port, SteamKit2.ProtocolTypes Protocols = SteamKit2.ProtocolTypes.Tcp)
        {
            this.Address = Address;
            this.Port = Port;
            this.Protocols = Protocols;
        }

        [ProtoMember(2)]
        public int Port { get; set; }

        private SteamKit2.ProtocolTypes? protocolTypes;

        /// <summary>
        /// A Protocols value that was never set reads back as Tcp | Udp. The three-argument
        /// constructor's default is Tcp alone, so the two ways of creating an entry give different
        /// protocol sets.
        /// </summary>
        [ProtoMember(3)]
        public SteamKit2.ProtocolTypes Protocols { get => protocolTypes ?? (SteamKit2.ProtocolTypes.Tcp | SteamKit2.ProtocolTypes.Udp); set => protocolTypes = value; }
    }
}
