/*
 * Describes one virtual device and streams it as its serial string, its type as an int, the
 * count-prefixed dictionary, then the count-prefixed list of NetworkEvent, each of which writes
 * itself to the same stream.
 */
using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NetworkingDataContracts.vFIP
{
    public class vFIPDevice : IExplicitlySerialize
    {
        public string Serial { get; set; } = string.Empty;
        public VirtualDeviceType DeviceType { get; set; } = VirtualDeviceType.UNKNOWN;
        public Dictionary<string,string> DeviceData { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        public List<NetworkEvent> DeviceSetupEvents { get; set; } = new List<NetworkEvent>();

        public vFIPDevice()
        {
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(Serial);
                bw.Write((int)DeviceType);
                bw.Write(DeviceData);
                bw.Write(DeviceSetupEvents);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Serial = br.ReadString();
                DeviceType = (VirtualDeviceType)br.ReadInt32();
                // ReadDict uses Add, so a key already in DeviceData or repeated in the stream
                // throws; since keys ignore case, names differing only in case also collide.
                br.ReadDict(DeviceData);
                br.Read(DeviceSetupEvents);
            }
        }
    }
}
