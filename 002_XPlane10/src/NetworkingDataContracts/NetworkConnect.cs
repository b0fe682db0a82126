/*
 * Handshake request sent by a client, carrying its name, API version, contract name and version,
 * plus free string data. Versions travel as their ToString text and are parsed back with
 * Version.Parse. The data map goes through the count-prefixed dictionary helpers, so values are
 * kept as strings and converted on access by GetData.
 */
using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    public class NetworkConnect : IExplicitlySerialize
    {
        /// <summary>
        /// Holds the text "NetworkConnect", used as the label in ToString.
        /// </summary>
        public static readonly string ID = nameof(NetworkConnect);

        /// <summary>
        /// Name of the client initialiting the request
        /// </summary>
        public string ClientName { get; set; } = string.Empty;

        /// <summary>
        /// API Version of client
        /// </summary>
        /// <example>1.0.2<example>
        public Version RemoteApiVersion { get; set; } = new Version(0, 0, 0, 0);

        /// <summary>
        /// Remote Contract Name
        /// </summary>
        public string ContractName { get; set; } = string.Empty;

        /// <summary>
        /// Version of the contract used
        /// </summary>
        public Version ContractVersion { get; set; } = new Version(0, 0, 0, 0);

        /// <summary>
        /// Other data which will be transferred
        /// </summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>Initializes a new instance of the <see cref="NetworkConnect" /> class.</summary>
        public NetworkConnect() { }

        public string this[string key]
        {
            get { if (Data.TryGetValue(key, out string v)) return v; return null; }
            set { Data[key] = value; }
        }

        /// <summary>
        /// Stores the value as invariant-culture text, so 1.5 becomes "1.5" under any locale; a
        /// null value becomes an empty string.
        /// </summary>
        public void AddData(string key, object value)
        {
            Data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public NetworkConnect WithData(string key, object value)
        {
            if (!string.IsNullOrEmpty(key) && value != null)
                AddData(key, value);
            return this;
        }

        /// <summary>
        /// Returns default(T) for a missing or null entry and for any failed parse; there is no
        /// caller-supplied fallback. A stored "1.2.3" read as Version gives 1.2.3, and "x" read as
        /// int gives 0.
        /// </summary>
        public T GetData<T>(string key)
        {
            try
            {
                if (!Data.ContainsKey(key))
                    return default(T);
                var s = Data[key];
                if (s == null)
                    return default(T);
                if (typeof(T) == typeof(Guid))
                    return (T)(object)new Guid(Data[key]);
                if (typeof(T) == typeof(Version))
                    return (T)(object)new Version(Data[key]);
                return (T)Convert.ChangeType(Data[key], typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Writes the instance data to a stream
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(ClientName);
                // Version.ToString writes only the components that are set, so new Version(1, 2)
                // goes out as "1.2" and parses back with Build and Revision still -1.
                bw.Write(RemoteApiVersion.ToString());
                bw.Write(ContractName);
                bw.Write(ContractVersion.ToString());
                bw.Write(Data);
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
                ClientName = br.ReadString();
                // A malformed version string makes Version.Parse throw out of Deserialize.
                RemoteApiVersion = Version.Parse(br.ReadString());
                ContractName = br.ReadString();
                ContractVersion = Version.Parse(br.ReadString());
                // Adds into the existing Data without clearing it, so a key that is already
                // present throws.
                br.ReadDict(Data);
            }
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} {2} {3} {4}", ID, ClientName, RemoteApiVersion, ContractName, ContractVersion);
        }
    }
}
