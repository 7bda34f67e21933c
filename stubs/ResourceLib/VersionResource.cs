// Stand-in for Vestris.ResourceLib, which no registry serves here and whose own code calls Windows'
// resource functions: the version resource (VS_VERSIONINFO) read from and written to its bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Vestris.ResourceLib
{
    // RT_VERSION: the fixed file info and the StringFileInfo and VarFileInfo blocks.
    public class VersionResource : Resource
    {
        private byte[] fixedFileInfo;

        public Dictionary<string, VersionBlock> Resources { get; } = new Dictionary<string, VersionBlock>();

        internal override uint TypeId => 16;

        public VersionBlock this[string key]
        {
            get { return Resources[key]; }
            set { Resources[key] = value; }
        }

        /// <summary>
        /// Only a setter is given here; the library's FileVersion and ProductVersion can also be
        /// read.
        /// </summary>
        public string FileVersion
        {
            set { SetVersion(8, value); }
        }

        public string ProductVersion
        {
            set { SetVersion(16, value); }
        }

        // Reads the file's first version resource and takes its name and language.
        public void LoadFrom(string filename)
        {
            ResourceEntry entry = PeResources.Read(filename).Find(e => e.Type.Equals(TypeId));
            if (entry == null)
                throw new InvalidDataException("The file has no version resource.");
            Name = new ResourceId(entry.Name);
            Language = entry.Language;
            Block root = Block.Parse(entry.Data, 0);
            fixedFileInfo = root.Value;
            Resources.Clear();
            foreach (Block block in root.Children)
            {
                if (block.Key == "StringFileInfo")
                {
                    var info = new StringFileInfo();
                    foreach (Block table in block.Children)
                    {
                        var strings = new StringTable { LanguageID = Convert.ToUInt16(table.Key.Substring(0, 4), 16), CodePage = Convert.ToUInt16(table.Key.Substring(4, 4), 16) };
                        foreach (Block text in table.Children)
                            strings.Strings[text.Key] = Encoding.Unicode.GetString(text.Value).TrimEnd('\0');
                        info.Strings[strings.Key] = strings;
                    }
                    Resources[info.Key] = info;
                }
                else if (block.Key == "VarFileInfo")
                {
                    var info = new VarFileInfo();
                    foreach (Block pairs in block.Children)
                    {
                        var table = new VarTable(pairs.Key);
                        for (int i = 0; i + 4 <= pairs.Value.Length; i += 4)
                            table.Languages[BitConverter.ToUInt16(pairs.Value, i)] = BitConverter.ToUInt16(pairs.Value, i + 2);
                        info.Vars[table.Key] = table;
                    }
                    Resources[info.Key] = info;
                }
            }
        }

        // "a.b.c.d" into the fixed file info's two DWORDs at the offset; missing parts are 0.
        private void SetVersion(int offset, string version)
        {
            ushort[] parts = (version + ".0.0.0").Split('.').Take(4).Select(ushort.Parse).ToArray();
            BitConverter.GetBytes(parts[0] << 16 | parts[1]).CopyTo(fixedFileInfo, offset);
            BitConverter.GetBytes(parts[2] << 16 | parts[3]).CopyTo(fixedFileInfo, offset + 4);
        }

        internal override byte[] GetBytes()
        {
            var writer = new BinaryWriter(new MemoryStream());
            Block.Write(writer, "VS_VERSION_INFO", 0, fixedFileInfo, fixedFileInfo.Length, () =>
            {
                foreach (VersionBlock block in Resources.Values)
                    block.Write(writer);
            });
            return ((MemoryStream)writer.BaseStream).ToArray();
        }
    }

    // A child block of the version resource, kept under its key.
    public abstract class VersionBlock
    {
        public abstract string Key { get; }

        internal abstract void Write(BinaryWriter writer);
    }

    public class StringFileInfo : VersionBlock
    {
        public override string Key => "StringFileInfo";

        public Dictionary<string, StringTable> Strings { get; } = new Dictionary<string, StringTable>();

        // Sets a string in the (first) string table.
        public string this[string key]
        {
            // Unlike the library's indexer, which can also be read from the first table, this one
            // can only be set. It throws if there is no table yet.
            set { Strings.Values.First().Strings[key] = value; }
        }

        internal override void Write(BinaryWriter writer)
        {
            Block.Write(writer, Key, 1, new byte[0], 0, () =>
            {
                foreach (StringTable table in Strings.Values)
                    Block.Write(writer, table.Key, 1, new byte[0], 0, () =>
                    {
                        foreach (KeyValuePair<string, string> text in table.Strings)
                            Block.Write(writer, text.Key, 1, Encoding.Unicode.GetBytes(text.Value + "\0"), text.Value.Length + 1, null);
                    });
            });
        }
    }

    public class StringTable
    {
        internal readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public ushort LanguageID { get; set; }

        public ushort CodePage { get; set; }

        public string Key => LanguageID.ToString("x4") + CodePage.ToString("x4");
    }

    public class VarFileInfo : VersionBlock
    {
        public override string Key => "VarFileInfo";

        public Dictionary<string, VarTable> Vars { get; } = new Dictionary<string, VarTable>();

        internal override void Write(BinaryWriter writer)
        {
            Block.Write(writer, Key, 1, new byte[0], 0, () =>
            {
                foreach (VarTable table in Vars.Values)
                {
                    byte[] value = table.Languages.SelectMany(l => BitConverter.GetBytes(l.Value << 16 | l.Key)).ToArray();
                    Block.Write(writer, table.Key, 0, value, value.Length, null);
                }
            });
        }
    }

    public class VarTable
    {
        public VarTable(string key)
        {
            Key = key;
        }

        public string Key { get; }

        // Language to code page.
        public Dictionary<ushort, ushort> Languages { get; } = new Dictionary<ushort, ushort>();
    }

    // The layout every version block shares: length, value length, type, key, value, children,
    // each part on a 4-byte boundary.
    internal sealed class Block
    {
        public string Key;
        public byte[] Value;
        public readonly List<Block> Children = new List<Block>();

        public static Block Parse(byte[] data, int at)
        {
            int end = at + BitConverter.ToUInt16(data, at), valueLength = BitConverter.ToUInt16(data, at + 2);
            int key = at + 6, value = key;
            while (BitConverter.ToUInt16(data, value) != 0)
                value += 2;
            var block = new Block { Key = Encoding.Unicode.GetString(data, key, value - key) };
            value = Align(value + 2);
            // A text value's length counts characters; take no more than the block holds.
            int size = Math.Min(BitConverter.ToUInt16(data, at + 4) == 1 ? 2 * valueLength : valueLength, end - value);
            block.Value = data.Skip(value).Take(size).ToArray();
            for (int child = Align(value + size); child < end && BitConverter.ToUInt16(data, child) > 0; child = Align(child + BitConverter.ToUInt16(data, child)))
                block.Children.Add(Parse(data, child));
            return block;
        }

        public static void Write(BinaryWriter writer, string key, int type, byte[] value, int valueLength, Action children)
        {
            Pad(writer);
            long start = writer.BaseStream.Position;
            writer.Write((ushort)0);
            writer.Write((ushort)valueLength);
            writer.Write((ushort)type);
            writer.Write(Encoding.Unicode.GetBytes(key + "\0"));
            Pad(writer);
            writer.Write(value);
            children?.Invoke();
            long end = writer.BaseStream.Position;
            writer.BaseStream.Position = start;
            writer.Write((ushort)(end - start));
            writer.BaseStream.Position = end;
        }

        private static void Pad(BinaryWriter writer)
        {
            while (writer.BaseStream.Position % 4 != 0)
                writer.Write((byte)0);
        }

        private static int Align(int at) => (at + 3) & ~3;
    }
}
