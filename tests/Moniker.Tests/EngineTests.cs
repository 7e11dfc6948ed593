/*
 * Drives Engine directly and checks the names it gives for each rule kind, for placement and part
 * options, for missing details, for broken rules and for the counter. Names runs items through one
 * Engine in list order and passes the number of results so far as the item's place, so rules that
 * pick by position see that place. Apply returns null when a file is skipped or fails, and the out
 * strings give the reason.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class EngineTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    /// <summary>What the rules make of each file in turn, "skip: why" or "fail: why" where they give no name.</summary>
    static List<string> Names(IReadOnlyList<FileItem> items, params Rule[] rules)
    {
        var engine = new Engine(rules);
        var names = new List<string>();
        foreach (var item in items)
        {
            // names.Count is the item's place in the list; the number a Number rule writes can
            // differ, as the counter test below shows.
            var r = engine.Apply(item, names.Count, out var skipped, out var failed);
            // A null result is reported as skip when skipped holds a reason, otherwise as fail; a
            // name is the stem and extension joined back together.
            names.Add(r is { } n ? FileItem.Join(n.stem, n.ext) : skipped.Length > 0 ? "skip: " + skipped : "fail: " + failed);
        }
        return names;
    }

    string Name(string file, params Rule[] rules) => Names([_t.Item(file)], rules)[0];

    [Fact]
    public void EachKindOfRuleGivesItsName()
    {
        // A plain Replace ignores case and replaces every match by default, so A also hits both
        // a's; Occur.Last limits it to the final match.
        Assert.Equal("x-b-x.txt", Name("a-b-a.txt", new Rule { Kind = RuleKind.Replace, Text = "A", With = "x" }));
        Assert.Equal("a-b-A.txt", Name("a-b-a.txt", new Rule { Kind = RuleKind.Replace, Text = "a", With = "A", Occur = Occur.Last }));
        // The regex also ignores case, so ^img matches IMG, and $1 carries the captured digits
        // into the new name.
        Assert.Equal("img_0042.txt", Name("IMG0042.txt", new Rule { Kind = RuleKind.Replace, Regex = true, Text = @"^img(\d+)", With = "img_$1" }));
        // FromEnd counts back from the end of the stem: position 1 in abc puts X before c.
        Assert.Equal("abXc.txt", Name("abc.txt", new Rule { Kind = RuleKind.Insert, Text = "X", Place = Place.FromEnd, Position = 1 }));
        // From counts from 1, so From 2 with Count 2 takes out b and c from abcdef.
        Assert.Equal("adef.txt", Name("abcdef.txt", new Rule { Kind = RuleKind.Remove, From = 2, Count = 2 }));
        // Before with Inclusive removes everything up to and including the separator.
        Assert.Equal("song.txt", Name("01 - song.txt", new Rule { Kind = RuleKind.Remove, Remove = RemoveMode.Before, Text = " - ", Inclusive = true }));
        Assert.Equal("a.txt", Name("a (1) [x].txt", new Rule { Kind = RuleKind.Remove, Remove = RemoveMode.Brackets }));
        // Title capitalises each word except small words such as of and the, unless the word comes
        // first.
        Assert.Equal("The Lord of the Rings.txt", Name("the LORD of the rings.txt", new Rule { Kind = RuleKind.Case, Case = CaseMode.Title }));
        Assert.Equal("The cat.txt", Name("the CAT.txt", new Rule { Kind = RuleKind.Case, Case = CaseMode.Sentence }));
        // Rule.New gives the default settings: Number adds a space and 001, and Tidy puts _ in
        // place of characters Windows forbids in names.
        Assert.Equal("a 001.txt", Name("a.txt", Rule.New(RuleKind.Number)));
        Assert.Equal("a_b_.txt", Name("a:b?.txt", Rule.New(RuleKind.Tidy)));
        // Accents drops the marks from letters, and ToDashes turns spaces into dashes.
        Assert.Equal("Creme-brulee.txt", Name("Crème brûlée.txt", new Rule { Kind = RuleKind.Tidy, Accents = true, Spaces = SpaceMode.ToDashes }));
        // Rearrange splits the stem on Text, puts the parts in the order Field gives, counting
        // from 1, and joins them with With.
        Assert.Equal("Title - Artist.txt", Name("Artist - Title.txt", new Rule { Kind = RuleKind.Rearrange, Text = " - ", With = " - ", Field = "2,1" }));
        Assert.Equal("a.jpg", Name("a.JPG", Rule.New(RuleKind.Extension)));
        Assert.Equal("a.jpeg", Name("a.JPG", new Rule { Kind = RuleKind.Extension, Ext = ExtMode.Change, Text = ".jpeg" }));
        Assert.Equal("trip - a.txt", Name("trip/a.txt", Rule.New(RuleKind.Folder)));
        // A List line maps an old name to a new one around an arrow; the line for other.txt does
        // not match, and the new name sets the extension too.
        Assert.Equal("new.md", Name("old.txt", new Rule { Kind = RuleKind.List, Text = "other.txt, x\nold.txt → new.md" }));
        // Start 7 begins the counter at 7, and {counter:2} pads it to two digits.
        Assert.Equal("trip-07.txt", Name("trip/a.txt", new Rule { Kind = RuleKind.Template, Text = "{folder}-{counter:2}", Start = 7 }));

        var dated = _t.File("d.txt");
        File.SetLastWriteTime(dated, new DateTime(2021, 5, 6, 7, 8, 9));
        // The default Date rule puts the last write time, as year-month-day and a space, before
        // the stem.
        Assert.Equal("2021-05-06 d.txt", Names([new FileItem(new FileInfo(dated))], Rule.New(RuleKind.Date))[0]);

        var photo = _t.Item("p.jpg");
        photo.Meta = new Meta { Taken = new DateTime(2020, 1, 2), Make = "Canon", Width = 4000, Height = 3000 };
        var song = _t.Item("s.mp3");
        song.Meta = new Meta { Artist = "Band", Track = 7, Title = "Song", Duration = TimeSpan.FromSeconds(185) };
        // Photo uses the date taken by default, Video adds width x height, Music pads the track to
        // Pad digits, and {duration} writes 185 seconds as 3m05s.
        Assert.Equal("2020-01-02 p.jpg", Names([photo], Rule.New(RuleKind.Photo))[0]);
        Assert.Equal("p 4000x3000.jpg", Names([photo], Rule.New(RuleKind.Video))[0]);
        Assert.Equal("07 - s.mp3", Names([song], new Rule { Kind = RuleKind.Music, Field = "track", Separator = " - ", Pad = 2 })[0]);
        Assert.Equal("Band - Song (3m05s).mp3", Names([song], new Rule { Kind = RuleKind.Template, Text = "{artist} - {title} ({duration})" })[0]);
    }

    [Fact]
    public void PlaceSeparatorAndPart()
    {
        // The separator goes between the number and the stem; Pad 1 writes the bare number.
        Rule Number(Place place, int position = 0) => new() { Kind = RuleKind.Number, Place = place, Position = position, Separator = "_", Pad = 1 };
        Assert.Equal("1_abc.txt", Name("abc.txt", Number(Place.Start)));
        Assert.Equal("abc_1.txt", Name("abc.txt", Number(Place.End)));
        // FromStart puts the separator after the number and FromEnd before it; a position past the
        // end, 9 in a three-letter stem, puts the number at the end.
        Assert.Equal("a1_bc.txt", Name("abc.txt", Number(Place.FromStart, 1)));
        Assert.Equal("ab_1c.txt", Name("abc.txt", Number(Place.FromEnd, 1)));
        Assert.Equal("abc_1.txt", Name("abc.txt", Number(Place.FromStart, 9)));
        // Whole replaces the stem, with no separator.
        Assert.Equal("1.txt", Name("abc.txt", Number(Place.Whole)));

        var upper = new Rule { Kind = RuleKind.Case, Case = CaseMode.Upper };
        // Part chooses what a rule edits: only the extension, or stem and extension together.
        Assert.Equal("abc.TXT", Name("abc.txt", new Rule { Kind = RuleKind.Case, Case = CaseMode.Upper, Part = Part.Extension }));
        Assert.Equal("ABC.TXT", Name("abc.txt", new Rule { Kind = RuleKind.Case, Case = CaseMode.Upper, Part = Part.Both }));
        // With Part.Name the dot in a.b is part of the stem; with Part.Both the last dot is the
        // one before txt, so the result has no extension.
        Assert.Equal("a_b.txt", Name("a.b.txt", new Rule { Kind = RuleKind.Replace, Text = ".", With = "_", Part = Part.Name }));
        Assert.Equal("a.b_txt", Name("a.b.txt", new Rule { Kind = RuleKind.Replace, Text = ".", With = "_", Occur = Occur.Last, Part = Part.Both }));

        // A folder's whole name is its stem, and extension rules pass it by.
        var folder = new FileItem(Directory.CreateDirectory(_t.At("my.photos")));
        Assert.Equal("MY.PHOTOS", Names([folder], upper, Rule.New(RuleKind.Extension))[0]);
    }

    [Fact]
    public void MissingDetailsSkipFallBackOrLeaveEmpty()
    {
        var photo = _t.File("p.jpg");
        File.SetLastWriteTime(photo, new DateTime(2019, 3, 4));
        var items = new[] { new FileItem(new FileInfo(photo)) };
        // By default a missing date taken skips the file; Fallback uses the last write time
        // instead.
        Assert.Equal("skip: no date taken", Names(items, Rule.New(RuleKind.Photo))[0]);
        Assert.Equal("2019-03-04 p.jpg", Names(items, new Rule { Kind = RuleKind.Photo, Missing = Missing.Fallback, Separator = " " })[0]);
        // For Music, Fallback writes the Fallback text and Empty leaves that part out together
        // with its separator.
        Assert.Equal("Unknown p.jpg", Names(items, new Rule { Kind = RuleKind.Music, Missing = Missing.Fallback, Fallback = "Unknown", Separator = " " })[0]);
        Assert.Equal("p.jpg", Names(items, new Rule { Kind = RuleKind.Music, Missing = Missing.Empty, Separator = " " })[0]);
    }

    [Fact]
    public void BrokenRulesAreReportedAndFailingFilesNamed()
    {
        // The rules are checked when the Engine is built: Errors holds a message for each broken
        // rule by its index, here the invalid pattern, the empty Rearrange separator, the unknown
        // template field and the empty date format.
        var engine = new Engine([
            new Rule { Kind = RuleKind.Replace, Regex = true, Text = "(" },
            new Rule { Kind = RuleKind.Rearrange, Text = "" },
            new Rule { Kind = RuleKind.Template, Text = "{nonsense}" },
            new Rule { Kind = RuleKind.Date, Format = "" },
            new Rule { Kind = RuleKind.Photo, On = false },
        ]);
        Assert.StartsWith("The pattern is not valid", engine.Errors[0]);
        Assert.Equal([0, 1, 2, 3], engine.Errors.Keys.Order());
        // The Photo rule that is switched off gets no error, and neither it nor the broken rules
        // add to Needs.
        Assert.Equal(Needs.None, engine.Needs);

        // Roman numerals stop at 3999: the second file fails, the first is named.
        var names = Names([_t.Item("a.txt"), _t.Item("b.txt")],
                          new Rule { Kind = RuleKind.Number, Style = NumberStyle.Roman, Start = 3999, Place = Place.Whole });
        // 3999 is written in lower case letters, and the failure for 4000 arrives through failed.
        Assert.Equal(["mmmcmxcix.txt", "fail: 4000 cannot be written as a roman numeral (1 to 3999 only)."], names);
    }

    [Fact]
    public void CounterMovesOnOnlyForRenamedFiles()
    {
        var items = new[] { _t.Item("x/a.jpg"), _t.Item("x/b.jpg"), _t.Item("x/c.jpg"), _t.Item("y/d.jpg") };
        items[1].Meta = items[2].Meta = items[3].Meta = new Meta { Make = "Nikon" };
        var number = new Rule { Kind = RuleKind.Number, Place = Place.Whole, Pad = 2 };
        var make = new Rule { Kind = RuleKind.Photo, Field = "make", Place = Place.End, Separator = " " };
        // a has no Meta, so the Photo rule skips it and no number is used up; b still gets 01.
        Assert.Equal(["skip: no camera make", "01 Nikon.jpg", "02 Nikon.jpg", "03 Nikon.jpg"], Names(items, number, make));

        number.PerFolder = true;
        // With PerFolder the count starts again for d, which is in folder y.
        Assert.Equal(["skip: no camera make", "01 Nikon.jpg", "02 Nikon.jpg", "01 Nikon.jpg"], Names(items, number, make));

        // In list order, the file's place picks its line.
        Assert.Equal(["one.jpg", "two.jpg", "c.jpg", "d.jpg"],
                     Names(items, new Rule { Kind = RuleKind.List, List = ListMode.Names, Text = "one\ntwo\n" }));
    }
}
