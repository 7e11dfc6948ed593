/*
 * Writes real tags into a small picture and a short song with TagLib, then checks that
 * Metadata.Wanted picks the files a kind of detail applies to and that Metadata.Load reads the
 * values back. A file that cannot be read and a file no flag wants are checked too. The last step
 * shows a preview reading these details itself and naming files with a Template.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class MetadataTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    /// <summary>A 32 x 16 baseline JPEG with no metadata: start, frame header, scan header, end.</summary>
    static byte[] Jpeg() =>
    [
        0xFF, 0xD8,
        0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x10, 0x00, 0x20, 0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01,
        0xFF, 0xDA, 0x00, 0x0C, 0x03, 0x01, 0x00, 0x02, 0x11, 0x03, 0x11, 0x00, 0x3F, 0x00,
        0x00, 0x00, 0x00, 0x00,
        0xFF, 0xD9,
    ];

    /// <summary>About a second of MPEG-1 layer III frames at 128 kbit/s, all silence.</summary>
    static byte[] Mp3() => Enumerable.Range(0, 40).SelectMany(_ => new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.Concat(new byte[413])).ToArray();

    [Fact]
    public void DetailsAreReadFromAPictureAndASong()
    {
        var photo = _t.At("photo.jpg");
        File.WriteAllBytes(photo, Jpeg());
        using (var f = (TagLib.Image.File)TagLib.File.Create(photo))
        {
            // GetTag with true creates the TIFF tag when the file has none, so the date, make and
            // model have somewhere to go.
            f.GetTag(TagLib.TagTypes.TiffIFD, true);
            f.ImageTag.DateTime = new DateTime(2022, 8, 9, 10, 11, 12);
            f.ImageTag.Make = "Canon";
            f.ImageTag.Model = "EOS";
            f.Save();
        }
        var song = _t.At("song.mp3");
        File.WriteAllBytes(song, Mp3());
        using (var f = TagLib.File.Create(song))
        {
            // The ID3v2 tag is created the same way before the song's fields are set.
            f.GetTag(TagLib.TagTypes.Id3v2, true);
            f.Tag.Performers = ["Band"];
            f.Tag.Album = "Album";
            f.Tag.Title = "Song";
            f.Tag.Track = 3;
            f.Tag.Year = 1999;
            f.Save();
        }
        var broken = _t.File("broken.jpg", "not a picture");
        var items = new[] { photo, song, broken, _t.File("notes.txt") }.Select(p => new FileItem(new FileInfo(p))).ToList();

        // broken.jpg counts as wanted for Photo even though its content is text.
        Assert.Equal([true, false, true, false], items.Select(i => Metadata.Wanted(i, Needs.Photo)));
        Metadata.Load(items, Needs.Photo | Needs.Music, CancellationToken.None);

        var p = items[0].Meta!;
        Assert.Equal((new DateTime(2022, 8, 9, 10, 11, 12), "Canon", "EOS", 32, 16), (p.Taken, p.Make, p.Model, p.Width, p.Height));
        var s = items[1].Meta!;
        Assert.Equal(("Band", "Album", "Song", 3, 1999), (s.Artist, s.Album, s.Title, s.Track, s.Year));
        Assert.InRange(s.Duration!.Value.TotalSeconds, 0.9, 1.2);
        // The broken picture gets a Meta with no date and zero width rather than an error, and the
        // text file, which neither flag wants, is left without Meta.
        Assert.Equal((null, 0), (items[2].Meta!.Taken, items[2].Meta!.Width));
        Assert.Null(items[3].Meta);

        // The preview reads what the rules need and names the files by it.
        items = [new FileItem(new FileInfo(photo)), new FileItem(new FileInfo(song))];
        // With Missing.Empty each fields a file lacks drops out: the photo has no artist or track
        // and the song no date or camera; {camera} joins make and model with a space, and {track}
        // writes 3 as 03.
        var plan = Temp.Preview(items, new PlanOptions(), new Rule { Kind = RuleKind.Template, Text = "{taken:yyyy}{camera}{artist}{track}", Missing = Missing.Empty });
        Assert.Equal(["2022Canon EOS.jpg", "Band03.mp3"], plan.Outcomes.Select(o => o.NewName));
    }
}
