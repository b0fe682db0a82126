using NetworkCommsDotNet.DPSBase;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    /// <summary>
    /// Carries no payload; both methods read and write zero bytes.
    /// </summary>
    public class DummyPacket : IExplicitlySerialize
    {
        /// <summary>
        /// Writes the instance data to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
            }
        }

        /// <summary>
        /// Reads instance data from a stream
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
