/*
 * Describes one data ref with its metadata and current value, and writes every field to a stream
 * or reads it back in the same fixed order through BinaryWriter and BinaryReader.
 */
using NetworkCommsDotNet.DPSBase;
using System;
using System.IO;
using System.Text;

namespace NetworkingDataContracts.GamePlugin
{
    public class XDataRefModel : IExplicitlySerialize
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// ReadOnly and NumberOfChilds are public fields rather than properties, yet both are still
        /// part of the stream, written right after Name.
        /// </summary>
        public bool ReadOnly = false;
        public int NumberOfChilds = 0;
        public string Description { get; set; } = string.Empty;
        public GamePluginTypeID ValueType { get; set; }
        public string DefaultUnit { get; set; } = string.Empty;
        public double CurrentValue { get; set; }
        public bool Disposable { get; set; } = false;

        public override string ToString()
        {
            return $"XDataRefModel {Name} {ValueType} {DefaultUnit} Childs={NumberOfChilds}";
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(Name);
                bw.Write(ReadOnly);
                bw.Write(NumberOfChilds);
                bw.Write(Description);
                // ValueType travels as an int and is cast back on reading as it is; CurrentValue
                // goes as an 8-byte double, so NaN and infinities pass through unchanged.
                bw.Write((int)ValueType);
                bw.Write(DefaultUnit);
                bw.Write(CurrentValue);
                bw.Write(Disposable);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                Name = br.ReadString();
                ReadOnly = br.ReadBoolean();
                NumberOfChilds = br.ReadInt32();
                Description = br.ReadString();
                ValueType = (GamePluginTypeID)br.ReadInt32();
                DefaultUnit = br.ReadString();
                CurrentValue = br.ReadDouble();
                Disposable = br.ReadBoolean();
            }
        }
    }
}
