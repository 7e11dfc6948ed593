using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Moniker.Core;

/// <summary>One file or folder in the list, as it stood on disk when it was added, and its row.</summary>
public sealed class FileItem : INotifyPropertyChanged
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
        At(info.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        Size = info is FileInfo f ? f.Length : 0;
        Modified = info.LastWriteTime;
        Created = info.CreationTime;
        Kind = IsDir ? Kind.Folder : Kinds.GetValueOrDefault(Ext, Kind.File);
        Outcome = new Outcome { NewName = Name };
        OldPre = Name;
        Tip = Path;
    }

    /// <summary>A row's tick box was clicked.</summary>
    public static event Action? TickChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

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

    bool _ticked = true;

    /// <summary>The row's tick box; a click asks for a new preview.</summary>
    public bool Ticked
    {
        get => _ticked;
        set { if (_ticked == value) return; SetTicked(value); TickChanged?.Invoke(); }
    }

    /// <summary>Ticks or unticks without asking for a preview; the caller asks once for many rows.</summary>
    public void SetTicked(bool on) { _ticked = on; Changed(); }

    /// <summary>Hidden by the list's filter; hidden rows are not renamed.</summary>
    public bool Hidden { get; set; }
    public bool Included => Ticked && !Hidden;

    public Outcome Outcome { get; private set; }
    /// <summary>0 unchanged, 1 new name, 2 problem, 3 skipped, 4 clash settled by a number, 5 left out, 6 done.</summary>
    public int StatusKind { get; private set; }
    public string StatusText { get; private set; } = "";
    public string Tip { get; private set; }
    /// <summary>The names split in three, so the part that changes stands in Mid.</summary>
    public string OldPre { get; private set; }
    public string OldMid { get; private set; } = "";
    public string OldSuf { get; private set; } = "";
    public string NewPre { get; private set; } = "";
    public string NewMid { get; private set; } = "";
    public string NewSuf { get; private set; } = "";
    public string Extra { get; private set; } = "";

    /// <summary>
    /// Shows what the preview says of this row. Without cleanUp (a copy) the old name keeps all it
    /// has, so none of it is marked as going.
    /// </summary>
    public void Show(Outcome outcome, bool cleanUp)
    {
        Outcome = outcome;
        StatusKind = outcome.Status;
        StatusText = outcome.Text;
        var to = outcome.NewName;
        if (outcome.Status is 1 or 2 or 4 && to != Name)
        {
            var pre = 0;
            while (pre < Name.Length && pre < to.Length && Name[pre] == to[pre]) pre++;
            var suf = 0;
            while (suf < Name.Length - pre && suf < to.Length - pre && Name[^(suf + 1)] == to[^(suf + 1)]) suf++;
            (OldPre, OldMid, OldSuf) = cleanUp ? (Name[..pre], Name[pre..^suf], Name[^suf..]) : (Name, "", "");
            (NewPre, NewMid, NewSuf) = (to[..pre], to[pre..^suf], to[^suf..]);
        }
        else
        {
            (OldPre, OldMid, OldSuf) = (Name, "", "");
            (NewPre, NewMid, NewSuf) = (to, "", "");
        }
        Tip = outcome.Target.Length > 0 && outcome.Target != Path ? Path + "\n→ " + outcome.Target : Path;
        Changed();
    }

    /// <summary>The batch has been carried out: "Renamed", "Copied", "Moved".</summary>
    public void ShowDone(string text)
    {
        StatusKind = 6;
        StatusText = text;
        Changed();
    }

    public void ShowExtra(string text)
    {
        Extra = text;
        Changed();
    }

    /// <summary>The row follows its file to a new path.</summary>
    public void Moved(string newPath)
    {
        At(newPath);
        Tip = Path;
        Changed();
    }

    /// <summary>The path and the names taken from it.</summary>
    [MemberNotNull(nameof(Path), nameof(Name), nameof(Stem), nameof(Ext), nameof(Folder))]
    void At(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        (Stem, Ext) = Split(Name, IsDir);
        Folder = System.IO.Path.GetDirectoryName(path) ?? "";
    }

    /// <summary>Every binding of the row reads its value again.</summary>
    void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));

    /// <summary>"photo.jpg" is ("photo", "jpg"); a folder's whole name is its stem, as are ".profile" and "name.".</summary>
    public static (string stem, string ext) Split(string name, bool isDir)
    {
        var dot = isDir ? -1 : name.LastIndexOf('.');
        return dot <= 0 || dot == name.Length - 1 ? (name, "") : (name[..dot], name[(dot + 1)..]);
    }

    public static string Join(string stem, string ext) => ext.Length == 0 ? stem : stem + "." + ext;
}
