/*
 * Bundles a list of data refs and a list of commands and streams them as two count-prefixed lists,
 * data refs first.
 */
using NetworkCommsDotNet.DPSBase;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NetworkingDataContracts.GamePlugin
{
    public class XSetupRecord : IExplicitlySerialize
    {
        public List<XDataRefModel> Datarefs { get; set; } = new List<XDataRefModel>();
        public List<XCommandRefModel> Commands { get; set; } = new List<XCommandRefModel>();

        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                bw.Write(Datarefs);
                bw.Write(Commands);
            }
        }

        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                // Read adds to the lists already present, so running Deserialize twice on one
                // instance yields both sets of entries.
                br.Read(Datarefs);
                br.Read(Commands);
            }
        }
    }
}
