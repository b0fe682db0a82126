using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NetworkCommsDotNet.DPSBase;

namespace NetworkingDataContracts
{
    /// <summary>
    /// Binary helpers shared by the packets. Every collection is written as an Int32 count followed
    /// by its items.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Writing a serializable list following the de-facto way to stream such packets
        /// saving space whe list is empty or alike
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bw"></param>
        /// <param name="list"></param>
        public static void Write<T>(this BinaryWriter bw, List<T> list) where T : IExplicitlySerialize
        {
            bw.Write(list.Count);
            // Flush matters because items write straight to BaseStream, and bytes still buffered
            // in the writer would otherwise land after them.
            bw.Flush();
            foreach (var item in list)
                item.Serialize(bw.BaseStream);
        }

        /// <summary>
        /// Reading a serializable list following the de-facto way to stream such packets
        /// saving space whe list is empty or alike
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="br"></param>
        /// <param name="list"></param>
        public static void Read<T>(this BinaryReader br, List<T> list) where T : IExplicitlySerialize, new()
        {
            // Items are appended to the list passed in, so callers should pass an empty one, and a
            // count of zero or less reads nothing more.
            var count = br.ReadInt32();
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var temp = new T();
                    temp.Deserialize(br.BaseStream);
                    list.Add(temp);
                }
            } 
        }

        /// <summary>
        /// A null key or value in the dictionary makes BinaryWriter throw partway through and
        /// leaves a half-written packet.
        /// </summary>
        public static void Write(this BinaryWriter bw, Dictionary<string, string> dict) {
            if (dict.Count > 0)
            {
                bw.Write(dict.Count);
                foreach (var kvp in dict)
                {
                    bw.Write(kvp.Key);
                    bw.Write(kvp.Value);
                }
            }
            else
            {
                bw.Write(0);
            }
        }

        public static void ReadDict(this BinaryReader br, Dictionary<string, string> dict)
        {
            var collCount = br.ReadInt32();
            if (collCount > 0)
            {
                for (int i = 0; i < collCount; i++)
                {
                    // Key and value are read in argument order, key first. Add throws on a
                    // duplicate key, and under the case-insensitive comparers used by callers, "A"
                    // and "a" count as duplicates.
                    dict.Add(br.ReadString(), br.ReadString());
                }
            }
        }

    }
}
