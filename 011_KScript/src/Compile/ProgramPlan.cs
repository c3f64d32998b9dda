namespace KScript.Compile;

/// <summary>The file types of .NET's single-file bundle, stored as one byte per entry.</summary>
internal enum BundleFileType : byte
{
    Unknown,
    Assembly,
    NativeBinary,
    DepsJson,
    RuntimeConfigJson,
    Symbols,
}

/// <summary>What a compiled program runs as: a script, a site it serves, or a window.</summary>
internal enum ProgramKind { Script, Site, Window }

/// <summary>
/// What goes into a compiled program: its name and version, what it is, the file it starts from
/// (relative to its own files), those files by path, and the script packages it imports.
/// </summary>
internal sealed record ProgramPlan(
    string Name,
    string? Version,
    ProgramKind Kind,
    string Main,
    IReadOnlyList<(string Path, byte[] Data)> Files,
    IReadOnlyList<string> Packages);

/// <summary>One image of an icon, as the .ico file holds it.</summary>
internal sealed record IconImage(int Width, int Height, int ColorCount, int Planes, int BitCount, byte[] Data);

/// <summary>Icon directory entries.</summary>
internal static class Icons
{
    /// <summary>An image's entry in a group icon, up to (not with) the resource id: a width or height of 256 is written as 0.</summary>
    public static byte[] DirectoryEntry(IconImage image)
    {
        var entry = new byte[12];
        entry[0] = (byte)(image.Width >= 256 ? 0 : image.Width);
        entry[1] = (byte)(image.Height >= 256 ? 0 : image.Height);
        entry[2] = (byte)image.ColorCount;
        BitConverter.GetBytes((ushort)image.Planes).CopyTo(entry, 4);
        BitConverter.GetBytes((ushort)image.BitCount).CopyTo(entry, 6);
        BitConverter.GetBytes((uint)image.Data.Length).CopyTo(entry, 8);
        return entry;
    }
}
