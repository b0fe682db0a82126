using NetworkCommsDotNet.DPSBase;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    /// <summary>
    /// This is the answer to the client's connect request
    /// </summary>
    public class NetworkConnectResponse : IExplicitlySerialize
    {
        /// <summary>
        /// These shared instances are mutable, so changing RemoteVersion on one changes it for
        /// every later reply that uses it.
        /// </summary>
        public static NetworkConnectResponse CONNECTION_OK = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_OK);
        public static NetworkConnectResponse CONNECTION_OUTDATED = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_OUTDATED);
        public static NetworkConnectResponse CONNECTION_DENIED = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_DENIED);
        public static NetworkConnectResponse CONNECTION_BUSY = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_BUSY);

        /// <summary>
        /// The result of the connect requeset
        /// </summary>
        public RemoteServiceResult Result { get; set; }

        /// <summary>
        /// the version number of the running service
        /// </summary>
        public string RemoteVersion { get; set; } = string.Empty;


        public NetworkConnectResponse()
        { }
        public NetworkConnectResponse(RemoteServiceResult result)
        {
            Result = result;
        }

        /// <summary>
        /// serialize the packet
        /// </summary>
        /// <param name="outputStream">Output Stream</param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Result goes out as UInt32 and is cast back without a check, so an unknown number
                // from a newer peer becomes an undefined enum value rather than an error.
                bw.Write((uint)Result);
                // Serialize throws if RemoteVersion is null, since BinaryWriter does not accept
                // null strings.
                bw.Write(RemoteVersion);
            }
        }

        /// <summary>
        /// deserializes a stream into this object
        /// </summary>
        /// <param name="inputStream">Input Stream</param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Result = (RemoteServiceResult)br.ReadUInt32();
                RemoteVersion = br.ReadString();
            }
        }
    }
}
