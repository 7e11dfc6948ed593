/*
 * Plain data holders that the rest of Moniker passes around: details read from inside a file, one
 * step of a batch, a batch's result, a recorded batch, a saved set of rules, and the settings kept
 * between starts.
 */
namespace Moniker.Core;

/// <summary>The details read from inside a picture, song or video.</summary>
public sealed class Meta
{
    public static Meta None { get; } = new();

    public DateTime? Taken { get; init; }
    public string? Make { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// For a picture these hold the photo's size, otherwise the video's; both are 0 when the file
    /// gives no properties.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? Title { get; init; }
    /// <summary>
    /// Track and Year stay 0 for pictures, because Metadata.Read fills them only for other kinds.
    /// </summary>
    public int Track { get; init; }
    public int Year { get; init; }
    /// <summary>
    /// Null for a picture, or when the file reports no length.
    /// </summary>
    public TimeSpan? Duration { get; init; }
}

/// <summary>One step of a batch: the item at Index in the list goes from From to To.</summary>
public sealed record Op(int Index, string From, string To, bool IsDir);

public sealed class RenameResult
{
    public bool Ok { get; set; }
    public int Done { get; set; }
    public int FailedIndex { get; set; } = -1;
    public string FailedPath { get; set; } = "";
    public int Code { get; set; }
    public string Reason { get; set; } = "";
    public List<string> Stranded { get; } = new();
    public bool RolledBack { get; set; }
    public double Seconds { get; set; }
}

/// <summary>One batch in the history.</summary>
public sealed class Batch
{
    public long Id { get; set; }
    /// <summary>
    /// Unix seconds; ExportCsv turns it into local time through Fmt.Local.
    /// </summary>
    public long Ts { get; set; }
    public string Folder { get; set; } = "";
    public long Files { get; set; }
    public ActionMode Mode { get; set; }
    public string Dest { get; set; } = "";
    public string Rules { get; set; } = "";
    public string Status { get; set; } = "done";
    public long UndoneTs { get; set; }
}

public sealed class Preset
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Rules { get; set; } = "[]";
    public bool BuiltIn { get; set; }
}

/// <summary>What Moniker remembers between starts.</summary>
public sealed class Settings
{
    public bool AddFiles { get; set; } = true;
    public bool AddSubfolders { get; set; }
    public bool AddFolders { get; set; }
    /// <summary>
    /// Applied at start unless --theme forced light or dark.
    /// </summary>
    public string Theme { get; set; } = "system";
    public string ExtraColumn { get; set; } = "";
    public string RegexSample { get; set; } = "";
}
