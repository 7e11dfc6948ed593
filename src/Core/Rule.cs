/*
 * A Rule is a mutable bag of settings for one step of building a name, and its Kind decides which
 * settings are read. Every rule carries every property, so switching Kind keeps the other values.
 * Rules go to and from JSON through one shared set of options: Save writes a list, Load reads one
 * back, and Clone makes a copy by making that same round trip. New gives a fresh rule the defaults
 * for its kind. Summary and its helpers turn the settings into the one-line description of a rule.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Moniker.Core;

/// <summary>
/// One rule in the ordered list that builds a new name. It holds every setting; which of
/// them apply depends on its kind.
/// </summary>
public sealed class Rule
{
    public RuleKind Kind { get; set; }
    public Part Part { get; set; }
    public bool Regex { get; set; }
    public bool MatchCase { get; set; }
    public Occur Occur { get; set; }
    public Place Place { get; set; }
    public int Position { get; set; }
    public RemoveMode Remove { get; set; }
    public bool FromEnd { get; set; }
    public bool Inclusive { get; set; }
    public CaseMode Case { get; set; }
    public bool PerFolder { get; set; }
    public NumberStyle Style { get; set; }
    public Missing Missing { get; set; }
    public bool Accents { get; set; }
    public SpaceMode Spaces { get; set; }
    public ExtMode Ext { get; set; }
    public ListMode List { get; set; }
    /// <summary>
    /// A rule starts enabled. Loading JSON that has no On property leaves it at this value, so such
    /// a rule also comes back enabled.
    /// </summary>
    public bool On { get; set; } = true;

    /// <summary>
    /// Enums are written by name, and property names are matched without regard to case. An enum
    /// name that no longer exists makes deserialization throw JsonException, and Load turns that
    /// into an empty list.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The copy is made by a serialize-then-deserialize round trip with the same options. It
    /// therefore shares no reference with the source. It carries every public settable property,
    /// and Title is left out because it is computed.
    /// </summary>
    public Rule Clone() => JsonSerializer.Deserialize<Rule>(JsonSerializer.Serialize(this, Json), Json)!;

    public static string Save(IEnumerable<Rule> rules) => JsonSerializer.Serialize(rules, Json);

    public static List<Rule> Load(string json)
    {
        // JSON text that is just null gives back an empty list rather than null, and malformed
        // JSON also gives back an empty list. Either way, a bad saved list loads as no rules at
        // all.
        try { return JsonSerializer.Deserialize<List<Rule>>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Property initializers run first, and each case then overrides only what differs for its
    /// kind. For example, Music ends with Pad 2 in place of the usual 3, and Format stays
    /// "yyyy-MM-dd". Kinds that fall to the default arm get the initializer values alone.
    /// </summary>
    public static Rule New(RuleKind kind) => kind switch
    {
        RuleKind.Number    => new Rule { Kind = kind, Place = Place.End, Separator = " " },
        RuleKind.Date      => new Rule { Kind = kind, Field = "modified", Place = Place.Start, Separator = " " },
        RuleKind.Photo     => new Rule { Kind = kind, Field = "taken", Place = Place.Start, Separator = " " },
        RuleKind.Music     => new Rule { Kind = kind, Field = "artist", Place = Place.Start, Separator = " - ", Pad = 2 },
        RuleKind.Video     => new Rule { Kind = kind, Field = "resolution", Place = Place.End, Separator = " " },
        RuleKind.Folder    => new Rule { Kind = kind, Place = Place.Start, Separator = " - ", Missing = Missing.Empty },
        RuleKind.Tidy      => new Rule { Kind = kind, With = "_" },
        RuleKind.Rearrange => new Rule { Kind = kind, Text = " - ", With = " - ", Field = "2,1" },
        RuleKind.Extension => new Rule { Kind = kind, Ext = ExtMode.Lower, Part = Part.Extension },
        RuleKind.Template  => new Rule { Kind = kind, Text = "{name}" },
        _                  => new Rule { Kind = kind },
    };

    /// <summary>
    /// First throws InvalidOperationException for a Kind that has no entry in Titles. JsonIgnore
    /// keeps this computed text out of saved rules.
    /// </summary>
    [JsonIgnore]
    public string Title => Titles.First(t => t.Kind == Kind).Title;

    /// <summary>
    /// Title takes the first entry whose Kind matches, so each kind needs an entry here.
    /// </summary>
    public static readonly (RuleKind Kind, string Title)[] Titles =
    {
        (RuleKind.Replace,    "Replace text"),
        (RuleKind.Insert,     "Insert text"),
        (RuleKind.Remove,     "Remove"),
        (RuleKind.Case,       "Change case"),
        (RuleKind.Number,     "Numbering"),
        (RuleKind.Date,       "Date and time"),
        (RuleKind.Photo,      "Photo details"),
        (RuleKind.Music,      "Music details"),
        (RuleKind.Video,      "Video details"),
        (RuleKind.Folder,     "Folder name"),
        (RuleKind.Tidy,       "Tidy up"),
        (RuleKind.Rearrange,  "Rearrange"),
        (RuleKind.Extension,  "Extension"),
        (RuleKind.List,       "From a list"),
        (RuleKind.Template,   "Template"),
    };

    // ----- the defaults a rule is shown with ------------------------------

    public string Text { get; set; } = "";
    public string With { get; set; } = "";
    public string Separator { get; set; } = "";
    public int From { get; set; } = 1;
    public int Count { get; set; } = 1;
    public string SmallWords { get; set; } = Rule.DefaultSmallWords;

    public const string DefaultSmallWords = "a an and as at but by for in nor of on or the to up via vs";
    public int Start { get; set; } = 1;
    public int Step { get; set; } = 1;
    public int Pad { get; set; } = 3;
    public string Field { get; set; } = "";
    public string Format { get; set; } = "yyyy-MM-dd";
    public int Level { get; set; } = 1;
    public string Fallback { get; set; } = "";
    public bool Illegal { get; set; } = true;

    // ----- what the summary line says --------------------------------------

    private static string Q(string s) => "\"" + s + "\"";

    /// <summary>
    /// Only FromStart and FromEnd include Position, so Position 3 with FromEnd reads "3 from the
    /// end". Any Place not listed here reads "as the whole name".
    /// </summary>
    private string Where => Place switch
    {
        Place.Start     => "at the start",
        Place.End       => "at the end",
        Place.FromStart => $"{Position} from the start",
        Place.FromEnd   => $"{Position} from the end",
        _               => "as the whole name",
    };

    /// <summary>
    /// The Kind switch is finished first, and the part suffix is then added to every kind except
    /// Extension and List. Take a Replace rule with Text "a", With "b", Occur First, MatchCase on
    /// and Part Extension: it reads "a" → "b", first only, match case  ·  extension. Numbering
    /// shows the first two numbers, with the second worked out as a long, so a Start near
    /// int.MaxValue plus Step does not overflow. A null from Engine.Number is shown as "?".
    /// </summary>
    public string Summary() => Kind switch
    {
        RuleKind.Replace =>
            Text.Length == 0 ? "Nothing to find yet" :
            (Regex ? "Pattern " : "") + Q(Text) + " → " + Q(With) +
            (Occur == Occur.All ? "" : Occur == Occur.First ? ", first only" : ", last only") +
            (MatchCase ? ", match case" : ""),

        RuleKind.Insert => Text.Length == 0 ? "Nothing to insert yet" : Q(Text) + " " + Where,

        RuleKind.Remove => Remove switch
        {
            RemoveMode.Range  => $"{Fmt.Count(Count, "character", "characters")} from position {From}" +
                                 (FromEnd ? " counted from the end" : ""),
            RemoveMode.Before => "Everything before " + Q(Text),
            RemoveMode.After  => "Everything after " + Q(Text),
            RemoveMode.Digits => "Digits",
            RemoveMode.Brackets => "Brackets and what is in them",
            RemoveMode.RepeatedSpaces => "Repeated spaces",
            _ => "Spaces at the start and end",
        },

        RuleKind.Case => Case switch
        {
            CaseMode.Lower    => "lower case",
            CaseMode.Upper    => "UPPER CASE",
            CaseMode.Title    => "Title Case",
            _                 => "Sentence case",
        },

        RuleKind.Number =>
            $"{Engine.Number(Start, Style, Pad) ?? "?"}, {Engine.Number((long)Start + Step, Style, Pad) ?? "?"}, … {Where}" +
            (PerFolder ? ", restarting in each folder" : ""),

        RuleKind.Date => $"{(Field == "created" ? "Created" : "Modified")} date as {Format} {Where}",

        RuleKind.Photo => (Field switch { "make" => "Camera make", "model" => "Camera model", "dimensions" => "Dimensions", _ => "Date taken as " + Format }) + " " + Where,

        RuleKind.Music => (Field switch { "album" => "Album", "title" => "Title", "track" => "Track number", "year" => "Year", _ => "Artist" }) + " " + Where,

        RuleKind.Video => (Field == "duration" ? "Duration" : "Resolution") + " " + Where,

        RuleKind.Folder => (Level >= 2 ? "The folder above the file's folder" : "The file's folder") + " " + Where,

        RuleKind.Tidy =>
            Sentence(string.Join(", ", new[]
            {
                Illegal ? "characters Windows does not allow" : "",
                Accents ? "accents to plain letters" : "",
                Spaces switch { SpaceMode.ToDashes => "spaces to dashes", SpaceMode.ToUnderscores => "spaces to underscores",
                                SpaceMode.DashesToSpaces => "dashes to spaces", SpaceMode.UnderscoresToSpaces => "underscores to spaces", _ => "" },
            }.Where(x => x.Length > 0))),

        RuleKind.Rearrange => "Split on " + Q(Text) + ", keep parts " + Field,

        RuleKind.Extension => Ext switch
        {
            ExtMode.Change => "Change to ." + Text.TrimStart('.'),
            ExtMode.Lower  => "To lower case (.JPG → .jpg)",
            ExtMode.Upper  => "To UPPER CASE (.jpg → .JPG)",
            _              => "Add ." + Text.TrimStart('.') + " where there is none",
        },

        RuleKind.List =>
            List == ListMode.Pairs
                ? "Old name → new name, " + Fmt.Count(Lines(Text).Count(l => l.Trim().Length > 0), "line", "lines")
                : "New names in order, " + Fmt.Count(Lines(Text).Count(l => l.Trim().Length > 0), "line", "lines"),

        _ => Text,
    } + (Kind is not (RuleKind.Extension or RuleKind.List) && Part != Part.Name
        ? (Part == Part.Extension ? "  ·  extension" : "  ·  name and extension")
        : "");

    /// <summary>
    /// Tidy joins only its non-empty parts before calling this. With Illegal and Accents on and no
    /// space change, the result is "Characters Windows does not allow, accents to plain letters".
    /// With nothing chosen it is "Nothing chosen yet".
    /// </summary>
    private static string Sentence(string s) => s.Length == 0 ? "Nothing chosen yet" : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// CRLF is replaced before a lone CR, so each line break counts once. Replacing CR first would
    /// turn CRLF into two breaks and add an empty line. "a\r\nb\rc" gives a, b, c. A trailing break
    /// leaves a final empty entry, which the List summary skips because it counts only non-blank
    /// lines.
    /// </summary>
    public static string[] Lines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}
