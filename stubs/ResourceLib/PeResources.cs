// Stand-in for Vestris.ResourceLib, which no registry serves here and whose own code calls Windows'
// resource functions: this file reads and writes a PE file's resource section in managed code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Vestris.ResourceLib
{
    // One resource of a PE file. Type and Name are each a uint id or a string.
    internal sealed class ResourceEntry
    {
        public object Type, Name;
        public ushort Language;
        public byte[] Data;
    }

    internal static class PeResources
    {
        // Where the headers that are read and written lie in the file.
        private sealed class Headers
        {
            public readonly int Pe, Optional, Directories, Sections, Count;

            public Headers(byte[] file)
            {
                Pe = I32(file, 0x3c);
                if (U16(file, 0) != 0x5a4d || I32(file, Pe) != 0x4550)
                    throw new BadImageFormatException("The file is not a PE file.");
                Count = U16(file, Pe + 6);
                Optional = Pe + 24;
                Directories = Optional + (U16(file, Optional) == 0x20b ? 112 : 96);
                Sections = Optional + U16(file, Pe + 20);
            }

            public int Section(int index) => Sections + 40 * index;
        }

        private static readonly Comparer<object> KeyOrder = Comparer<object>.Create((a, b) =>
            a is string s ? (b is string t ? string.CompareOrdinal(s, t) : -1) : b is string ? 1 : ((uint)a).CompareTo((uint)b));

        public static List<ResourceEntry> Read(string fileName) => Read(File.ReadAllBytes(fileName), out _);

        // Replaces the entry of the same type, name and language, keeps all others and writes the
        // resource section anew.
        public static void Save(string fileName, ResourceEntry entry)
        {
            byte[] file = File.ReadAllBytes(fileName);
            List<ResourceEntry> entries = Read(file, out Headers h);
            entries.RemoveAll(e => e.Type.Equals(entry.Type) && e.Name.Equals(entry.Name) && e.Language == entry.Language);
            entries.Add(entry);
            int sectionAlignment = I32(file, h.Optional + 32), fileAlignment = I32(file, h.Optional + 36);
            int section = h.Section(h.Count - 1), va = I32(file, h.Directories + 16);
            if (va == 0 || I32(file, section + 12) != va)
            {
                // The resource section is not the last one: a new last section takes its place.
                if (h.Section(h.Count + 1) > I32(file, h.Optional + 60))
                    file = GrowHeaders(file, h, fileAlignment);
                va = Align(I32(file, section + 12) + Math.Max(I32(file, section + 8), I32(file, section + 16)), sectionAlignment);
                section = h.Section(h.Count);
                Put16(file, h.Pe + 6, h.Count + 1);
                Encoding.ASCII.GetBytes(".rsrc\0\0\0").CopyTo(file, section);
                Put(file, section + 12, va);
                Put(file, section + 20, Align(file.Length, fileAlignment));
                Put(file, section + 36, 0x40000040); // initialized data, readable
            }
            byte[] data = Build(entries, va);
            int raw = I32(file, section + 20), rawSize = Align(data.Length, fileAlignment);
            byte[] result = new byte[raw + rawSize];
            Array.Copy(file, result, Math.Min(raw, file.Length));
            data.CopyTo(result, raw);
            Put(result, section + 8, data.Length);
            Put(result, section + 16, rawSize);
            Put(result, h.Optional + 56, Align(va + data.Length, sectionAlignment));
            Put(result, h.Directories + 16, va);
            Put(result, h.Directories + 20, data.Length);
            // A signature no longer matches the file, and its bytes behind the section are cut.
            Put(result, h.Directories + 32, 0);
            Put(result, h.Directories + 36, 0);
            File.WriteAllBytes(fileName, result);
        }

        private static List<ResourceEntry> Read(byte[] file, out Headers h)
        {
            h = new Headers(file);
            var entries = new List<ResourceEntry>();
            int va = I32(file, h.Directories + 16);
            if (va != 0)
                ReadDirectory(file, h, Offset(file, h, va), 0, 0, null, null, entries);
            return entries;
        }

        // Walks the three levels of the resource tree: type, name, language.
        private static void ReadDirectory(byte[] file, Headers h, int root, int directory, int level, object type, object name, List<ResourceEntry> entries)
        {
            int count = U16(file, root + directory + 12) + U16(file, root + directory + 14);
            for (int i = 0; i < count; i++)
            {
                int at = root + directory + 16 + 8 * i, id = I32(file, at), target = I32(file, at + 4);
                int text = root + (id & 0x7fffffff);
                object key = id < 0 ? Encoding.Unicode.GetString(file, text + 2, 2 * U16(file, text)) : (object)(uint)id;
                if (level < 2)
                {
                    ReadDirectory(file, h, root, target & 0x7fffffff, level + 1, level == 0 ? key : type, level == 1 ? key : name, entries);
                    continue;
                }
                int start = Offset(file, h, I32(file, root + target));
                entries.Add(new ResourceEntry { Type = type, Name = name, Language = (ushort)id, Data = file.Skip(start).Take(I32(file, root + target + 4)).ToArray() });
            }
        }

        // Lays out the directories, the data entries, the names and then the data, as the format asks.
        private static byte[] Build(List<ResourceEntry> entries, int va)
        {
            var types = entries.GroupBy(e => e.Type).OrderBy(t => t.Key, KeyOrder)
                .Select(t => t.GroupBy(e => e.Name).OrderBy(n => n.Key, KeyOrder).Select(n => n.OrderBy(e => e.Language).ToList()).ToList()).ToList();
            var names = entries.SelectMany(e => new[] { e.Type, e.Name }).OfType<string>().Distinct().ToList();
            int next = 0, entry = 16 + types.Sum(t => 24 + 8 * t.Count + t.Sum(n => 16 + 8 * n.Count));
            int text = entry + 16 * entries.Count, data = Align(text + names.Sum(s => 2 + 2 * s.Length), 8);
            byte[] section = new byte[data + entries.Sum(e => Align(e.Data.Length, 8))];
            var nameAt = new Dictionary<string, int>();
            foreach (string name in names)
            {
                nameAt[name] = text;
                Put16(section, text, name.Length);
                Encoding.Unicode.GetBytes(name).CopyTo(section, text + 2);
                text += 2 + 2 * name.Length;
            }
            Func<List<object>, int> directory = keys =>
            {
                int at = next;
                next += 16 + 8 * keys.Count;
                Put16(section, at + 12, keys.Count(k => k is string));
                Put16(section, at + 14, keys.Count(k => !(k is string)));
                for (int i = 0; i < keys.Count; i++)
                    Put(section, at + 16 + 8 * i, keys[i] is string s ? nameAt[s] | int.MinValue : (int)(uint)keys[i]);
                return at;
            };
            int root = directory(types.Select(t => t[0][0].Type).ToList());
            for (int i = 0; i < types.Count; i++)
            {
                int typeDirectory = directory(types[i].Select(n => n[0].Name).ToList());
                Put(section, root + 20 + 8 * i, typeDirectory | int.MinValue);
                for (int j = 0; j < types[i].Count; j++)
                {
                    List<ResourceEntry> languages = types[i][j];
                    int nameDirectory = directory(languages.Select(e => (object)(uint)e.Language).ToList());
                    Put(section, typeDirectory + 20 + 8 * j, nameDirectory | int.MinValue);
                    for (int k = 0; k < languages.Count; k++, entry += 16)
                    {
                        Put(section, nameDirectory + 20 + 8 * k, entry);
                        Put(section, entry, va + data);
                        Put(section, entry + 4, languages[k].Data.Length);
                        languages[k].Data.CopyTo(section, data);
                        data += Align(languages[k].Data.Length, 8);
                    }
                }
            }
            return section;
        }

        // Makes room for one more section header by moving every section's data one file alignment on.
        private static byte[] GrowHeaders(byte[] file, Headers h, int fileAlignment)
        {
            int size = I32(file, h.Optional + 60);
            byte[] grown = new byte[file.Length + fileAlignment];
            Array.Copy(file, grown, size);
            Array.Copy(file, size, grown, size + fileAlignment, file.Length - size);
            Put(grown, h.Optional + 60, size + fileAlignment);
            for (int i = 0; i < h.Count; i++)
                Move(grown, h.Section(i) + 20, fileAlignment);
            int debug = I32(grown, h.Directories + 48);
            for (int i = 0; debug != 0 && i < I32(grown, h.Directories + 52) / 28; i++)
                Move(grown, Offset(grown, h, debug) + 28 * i + 24, fileAlignment);
            return grown;
        }

        private static int Offset(byte[] file, Headers h, int va)
        {
            for (int i = 0; i < h.Count; i++)
            {
                int section = h.Section(i), start = I32(file, section + 12);
                if (va >= start && va < start + Math.Max(I32(file, section + 8), I32(file, section + 16)))
                    return va - start + I32(file, section + 20);
            }
            throw new BadImageFormatException("An address lies in no section of the file.");
        }

        private static void Move(byte[] file, int at, int by)
        {
            if (I32(file, at) != 0)
                Put(file, at, I32(file, at) + by);
        }

        private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;
        private static int U16(byte[] file, int at) => BitConverter.ToUInt16(file, at);
        private static int I32(byte[] file, int at) => BitConverter.ToInt32(file, at);
        private static void Put16(byte[] file, int at, int value) => BitConverter.GetBytes((ushort)value).CopyTo(file, at);
        private static void Put(byte[] file, int at, int value) => BitConverter.GetBytes(value).CopyTo(file, at);
    }
}
