/*
 * Describes one command by name, description and a Disposable flag, and writes those three fields
 * to a stream or reads them back in the same order.
 */
using NetworkCommsDotNet.DPSBase;
using System;
using System.IO;
using System.Text;

namespace NetworkingDataContracts.GamePlugin
{
    public class XCommandRefModel : IExplicitlySerialize
    {

        /// <summary>
        /// CommandRef is skipped by Serialize and Deserialize, so after a round trip it keeps its
        /// default of 0.
        /// </summary>
        [NonSerialized]
        public long CommandRef;
        public string CommandName { get; set; } = string.Empty;
        public string CommandDescription { get; set; } = string.Empty;

        public bool Disposable { get; set; } = false;

        public override string ToString()
        {
            return $"XCommandRefModel {CommandName}";
        }

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(CommandName);
                bw.Write(CommandDescription);
                bw.Write(Disposable);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                CommandName = br.ReadString();
                CommandDescription = br.ReadString();
                Disposable = br.ReadBoolean();
            }
        }
    }
}
