/*
 * Defines the binary wire format of the shared network messages. The message classes implement
 * IExplicitlySerialize by opening a BinaryWriter or BinaryReader on the given stream with UTF-8
 * and leaveOpen set to true. That lets nested lists and several messages follow one another on one
 * stream. The extension methods write lists and dictionaries as an Int32 count followed by the
 * items, and each Deserialize reads fields in exactly the order its Serialize wrote them, so a
 * change on one side must be made on the other. The readers append to the collections they are
 * given instead of replacing them.
 */
using NetworkingDataContracts.vFIP;
using NetworkingDataContracts.GamePlugin;
using NetworkCommsDotNet.DPSBase;
using IXROREN.neXt.Interfaces.Events;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NetworkingDataContracts
{
    public static class Extensions
    {
        /// <summary>
        /// Writes list.Count as an Int32, then each item's own serialization in list order; a null
        /// list throws. Read&lt;T&gt; reads this same layout back.
        /// </summary>
        public static void Write<T>(this BinaryWriter bw, List<T> list) where T : IExplicitlySerialize
        {
            bw.Write(list.Count);
            // The count must be in the stream before the items write to BaseStream directly rather
            // than through this writer, so that it lands ahead of them.
            bw.Flush();
            foreach (var item in list)
            {
                item.Serialize(bw.BaseStream);
            }
        }

        /// <summary>
        /// Reads an Int32 count and creates that many T with the parameterless constructor. Each
        /// one reads its own fields from BaseStream and is then appended. Items already in the list
        /// stay, and a zero or negative count adds nothing.
        /// </summary>
        public static void Read<T>(this BinaryReader br, List<T> list) where T : IExplicitlySerialize,new()
        {
            var cnt = br.ReadInt32();
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    var o = new T();
                    o.Deserialize(br.BaseStream);
                    list.Add(o);
                }
            }
        }

        /// <summary>
        /// Writes a count and then each key and value as a length-prefixed UTF-8 string; an empty
        /// dictionary writes just 0. A null key or value makes BinaryWriter throw
        /// ArgumentNullException.
        /// </summary>
        public static void Write(this BinaryWriter bw, Dictionary<string, string> dict)
        {
            if (dict.Count > 0)
            {
                bw.Write(dict.Count);
                foreach (var kvp in dict)
                {
                    bw.Write(kvp.Key);
                    bw.Write(kvp.Value);
                }
            }
            else
                bw.Write(0);
        }

        /// <summary>
        /// Reads the count-prefixed pairs written by the string dictionary overload of Write and
        /// adds them to dict without clearing it. Add throws if a key is already present under
        /// dict's comparer.
        /// </summary>
        public static void ReadDict(this BinaryReader br, Dictionary<string, string> dict)
        {
            var cnt = br.ReadInt32();
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    dict.Add(br.ReadString(), br.ReadString());
                }
            }
        }

        public static void Write(this BinaryWriter bw, Dictionary<string, object> dict)
        {
            if (dict.Count > 0)
            {
                bw.Write(dict.Count);
                foreach (var kvp in dict)
                {
                    bw.Write(kvp.Key);
                    if (kvp.Value == null)
                        bw.Write((byte)TypeCode.Empty);
                    else
                    {
                        if (kvp.Value.GetType() == typeof(string))
                        {
                            bw.Write((byte)TypeCode.String);
                            bw.Write(kvp.Value as string);
                        }
                        else
                        {
                            bw.Write((byte)TypeCode.Double);
                            bw.Write(Convert.ToDouble(kvp.Value, CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            else
                bw.Write(0);
        }

        /// <summary>
        /// Reads the key, then the tag byte. Empty gives a null value, String gives a string, and
        /// any other tag reads eight bytes as a double, so numbers and bools all come back as
        /// doubles. Entries are added without clearing dict, so a key that is already present
        /// throws.
        /// </summary>
        public static void ReadDict(this BinaryReader br, Dictionary<string, object> dict)
        {
            var cnt = br.ReadInt32();
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    var key = br.ReadString();
                    var typ = (TypeCode)br.ReadByte();
                    if (typ == TypeCode.Empty)
                        dict.Add(key, null);
                    else
                    {
                        if (typ == TypeCode.String)
                            dict.Add(key, br.ReadString());
                        else
                            dict.Add(key, br.ReadDouble());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reply carrying an error flag, error text and one double, written and read in that order as
    /// bool, length-prefixed string and double. Error must not be null when serialized, since
    /// BinaryWriter rejects a null string.
    /// </summary>
    public sealed class RemoteServiceResponse : IExplicitlySerialize
    {
        public bool HasError { get; set; } = false;
        public string Error { get; set; } = string.Empty;
        public double Value { get; set; } = 0.0;

        public RemoteServiceResponse()
        {
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(HasError);
                bw.Write(Error);
                bw.Write(Value);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                HasError = br.ReadBoolean();
                Error = br.ReadString();
                Value = br.ReadDouble();
            }
        }
    }

    /// <summary>
    /// Connect reply: Result goes on the wire as a UInt32 and RemoteVersion as a string.
    /// </summary>
    public class NetworkConnectResponse : IExplicitlySerialize
    {
        public RemoteServiceResult Result { get; set; }
        public string RemoteVersion { get; set; } = string.Empty;
        public NetworkConnectResponse() { }
        public NetworkConnectResponse(RemoteServiceResult result) { Result = result; }

        /// <summary>
        /// Each of these is a single shared mutable instance with an empty RemoteVersion, so
        /// setting a property on one changes it for every holder.
        /// </summary>
        public static NetworkConnectResponse CONNECTION_OK = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_OK);
        public static NetworkConnectResponse CONNECTION_OUTDATED = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_OUTDATED);
        public static NetworkConnectResponse CONNECTION_DENIED = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_DENIED);
        public static NetworkConnectResponse CONNECTION_BUSY = new NetworkConnectResponse(RemoteServiceResult.CONNECTION_BUSY);

        /// <summary>
        /// Writes the instance data to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write((uint)Result);
                bw.Write(RemoteVersion);
            }
        }

        /// <summary>
        /// Reads instance data from a stream
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                Result = (RemoteServiceResult)br.ReadUInt32();
                RemoteVersion = br.ReadString();
            }
        }
    }

    /// <summary>
    /// Named byte payload laid out as Name, an Int32 length, then the raw bytes. Null and empty
    /// Data both write length 0. IsValid is not written; the reader derives it.
    /// </summary>
    public class NetworkData : IExplicitlySerialize
    {
        public byte[] Data { get; set; }
        public bool IsValid { get; set; } = false;
        public string Name { get; set; } = string.Empty;
        public NetworkData() { }
        public NetworkData(byte[] data) { Data = data; }

        /// <summary>
        /// Writes the instance data to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Name);
                if (Data != null)
                {
                    bw.Write(Data.Length);
                    if (Data.Length > 0)
                        bw.Write(Data);
                }
                else
                    bw.Write(0);
            }
        }

        /// <summary>
        /// Reads instance data from a stream
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                Name = br.ReadString();
                int len = br.ReadInt32();
                // With a zero or negative length Data is not assigned, so an instance that is read
                // into again keeps the bytes it held before.
                if (len > 0)
                    Data = ReadData(br, len);
            }
            // Set after the reader is disposed, from whatever Data holds at that point.
            IsValid = (Data != null && Data.Length > 0);
        }

        /// <summary>
        /// Copies len bytes in chunks of at most 81920; for len 200000 the chunks are 81920, 81920
        /// and 36160. If the stream ends early the loop stops, and the array is shorter than len
        /// rather than padded.
        /// </summary>
        private static byte[] ReadData(BinaryReader br, int len)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[Math.Min(len, 81920)];
                int remaining = len;
                while (remaining > 0)
                {
                    int read = br.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                    if (read <= 0)
                        break;
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Named event with a trigger, priority, severity and a data map. On the wire it carries
    /// EventKey, EventName, EventTrigger, the two enums as Int32, and EventData. Handled and
    /// EventType are not written, so a reader gets their defaults.
    /// </summary>
    public class NetworkEvent : IExplicitlySerialize
    {
        public bool Handled { get; set; } = false;
        public string EventKey { get; set; } = string.Empty;
        public string EventName { get; set; } = string.Empty;
        public string EventTrigger { get; set; } = string.Empty;
        public string EventType { get; set; } = string.Empty;
        public IXROREN.neXt.Interfaces.EventPriority EventPriority { get; set; } = IXROREN.neXt.Interfaces.EventPriority.Low;
        public IXROREN.neXt.Interfaces.EventSeverity EventSeverity { get; set; } = IXROREN.neXt.Interfaces.EventSeverity.Normal;
        /// <summary>
        /// Keys compare ignoring case, so "Duration" and "DURATION" are one entry.
        /// </summary>
        public Dictionary<string, object> EventData { get; set; } = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Writes the instance data to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(EventKey);
                bw.Write(EventName);
                bw.Write(EventTrigger);
                bw.Write((int)EventPriority);
                bw.Write((int)EventSeverity);
                bw.Write(EventData);
            }
        }

        /// <summary>
        /// Reads instance data from a stream
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                EventKey = br.ReadString();
                EventName = br.ReadString();
                EventTrigger = br.ReadString();
                EventPriority = (IXROREN.neXt.Interfaces.EventPriority)br.ReadInt32();
                EventSeverity = (IXROREN.neXt.Interfaces.EventSeverity)br.ReadInt32();
                // Adds to the existing EventData, so reading into an instance that already holds
                // one of the keys throws. Numeric values come back as doubles.
                br.ReadDict(EventData);
            }
        }

        public static NetworkEvent Create(string eventKey) { return new NetworkEvent() { EventKey = eventKey }; }

        public NetworkEvent() { }

        /// <summary>
        /// Copies eventData through the indexer, so keys that differ only in case collapse and the
        /// last one wins. The caller's dictionary itself is not kept.
        /// </summary>
        public NetworkEvent(string eventKey, string eventName, string eventTrigger, Dictionary<string, object> eventData = null)
        {
            EventKey = eventKey;
            EventName = eventName;
            EventTrigger = eventTrigger;
            if (eventData != null)
            {
                foreach (var kvp in eventData)
                {
                    EventData[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Get returns null both for a missing key and for a stored null.
        /// </summary>
        public object this[string key]
        {
            get { if (EventData.TryGetValue(key, out object v)) return v; return null; }
            set { EventData[key] = value; }
        }

        public void AddData(string key, object value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Skips an empty key or a null value instead of storing it; AddData would store a null
        /// value.
        /// </summary>
        public NetworkEvent WithData(string key, object value)
        {
            if (!string.IsNullOrEmpty(key) && value != null)
                AddData(key, value);
            return this;
        }

        public object GetDataValue(string key)
        {
            return this[key];
        }

        /// <summary>
        /// Returns defVal for a missing or null value and for any failed conversion, since every
        /// exception is caught. Guid and Version are parsed from the value's string form; other
        /// types go through Convert.ChangeType. So a wire double of 2.5 read as int gives 2 and 3.5
        /// gives 4 (round half to even), while "abc" read as int gives defVal.
        /// </summary>
        public T GetData<T>(string key, T defVal = default(T))
        {
            try
            {
                var s = this[key];
                if (s == null)
                    return defVal;

                //workaround for types that doesn't support a convert function
                if (typeof(T) == typeof(Guid))
                    return (T)(object)new Guid(Convert.ToString(s, CultureInfo.InvariantCulture));
                if (typeof(T) == typeof(Version))
                    return (T)(object)new Version(Convert.ToString(s, CultureInfo.InvariantCulture));
   
                return (T)Convert.ChangeType(this[key], typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defVal;
            }
        }

        /// <summary>
        /// Lists the type, key, name, trigger and each data pair quoted; priority, severity and
        /// Handled are left out.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Format("{0} EventKey {1} EventName {2} EventTrigger {3} Data ",
                GetType(), EventKey, EventName, EventTrigger
                ));
            foreach (var kvp in EventData)
            {
                sb.Append(string.Format("'{0}'='{1}' ", kvp.Key, kvp.Value));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets the field and returns this same instance so calls can be chained.
        /// </summary>
        public NetworkEvent WithEventTrigger(string eventTrigger)
        {
            EventTrigger = eventTrigger;
            return this;
        }
        public NetworkEvent WithEventName(string eventName)
        {
            EventName = eventName;
            return this;
        }

    }
    /// <summary>
    /// Key macro built from a NetworkEvent, taking its timing from the event's data and its key
    /// codes from the event's trigger.
    /// </summary>
    public class NetworkKeyMacro : IKeyMacro
    {
        /// <summary>
        /// A macro with no keys, or with Keys set to null, counts as a pause.
        /// </summary>
        public bool IsPause => Keys == null || Keys.Count == 0;

        public int Duration { get; set; }

        public int Pause { get; set; }

        public int Repeat { get; set; }

        /// <summary>
        /// DURATION, PAUSE and REPEAT are read through GetData, so a missing or non-numeric value
        /// gives 0 and a number stored as a double is rounded. A null event throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator NetworkKeyMacro(NetworkEvent e)
        {
            var res =  new NetworkKeyMacro()
            {
                Duration = e.GetData<int>("DURATION", 0),
                Pause = e.GetData<int>("PAUSE", 0),
                Repeat = e.GetData<int>("REPEAT", 0)
            };
            if (!string.IsNullOrEmpty(e.EventTrigger))
            {
                // The trigger is a ';'-separated list of integers, e.g. "17;65" gives keys 17 and
                // 65; empty parts are skipped and a non-numeric part throws FormatException.
                Array.ForEach(e.EventTrigger.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), x => res.Keys.Add(Convert.ToInt32(x)));
            }
            return res;
        }

        /// <summary>
        /// The list is created at construction, so the conversion above can add keys to it
        /// directly.
        /// </summary>
        public IList<int> Keys { get; set; } = new List<int>();

        public NetworkKeyMacro() { }
    }
}
