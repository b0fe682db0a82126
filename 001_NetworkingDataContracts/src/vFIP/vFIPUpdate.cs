/*
 * Carries a device serial, a frame number and an array of doubles, streamed as a string, a 64-bit
 * frame, an int count, then each value as an 8-byte double; for example, three values take 4 + 24
 * bytes after the frame.
 */
using NetworkCommsDotNet.DPSBase;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NetworkingDataContracts.vFIP
{
    public class vFIPUpdate : IExplicitlySerialize
    {
        public string Serial { get; set; } = string.Empty;
        public long Frame { get; set; }
        public double [] Data { get; set; }

        public vFIPUpdate ()
        {
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(Serial);
                bw.Write(Frame);
                // Data must be set before Serialize, since its Length is read with no null check.
                bw.Write(Data.Length);
                for (int i=0; i<Data.Length; i++)
                {
                    bw.Write(Data[i]);
                }
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Serial = br.ReadString();
                Frame = br.ReadInt64();
                var count = br.ReadInt32();
                // With count 0, Data is empty, so no values of an earlier update stay.
                Data = new double[0];
                if (count > 0)
                {
                    // Values are gathered in a list and copied to an array once all count doubles
                    // are read.
                    var values = new List<double>();
                    for(int i = 0; i < count; i++)
                    {
                        values.Add(br.ReadDouble());
                    }
                    Data = values.ToArray();
                }
            }
        }
    }
}
