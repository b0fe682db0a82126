// Stand-in for NetworkCommsDotNet's DPSBase.IExplicitlySerialize: a packet that writes itself to a stream.
using System.IO;

namespace NetworkCommsDotNet.DPSBase
{
    public interface IExplicitlySerialize
    {
        void Serialize(Stream outputStream);
        void Deserialize(Stream inputStream);
    }
}
