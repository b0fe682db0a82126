// Stand-in for NetworkCommsDotNet's NetworkComms, PacketHeader and Tools: the global handlers and the
// frame format (packet type, payload length, payload bytes) that the connections of this stand-in use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NetworkCommsDotNet.Connections;

namespace NetworkCommsDotNet
{
    public static class NetworkComms
    {
        public delegate void ConnectionEstablishShutdownDelegate(Connection connection);
        public delegate void PacketHandlerCallBackDelegate<T>(PacketHeader packetHeader, Connection connection, T incomingObject);

        internal static readonly List<ConnectionEstablishShutdownDelegate> EstablishHandlers = new List<ConnectionEstablishShutdownDelegate>();
        internal static readonly List<ConnectionEstablishShutdownDelegate> CloseHandlers = new List<ConnectionEstablishShutdownDelegate>();

        /// <summary>
        /// When false, a packet that no handler and no waiting receive takes is reported on standard error.
        /// </summary>
        public static bool IgnoreUnknownPacketTypes { get; set; }

        /// <summary>
        /// Handlers run, in the order appended, before an outgoing connection is handed back.
        /// </summary>
        public static void AppendGlobalConnectionEstablishHandler(ConnectionEstablishShutdownDelegate handler, bool runSynchronously = false)
        {
            lock (EstablishHandlers) EstablishHandlers.Add(handler);
        }

        public static void AppendGlobalConnectionCloseHandler(ConnectionEstablishShutdownDelegate handler)
        {
            lock (CloseHandlers) CloseHandlers.Add(handler);
        }
    }

    public class PacketHeader
    {
        public PacketHeader(string packetType)
        {
            PacketType = packetType;
        }

        public string PacketType { get; }
    }
}

namespace NetworkCommsDotNet.Tools
{
    /// <summary>
    /// One frame: the packet type as a length-prefixed UTF-8 string, an Int32 payload length, the payload.
    /// </summary>
    public static class PacketFrame
    {
        public static void Write(Stream stream, string packetType, byte[] payload)
        {
            using (var bw = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                bw.Write(packetType);
                bw.Write(payload.Length);
                bw.Write(payload);
                bw.Flush();
            }
        }

        /// <summary>
        /// Returns false when the stream ends before a whole frame.
        /// </summary>
        public static bool Read(Stream stream, out string packetType, out byte[] payload)
        {
            packetType = null;
            payload = null;
            using (var br = new BinaryReader(stream, Encoding.UTF8, true))
            {
                try
                {
                    packetType = br.ReadString();
                    payload = br.ReadBytes(br.ReadInt32());
                }
                catch (EndOfStreamException)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
