/*
 * Carries one aircraft's descriptive fields and its lists of data refs and commands, and writes
 * them to or reads them from a stream in one fixed order. Serialize and Deserialize must stay in
 * step: strings are length-prefixed, Simulation goes as an int, and both lists go through the
 * count-prefixed list helpers, which call each element's own Serialize or Deserialize on the same
 * stream.
 */
using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetworkingDataContracts.GamePlugin
{
    public class XAircraftEntry : IExplicitlySerialize
    {
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public string AircraftType { get; set; } = string.Empty;
        public string AircraftTypeRole { get; set; } = string.Empty;
        public string Filename { get; set; } = string.Empty;
        public XSimulationType Simulation { get; set; }
        public string MD5 { get; set; } = string.Empty;
        public string DatarefCategory { get; set; } = string.Empty;
        
        /// <summary>
        /// BaseDirectory is neither written nor read by Serialize or Deserialize, so it stays local
        /// to the instance.
        /// </summary>
        public string BaseDirectory { get; set; }
        public List<XDataRefModel> Datarefs { get; set; } = new List<XDataRefModel>();
        public List<XCommandRefModel> Commands { get; set; } = new List<XCommandRefModel>();

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // BinaryWriter.Write(string) throws on null, so every string property written here
                // must be non-null.
                bw.Write(Name);
                bw.Write(Manufacturer);
                bw.Write(CreatedBy);
                bw.Write(AircraftType);
                bw.Write(AircraftTypeRole);
                bw.Write(Filename);
                // The enum travels as its int value, and Deserialize casts any int back as it is.
                bw.Write((int)Simulation);
                bw.Write(MD5);
                bw.Write(DatarefCategory);
                bw.Write(Datarefs);
                bw.Write(Commands);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Name = br.ReadString();
                Manufacturer = br.ReadString();
                CreatedBy = br.ReadString();
                AircraftType = br.ReadString();
                AircraftTypeRole = br.ReadString();
                Filename = br.ReadString();
                Simulation = (XSimulationType)br.ReadInt32();
                MD5 = br.ReadString();
                DatarefCategory = br.ReadString();
                // Read appends to the existing lists rather than replacing them, so entries
                // already held stay in front of the ones read.
                br.Read(Datarefs);
                br.Read(Commands);
            }
        }

        public override string ToString()
        {
            return $"ACF Name '{Name}' Type '{AircraftType}' TypeRole '{AircraftTypeRole}' Created '{CreatedBy}' Manufacturer '{Manufacturer}' {Filename}";
        }
    }
}
