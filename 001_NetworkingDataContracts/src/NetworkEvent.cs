using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IXROREN.neXt.Interfaces;
using IXROREN.neXt.Interfaces.Events;

namespace NetworkingDataContracts
{
    /// <summary>
    /// This packet is designated to transmit a generic event from one network
    /// to another. As such, it uses KVPs for data exchange, instead of custom
    /// Serialize/Deserialize implementation.
    /// </summary>
    public class NetworkEvent : IExplicitlySerialize
    {
        /// <summary>
        /// Marks the event as handled
        /// </summary>
        public bool Handled { get; set; } = false;

        /// <summary>
        /// Network Event Key
        /// </summary>
        public string EventKey { get; set; } = string.Empty;
        /// <summary>
        /// Event Name of the event
        /// </summary>
        public string EventName { get; set; } = string.Empty;
        /// <summary>
        /// The event trigger
        /// </summary>
        public string EventTrigger { get; set; } = string.Empty;
        /// <summary>
        /// the event priority
        /// </summary>
        public EventPriority EventPriority { get; set; } = EventPriority.Normal;
        /// <summary>
        /// The event's severity
        /// </summary>
        public EventSeverity EventSeverity { get; set; } = EventSeverity.Info;
        /// <summary>
        /// Additionally event Data helping to determine the exact event
        /// </summary>
        public Dictionary<string, string> EventData { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// empty constructor for deserialization
        /// </summary>
        public NetworkEvent()
        {
        }

        /// <summary>
        /// Passed eventData is copied into the case-insensitive EventData, so a later key that
        /// differs only in case overwrites an earlier one.
        /// </summary>
        public NetworkEvent(string eventKey, string eventName, string eventTrigger, Dictionary<string, string> eventData = null)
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
        /// The indexer gives null for a missing key and never throws for a missing entry.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (EventData.TryGetValue(key, out var value))
                    return value;
                return null;
            }
            set
            {
                EventData[key] = value;
            }
        }

        public void AddData(string key, object value)
        {
            // Values are stored in invariant form, for example 1.5 becomes "1.5" whatever the
            // local culture, so GetData on the other side can parse them back.
            this[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Null values and empty keys are skipped rather than stored, so the chain keeps going.
        /// </summary>
        public NetworkEvent WithData(string key, object value)
        {
            if (!string.IsNullOrEmpty(key) && value != null)
                AddData(key, value);
            return this;
        }

        /// <summary>
        /// Returns this so the call can be chained with WithData.
        /// </summary>
        public NetworkEvent WithEventTrigger(string eventTrigger)
        {
            EventTrigger = eventTrigger;
            return this;
        }

        /// <summary>
        /// converts the string data to a specific type or returns null on error
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetData<T>(string key)
        {
            // A missing key or any failed conversion returns default(T). A caller asking
            // GetData<int> gets 0 both for "0" and for an absent or malformed value.
            try
            {
                var value = this[key];
                if (value == null)
                    return default(T);
                if (typeof(T) == typeof(Guid))
                    return (T)Convert.ChangeType(new Guid(this[key]), typeof(T));
                if (typeof(T) == typeof(Version))
                    return (T)Convert.ChangeType(new Version(this[key]), typeof(T));
                // Parsing uses the invariant culture to match AddData, so "1.5" reads as 1.5 on
                // every machine.
                return (T)Convert.ChangeType(this[key], typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(T);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"{GetType()} EventKey {EventKey} EventName {EventName} EventTrigger {EventTrigger} Data ");
            foreach (var kvp in EventData)
            {
                sb.Append("'" + kvp.Key + "'='" + kvp.Value + "' ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// serialize the status
        /// </summary>
        /// <param name="outputStream">Output Stream</param>
        public void Serialize(Stream outputStream)
        {
            // The order is key, name, trigger, priority, severity, then data, and Deserialize must
            // follow it. Handled is not sent, so it is always false after transfer.
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(EventKey);
                bw.Write(EventName);
                bw.Write(EventTrigger);
                // The enums are sent as Int32 and cast back unchecked on receive.
                bw.Write((int)EventPriority);
                bw.Write((int)EventSeverity);
                bw.Write(EventData);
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
                EventKey = br.ReadString();
                EventName = br.ReadString();
                EventTrigger = br.ReadString();
                EventPriority = (EventPriority)br.ReadInt32();
                EventSeverity = (EventSeverity)br.ReadInt32();
                // Entries are added into EventData, so a repeated key in the stream throws.
                br.ReadDict(EventData);
            }
        }

        /// <summary>
        /// Create an instance from an ISPADEventArgs instance
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static NetworkEvent Create(string eventKey, ISPADEventArgs e)
        {
            var result = new NetworkEvent
            {
                EventKey = eventKey,
                EventName = e.EventName,
                EventTrigger = e.EventTrigger,
                EventSeverity = e.EventSeverity,
                EventPriority = e.EventPriority,
            };
            // The data is copied, so later changes to e.EventData do not reach this event.
            foreach (var kvp in e.EventData)
            {
                result.EventData[kvp.Key] = kvp.Value;
            }
            return result;
        }
        /// <summary>
        /// EventKey and Handled are dropped in this conversion, and only name, trigger, priority,
        /// severity and data carry over.
        /// </summary>
        public static implicit operator IXRORENEventArgs(NetworkEvent v)
        {
            var result = new IXRORENEventArgs(v.EventName, v.EventTrigger)
            {
                EventPriority = v.EventPriority,
                EventSeverity = v.EventSeverity,
            };

            foreach (var kvp in v.EventData)
            {
                result.EventData[kvp.Key] = kvp.Value;
            }

            return result;

        }
        /// <summary>
        /// Create an instance holding only the event key
        /// </summary>
        /// <param name="eventKey"></param>
        /// <returns></returns>
        public static NetworkEvent Create(string eventKey)
        {
            return new NetworkEvent
            {
                EventKey = eventKey,
            };
        }
    }
}
