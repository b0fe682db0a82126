/*
 * Carries one indexed value update whose payload is a double or a string, chosen by the Type byte,
 * and moves it through a binary stream. Serialize writes the index, then the type, then the
 * matching payload, and Deserialize reads them back in that same order, so the two must stay in
 * step.
 */
using System.IO;
namespace NetworkingDataContracts.vFIP
{
    public class vFIPUpdate_Data
    {
        public int Index = -1;
        public string Name;
        public byte Type;
        public double DoubleValue;
        public string StringValue = string.Empty;
        public object Value
        {
            get
            {
                // Type 0 yields the double. Every other type yields StringValue, which stays empty
                // unless it was set.
                if (Type == 0) return DoubleValue;
                return StringValue;
            }
        }
        public static vFIPUpdate_Data Deserialize(BinaryReader br)
        {
            var d = new vFIPUpdate_Data();
            d.Index = br.ReadInt32();
            d.Type = br.ReadByte();
            // A type other than 0 or 1 reads no payload, so the next record starts right after the
            // type byte.
            switch (d.Type)
            {
                case 0:
                    d.DoubleValue = br.ReadDouble();
                    break;
                case 1:
                    d.StringValue = br.ReadString();
                    break;
            }
            return d;
        }
        public void Serialize(BinaryWriter bw)
        {
            bw.Write(Index);
            bw.Write(Type);
            switch (Type)
            {
                case 0:
                    bw.Write(DoubleValue);
                    break;
                case 1:
                    bw.Write(StringValue);
                    break;
            }
        }
        public override string ToString()
        {
            return $"DataUpdate Idx {Index} Type {Type} Val {Value}";
        }
    }
}
