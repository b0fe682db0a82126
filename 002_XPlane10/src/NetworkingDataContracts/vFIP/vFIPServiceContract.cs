/*
 * Defines the messages for virtual instrument devices: a device list with each device's setup
 * events, and per-frame value updates addressed by device serial. Lists and updates are written as
 * an Int32 count followed by their elements, and each element writes into the same stream or
 * writer so the layout stays sequential. vFIPUpdate_Data is not a standalone message; it reads and
 * writes through the BinaryReader or BinaryWriter of its vFIPUpdate.
 */
using NetworkingDataContracts.GamePlugin;
using NetworkingDataContracts.vFIP;
using NetworkCommsDotNet.DPSBase;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetworkingDataContracts.vFIP
{
    /// <summary>
    /// Used by vFIP Service to transfer the existing devices to the connected client
    /// </summary>
    public class vFIPDeviceList : List<vFIPDevice>, IExplicitlySerialize
    {
        /// <summary>
        /// The count is flushed before each device opens its own writer on outputStream, so it
        /// precedes the devices in the stream.
        /// </summary>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Count);
                bw.Flush();
                foreach (var device in this)
                    device.Serialize(outputStream);
            }
        }

        /// <summary>
        /// Appends to this list: existing devices stay, and a zero or negative count adds none.
        /// </summary>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                var cnt = br.ReadInt32();
                for (int i = 0; i < cnt; i++)
                {
                    var d = new vFIPDevice();
                    d.Deserialize(inputStream);
                    Add(d);
                }
            }
        }
    }
    //************************************************************
    //  Client stuff
    //************************************************************

    /// <summary>
    /// Describes an device loaded on the vFIP service
    /// </summary>
    public class vFIPDevice : IExplicitlySerialize
    {
        /// <summary>
        /// unique id in the system (not used / future)
        /// </summary>
        public string ID { get; set; } = string.Empty;

        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string Serial { get; set; } = string.Empty;

        /// <summary>
        /// Device type of the instrument
        /// </summary>
        public VirtualDeviceType DeviceType { get; set; } = VirtualDeviceType.UNKNOWN;
        /// <summary>
        /// Device configuration
        /// </summary>
        public Dictionary<string, string> DeviceData { get; set; } = new Dictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Device setup events
        /// </summary>
        public List<NetworkEvent> DeviceSetupEvents { get; set; } = new List<NetworkEvent>();

        public vFIPDevice()
        {
        }

        /// <summary>
        /// Writes Serial, DeviceType as Int32, DeviceData and DeviceSetupEvents. ID is not written
        /// and stays empty on the reader.
        /// </summary>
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
                br.ReadDict(DeviceData);
                // Each setup event is read by NetworkEvent.Deserialize and appended to the
                // existing list.
                br.Read(DeviceSetupEvents);
            }
        }
    }

    /// <summary>
    /// One value slot of an update; Name is not serialized.
    /// </summary>
    public class vFIPUpdate_Data
    {
        public string Name;
        /// <summary>
        /// Index to pass back to the updater as parameter
        /// </summary>
        public int Index = -1;
        /// <summary>
        /// 0=double | 1=string
        /// </summary>
        public byte Type = 0;
        public double DoubleValue = 0;
        public string StringValue = string.Empty;
        /// <summary>
        /// Any Type other than 0 yields StringValue, even when Type is not 1.
        /// </summary>
        public object Value => Type == 0 ? (object)DoubleValue : StringValue;

        public static vFIPUpdate_Data Deserialize(BinaryReader br)
        {
            var res = new vFIPUpdate_Data();
            res.Index = br.ReadInt32();
            res.Type = br.ReadByte();
            // Type 0 reads a double and type 1 a string. Any other type reads no payload, matching
            // Serialize, so the next item starts right after the type byte.
            switch (res.Type)
            {
                case 0:
                    res.DoubleValue = br.ReadDouble();
                    break;
                case 1:
                    res.StringValue = br.ReadString();
                    break;
            }
            return res;
        }

        /// <summary>
        /// Each item is laid out as an Int32 Index, the Type byte, then the payload. A double item
        /// takes 4 + 1 + 8 = 13 bytes, and a string item "ab" takes 4 + 1 + 1 + 2 = 8.
        /// </summary>
        public void Serialize(BinaryWriter bw)
        {
            bw.Write(Index);
            bw.Write(Type);
            switch (Type)
            {
                case 0:
                    bw.Write(DoubleValue);
                    break;
                case 1:
                    bw.Write(StringValue);
                    break;

            }
        }

        public override string ToString()
        {
            return $"DataUpdate Idx {Index} Type {Type} Val {Value}";
        }
    }

    /// <summary>
    /// Describes all data for a vFIP device update
    /// </summary>
    public class vFIPUpdate : IExplicitlySerialize
    {
        public string Serial { get; set; } = string.Empty;
        public long Frame { get; set; }

        public vFIPUpdate_Data[] Data { get; set; }

        public vFIPUpdate() { }

        /// <summary>
        /// Copies the array so later changes to the caller's array don't alter this update; the
        /// items themselves are shared, since Array.Copy copies references. A null data throws.
        /// </summary>
        public vFIPUpdate(string serial, long frame, vFIPUpdate_Data[] data)
        {
            Serial = serial;
            Frame = frame;
            Data = new vFIPUpdate_Data[data.Length];
            System.Array.Copy(data, Data, data.Length);
        }

        /// <summary>
        /// Data must be set before this is called, because the parameterless constructor leaves it
        /// null and Serialize reads Data.Length.
        /// </summary>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Serial);
                bw.Write(Frame);
                bw.Write(Data.Length);
                for (int i = 0; i < Data.Length; i++)
                {
                    Data[i].Serialize(bw);
                }
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                Serial = br.ReadString();
                Frame = br.ReadInt64();
                var cnt = br.ReadInt32();
                // With a zero count Data is empty, so no items of an earlier update stay.
                Data = new vFIPUpdate_Data[0];
                // A negative count is treated like zero and also leaves Data empty.
                if (cnt > 0)
                {
                    var items = new List<vFIPUpdate_Data>();
                    for (int i = 0; i < cnt; i++)
                    {
                        items.Add(vFIPUpdate_Data.Deserialize(br));
                    }
                    Data = items.ToArray();
                }
            }
        }

    }

}
