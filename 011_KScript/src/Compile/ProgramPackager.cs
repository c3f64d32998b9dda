namespace KScript.Compile;

using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Packs a compiled program into a copy of the kscript runtime, keeping only the libraries the program may lean on.</summary>
internal static class ProgramPackager {
    /// <summary>The runtimeconfig setting that turns a runtime into a program.</summary>
    public const string ConfigProperty = "KScript.CompiledApp";

    /// <summary>The directory the kscript source lives in inside the program.</summary>
    public const string Folder = "kscript-app";

    /// <summary>The manifest at the program's root: what to run, what it is and what kind it is.</summary>
    public const string ManifestName = "kscript-app.json";

    /// <summary>A program is its runtime's copy of .NET and its own files, in one file.</summary>
    public static SingleFileBundle Package(SingleFileBundle runtime, ProgramPlan plan, out List<string> dropped) {
        BundleEntry deps = runtime.FindType(BundleFileType.DepsJson) ?? throw new CompileException("The kscript runtime has no deps.json.");
        BundleEntry hostConfig = runtime.FindType(BundleFileType.RuntimeConfigJson) ?? throw new CompileException("The kscript runtime has no runtimeconfig.json.");
        // For example, kscript.runtimeconfig.json gives kscript.
        string entryName = hostConfig.RelativePath[..^".runtimeconfig.json".Length];
        BundleEntry entryAssembly = runtime.Find(entryName + ".dll") ?? throw new CompileException("The kscript runtime has no " + entryName + ".dll.");
        // The property name is searched for as UTF-16 bytes because .NET stores string literals in
        // an assembly's user-string heap as UTF-16.
        if (!SupportsPrograms(entryAssembly.Content()))
            throw new CompileException("This kscript runtime is from a release that can't run compiled programs. Use kscript 0.4.0 or later.");

        JsonObject deps_ = JsonNode.Parse(deps.Content())!.AsObject();
        HashSet<string> keep = KeptLibraries(deps_, entryName, plan.Packages);
        HashSet<string> drop = TrimDeps(deps_, keep, entryName);

        SingleFileBundle bundle = new() { Host = runtime.Host, MajorVersion = runtime.MajorVersion, MinorVersion = runtime.MinorVersion, Flags = runtime.Flags };
        dropped = [];
        // Entries are copied in their original order. The deps and runtimeconfig entries are
        // replaced in place, and any program files already under Folder are left out.
        foreach (BundleEntry entry in runtime.Entries)
            if (ReferenceEquals(entry, deps))
                bundle.Entries.Add(BundleEntry.FromBytes(entry.RelativePath, entry.Type, Encoding.UTF8.GetBytes(deps_.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))));
            else if (ReferenceEquals(entry, hostConfig))
                bundle.Entries.Add(BundleEntry.FromBytes(entry.RelativePath, entry.Type, MarkConfig(entry.Content())));
            else if (entry.RelativePath.StartsWith(Folder + "/", StringComparison.Ordinal))
                continue;
            else if (drop.Contains(entry.RelativePath))
                dropped.Add(entry.RelativePath);
            else
                bundle.Entries.Add(entry);

        foreach ((string path, byte[] data) in plan.Files)
            bundle.Entries.Add(BundleEntry.FromBytes(Folder + "/app/" + path, BundleFileType.Unknown, data));
        bundle.Entries.Add(BundleEntry.FromBytes(Folder + "/" + ManifestName, BundleFileType.Unknown, Manifest(plan)));
        // The id is computed only after every entry is added, because it hashes all of their paths
        // and bytes.
        bundle.BundleId = bundle.ComputeId();
        return bundle;
    }

    /// <summary>What the bundle's own main runs: a manifest, written as indented JSON.</summary>
    internal static byte[] Manifest(ProgramPlan plan) => Encoding.UTF8.GetBytes(new JsonObject {
        ["name"] = plan.Name,
        ["version"] = plan.Version,
        ["kind"] = plan.Kind.ToString().ToLowerInvariant(),
        ["main"] = "app/" + plan.Main,
        ["packages"] = new JsonArray(plan.Packages.Select(p => (JsonNode)p).ToArray()),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Whether the runtime's entry assembly knows the config property, and so can start a compiled program.</summary>
    internal static bool SupportsPrograms(byte[] assembly) => SingleFileBundle.IndexOf(assembly, Encoding.Unicode.GetBytes(ConfigProperty), 0) >= 0;

    private static byte[] MarkConfig(byte[] json) {
        JsonObject root = JsonNode.Parse(json)!.AsObject();
        JsonObject options = (root["runtimeOptions"] as JsonObject) ?? new JsonObject();
        root["runtimeOptions"] = options;
        JsonObject properties = (options["configProperties"] as JsonObject) ?? new JsonObject();
        options["configProperties"] = properties;
        // Missing runtimeOptions or configProperties objects are created, so any runtimeconfig
        // gets the property. The value is a path inside the bundle.
        properties[ConfigProperty] = Folder + "/" + ManifestName;
        return Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The libraries a program keeps: the entry assembly, what KScript.Core and the program's packages depend on, the packages that replace framework assemblies, and the runtime packs, leaving out ASP.NET Core when nothing kept needs it.</summary>
    internal static HashSet<string> KeptLibraries(JsonObject deps, string entryName, IEnumerable<string> packages) {
        // Which libraries each library depends on, with no regard for what a program actually needs.
        Dictionary<string, List<string>> closures = new(StringComparer.OrdinalIgnoreCase);
        foreach ((_, JsonNode targetValue) in deps["targets"]!.AsObject())
            foreach ((string key, JsonNode libraryValue) in targetValue.AsObject()) {
                string name = NameOf(key);
                // A library listed under several targets gets the union of their dependencies.
                // Duplicates are harmless because the walk dedups through keep.
                if (!closures.TryGetValue(name, out List<string>? refs)) closures[name] = refs = [];
                if (libraryValue["dependencies"] is JsonObject dependencies)
                    refs.AddRange(dependencies.Select(pair => pair.Key));
            }

        // The packages are built into the entry assembly, so the walk starts from it and keeps
        // the libraries it depends on (Avalonia for a window, the ASP.NET pack for a site...).
        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        Queue<string> todo = new([entryName, "KScript.Core", .. packages]);

        while (todo.Count > 0) {
            string name = todo.Dequeue();
            // A failed Add means the library was already visited. This also ends dependency
            // cycles.
            if (!keep.Add(name)) continue;
            if (closures.TryGetValue(name, out List<string>? refs))
                foreach (string child in refs) todo.Enqueue(child);
        }

        // Packages that replace framework assemblies stay, with what they depend on directly.
        foreach ((string key, JsonNode libraryValue) in deps["libraries"]!.AsObject()) {
            string name = NameOf(key);
            if (libraryValue["type"]?.GetValue<string>() != "package" || !ReplacesFramework(name)) continue;
            // Only direct dependencies are added here, not the whole closure. If the package is
            // already kept, the walk above has already queued its dependencies.
            if (!keep.Add(name) || !closures.TryGetValue(name, out List<string>? refs)) continue;
            foreach (string child in refs) keep.Add(child);
        }

        // A kscript that doesn't need ASP.NET is a LOT smaller, so the web stack goes with what used it.
        bool needsAspNet = NeedAspNet.Any(keep.Contains);
        foreach ((string key, JsonNode libraryValue) in deps["libraries"]!.AsObject()) {
            if (libraryValue["type"]?.GetValue<string>() != "runtimepack") continue; // the runtime packs are the runtime itself
            string name = NameOf(key);
            if (needsAspNet || !name.Contains("AspNetCore", StringComparison.OrdinalIgnoreCase)) keep.Add(name);
        }

        return keep;
    }

    private static bool ReplacesFramework(string name) => name.StartsWith("System.", StringComparison.Ordinal) || name.StartsWith("Microsoft.Extensions.", StringComparison.Ordinal);

    /// <summary>Removes the libraries that aren't kept from deps.json, and returns the bundle files that only those libraries used.</summary>
    internal static HashSet<string> TrimDeps(JsonObject deps, HashSet<string> keep, string entryName) {
        // Files of kept libraries go in unique and files of dropped libraries go in shared. Only
        // dropped-library files that no kept library lists are returned.
        HashSet<string> shared = new(StringComparer.OrdinalIgnoreCase), unique = new(StringComparer.OrdinalIgnoreCase);
        foreach ((_, JsonNode targetValue) in deps["targets"]!.AsObject()) {
            JsonObject target = targetValue.AsObject();
            // ToList takes a snapshot, so removing keys during the loop doesn't break the
            // enumeration.
            foreach ((string key, JsonNode libraryValue) in target.ToList()) {
                string name = NameOf(key);
                HashSet<string> files = keep.Contains(name) ? unique : shared;
                // Files are collected before the library is removed, so a dropped library's files
                // are still known.
                foreach (string file in BundlePaths(libraryValue as JsonObject)) files.Add(file);

                if (!keep.Contains(name)) {
                    target.Remove(key);
                    continue;
                }
                if (libraryValue["dependencies"] is not JsonObject dependencies) continue;
                foreach ((string child, _) in dependencies.ToList())
                    if (!keep.Contains(child)) dependencies.Remove(child);
            }
        }

        foreach ((string key, _) in deps["libraries"]!.AsObject().ToList())
            if (!keep.Contains(NameOf(key))) deps["libraries"]!.AsObject().Remove(key);

        // A file that a kept library also lists stays in the bundle.
        shared.ExceptWith(unique);
        return shared;
    }

    private static IEnumerable<string> BundlePaths(JsonObject? library) {
        if (library is null) yield break;
        // The runtime and native libraries get flattened out of their folders.
        foreach (string group in (string[])["runtime", "native"])
            if (library[group] is JsonObject files)
                foreach ((string path, _) in files) yield return Path.GetFileName(path);
        if (library["resources"] is JsonObject resources)
            foreach ((string path, JsonNode locale) in resources) {
                string? prefix = locale?["locale"]?.GetValue<string>();
                yield return prefix is null ? Path.GetFileName(path) : prefix + "/" + Path.GetFileName(path);
            }
    }

    private static string NameOf(string key) {
        int slash = key.IndexOf('/');
        return slash < 0 ? key : key[..slash]; // a library's key in deps.json is its name and its version
    }

    private static readonly string[] NeedAspNet = ["KScript.Web", "KScript.Http"];
}

/// <summary>One file in a bundle, and its bytes as they're stored.</summary>
internal sealed class BundleEntry {
    public required string RelativePath { get; set; }
    public BundleFileType Type { get; set; }
    /// <summary>How many bytes the file is once decompressed.</summary>
    public long Size { get; set; }
    /// <summary>How many bytes the file takes up in the bundle. Zero when the bundle didn't compress it.</summary>
    public long CompressedSize { get; set; }
    public byte[] Data { get; set; }

    public byte[] Content() {
        // A stored entry's Data array is returned as is, not copied, so callers share it with the
        // entry.
        if (CompressedSize == 0) return Data;
        using System.IO.Compression.DeflateStream deflate = new(new MemoryStream(Data), System.IO.Compression.CompressionMode.Decompress);
        MemoryStream output = new((int)Size);
        deflate.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// CompressedSize stays zero, so the entry is written and read uncompressed.
    /// </summary>
    public static BundleEntry FromBytes(string path, BundleFileType type, byte[] data) => new() { RelativePath = path, Type = type, Size = data.Length, Data = data };
}

/// <summary>The single-file format: a launcher, every file after it, and at the end of the file a directory of where each one is.
/// The launcher holds the directory's offset in the eight bytes just before its signature.
/// </summary>
internal sealed class SingleFileBundle {
    internal static readonly byte[] Signature = [
        0x8B, 0x12, 0x02, 0xB9, 0x6A, 0x61, 0x20, 0x38, 0x72, 0x7B, 0x93, 0x02, 0x14, 0xD7, 0xA0, 0x32,
        0x13, 0xF5, 0xB9, 0xE6, 0xEF, 0xAE, 0x33, 0x18, 0xEE, 0x3B, 0x2D, 0xCE, 0x24, 0xB3, 0x6A, 0xAE,
    ];

    /// <summary>Everything before the first file: the launcher itself.</summary>
    public byte[] Host { get; set; }
    public uint MajorVersion { get; set; } = 6; // matches the bundler's BundleHeaderVersion, and it's what a reader checks before anything else
    public uint MinorVersion { get; set; }
    public string? BundleId { get; set; }
    public ulong Flags { get; set; }
    /// <summary>In the same order they're written.</summary>
    public List<BundleEntry> Entries { get; } = [];

    public BundleEntry? Find(string relativePath) => Entries.FirstOrDefault(e => string.Equals(e.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
    public BundleEntry? FindType(BundleFileType type) => Entries.FirstOrDefault(e => e.Type == type);

    /// <summary>Where the bundle marker sits in a launcher: the eight bytes before its signature, or -1 when there's none.</summary>
    internal static int MarkerOffset(byte[] host) {
        int at = IndexOf(host, Signature, 0);
        // The signature must start at least eight bytes in, or there's no room for the marker.
        return at >= 8 ? at - 8 : -1;
    }

    internal static int IndexOf(byte[] haystack, byte[] needle, int start) {
        // The scan jumps between matches of the first byte and stops once the needle can no longer
        // fit. The needle must hold at least one byte.
        for (int at = Array.IndexOf(haystack, needle[0], start); at >= 0 && at <= haystack.Length - needle.Length; at = Array.IndexOf(haystack, needle[0], at + 1))
            if (haystack.AsSpan(at, needle.Length).SequenceEqual(needle)) return at;
        return -1;
    }

    /// <summary>Reads a single-file bundle: the marker says where its directory is, and the directory says where each file is.</summary>
    public static SingleFileBundle Read(string path) => Read(File.ReadAllBytes(path), Path.GetFileName(path));

    public static SingleFileBundle Read(byte[] file, string name) {
        int signature = MarkerOffset(file);
        long directory = signature < 0 ? 0 : BitConverter.ToInt64(file, signature);
        // The directory offset has to point inside the file. A zero or missing marker fails here
        // too.
        if (directory <= 0 || directory >= file.Length)
            throw new CompileException($"{name} isn't a single-file kscript, so it can't be used to build programs. Use a kscript from a release.");

        BinaryReader r = new(new MemoryStream(file), Encoding.UTF8);
        r.BaseStream.Position = directory;

        SingleFileBundle bundle = new() { MajorVersion = r.ReadUInt32(), MinorVersion = r.ReadUInt32() };
        if (bundle.MajorVersion != 6) // the bundler's BundleHeaderVersion; the reader is written against the 6.0 layout
            throw new CompileException($"{name} was built with a .NET version kscript compile doesn't know (bundle format {bundle.MajorVersion}).");

        int count = r.ReadInt32();
        bundle.BundleId = r.ReadString();
        // These four values are skipped because ToBytes recomputes them from where the files land.
        r.ReadInt64(); // deps.json and runtimeconfig.json offsets and sizes
        r.ReadInt64();
        r.ReadInt64();
        r.ReadInt64();

        bundle.Flags = r.ReadUInt64();
        long first = directory;

        for (int i = 0; i < count; i++) {
            // The order is offset, size, compressed size, type, path, and it must match the writes
            // in ToBytes.
            long at = r.ReadInt64(), size = r.ReadInt64(), compressed = r.ReadInt64();
            BundleFileType type = (BundleFileType)r.ReadByte();
            string relativePath = r.ReadString();
            // Data keeps the stored bytes: the compressed length when compressed, otherwise the
            // full size.
            long bytes = compressed == 0 ? size : compressed;
            bundle.Entries.Add(new BundleEntry { RelativePath = relativePath, Type = type, Size = size, CompressedSize = compressed, Data = file.AsSpan((int)at, (int)bytes).ToArray() });
            // The launcher is everything before the lowest file offset. With no entries it runs up
            // to the directory itself.
            first = Math.Min(first, at);
        }

        bundle.Host = file.AsSpan(0, (int)first).ToArray();
        // Read only gets here when a marker was found, so the offset is valid. Zeroing the marker
        // leaves Host as a launcher with no bundle, and ToBytes later writes the new directory
        // offset back into the same eight bytes.
        BitConverter.GetBytes(0L).CopyTo(bundle.Host, signature); // a zero marker is a launcher with no bundle
        return bundle;
    }

    public byte[] ToBytes() {
        byte[] host = (byte[])Host.Clone();
        int signature = MarkerOffset(host);
        if (signature < 0) throw new CompileException("The program's launcher has no bundle marker.");

        MemoryStream output = new();
        output.Write(host);

        // Every file gets written before the end directory, because that directory has to say where they are, and only writing them is how to find out.
        List<(BundleEntry Entry, long At)> placed = [];
        foreach (BundleEntry entry in Entries) {
            // Assemblies start on a 4096-byte boundary. For example, at position 5000, 5000 % 4096
            // = 904, so Pad writes 3192 zero bytes.
            if (entry.Type == BundleFileType.Assembly) Pad(output, 4096);
            placed.Add((entry, output.Position));
            output.Write(entry.Data);
        }

        // The directory starts on a 16-byte boundary.
        Pad(output, 16);
        long directory = output.Position;
        BinaryWriter w = new(output, Encoding.UTF8, true);

        w.Write(MajorVersion);
        w.Write(MinorVersion);
        w.Write(Entries.Count);
        // The header order is major, minor, count, id, deps offset and size, config offset and
        // size, then flags, which is the order Read expects.
        w.Write(BundleId ?? ComputeId());

        (long depsAt, long depsSize) = FileAt(BundleFileType.DepsJson, placed);
        (long configAt, long configSize) = FileAt(BundleFileType.RuntimeConfigJson, placed);
        w.Write(depsAt);
        w.Write(depsSize);
        w.Write(configAt);
        w.Write(configSize);
        w.Write(Flags);

        foreach ((BundleEntry entry, long at) in placed) {
            w.Write(at);
            w.Write(entry.Size);
            w.Write(entry.CompressedSize);
            w.Write((byte)entry.Type);
            w.Write(entry.RelativePath);
        }
        w.Flush();

        byte[] result = output.ToArray();
        // Host was written at position 0, so the marker sits at the same offset in the output. It
        // can only be filled in now that the directory's position is known.
        BitConverter.GetBytes(directory).CopyTo(result, signature);
        return result;
    }

    public string ComputeId() {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (BundleEntry entry in Entries) {
            hash.AppendData(Encoding.UTF8.GetBytes(entry.RelativePath));
            hash.AppendData(entry.Data);
        }
        // Only the first 10 bytes of the SHA-256 are used, giving 20 lowercase hex characters. The
        // id depends on entry order and hashes the stored bytes, compressed or not.
        return Convert.ToHexString(hash.GetHashAndReset(), 0, 10).ToLowerInvariant();
    }

    private static void Pad(Stream s, int alignment) {
        long over = s.Position % alignment;
        if (over != 0) s.Write(new byte[alignment - over]);
    }

    private static (long At, long Size) FileAt(BundleFileType type, List<(BundleEntry Entry, long At)> placed) {
        (BundleEntry Entry, long At) file = placed.FirstOrDefault(p => p.Entry.Type == type);
        return file.Entry is null ? (0, 0) : (file.At, file.Entry.Size);
    }
}

/// <summary>Raised by compile.</summary>
public sealed class CompileException(string message) : Exception(message), KScript.Runtime.IKScriptError {
    /// <summary>True when it isn't a problem in a program, but the thing you typed.</summary>
    public bool Usage { get; init; }

    public KScript.Runtime.KScriptException ToKScriptError() => new(Message, "Compile", this);
}
