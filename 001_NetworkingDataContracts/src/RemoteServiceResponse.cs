using NetworkCommsDotNet.DPSBase;
using System.IO;
using System.Text;

namespace NetworkingDataContracts
{
    /// <summary>
    /// RemmotePlugin returns a valid response in response of
    /// actual DataRef value.
    /// This include convenient access to double value.
    /// Return NaN in case of error.
    /// </summary>
    public sealed class RemoteServiceResponse : IExplicitlySerialize
    {
        /// <summary>
        /// true if there is a remote error
        /// </summary>
        public bool HasError { get; set; } = false;

        /// <summary>
        /// the remote error text
        /// </summary>
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// the actual value, or NaN in case of error
        /// </summary>
        public double Value { get; set; } = double.NaN;

        /// <summary>
        /// Serialize the instance
        /// </summary>
        /// <param name="outputStream"></param>
        public void Serialize(Stream outputStream)
        {
            using (var bw = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // The fields always go out in full, so Value is written even when HasError is set,
                // and it may then be NaN.
                bw.Write(HasError);
                bw.Write(Error);
                bw.Write(Value);
            }
        }

        /// <summary>
        /// Deserialize the instance
        /// </summary>
        /// <param name="inputStream"></param>
        public void Deserialize(Stream inputStream)
        {
            using (var br = new BinaryReader(inputStream, Encoding.UTF8, true))
            {
                HasError = br.ReadBoolean();
                Error = br.ReadString();
                Value = br.ReadDouble();
            }
        }
    }
}
