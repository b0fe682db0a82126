using NetworkCommsDotNet.DPSBase;
using System;
using System.Text;
using System.IO;

namespace NetworkingDataContracts
{
    /// <summary>
    /// A packet including raw bytes
    /// </summary>
    public class NetworkData : IExplicitlySerialize
    {
        /// <summary>
        /// true if valid
        /// </summary>
        public bool IsValid { get; set; } = false;

        /// <summary>
        /// the name
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The data bytes
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// empty constructor for serialization
        /// </summary>
        public NetworkData()
        {
        }
        /// <summary>
        /// Constructor taking a data payload
        /// </summary>
        /// <param name="data">The byte array</param>
        public NetworkData(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// serialize to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Layout: Name, an Int32 length, then the raw bytes. A null payload is sent as
                // length 0, so null and an empty array look the same on the wire.
                bw.Write(Name);
                if (Data != null)
                {
                    bw.Write(Data.Length);
                    if (Data.Length > 0)
                        bw.Write(Data);
                }
                else
                {
                    bw.Write(0);
                }
            }
        }

        /// <summary>
        /// deserializes a stream into this instance
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Name = br.ReadString();
                // A count of zero or less leaves Data as it was, which may be null or an earlier
                // payload.
                var count = br.ReadInt32();
                if (count > 0)
                    Data = ReadBytesInChunks(br, count);
            }
            // IsValid is only set on receive and is true only when at least one byte arrived.
            IsValid = Data != null && Data.Length > 0;
        }

        private static byte[] ReadBytesInChunks(BinaryReader br, int count)
        {
            using (var ms = new MemoryStream())
            {
                // Reading through an 81920-byte buffer means a large or corrupt length can't force
                // one huge allocation up front; memory grows only as bytes actually arrive.
                var buffer = new byte[81920];
                var remaining = count;
                while (remaining > 0)
                {
                    var read = br.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    // A short stream ends the loop early, so the result can be shorter than count
                    // without any error.
                    if (read == 0)
                        break;
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }
    }
}
