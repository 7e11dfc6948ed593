using System.Collections.Concurrent;
using System.IO;

namespace Moniker.Core;

/// <summary>
/// File operations that answer with a Windows error number instead of throwing: 0 when done.
/// None of them ever replaces a file or folder that is already there.
/// </summary>
public static class Native
{
    public static int Copy(string from, string to)
    {
        if (Exists(to)) return 183;
        return Try(() => File.Copy(from, to, false));
    }

    /// <summary>
    /// Moves a file or folder. With ignoreReadOnly a read-only file is cleared for the move and
    /// marked read-only again where it lands.
    /// </summary>
    public static int Move(string from, string to, bool ignoreReadOnly = false)
    {
        // A change of case alone is one name to Windows, which is no clash.
        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && Exists(to)) return 183;
        if (Directory.Exists(from)) return Try(() => Directory.Move(from, to));
        if (!File.Exists(from)) return Directory.Exists(Path.GetDirectoryName(from)) ? 2 : 3;
        var attributes = ignoreReadOnly ? File.GetAttributes(from) : FileAttributes.Normal;
        var readOnly = attributes.HasFlag(FileAttributes.ReadOnly);
        return Try(() =>
        {
            if (readOnly) File.SetAttributes(from, attributes & ~FileAttributes.ReadOnly);
            try { File.Move(from, to, false); }
            catch when (readOnly) { File.SetAttributes(from, attributes); throw; }
            if (readOnly) File.SetAttributes(to, attributes);
        });
    }

    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public static bool Exists(string path, bool isDir) => isDir ? Directory.Exists(path) : File.Exists(path);

    public static string Explain(int code) => code switch
    {
        0 => "done",
        2 => "the file is not there any more",
        3 => "the folder is not there any more",
        5 => "Windows refused access to it",
        32 => "another program is using it",
        112 => "the disk is full",
        183 => "a file or folder with that name already exists",
        206 => "the name or the path is too long",
        _ => $"Windows could not do it (error {code})",
    };

    static int Try(Action act)
    {
        try { act(); return 0; }
        catch (Exception e) { return Code(e); }
    }

    static int Code(Exception e) => e switch
    {
        FileNotFoundException => 2,
        DirectoryNotFoundException => 3,
        PathTooLongException => 206,
        UnauthorizedAccessException => 5,
        // On Windows an IOException carries the error number in its HResult.
        IOException when (e.HResult & 0xFFFF0000) == 0x80070000 => e.HResult & 0xFFFF,
        _ => 1,
    };
}

/// <summary>What each folder holds, read once while a plan is worked out.</summary>
public static class Folders
{
    static readonly ConcurrentDictionary<string, HashSet<string>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The names in a folder, compared without case; empty when the folder does not exist.</summary>
    public static HashSet<string> Names(string folder) => Cache.GetOrAdd(folder, f =>
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(f))
                foreach (var p in Directory.EnumerateFileSystemEntries(f)) names.Add(Path.GetFileName(p));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return names;
    });

    /// <summary>The disk has changed: read every folder afresh next time.</summary>
    public static void Forget() => Cache.Clear();
}
