using System.IO;

namespace Moniker.Core;

/// <summary>One file or folder in the list, as it stood on disk when it was added.</summary>
public sealed class FileItem
{
    static readonly Dictionary<string, Kind> Kinds = new(StringComparer.OrdinalIgnoreCase);

    static FileItem()
    {
        void Add(Kind kind, string exts) { foreach (var e in exts.Split(' ')) Kinds[e] = kind; }
        Add(Kind.Picture, "jpg jpeg jpe png gif bmp tif tiff webp heic heif avif raw cr2 cr3 nef arw dng orf rw2 raf svg ico");
        Add(Kind.Music, "mp3 flac wav m4a aac ogg oga opus wma aiff aif ape alac mid midi");
        Add(Kind.Video, "mp4 m4v mov avi mkv wmv webm mpg mpeg 3gp mts m2ts ts flv");
        Add(Kind.Document, "txt md pdf doc docx odt rtf xls xlsx ods csv ppt pptx odp epub html htm xml json");
        Add(Kind.Archive, "zip rar 7z tar gz tgz bz2 xz iso cab");
    }

    public FileItem(FileSystemInfo info)
    {
        IsDir = info is DirectoryInfo;
        Path = info.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        Name = info.Name;
        (Stem, Ext) = Split(Name, IsDir);
        Folder = System.IO.Path.GetDirectoryName(Path) ?? "";
        Size = info is FileInfo f ? f.Length : 0;
        Modified = info.LastWriteTime;
        Created = info.CreationTime;
        Kind = IsDir ? Kind.Folder : Kinds.GetValueOrDefault(Ext, Kind.File);
    }

    public string Path { get; private set; }
    public string Name { get; private set; }
    public string Stem { get; private set; }
    /// <summary>The extension without its dot; a folder has none.</summary>
    public string Ext { get; private set; }
    public string Folder { get; private set; }
    public bool IsDir { get; }
    public long Size { get; }
    public DateTime Modified { get; }
    public DateTime Created { get; }
    public Kind Kind { get; }
    /// <summary>Null until the details are read.</summary>
    public Meta? Meta { get; set; }

    /// <summary>"photo.jpg" is ("photo", "jpg"); a folder's whole name is its stem, as is ".profile".</summary>
    public static (string stem, string ext) Split(string name, bool isDir)
    {
        var dot = isDir ? -1 : name.LastIndexOf('.');
        return dot <= 0 ? (name, "") : (name[..dot], name[(dot + 1)..]);
    }

    public static string Join(string stem, string ext) => ext.Length == 0 ? stem : stem + "." + ext;
}
