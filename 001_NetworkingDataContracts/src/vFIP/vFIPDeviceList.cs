using NetworkCommsDotNet.DPSBase;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NetworkingDataContracts.vFIP
{
    /// <summary>
    /// A list of devices that serializes itself as an int count followed by each device's own
    /// stream form.
    /// </summary>
    public class vFIPDeviceList : List<vFIPDevice>, IExplicitlySerialize
    {
        public vFIPDeviceList() : base()
        {
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(Count);
                // The writer is flushed before the items write straight to outputStream, so the
                // count lands in the stream ahead of the first device.
                bw.Flush();
                foreach(var item in this)
                {
                    item.Serialize(outputStream);
                }
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                var count = br.ReadInt32();
                for(int i=0; i<count; i++)
                {
                    var item = new vFIPDevice();
                    // Each device reads itself from the same stream and is appended to whatever
                    // the list already holds.
                    item.Deserialize(inputStream);
                    Add(item);
                }
            }
        }
    }
}
