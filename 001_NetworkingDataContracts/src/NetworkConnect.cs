using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    /// <summary>
    /// This type is used to connect the client to the connection handler service
    /// Puting the client's contract name and contract version number in the Data section
    /// </summary>
    public class NetworkConnect : IExplicitlySerialize
    {
        /// <summary>
        /// converts the instance to a human readable string
        /// </summary>
        /// <returns>the instance in a human readable form as a string</returns>
        public override string ToString()
        {
            // ID comes first so log lines from different packet types can be told apart.
            return string.Format("{0}: {1} {2} {3} {4}", ID, ClientName, RemoteApiVersion, ContractName, ContractVersion);
        }

        /// <summary>
        /// Typical client string like IXROREN.neXt
        /// </summary>
        public string ClientName { get; set; } = string.Empty;

        /// <summary>
        /// The version number of the comunication contract
        /// </summary>
        public Version RemoteApiVersion { get; set; } = new Version(0, 0, 0, 0);

        /// <summary>
        /// the contract name like FTX plugin, vFIP Interface
        /// </summary>
        public string ContractName
        {
            get; set;
        }   = string.Empty;

        /// <summary>
        /// the version number of the current contract
        /// </summary>
        public Version ContractVersion { get; set; } = new Version(0, 0, 0, 0);

        /// <summary>
        /// if custom data are used (See DataRef API)
        /// </summary>
        public Dictionary<string,string> Data { get; set; } = new Dictionary<string,string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// get/set a simple KVP
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string this[string key]
        {
            get
            {
                if (Data.TryGetValue(key, out string value))
                    return value;
                return null;
            }
            set
            {
                Data[key] = value;
            }
        }

        /// <summary>
        /// Add a KVP where value is converted into the current culture invariant format as a string.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddData(string key, object value)
        {
            Data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Add a KVP where value is converted into the current culture invariant format as a string.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public NetworkConnect WithData(string key, object value)
        {
            // Null values and empty keys are skipped silently, so chained calls never throw for
            // them.
            if (!string.IsNullOrEmpty(key) && value != null)
                AddData(key, value);
            return this;
        }

        /// <summary>
        /// Get the value by a named key in a specific type
        /// </summary>
        /// <typeparam name="T">Expected return type</typeparam>
        /// <param name="key">The key used for data identification</param>
        /// <returns></returns>
        public T GetData<T>(string key)
        {
            try
            {
                // A missing key, an unparsable value or a failed conversion all give default(T)
                // and never throw, so 0 or null can't be told apart from an absent key.
                if (!Data.ContainsKey(key))
                    return default(T);
                var value = Data[key];
                if (value == null)
                    return default(T);

                // Guid and Version get their own branch because Convert.ChangeType cannot build
                // them from a string.
                if (typeof(T)==typeof(Guid))
                    return (T)Convert.ChangeType(new Guid(Data[key]), typeof(T));
                if (typeof(T)==typeof(Version))
                    return (T)Convert.ChangeType(new Version(Data[key]), typeof(T));
                // Parsed invariant, as AddData writes them.
                return (T)Convert.ChangeType(Data[key], typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Serializes the package to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Field order here is the wire format and must match Deserialize exactly, and a
                // peer built against another layout will misread every later field.
                bw.Write(ClientName);
                // Versions travel as their string form so Deserialize can use Version.Parse, and a
                // null version would throw here.
                bw.Write(RemoteApiVersion.ToString());
                bw.Write(ContractName);
                bw.Write(ContractVersion.ToString());
                // The dictionary goes last with an Int32 count, and a count of 0 stands for an
                // empty dictionary.
                bw.Write(Data);
            }
        }

        /// <summary>
        /// deserializes a stream into this object
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                ClientName = br.ReadString();
                RemoteApiVersion = Version.Parse(br.ReadString());
                ContractName = br.ReadString();
                ContractVersion = Version.Parse(br.ReadString());
                // ReadDict adds to the existing Data rather than replacing it, so a reused
                // instance keeps old keys, and a repeated key on the wire throws.
                br.ReadDict(Data);
            }
        }

        /// <summary>
        /// Network ID/Class Name
        /// </summary>
        public static readonly string ID = "NetworkConnect";
    }
}
