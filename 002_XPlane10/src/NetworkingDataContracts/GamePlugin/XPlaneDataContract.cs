/*
 * Models X-Plane datarefs, commands and aircraft entries for the network. Each model writes its
 * fields to a stream in a fixed order, and its Deserialize reads them back in that same order.
 * XSetupRecord and XAircraftEntry nest dataref and command lists through the count-prefixed list
 * helpers, so each element's Serialize writes inside the parent's stream. Categories, CommandRef
 * and BaseDirectory are not part of the wire form and stay at their defaults after reading.
 * XAircraftEntry also derives a relative storage directory from its creator and name.
 */
using NetworkingDataContracts.vFIP;
using NetworkCommsDotNet.DPSBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetworkingDataContracts.GamePlugin
{
    /// <summary>
    /// Describes one dataref; its CurrentValue travels as a double or as a string depending on
    /// ValueType.
    /// </summary>
    public class XDataRefModel : IXDataModel, IExplicitlySerialize
    {
        /// <summary>
        /// Value type of the dataref
        /// </summary>
        public GamePluginTypeID ValueType { get; set; }
        /// <summary>
        /// Name of the dataref
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// ReadONly or RW
        /// </summary>
        public bool ReadOnly = false;
        /// <summary>
        /// if > 0, this value is an array
        /// </summary>
        public int NumberOfChilds = 0;
        /// <summary>
        /// Description of the dataref
        /// </summary>
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// default unit of the dataref
        /// </summary>
        public string DefaultUnit { get; set; } = string.Empty;
        /// <summary>
        /// current value (initial read)
        /// </summary>
        public object CurrentValue { get; set; }
        /// <summary>
        /// Outdated?
        /// </summary>
        public bool Disposable { get; set; } = false;

        /// <summary>
        /// Compares name, child count and value type only; description, unit, value and flags may
        /// differ.
        /// </summary>
        public bool Matches(XDataRefModel other) => Name == other.Name && NumberOfChilds == other.NumberOfChilds && ValueType == other.ValueType;

        public override string ToString()
        {
            return $"XDataRefModel {Name} {ValueType} {DefaultUnit} Childs={NumberOfChilds}";
        }
        /// <summary>
        /// Writes name, read-only flag, child count, description, ValueType as Int32, unit, the
        /// typed value, then Disposable; Deserialize must read the same sequence.
        /// </summary>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Name);
                bw.Write(ReadOnly);
                bw.Write(NumberOfChilds);
                bw.Write(Description);
                bw.Write((int)ValueType);
                bw.Write(DefaultUnit);
                switch (ValueType)
                {
                    case GamePluginTypeID.Double:
                    case GamePluginTypeID.Bool:
                    case GamePluginTypeID.Long:
                        bw.Write(Convert.ToDouble(CurrentValue));
                        break;
                    case GamePluginTypeID.String:
                        bw.Write(Convert.ToString(CurrentValue));
                        break;
                }
                bw.Write(Disposable);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                Name = br.ReadString();
                ReadOnly = br.ReadBoolean();
                NumberOfChilds = br.ReadInt32();
                Description = br.ReadString();
                ValueType = (GamePluginTypeID)br.ReadInt32();
                DefaultUnit = br.ReadString();
                // After reading, Bool and Long values are held as doubles, so true comes back as
                // 1.0 rather than a bool.
                switch (ValueType)
                {
                    case GamePluginTypeID.Double:
                    case GamePluginTypeID.Bool:
                    case GamePluginTypeID.Long:
                        CurrentValue = br.ReadDouble();
                        break;
                    case GamePluginTypeID.String:
                        CurrentValue = br.ReadString();
                        break;
                }
                Disposable = br.ReadBoolean();
            }
        }

        public string GetName() => Name;

        /// <summary>
        /// Category and SubCategory are not serialized, so they are null after Deserialize.
        /// </summary>
        public string Category = null;
        public string SubCategory = null;
    }

    /// <summary>
    /// Setup payload made of a dataref list followed by a command list, each count-prefixed;
    /// reading appends to the lists already present.
    /// </summary>
    public class XSetupRecord : IExplicitlySerialize
    {
        public List<XDataRefModel> Datarefs { get; set; } = new List<XDataRefModel>();
        public List<XCommandRefModel> Commands { get; set; } = new List<XCommandRefModel>();

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Datarefs);
                bw.Write(Commands);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                br.Read(Datarefs);
                br.Read(Commands);
            }
        }
    }

    /// <summary>
    /// Describes one command by its name and description.
    /// </summary>
    public class XCommandRefModel : IXDataModel, IExplicitlySerialize
    {
        public string CommandName { get; set; } = string.Empty;
        public string CommandDescription { get; set; } = string.Empty;
        /// <summary>
        /// Outdated?
        /// </summary>
        public bool Disposable { get; set; } = false;

        /// <summary>
        /// The NonSerialized attribute does not steer the methods below. CommandRef, Category and
        /// SubCategory are left out because Serialize never writes them, so CommandRef is 0 after
        /// Deserialize.
        /// </summary>
        [NonSerialized]
        public long CommandRef;
        [NonSerialized]
        public string Category = null;
        [NonSerialized]
        public string SubCategory = null;

        public string GetName() => CommandName;

        public override string ToString()
        {
            return $"XCommandRefModel {CommandName}";
        }
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(CommandName);
                bw.Write(CommandDescription);
                bw.Write(Disposable);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
            {
                CommandName = br.ReadString();
                CommandDescription = br.ReadString();
                Disposable = br.ReadBoolean();
            }
        }
    }

    /// <summary>
    /// Aircraft description with its datarefs and commands. Simulation is written as an Int32.
    /// BaseDirectory is not written, so it keeps its prior value, which is null on a new instance.
    /// </summary>
    public class XAircraftEntry : IExplicitlySerialize
    {
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public string AircraftType { get; set; } = string.Empty;
        public string AircraftTypeRole { get; set; } = string.Empty;
        public string Filename { get; set; } = string.Empty;
        public XSimulationType Simulation { get; set; }
        public string BaseDirectory { get; set; }
        //hash of the datasets ACF file
        public string MD5 { get; set; } = string.Empty;
        /// <summary>
        /// Category of the datasets
        /// </summary>
        public string DatarefCategory { get; set; } = string.Empty;
        public List<XDataRefModel> Datarefs { get; set; } = new List<XDataRefModel>();
        public List<XCommandRefModel> Commands { get; set; } = new List<XCommandRefModel>();

        /// <summary>
        /// The field order here must match Deserialize, with the two lists last; every string
        /// property must be non-null when written.
        /// </summary>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, System.Text.Encoding.UTF8, true))
            {
                bw.Write(Name);
                bw.Write(Manufacturer);
                bw.Write(CreatedBy);
                bw.Write(AircraftType);
                bw.Write(AircraftTypeRole);
                bw.Write(Filename);
                bw.Write((int)Simulation);
                bw.Write(MD5);
                bw.Write(DatarefCategory);
                bw.Write(Datarefs);
                bw.Write(Commands);

            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, System.Text.Encoding.UTF8, true))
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
                br.Read(Datarefs);
                br.Read(Commands);
            }
        }

        public override string ToString()
        {
            return "ACF Name '" + Name +"' Type '" + 
                AircraftType + "' TypeRole '" + 
                AircraftTypeRole+ "' Created '" + 
                CreatedBy + "' Manufacturer '" + 
                Manufacturer +"' "+Filename;
        }

        /// <summary>
        /// Builds a relative path from gameVersion, CreatedBy and Name, joined with backslashes on
        /// every platform. The two names are trimmed, and each character that is invalid in a path
        /// or file name on the running platform becomes '_'; gameVersion is used as given. For
        /// gameVersion "11", CreatedBy " A/B " and Name "C" the result is xplane\11\A_B\C.
        /// </summary>
        public string GetBaseDirectory(string gameVersion)
        {
            var pt1Part = CreatedBy.Trim();
            System.IO.Path.GetInvalidPathChars().ToList().ForEach(c => { pt1Part = pt1Part.Replace(c, '_'); });
            System.IO.Path.GetInvalidFileNameChars().ToList().ForEach(c => { pt1Part = pt1Part.Replace(c, '_'); });

            var pt2Part = Name.Trim();
            System.IO.Path.GetInvalidPathChars().ToList().ForEach(c => { pt2Part = pt2Part.Replace(c, '_'); });
            System.IO.Path.GetInvalidFileNameChars().ToList().ForEach(c => { pt2Part = pt2Part.Replace(c, '_'); });

            return $"xplane\\{gameVersion}\\{pt1Part}\\{pt2Part}";
        }
    }
    public class XConfig
    {
        
    }
}
