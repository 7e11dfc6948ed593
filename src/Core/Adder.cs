using System.IO;

namespace Moniker.Core;

/// <summary>Turns added and dropped paths into rows.</summary>
public static class Adder
{
    static readonly EnumerationOptions Options = new() { IgnoreInaccessible = true };

    /// <summary>
    /// A file is added as it is. From a folder: with Files the files in it, with Subfolders the
    /// files in all its subfolders too, with Folders the folder itself (and with Subfolders its
    /// subfolders). Links and junctions are not followed. found gets the count so far.
    /// </summary>
    public static List<FileItem> Collect(IReadOnlyList<string> paths, AddWhat what, CancellationToken ct, Action<int> found)
    {
        var items = new List<FileItem>();
        void Add(FileSystemInfo info)
        {
            items.Add(new FileItem(info));
            if (items.Count % 256 == 0) found(items.Count);
        }

        void Walk(DirectoryInfo dir, bool top)
        {
            ct.ThrowIfCancellationRequested();
            if (what.HasFlag(AddWhat.Folders) && (top || what.HasFlag(AddWhat.Subfolders))) Add(dir);
            if (what.HasFlag(top ? AddWhat.Files : AddWhat.Subfolders))
                foreach (var file in dir.EnumerateFiles("*", Options)) Add(file);
            if (what.HasFlag(AddWhat.Subfolders))
                foreach (var sub in dir.EnumerateDirectories("*", Options))
                    if (sub.LinkTarget is null) Walk(sub, false);
        }

        foreach (var path in paths)
        {
            if (File.Exists(path)) Add(new FileInfo(path));
            else if (Directory.Exists(path)) Walk(new DirectoryInfo(path), true);
        }
        found(items.Count);
        return items;
    }
}

/// <summary>Orders text as a person would: "img2" before "img10".</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (x is null || y is null) return x is null ? (y is null ? 0 : -1) : 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                // Numbers compare by value: without their leading zeros, the longer one is larger.
                var a = x.AsSpan(si, i - si).TrimStart('0');
                var b = y.AsSpan(sj, j - sj).TrimStart('0');
                var c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : a.SequenceCompareTo(b);
                if (c != 0) return c;
            }
            else
            {
                var c = string.Compare(x, i, y, j, 1, StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++; j++;
            }
        }
        var rest = (x.Length - i).CompareTo(y.Length - j);
        return rest != 0 ? rest : string.CompareOrdinal(x, y);
    }
}
