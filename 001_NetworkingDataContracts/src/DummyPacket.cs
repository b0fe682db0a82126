using NetworkCommsDotNet.DPSBase;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    /// <summary>
    /// A dummy packet with no serializable content
    /// </summary>
    public class DummyPacket : IExplicitlySerialize
    {
        /// <summary>
        /// serialize
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            // Writes nothing, so the packet serves only as a signal with no payload. Its two
            // methods must stay symmetric.
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
            }
        }

        /// <summary>
        /// deserialize
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
            }
        }
    }
}
