using System.Buffers.Binary;
using System.Text;

namespace KScript.Compile;

/// <summary>
/// Gives the windows launcher the app's icon and file details, straight in the file (no
/// tools).
/// </summary>
internal static class WindowsExecutable
{
    private const int RT_ICON = 3;
    private const int RT_GROUP_ICON = 14;
    private const int RT_VERSION = 16;

    public static byte[] Customize(byte[] host, string name, string? version,
        IReadOnlyList<IconImage>? icon, bool gui)
    {
        var pe = new PeFile(host);
        // Resources of every other type are read and carried over as they are.
        var resources = pe.ReadResources();

        // The details: the launcher brings none of its own, so the app's name and version go in.
        resources.RemoveAll(r => r.Type.Name is null && r.Type.Id == RT_VERSION);
        resources.Add(new Resource(RT_VERSION, 1, 1033, VersionInfo(name, version)));

        // And its icon, which would otherwise be the launcher's own.
        if (icon is { Count: > 0 })
        {
            // The launcher's own icons go too, so their IDs can't collide with the new ones
            // numbered from 1. Only numbered types match; named ones are kept.
            resources.RemoveAll(r => r.Type.Name is null && r.Type.Id is RT_ICON or RT_GROUP_ICON);

            // The group icon Windows looks an app's icon up by.
            var group = new MemoryStream();
            var writer = new BinaryWriter(group);
            // Reserved 0, type 1 (icon), then the number of images.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)icon.Count);
            for (var i = 0; i < icon.Count; i++)
            {
                resources.Add(new Resource(RT_ICON, i + 1, 1033, icon[i].Data));
                writer.Write(Icons.DirectoryEntry(icon[i]));
                // The ID each entry names must match the RT_ICON resource added above for the same
                // image.
                writer.Write((ushort)(i + 1));
            }
            writer.Flush();
            resources.Add(new Resource(RT_GROUP_ICON, 1, 1033, group.ToArray()));
        }

        var image = pe.WithResources(resources);

        // A program that opens another's window shouldn't bring up a console of its own.
        if (gui) SetSubsystem(image, 2);

        return image;
    }

    /// <summary>
    /// Points the image at a different Windows subsystem.
    /// </summary>
    internal static void SetSubsystem(byte[] image, ushort subsystem)
    {
        var pe = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(0x3C));
        // pe + 24 skips the "PE\0\0" signature and the 20-byte file header; the optional header's
        // Subsystem field sits 68 bytes in, where 2 means a Windows GUI program and 3 a console
        // one.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(pe + 24 + 68), subsystem);
    }

    // ============================================================
    // The version resource: name, version, and what others find the app by.
    // ============================================================

    internal static byte[] VersionInfo(string name, string? version)
    {
        version ??= "1.0.0";
        var parts = new ushort[4];
        // Pre-release and build suffixes are dropped, so "2.5.1-beta" gives 2, 5, 1, 0. A part
        // that's missing, not a number or over 65535 stays 0, and parts past the fourth are
        // ignored.
        var dotted = version.Split('-', '+')[0].Split('.');
        for (var i = 0; i < 4 && i < dotted.Length; i++) ushort.TryParse(dotted[i], out parts[i]);

        // VS_FIXEDFILEINFO, then the strings: how an app's version and name are read.
        var fixedInfo = new MemoryStream();
        var w = new BinaryWriter(fixedInfo);
        w.Write(0xFEEF04BD);
        w.Write(0x00010000);
        var product = (uint)parts[0] << 16 | parts[1];
        var productLow = (uint)parts[2] << 16 | parts[3];
        w.Write(product);
        w.Write(productLow);
        w.Write(product);
        w.Write(productLow);
        w.Write(0x3F);                       // Flags mask
        w.Write(0);                          // Flags
        w.Write(0x00040004);                 // FileOS: Windows 32-bit
        w.Write(1);                          // FileType: an application
        w.Write(0);                          // FileSubtype
        w.Write(0);                          // File date
        w.Write(0);
        w.Flush();

        var strings = new List<byte[]>();
        foreach (var (key, value) in new[]
        {
            ("CompanyName", name),
            ("FileDescription", name),
            ("FileVersion", version),
            ("InternalName", name),
            ("OriginalFilename", name + ".exe"),
            ("ProductName", name),
            ("ProductVersion", version),
        })
        {
            // For text blocks the value length counts UTF-16 characters including the terminator,
            // not bytes; binary blocks (type 0) give bytes, 52 for VS_FIXEDFILEINFO.
            strings.Add(Block(key, Encoding.Unicode.GetBytes(value + "\0"),
                (ushort)(value.Length + 1), 1, []));
        }
        var table = Block("040904b0", [], 0, 1, strings);        // 1033 = U.S. English, 1200 = Unicode
        var stringInfo = Block("StringFileInfo", [], 0, 1, [table]);
        // This is language 0x0409 (1033) and code page 0x04B0 (1200), little-endian, matching the
        // string table's key "040904b0".
        var varInfo = Block("Translation", [0x09, 0x04, 0xB0, 0x04], 4, 0, []);
        var varFileInfo = Block("VarFileInfo", [], 0, 1, [varInfo]);
        return Block("VS_VERSION_INFO", fixedInfo.ToArray(), 52, 0, [stringInfo, varFileInfo]);
    }

    private static byte[] Block(string key, byte[] value, ushort valueLength, ushort type,
        IEnumerable<byte[]> children)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write((ushort)0);             // The length, filled in once the rest has all been written.
        writer.Write(valueLength);
        writer.Write(type);
        writer.Write(Encoding.Unicode.GetBytes(key + "\0"));
        Align(stream, 4);
        writer.Write(value);
        foreach (var child in children)
        {
            Align(stream, 4);
            writer.Write(child);
        }
        writer.Flush();
        var block = stream.ToArray();
        BinaryPrimitives.WriteUInt16LittleEndian(block, (ushort)block.Length);
        return block;
    }

    private static void Align(Stream s, int n)
    {
        while (s.Position % n != 0) s.WriteByte(0);
    }

    // ============================================================
    // Writing the resources back.
    //
    // Windows resources are three levels of directory: type, then name (either a number
    // or a string), then language, and under that the data itself. Each directory lists
    // its named entries first, in name order, then its numbered ones in ID order.
    // ============================================================

    internal readonly record struct ResourceKey(int Id, string? Name)
    {
        public static implicit operator ResourceKey(int id) => new(id, null);
    }

    internal sealed record Resource(ResourceKey Type, ResourceKey Name, ResourceKey Language, byte[] Data);

    internal static uint AlignUp(uint value, uint alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// The resource tree as the PE resource section's bytes, laid out as from virtual
    /// address <paramref name="baseRva"/>.
    /// </summary>
    internal static byte[] Serialize(List<Resource> resources, uint baseRva)
    {
        var byType = InDirectoryOrder(resources.GroupBy(r => r.Type))
            .Select(t => (t.Key, Names: InDirectoryOrder(t.GroupBy(r => r.Name))
                .Select(n => (n.Key, Langs: n.OrderBy(r => r.Language.Id).ToList())).ToList()))
            .ToList();

        // Positions, in order: the directories, then each level's entries, then the names.
        var levelOffset = 16 + 8 * byType.Count;
        // Every directory table is 16 bytes plus 8 per entry, and all of them come first, in
        // breadth-first order. One type with one name and one language gives 24 + 24 + 24 = 72
        // bytes before the names.
        foreach (var t in byType)
            levelOffset += 16 + 8 * t.Names.Count + t.Names.Sum(n => 16 + 8 * n.Langs.Count);

        // Distinct, so a string used at several levels is stored once and shared.
        var nameStrings = resources
            .SelectMany(r => new[] { r.Type, r.Name, r.Language })
            .Where(k => k.Name is not null).Select(k => k.Name!).Distinct().ToList();

        var nameOffsets = new Dictionary<string, int>();
        var dataEntryOffset = levelOffset;
        foreach (var s in nameStrings)
        {
            nameOffsets[s] = dataEntryOffset;
            dataEntryOffset += 2 + s.Length * 2;
        }
        dataEntryOffset = dataEntryOffset + 3 & ~3;            // Data entries are 4-aligned.
        var dataOffset = dataEntryOffset + 16 * resources.Count;
        dataOffset = dataOffset + 7 & ~7;                      // The data itself, 8-aligned.

        var body = new MemoryStream();
        var writer = new BinaryWriter(body);

        void Directory(int named, int ids)
        {
            writer.Write(0);
            writer.Write(0);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)named);
            writer.Write((ushort)ids);
        }
        // The high bit marks a name, and the rest is the offset of its counted string from the
        // section's start.
        uint KeyField(ResourceKey k) => k.Name is null
            ? (uint)k.Id
            : 0x80000000u | (uint)nameOffsets[k.Name];

        // The root's entries: each type, pointing at its directory.
        int next = 16 + 8 * byType.Count;
        // Named entries are counted and listed first, then numbered ones, matching the order
        // InDirectoryOrder gave byType.
        Directory(byType.Count(t => t.Key.Name is not null), byType.Count(t => t.Key.Name is null));
        var typeDirs = new List<int>();
        // The directories are written in the same order their offsets are predicted here, all the
        // types' tables and then all the names', so the two must stay in step.
        foreach (var t in byType)
        {
            typeDirs.Add(next);
            writer.Write(KeyField(t.Key));
            // The high bit on the value marks a subdirectory; language entries below leave it
            // clear to point at a data entry.
            writer.Write(0x80000000u | (uint)next);
            next += 16 + 8 * t.Names.Count;
        }

        // Each type's entries and each name's directory, pointed at likewise.
        var nameDirs = new List<int>();
        foreach (var t in byType)
        {
            Directory(t.Names.Count(n => n.Key.Name is not null), t.Names.Count(n => n.Key.Name is null));
            foreach (var n in t.Names)
            {
                nameDirs.Add(next);
                writer.Write(KeyField(n.Key));
                writer.Write(0x80000000u | (uint)next);
                next += 16 + 8 * n.Langs.Count;
            }
        }

        // Each name's entries: the languages, pointed at their data.
        var dataSlot = dataEntryOffset;
        var dataEntries = new List<Resource>();
        foreach (var t in byType)
        {
            foreach (var n in t.Names)
            {
                Directory(n.Langs.Count(l => l.Language.Name is not null),
                    n.Langs.Count(l => l.Language.Name is null));
                foreach (var l in n.Langs)
                {
                    writer.Write(KeyField(l.Language));
                    writer.Write((uint)dataSlot);
                    dataSlot += 16;
                    dataEntries.Add(l);
                }
            }
        }

        // The strings: counted, UTF-16LE.
        foreach (var s in nameStrings)
        {
            writer.Write((ushort)s.Length);
            writer.Write(Encoding.Unicode.GetBytes(s));
        }

        while (body.Position < dataEntryOffset) writer.Write((byte)0);

        // The data entries, then the data they point at.
        var at = dataOffset;
        foreach (var r in dataEntries)
        {
            // Unlike every other offset in the tree, which counts from the section's start, a data
            // entry holds an RVA, which is why the layout needs baseRva.
            writer.Write(baseRva + (uint)at);
            writer.Write((uint)r.Data.Length);
            writer.Write(0);                                 // Code page
            writer.Write(0);                                 // Reserved
            // This must round up exactly as the write loop below pads, each datum to 8 bytes, or
            // the RVAs would miss their data. For example, 10 bytes at 0x100 put the next datum at
            // 0x110.
            at = at + r.Data.Length + 7 & ~7;
        }
        while (body.Position < dataOffset) writer.Write((byte)0);
        foreach (var r in dataEntries)
        {
            writer.Write(r.Data);
            while (body.Position % 8 != 0) writer.Write((byte)0);
        }

        writer.Flush();
        return body.ToArray();
    }

    /// <summary>Entries in the order a resource directory lists them: named ones first, by
    /// name regardless of case, then numbered ones by ID.</summary>
    internal static IEnumerable<IGrouping<ResourceKey, T>> InDirectoryOrder<T>(IEnumerable<IGrouping<ResourceKey, T>> groups) =>
        groups.OrderBy(g => g.Key.Name is null)
            .ThenBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.Id);

    // ============================================================
    // The image itself — appending a section, and reading the section table.
    // ============================================================

    internal sealed class PeFile
    {
        private readonly byte[] image;
        private readonly int pe, optional, sections, sectionCount;

        public PeFile(byte[] image)
        {
            this.image = image;
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
                throw new CompileException("The Windows launcher isn't a Windows executable.");
            pe = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(0x3C));
            // e_lfanew must point inside the file at the "PE\0\0" signature.
            if (pe <= 0 || pe + 24 > image.Length
                || BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(pe)) != 0x00004550)
                throw new CompileException("The Windows launcher isn't a Windows executable.");
            optional = pe + 24;
            // 0x20B is the PE32+ magic; the offsets used below, such as the data directories at
            // 112, hold only for that layout.
            if (BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(optional)) != 0x20B)
                throw new CompileException("The Windows launcher isn't a 64-bit executable.");
            sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 6));
            // Section headers follow the optional header, whose size the file header gives.
            sections = optional + BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 20));
        }

        private uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(at));
        private int Section(int i) => sections + i * 40;
        /// <summary>
        /// Index 2 is the resource directory and index 4 the certificate table.
        /// </summary>
        private int DataDirectory(int index) => optional + 112 + index * 8;

        /// <summary>The file offset an RVA lands on, or an error where none does.</summary>
        internal int RvaToOffset(uint rva)
        {
            for (var i = 0; i < sectionCount; i++)
            {
                var s = Section(i);
                var address = U32(s + 12);
                // Either the virtual size or the raw size can be the larger; taking the maximum
                // covers both.
                var size = Math.Max(U32(s + 8), U32(s + 16));
                if (rva >= address && rva < address + size)
                    return (int)(rva - address + U32(s + 20));
            }
            throw new CompileException("The Windows launcher's resources point outside it.");
        }

        /// <summary>The image's resources, or none where it has no resource directory.</summary>
        public List<Resource> ReadResources()
        {
            var result = new List<Resource>();
            var root = U32(DataDirectory(2));
            if (root == 0 || U32(DataDirectory(2) + 4) == 0) return result;
            var rootOffset = RvaToOffset(root);

            // Type and name entries must be subdirectories and language entries data entries; any
            // entry of the wrong kind is skipped.
            foreach (var (type, typeAt) in Dir(rootOffset, rootOffset)
                .Where(e => (e.Low & 0x80000000) != 0))
            foreach (var (name, nameAt) in Dir(rootOffset, rootOffset + ((int)typeAt & 0x7FFFFFFF))
                .Where(e => (e.Low & 0x80000000) != 0))
            foreach (var (language, dataAt) in Dir(rootOffset, rootOffset + ((int)nameAt & 0x7FFFFFFF))
                .Where(e => (e.Low & 0x80000000) == 0))
            {
                var entry = rootOffset + (int)dataAt;
                var offset = RvaToOffset(U32(entry));
                result.Add(new Resource(type, name, language, image.AsSpan(offset, (int)U32(entry + 4)).ToArray()));
            }
            return result;
        }

        /// <summary>A directory's entries, as IDs where they are ones and names where they're
        /// strings.</summary>
        private IEnumerable<(ResourceKey Key, uint Low)> Dir(int root, int dir)
        {
            var count = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(dir + 12))
                + BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(dir + 14));
            for (var i = 0; i < count; i++)
            {
                var at = dir + 16 + i * 8;
                var key = U32(at);
                var value = U32(at + 4);
                var resourceKey = (key & 0x80000000) != 0
                    ? new ResourceKey(0, ReadName(root + ((int)key & 0x7FFFFFFF)))
                    : (ResourceKey)(int)key;
                yield return (resourceKey, value);
            }
        }

        private string ReadName(int at) =>
            Encoding.Unicode.GetString(image, at + 2, BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(at)) * 2);

        /// <summary>
        /// The image with its resource tree replaced. The resources travel appended as a new
        /// section at the image's end, and the headers are pointed at it.
        /// </summary>
        public byte[] WithResources(List<Resource> resources)
        {
            var alignment = U32(optional + 36);          // File alignment
            var sectionAlignment = U32(optional + 32);   // Section alignment
            var headerSize = U32(optional + 60);         // Where the first section's data starts
            var headerEnd = Section(sectionCount);
            // Sections with no raw data have a zero offset and don't bound the header space.
            var smallestGap = Enumerable.Range(0, sectionCount).Select(i => U32(Section(i) + 20))
                .Where(p => p != 0).DefaultIfEmpty(headerSize).Min();
            // The new 40-byte section header goes right after the last existing one and must end
            // before SizeOfHeaders and before any section's raw data, or it would overwrite them.
            if (headerEnd + 40 > Math.Min(headerSize, smallestGap))
                throw new CompileException("The Windows launcher has no room for the app's icon and details.");

            // ---- Where the new section lands ------------------------------------
            var maxAddress = 0u;
            var maxOffset = 0u;
            for (var i = 0; i < sectionCount; i++)
            {
                var s = Section(i);
                maxOffset = Math.Max(maxOffset, U32(s + 20) + U32(s + 16));
                maxAddress = Math.Max(maxAddress, U32(s + 12) + Math.Max(U32(s + 8), U32(s + 16)));
            }
            var address = AlignUp(maxAddress, sectionAlignment);
            var offset = AlignUp(maxOffset, alignment);

            var data = Serialize(resources, address);
            var size = AlignUp((uint)data.Length, alignment);
            var result = new byte[offset + size];
            // Only bytes up to the end of the last section's raw data are copied, so anything the
            // file carried after that, such as an appended signature, is left behind; hence the
            // certificate directory is cleared below.
            Array.Copy(image, result, Math.Min(image.Length, (int)maxOffset));
            data.CopyTo(result, offset);
            var header = result.AsSpan(headerEnd, 40);
            Encoding.ASCII.GetBytes(".ksrc").CopyTo(header);
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(8), (uint)data.Length);   // Its virtual size
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12), address);
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(16), size);
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(20), offset);
            BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(36), 0x40000040);          // Initialized data, readable

            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(pe + 6), (ushort)(sectionCount + 1));
            // SizeOfInitializedData grows by the new section's raw size.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(optional + 8), U32(optional + 8) + size);
            // SizeOfImage must cover the new section, rounded up to section alignment.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(optional + 56),
                AlignUp(address + (uint)data.Length, sectionAlignment));
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(optional + 64), 0);       // Checksum
            // The old resource section stays in the file but is no longer pointed at.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(DataDirectory(2)), address);
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(DataDirectory(2) + 4), (uint)data.Length);
            BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(DataDirectory(4)), 0);    // No certificate to keep
            return result;
        }
    }
}
