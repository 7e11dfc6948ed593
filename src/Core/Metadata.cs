using System.IO;

namespace Moniker.Core;

/// <summary>Reads the details inside pictures, songs and videos, with TagLibSharp.</summary>
public static class Metadata
{
    /// <summary>Whether the item is of a kind that can have the details asked for.</summary>
    public static bool Wanted(FileItem item, Needs needs) => item.Kind switch
    {
        Kind.Picture => needs.HasFlag(Needs.Photo),
        Kind.Music => needs.HasFlag(Needs.Music),
        Kind.Video => needs.HasFlag(Needs.Video),
        _ => false,
    };

    /// <summary>
    /// Reads each wanted item that has not been read yet. A file that cannot be read gets empty
    /// details, so it is not tried again.
    /// </summary>
    public static void Load(IReadOnlyList<FileItem> items, Needs needs, CancellationToken ct, Action<int, int>? progress = null)
    {
        var todo = items.Where(i => i.Meta is null && Wanted(i, needs)).ToList();
        for (var n = 0; n < todo.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            todo[n].Meta = Read(todo[n]);
            if ((n + 1) % 32 == 0 || n + 1 == todo.Count) progress?.Invoke(n + 1, todo.Count);
        }
    }

    static Meta Read(FileItem item)
    {
        try
        {
            using var file = TagLib.File.Create(item.Path);
            var tag = file.Tag;
            var p = file.Properties;
            var image = tag as TagLib.Image.ImageTag;
            var picture = item.Kind == Kind.Picture;
            return new Meta
            {
                Taken = image?.DateTime,
                Make = Text(image?.Make),
                Model = Text(image?.Model),
                Width = p is null ? 0 : picture ? p.PhotoWidth : p.VideoWidth,
                Height = p is null ? 0 : picture ? p.PhotoHeight : p.VideoHeight,
                Artist = picture ? null : Text(tag.FirstPerformer ?? tag.FirstAlbumArtist),
                Album = picture ? null : Text(tag.Album),
                Title = picture ? null : Text(tag.Title),
                Track = picture ? 0 : (int)tag.Track,
                Year = picture ? 0 : (int)tag.Year,
                Duration = p is { Duration.Ticks: > 0 } && !picture ? p.Duration : null,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TagLib.CorruptFileException
                                      or TagLib.UnsupportedFormatException or ArgumentException or NotImplementedException)
        {
            return new Meta();
        }
    }

    static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
