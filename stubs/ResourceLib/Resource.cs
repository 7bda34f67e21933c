// Stand-in for Vestris.ResourceLib, which no registry serves here and whose own code calls Windows'
// resource functions: a resource's id and the string table, saved through PeResources.cs.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Vestris.ResourceLib
{
    public sealed class ResourceId
    {
        // A uint id, or a string name as the file has it.
        internal readonly object Value;

        public ResourceId(uint id)
        {
            Value = id;
        }

        internal ResourceId(object value)
        {
            Value = value;
        }
    }

    public abstract class Resource
    {
        public ResourceId Name { get; set; }

        public ushort Language { get; set; }

        internal abstract uint TypeId { get; }

        internal abstract byte[] GetBytes();

        // Replaces this type, name and language in the file and keeps every other resource.
        public void SaveTo(string filename)
        {
            PeResources.Save(filename, new ResourceEntry { Type = TypeId, Name = Name.Value, Language = Language, Data = GetBytes() });
        }
    }

    // RT_STRING: a block of 16 strings; block n holds the ids (n - 1) * 16 to n * 16 - 1.
    public class StringResource : Resource
    {
        private readonly Dictionary<ushort, string> strings = new Dictionary<ushort, string>();

        internal override uint TypeId => 6;

        public string this[ushort id]
        {
            set { strings[id] = value; }
        }

        public static ushort GetBlockId(int stringId) => (ushort)(stringId / 16 + 1);

        // The block that Name names: 16 slots, each a UTF-16 count then its characters.
        internal override byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            for (uint id = ((uint)Name.Value - 1) * 16; id < (uint)Name.Value * 16; id++)
            {
                strings.TryGetValue((ushort)id, out string text);
                writer.Write((ushort)(text ?? "").Length);
                writer.Write(Encoding.Unicode.GetBytes(text ?? ""));
            }
            return stream.ToArray();
        }
    }
}
