// Replacement for the Zyan remoting library: the client's protocol settings. Only the timeout
// (ChannelSettings["timeout"], in milliseconds) is used; there is no encryption or compression.
using System.Collections.Generic;
using Zyan.Communication.ChannelSinks.Compression;

namespace Zyan.Communication.ChannelSinks.Compression
{
    public enum CompressionMethod
    {
        None
    }
}

namespace Zyan.Communication.Protocols.Tcp
{
    public class TcpDuplexClientProtocolSetup
    {
        public TcpDuplexClientProtocolSetup(bool encryption)
        {
            ChannelSettings = new Dictionary<string, object>();
        }

        public CompressionMethod CompressionMethod { get; set; }

        public Dictionary<string, object> ChannelSettings { get; private set; }
    }
}
