using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Moniker.Core;

/// <summary>
/// Turns files into new names, one rule at a time, in the order they are written.
/// </summary>
public sealed class Engine
{
    /// <summary>How long the whole set of rules may spend on one name.</summary>
    internal static readonly TimeSpan PatternLimit = TimeSpan.FromMilliseconds(300);

    /// <summary>Brackets and the spaces immediately before them, for Clean up.</summary>
    private static readonly Regex BracketPattern = new(@"\s*(\([^()]*\)|\[[^\[\]]*\]|\{[^{}]*\})",
                                                      RegexOptions.CultureInvariant);

    /// <summary>Two or more spaces in a row, for Clean up.</summary>
    private static readonly Regex SpacesPattern = new(@" {2,}", RegexOptions.CultureInvariant);

    /// <summary>The characters Windows names cannot have.</summary>
    public static readonly char[] IllegalChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    /// <summary>Every piece a template may use, in the words it is written in.</summary>
    private static readonly HashSet<string> Tokens = new()
    {
        "name", "ext", "counter", "created", "modified", "taken",
        "make", "model", "camera", "width", "height", "dimensions",
        "artist", "album", "title", "track", "year", "duration", "resolution",
        "folder", "folder2"
    };

    private readonly List<Ready> _rules = new();
    /// <summary>
    /// Counters are keyed by rule index and, for per-folder numbering, the folder in upper case, or
    /// "" when one count runs across every folder. Each value is how many renamed files that
    /// counter has already numbered.
    /// </summary>
    private readonly Dictionary<(int, string), long> _counts = new();
    /// <summary>
    /// The counter keys touched while naming the current file; they are counted only once the file
    /// comes through every rule.
    /// </summary>
    private readonly HashSet<(int, string)> _used = new();

    /// <summary>An error to show for each rule that did not compile, keyed by rule index.</summary>
    public Dictionary<int, string> Errors { get; } = new();

    /// <summary>What the rules need read from each file, to know before anything is read.</summary>
    public Needs Needs { get; private set; }

    public Engine(IReadOnlyList<Rule> rules)
    {
        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            if (!rule.On)
            {
                // A null keeps _rules in step with the rule list, so an index in Errors, in _rules
                // and in a counter key always names the same rule.
                _rules.Add(null);
                continue;
            }

            try
            {
                _rules.Add(Prepare(rule));
                // Only rules that compiled add to what is read from the files; a rule that is off
                // or broken asks for nothing.
                Needs |= NeedsOf(rule);
            }
            catch (Failed ex)
            {
                _rules.Add(null);
                Errors[i] = ex.Message;
            }
            catch (ArgumentException ex)
            {
                _rules.Add(null);
                // A bad regex is reported with its own message, headed so the person can tell that
                // it is the pattern at fault.
                Errors[i] = rule.Regex ? "The pattern is not valid: " + ex.Message : ex.Message;
            }
            catch (FormatException ex)
            {
                _rules.Add(null);
                Errors[i] = ex.Message;
            }
        }
    }

    /// <summary>What one rule needs read from a file to work at all.</summary>
    public static Needs NeedsOf(Rule r) => r.Kind switch
    {
        RuleKind.Photo => Needs.Photo,
        RuleKind.Music => Needs.Music,
        RuleKind.Video => Needs.Video,

        // A template is read as a whole, so what it asks of the files is what its pieces
        // ask of them between them. A piece Moniker would not recognise is reported when
        // the rules are checked, not here.
        RuleKind.Template => TemplateNeeds(r.Text),

        _ => Needs.None
    };

    /// <summary>
    /// What a template asks to be read from the files. Each piece can reach into its own
    /// kind of file, so something a picture has and a song has must be read for each.
    /// </summary>
    private static Needs TemplateNeeds(string template)
    {
        var n = Needs.None;
        // Plain-text entries have an empty token, which matches no case and adds nothing.
        foreach (var (literal, token, _) in ParseTemplate(template))
        {
            switch (Canon(token))
            {
                case "taken":
                case "model":
                case "make":
                case "camera":
                    n |= Needs.Photo;
                    break;
                case "width":
                case "height":
                case "dimensions":
                    // Width and height may come from a picture or a video, so both kinds are read.
                    n |= Needs.Photo | Needs.Video;
                    break;
                case "album":
                case "title":
                case "track":
                case "year":
                case "artist":
                    n |= Needs.Music;
                    break;
                case "duration":
                    n |= Needs.Music | Needs.Video;
                    break;
                case "resolution":
                    n |= Needs.Video;
                    break;
            }
        }
        return n;
    }

    /// <summary>Compiles a rule's pattern and any table it carries. Throws <see cref="Failed"/> with a message for the person using Moniker.</summary>
    private static Ready Prepare(Rule r)
    {
        var ready = new Ready { Rule = r };
        switch (r.Kind)
        {
            case RuleKind.Replace:
                if (r.Regex && r.Text.Length > 0)
                    ready.Pattern = new Regex(r.Text, RegexOptions.CultureInvariant |
                                                      (r.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase),
                                              PatternLimit);
                break;

            case RuleKind.Case:
                ready.Small = new HashSet<string>(r.SmallWords.Split(new[] { ' ', ',', ';', '\n', '\r', '\t' },
                                                                     StringSplitOptions.RemoveEmptyEntries),
                                                  StringComparer.OrdinalIgnoreCase);
                break;

            case RuleKind.Date:
            case RuleKind.Photo:
                // A format that means nothing to .NET would be printed into every name as-is.
                CheckFormat(r.Format);
                break;

            case RuleKind.Tidy:
                // Control characters are replaced as well as the listed ones, so the replacement
                // may hold neither.
                if (r.Illegal && r.With.IndexOfAny(IllegalChars) >= 0 || r.Illegal && r.With.Any(char.IsControl))
                    throw new Failed("The replacement is itself a character Windows does not allow.");
                break;

            case RuleKind.Rearrange:
                if (r.Text.Length == 0) throw new Failed("Type the separator to split the name on.");
                ready.Order = r.Field.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => int.TryParse(p, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                                                      out var n) && n != 0
                                ? n
                                : throw new Failed($"\"{p}\" is not a part number. Write the parts to keep in their new order, for example 2,1,3."))
                            .ToArray();
                if (ready.Order.Length == 0) throw new Failed("Write the parts to keep in their new order, for example 2,1,3.");
                break;

            case RuleKind.Extension:
                if ((r.Ext is ExtMode.Change or ExtMode.AddIfMissing) && r.Text.Trim().TrimStart('.').Length == 0)
                    throw new Failed("Type the extension to use.");
                break;

            case RuleKind.List:
                if (r.List == ListMode.Pairs)
                    ready.Pairs = ParsePairs(r.Text);
                else
                    ready.Names = Rule.Lines(r.Text).Select(l => l.Trim()).ToArray();
                break;

            case RuleKind.Template:
                ready.Template = ParseTemplate(r.Text);
                foreach (var (_, token, arg) in ready.Template)
                {
                    if (token.Length == 0) continue;
                    var name = Canon(token);
                    if (!Tokens.Contains(name))
                        throw new Failed($"{{{token}}} is not a piece Moniker knows.");

                    // This reads as (name is "taken", "created" or "modified") and arg is not
                    // empty; a date piece with no colon uses the rule's own format.
                    if (name is "taken" or "created" or "modified" && arg.Length > 0) CheckFormat(arg);
                    // The same grouping: only a counter or track with a colon needs the digit
                    // count to parse.
                    if (name is "counter" or "track" && arg.Length > 0 && !int.TryParse(arg, out _))
                        throw new Failed($"{{{token}:{arg}}}: the part after the colon is how many digits to pad to, for example {{{token}:3}}.");
                }
                break;
        }
        return ready;
    }

    private static void CheckFormat(string format)
    {
        if (format.Length == 0) throw new Failed("Type a date format, for example yyyy-MM-dd.");
        // A sample date with every field different is formatted, only to see whether .NET throws;
        // what it prints is not used.
        try { FormatDate(new DateTime(2001, 2, 3, 4, 5, 6), format); }
        catch (FormatException) { throw new Failed($"\"{format}\" is not a date format Moniker understands. Example: yyyy-MM-dd HH.mm.ss"); }
    }

    /// <summary>
    /// Writes a date.
    ///
    /// .NET prints one of its own styles when the format is a single letter, so a single
    /// letter is given a "%" first and read as it would be inside a longer format: "%M"
    /// meaning the month. Anything with more than one letter in it is told as it is.
    /// </summary>
    public static string FormatDate(DateTime t, string format) =>
        t.ToString(format.Length == 1 ? "%" + format : format, CultureInfo.InvariantCulture);

    /// <summary>
    /// The old names against the new, one pair a line, with a tab, an arrow, a bar, a comma
    /// or a semicolon between them. A comma pair may be quoted, as Excel writes a cell that
    /// needs one, so a new name may itself hold a comma.
    /// </summary>
    public static Dictionary<string, string> ParsePairs(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in Rule.Lines(text))
        {
            if (raw.Trim().Length == 0) continue;
            string[] p = null;
            // Separators are tried in this order, not by where they fall in the line, so a line
            // holding both a tab and a "|" is split on the tab. The first one found splits the
            // line once, so the new name may hold the same separator again.
            foreach (var sep in new[] { "\t", "→", "->", "=>", "|" })
            {
                var i = raw.IndexOf(sep, StringComparison.Ordinal);
                if (i >= 0) { p = new[] { raw[..i], raw[(i + sep.Length)..] }; break; }
            }
            // A comma or semicolon is used only when none of the separators above is in the line.
            p ??= Csv(raw);
            if (p.Length < 2) continue;
            var (a, b) = (p[0].Trim(), p[1].Trim());
            // Keys ignore case, and a later line with the same old name replaces an earlier one. A
            // line missing either side is dropped.
            if (a.Length > 0 && b.Length > 0) d[a] = b;
        }
        return d;
    }

    private static string[] Csv(string line)
    {
        // The whole line uses commas if it has any, else semicolons. So a semicolon pair whose
        // text holds a comma is split on the comma.
        var sep = line.Contains(',') ? ',' : ';';
        var parts = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // Inside quotes, "" is one literal quote; for example "a, ""b""",c gives a, "b"
                // and c.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>A template's piece, however it was written, in the one word it is known by.</summary>
    private static string Canon(string token)
    {
        // Everything but letters and digits is dropped and the rest lowered, so "Date Taken" and
        // "date_taken" both become "datetaken" and then "taken". A word with no alias passes
        // through unchanged, to be checked against Tokens.
        var t = new string(token.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return t switch
        {
            "datetaken" or "takendate" or "phototaken" => "taken",
            "date" or "datemodified" or "modifieddate" => "modified",
            "datecreated" or "createddate" => "created",
            "extension" => "ext",
            "filename" => "name",
            "sequence" or "number" or "n" or "seq" => "counter",
            "foldername" or "parentfolder" or "parent" => "folder",
            "grandparent" or "folderabove" or "parent2" => "folder2",
            "cameramake" => "make",
            "cameramodel" => "model",
            "dimension" or "size" => "dimensions",
            "tracknumber" or "trackno" => "track",
            "length" => "duration",
            _ => t
        };
    }

    /// <summary>
    /// Splits a template into its plain text and its {pieces}, each piece with what follows
    /// its colon. "{{" and "}}" stand for a brace itself; a brace never closed is kept as text.
    /// </summary>
    public static List<(string literal, string token, string arg)> ParseTemplate(string template)
    {
        var parts = new List<(string literal, string token, string arg)>();
        var text = new StringBuilder();
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{') { text.Append('{'); i++; }
            else if (c == '}' && i + 1 < template.Length && template[i + 1] == '}') { text.Append('}'); i++; }
            else if (c == '{')
            {
                // The first closing brace ends the piece, so a "{" inside one becomes part of its
                // name.
                var end = template.IndexOf('}', i);
                if (end < 0) { text.Append(template, i, template.Length - i); break; }
                var inner = template[(i + 1)..end];
                var colon = inner.IndexOf(':');
                // Plain text gathered so far goes out as its own entry before the piece, keeping
                // the entries in written order.
                if (text.Length > 0) { parts.Add((text.ToString(), "", "")); text.Clear(); }
                // The piece's name is trimmed but its argument is kept as written; "{ counter:3}"
                // gives ("", "counter", "3"). A plain-text entry always has an empty token, which
                // is how later code tells the two apart.
                parts.Add(("", (colon < 0 ? inner : inner[..colon]).Trim(), colon >= 0 ? inner[(colon + 1)..] : ""));
                i = end;
            }
            else text.Append(c);
        }
        if (text.Length > 0) parts.Add((text.ToString(), "", ""));
        return parts;
    }

    /// <summary>
    /// The new name and extension for one file, or null when the file is skipped or a rule
    /// fails on it, with the reason in <paramref name="skipped"/> or <paramref name="failed"/>.
    /// </summary>
    public (string stem, string ext)? Apply(FileItem item, int order, out string skipped, out string failed)
    {
        skipped = failed = "";
        var (stem, ext) = FileItem.Split(item.Name, item.IsDir);
        // A file that is skipped or fails part-way leaves its keys here, so they are cleared
        // before each file rather than after.
        _used.Clear();
        try
        {
            for (var i = 0; i < _rules.Count; i++)
            {
                var ready = _rules[i];
                if (ready == null) continue;
                var rule = ready.Rule;
                switch (rule.Kind)
                {
                    case RuleKind.Extension:
                        // A folder has no extension to change, so extension rules pass it by.
                        if (!item.IsDir) ext = Extension(rule, ext);
                        continue;
                    case RuleKind.List:
                        FromList(ready, item, order, ref stem, ref ext);
                        continue;
                }

                // A folder's whole name is treated as its stem, whatever part the rule was set to
                // work on.
                var part = item.IsDir ? Part.Name : rule.Part;
                if (part == Part.Name) stem = Transform(ready, i, stem, item, order);
                else if (part == Part.Extension) ext = Transform(ready, i, ext, item, order);
                else (stem, ext) = FileItem.Split(Transform(ready, i, FileItem.Join(stem, ext), item, order), false);
            }
        }
        catch (SkipFile ex)
        {
            skipped = ex.Message;
            return null;
        }
        catch (Failed ex)
        {
            failed = ex.Message;
            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            failed = "The pattern took too long on this name.";
            return null;
        }

        // Counters only move on for a file that was actually renamed.
        foreach (var key in _used) _counts[key] = _counts.GetValueOrDefault(key) + 1;
        return (stem, ext);
    }

    /// <summary>
    /// What one template makes of one file, or null when the file would be skipped.
    /// Throws <see cref="FormatException"/> when the template itself is not valid.
    /// </summary>
    public static string Evaluate(string template, FileItem item, Missing missing, string fallback, out string skipped)
    {
        skipped = "";
        var engine = new Engine(new[]
        {
            new Rule { Kind = RuleKind.Template, Text = template, Missing = missing, Fallback = fallback }
        });
        // The engine was built from one rule, so its only possible error is keyed 0; any error
        // means the template did not compile.
        if (engine.Errors.Count > 0) throw new FormatException(engine.Errors[0]);
        try
        {
            // A template ignores the text it is given and builds the whole result from its pieces,
            // so an empty string goes in; index 0 matches the single rule's counter key.
            return engine.Transform(engine._rules[0], 0, "", item, 0);
        }
        catch (SkipFile ex)
        {
            skipped = ex.Message;
            return null;
        }
    }

    private string Transform(Ready ready, int index, string s, FileItem item, int order)
    {
        var r = ready.Rule;
        switch (r.Kind)
        {
            case RuleKind.Replace:
                // An empty search text leaves the name alone. This also keeps an empty string from
                // reaching String.Replace and IndexOf.
                if (r.Text.Length == 0) return s;
                return ready.Pattern == null
                    ? ReplacePlain(s, r.Text, r.With, r.MatchCase, r.Occur)
                    : ReplacePattern(ready.Pattern, s, r.With, r.Occur);

            case RuleKind.Insert:
                return Put(s, r.Text, r, false);

            case RuleKind.Remove:
                return Remove(r, s);

            case RuleKind.Case:
                return r.Case switch
                {
                    CaseMode.Lower => s.ToLowerInvariant(),
                    CaseMode.Upper => s.ToUpperInvariant(),
                    CaseMode.Title => TitleCase(s, ready.Small),
                    _ => SentenceCase(s)
                };

            case RuleKind.Number:
                return Put(s, Piece("counter", "", item, r, index), r, true);

            case RuleKind.Date:
                return Put(s, Piece(r.Field == "created" ? "created" : "modified", r.Format, item, r, index), r, true);

            case RuleKind.Photo:
                return Put(s, Piece(r.Field is "make" or "model" or "dimensions" ? r.Field : "taken", r.Format, item, r, index), r, true);

            case RuleKind.Music:
                return Put(s, Piece(r.Field is "album" or "title" or "track" or "year" ? r.Field : "artist", "", item, r, index), r, true);

            case RuleKind.Video:
                return Put(s, Piece(r.Field == "duration" ? "duration" : "resolution", "", item, r, index), r, true);

            case RuleKind.Folder:
                return Put(s, Piece(r.Level >= 2 ? "folder2" : "folder", "", item, r, index), r, true);

            case RuleKind.Tidy:
                return Tidy(r, s);

            case RuleKind.Rearrange:
                return Rearrange(ready, s);

            case RuleKind.Template:
                var sb = new StringBuilder();
                foreach (var (literal, token, arg) in ready.Template)
                    sb.Append(token.Length == 0 ? literal : Piece(Canon(token), arg, item, r, index));
                return sb.ToString();

            default:
                return s;
        }
    }

    /// <summary>Puts a piece into a name where the rule says, with the rule's separator between them if asked.</summary>
    private static string Put(string s, string piece, Rule r, bool separate)
    {
        // A piece that came to nothing leaves the name exactly as it was, separator and all.
        if (piece.Length == 0) return s;
        var sep = separate ? r.Separator : "";
        switch (r.Place)
        {
            case Place.Start:
                // An empty name gets the piece alone, with no separator before or after it.
                return s.Length == 0 ? piece : piece + sep + s;

            case Place.End:
                return s.Length == 0 ? piece : s + sep + piece;

            case Place.FromStart:
            {
                var i = Chars.Index(s, r.Position);
                // A position at or past the end places the piece after the name, with the
                // separator before it.
                if (i >= s.Length) return s.Length == 0 ? piece : s + sep + piece;
                // In the middle, the separator follows the piece; from the end, in the next case,
                // it comes before it.
                return i == 0 ? piece + sep + s : s[..i] + piece + sep + s[i..];
            }

            case Place.FromEnd:
            {
                var i = Chars.IndexFromEnd(s, r.Position);
                if (i <= 0) return s.Length == 0 ? piece : piece + sep + s;
                return i == s.Length ? s + sep + piece : s[..i] + sep + piece + s[i..];
            }

            default:
                // Any other place replaces the whole name with the piece.
                return piece;
        }
    }

    /// <summary>
    /// What one piece comes to for a file. When the file has nothing for it, the rule says
    /// whether to skip the file, write its fallback, or leave the piece out.
    /// </summary>
    private string Piece(string field, string arg, FileItem item, Rule r, int index)
    {
        var meta = item.Meta ?? Meta.None;
        string value, why;
        var isTaken = false;
        switch (field)
        {
            case "name":
                return item.Stem;

            case "ext":
                return item.Ext;

            case "counter":
            {
                // Per-folder keys are upper-cased so that two spellings of one folder share a
                // count, as Windows paths do.
                var key = (index, r.PerFolder ? item.Folder.ToUpperInvariant() : "");
                _used.Add(key);
                // For example Start 1 and Step 2: the third renamed file under this key has a
                // count of 2 and gets 1 + 2 × 2 = 5.
                var n = r.Start + r.Step * _counts.GetValueOrDefault(key);
                // A digit count after the colon, as in {counter:3}, wins over the rule's own
                // padding.
                var pad = arg.Length > 0 && int.TryParse(arg, out var width) ? width : r.Pad;
                return Number(n, r.Style, pad)
                       ?? throw new Failed(r.Style == NumberStyle.Roman
                           ? $"{n} cannot be written as a roman numeral (1 to 3999 only)."
                           : $"{n} cannot be written in letters (1 and up only).");
            }

            case "created":
                return FormatDate(item.Created, arg.Length > 0 ? arg : r.Format);

            case "modified":
                return FormatDate(item.Modified, arg.Length > 0 ? arg : r.Format);

            case "taken":
                isTaken = true;
                why = "no date taken";
                value = meta.Taken is { } taken ? FormatDate(taken, arg.Length > 0 ? arg : r.Format) : null;
                break;

            case "make":
                why = "no camera make";
                value = meta.Make;
                break;

            case "model":
                why = "no camera model";
                value = meta.Model;
                break;

            case "camera":
                why = "no camera details";
                value = string.Join(" ", new[] { meta.Make, meta.Model }.Where(x => !string.IsNullOrEmpty(x)));
                break;

            case "width":
                why = "no dimensions";
                value = meta.Width > 0 ? meta.Width.ToString(CultureInfo.InvariantCulture) : null;
                break;

            case "height":
                why = "no dimensions";
                value = meta.Height > 0 ? meta.Height.ToString(CultureInfo.InvariantCulture) : null;
                break;

            case "dimensions":
            case "resolution":
                why = field == "resolution" ? "no resolution" : "no dimensions";
                value = meta.Width > 0 && meta.Height > 0 ? $"{meta.Width}x{meta.Height}" : null;
                break;

            case "artist":
                why = "no artist";
                value = meta.Artist;
                break;

            case "album":
                why = "no album";
                value = meta.Album;
                break;

            case "title":
                why = "no title";
                value = meta.Title;
                break;

            case "track":
                why = "no track number";
                // A track is padded to the digits after the colon, else to a Music rule's padding,
                // else to two: track 7 becomes "07".
                value = meta.Track > 0
                    ? meta.Track.ToString(CultureInfo.InvariantCulture)
                          .PadLeft(arg.Length > 0 && int.TryParse(arg, out var digits) ? digits
                                   : r.Kind == RuleKind.Music ? r.Pad : 2, '0')
                    : null;
                break;

            case "year":
                why = "no year";
                value = meta.Year > 0 ? meta.Year.ToString(CultureInfo.InvariantCulture) : null;
                break;

            case "duration":
                why = "no duration";
                value = meta.Duration is { } duration ? Fmt.Duration(duration) : null;
                break;

            case "folder":
            case "folder2":
            {
                why = "no folder above it";
                var dir = item.Folder;
                // folder2 is the folder above the file's folder; it comes out null at the root of
                // a drive, and the piece then counts as missing.
                if (field == "folder2") dir = Path.GetDirectoryName(dir);
                // Trailing separators are trimmed first, because Path.GetFileName returns "" for a
                // path that ends in one.
                value = string.IsNullOrEmpty(dir) ? null : Path.GetFileName(dir.TrimEnd('\\', '/'));
                break;
            }

            default:
                throw new Failed($"{{{field}}} is not a piece Moniker knows.");
        }

        // A value that is only spaces counts as missing, just as a null does.
        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();

        return r.Missing switch
        {
            Missing.Skip => throw new SkipFile(why),
            // A photo without a date taken falls back to when it was last changed.
            Missing.Fallback => isTaken ? FormatDate(item.Modified, arg.Length > 0 ? arg : r.Format) : r.Fallback,
            _ => ""
        };
    }

    public static string ReplacePlain(string s, string find, string @with, bool matchCase, Occur occur)
    {
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (occur == Occur.All) return s.Replace(find, @with, cmp);
        var i = occur == Occur.First ? s.IndexOf(find, cmp) : s.LastIndexOf(find, cmp);
        // Only the one occurrence is cut out, using the found text's length.
        return i >= 0 ? s[..i] + @with + s[(i + find.Length)..] : s;
    }

    public static string ReplacePattern(Regex rx, string s, string @with, Occur occur)
    {
        if (occur == Occur.All) return rx.Replace(s, @with);
        if (occur == Occur.First) return rx.Replace(s, @with, 1);

        Match last = null;
        for (var m = rx.Match(s); m.Success; m = m.NextMatch()) last = m;
        // The last match is found by walking all of them. Result expands $1-style groups in the
        // replacement against that match.
        return last != null ? s[..last.Index] + last.Result(@with) + s[(last.Index + last.Length)..] : s;
    }

    private static string Remove(Rule r, string s)
    {
        switch (r.Remove)
        {
            case RemoveMode.Range:
            {
                // From is counted from 1, and values below 1 are taken as 1; a negative count
                // removes nothing.
                var from = Math.Max(1, r.From) - 1;
                var count = Math.Max(0, r.Count);
                if (!r.FromEnd)
                {
                    var start = Chars.Index(s, from);
                    var end = Chars.Index(s, from + count);
                    return s[..start] + s[end..];
                }
                var keepFrom = Chars.IndexFromEnd(s, from);
                var keepTo = Chars.IndexFromEnd(s, from + count);
                // Counting from the end, keepTo lies to the left of keepFrom, and the text between
                // the two is what goes.
                return s[..keepTo] + s[keepFrom..];
            }

            case RemoveMode.Before:
            case RemoveMode.After:
            {
                if (r.Text.Length == 0) return s;
                var cmp = r.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                var i = r.Occur == Occur.Last ? s.LastIndexOf(r.Text, cmp) : s.IndexOf(r.Text, cmp);
                if (i < 0) return s;
                // Inclusive also removes the found text; otherwise it stays, at the start for
                // Before and at the end for After.
                if (r.Remove == RemoveMode.Before) return s[(r.Inclusive ? i + r.Text.Length : i)..];
                return s[..(r.Inclusive ? i : i + r.Text.Length)];
            }

            case RemoveMode.Digits:
                return string.Concat(s.Where(c => !char.IsDigit(c)));

            case RemoveMode.Brackets:
            {
                // Brackets inside brackets come out one layer a pass.
                var t = s;
                // For example "a (b (c))": the first pass removes " (c)", leaving "a (b)", and the
                // second leaves "a". The passes stop at 20, or once a pass changes nothing.
                for (var pass = 0; pass < 20; pass++)
                {
                    var next = BracketPattern.Replace(t, "");
                    if (next == t) break;
                    t = next;
                }
                // Removing a leading bracket can leave a space at the front, which is trimmed
                // unless the name began with a space.
                return s.Length > 0 && !char.IsWhiteSpace(s[0]) ? t.TrimStart() : t;
            }

            case RemoveMode.RepeatedSpaces:
                return SpacesPattern.Replace(s, " ");

            default:
                // Any other mode only trims spaces from both ends.
                return s.Trim();
        }
    }

    /// <summary>Whether a character belongs inside a word, apostrophes and accents included.</summary>
    private static bool WordChar(char c) =>
        char.IsLetterOrDigit(c) || c is '\'' or '\u2019' || char.IsSurrogate(c) ||
        CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;

    /// <summary>A word with its first letter, accents and all, made a capital.</summary>
    private static string Capital(string lower)
    {
        // The first text element is taken, not the first char, so a letter and the accent on it
        // are capitalised together.
        var first = StringInfo.GetNextTextElement(lower, 0);
        return first.ToUpperInvariant() + lower[first.Length..];
    }

    /// <summary>Capitals every word but the small ones, which keep a capital only when they come first.</summary>
    public static string TitleCase(string s, HashSet<string> small)
    {
        var sb = new StringBuilder(s.Length);
        var first = true;
        var i = 0;
        while (i < s.Length)
        {
            if (!WordChar(s[i]))
            {
                sb.Append(s[i++]);
                continue;
            }

            var end = i;
            while (end < s.Length && WordChar(s[end])) end++;
            var word = s[i..end].ToLowerInvariant();
            // The first word is always capitalised, even when it is on the small-word list.
            sb.Append(!first && small.Contains(word) ? word : Capital(word));
            first = false;
            i = end;
        }
        return sb.ToString();
    }

    public static string SentenceCase(string s)
    {
        var lower = s.ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            // Digits and punctuation before the first letter are passed over: "2 cats" becomes "2
            // cats", and "the cat" becomes "The cat".
            if (char.IsLetter(lower[i]) || char.IsHighSurrogate(lower[i]))
                return lower[..i] + Capital(lower[i..]);
        }
        return lower;
    }

    /// <summary>A number in the given style, or null when that style cannot write it.</summary>
    public static string Number(long value, NumberStyle style, int pad)
    {
        switch (style)
        {
            case NumberStyle.Letters:
            {
                if (value < 1) return null;
                var sb = new StringBuilder();
                // Letters count without a zero: 1 is a, 26 is z, 27 is aa, 28 is ab. Subtracting 1
                // before each division is what keeps "z" from carrying over early.
                for (var n = value; n > 0; n = (n - 1) / 26) sb.Insert(0, (char)('a' + (n - 1) % 26));
                return sb.ToString();
            }

            case NumberStyle.Roman:
            {
                if (value is < 1 or > 3999) return null;
                var numerals = new[]
                {
                    (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"),
                    (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i")
                };
                var sb = new StringBuilder();
                // The largest value is taken first, so 1994 becomes m, cm, xc, iv: "mcmxciv".
                foreach (var (worth, letters) in numerals)
                    for (; value >= worth; value -= worth) sb.Append(letters);
                return sb.ToString();
            }

            default:
            {
                // Padding is held to 1 to 20 digits, and the minus sign goes in front of the
                // padding: -5 padded to 3 becomes "-005".
                var digits = Math.Abs(value).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(pad, 1, 20), '0');
                return value >= 0 ? digits : "-" + digits;
            }
        }
    }

    private static string Tidy(Rule r, string s)
    {
        if (r.Illegal)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c < ' ' || Array.IndexOf(IllegalChars, c) >= 0) sb.Append(r.With);
                else sb.Append(c);
            }
            s = sb.ToString();
        }

        if (r.Accents) s = Plain(s);

        return r.Spaces switch
        {
            SpaceMode.ToDashes => s.Replace(' ', '-'),
            SpaceMode.ToUnderscores => s.Replace(' ', '_'),
            SpaceMode.DashesToSpaces => s.Replace('-', ' '),
            SpaceMode.UnderscoresToSpaces => s.Replace('_', ' '),
            _ => s
        };
    }

    /// <summary>
    /// Latin letters without their accents, and the few letters that do not come apart
    /// written out in plain ones. Other scripts are left as they are.
    /// </summary>
    public static string Plain(string s)
    {
        // A name that is all ASCII has nothing to change and is returned unchanged.
        if (s.All(c => c < 128)) return s;

        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c >= '\u0300' && c <= '\u036F')
            {
                // A loose accent stays only where it does not sit on a plain Latin letter.
                if (sb.Length == 0 || sb[^1] >= '\u0250') sb.Append(c);
            }
            else if (c is >= '\u00C0' and <= '\u024F' or >= '\u1E00' and <= '\u1EFF')
            {
                // Decomposition splits "é" into "e" and its accent, and the accent is then
                // dropped. Letters that do not decompose are written out in the table below.
                foreach (var d in c.ToString().Normalize(NormalizationForm.FormD))
                {
                    if (d >= '\u0300' && d <= '\u036F') continue;
                    sb.Append(d switch
                    {
                        'ß' => "ss",
                        'ẞ' => "SS",
                        'æ' => "ae",
                        'Æ' => "AE",
                        'œ' => "oe",
                        'Œ' => "OE",
                        'ø' => "o",
                        'Ø' => "O",
                        'đ' or 'ð' => "d",
                        'Đ' or 'Ð' => "D",
                        'ł' => "l",
                        'Ł' => "L",
                        'þ' => "th",
                        'Þ' => "Th",
                        'ı' => "i",
                        'ħ' => "h",
                        'Ħ' => "H",
                        _ => d.ToString()
                    });
                }
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Splits a name on the rule's separator and puts the parts back in the order given; a negative number counts from the end.</summary>
    private static string Rearrange(Ready ready, string s)
    {
        // For example "a - b - c", split on " - " with the order 3,1 and joined with " - ", gives
        // "c - a"; -1 is the last part.
        var parts = s.Split(ready.Rule.Text, StringSplitOptions.None);
        // A name without the separator is left unchanged.
        if (parts.Length < 2) return s;

        var kept = new List<string>();
        foreach (var n in ready.Order)
        {
            var i = n > 0 ? n - 1 : parts.Length + n;
            // Numbers past either end are passed over. If none is left, the name stays as it was.
            if (i >= 0 && i < parts.Length) kept.Add(parts[i]);
        }
        return kept.Count == 0 ? s : string.Join(ready.Rule.With, kept);
    }

    private static string Extension(Rule r, string ext)
    {
        var wanted = r.Text.Trim().TrimStart('.');
        return r.Ext switch
        {
            ExtMode.Change => ext.Length == 0 ? ext : wanted,
            ExtMode.Lower => ext.ToLowerInvariant(),
            ExtMode.Upper => ext.ToUpperInvariant(),
            _ => ext.Length == 0 ? wanted : ext
        };
    }

    /// <summary>
    /// A name from a list: either looked up by the old name, whole or without its extension,
    /// or taken by the file's place in the order.
    /// </summary>
    private static void FromList(Ready ready, FileItem item, int order, ref string stem, ref string ext)
    {
        if (ready.Pairs != null)
        {
            // The whole old name is looked up before the name without its extension, so an entry
            // with an extension wins.
            if (ready.Pairs.TryGetValue(item.Name, out var whole)) (stem, ext) = FileItem.Split(whole, item.IsDir);
            else if (ready.Pairs.TryGetValue(item.Stem, out var newStem)) stem = newStem;
            return;
        }

        var names = ready.Names;
        // The list is indexed by the file's place in the order; a file past the end of the list,
        // or on a blank line, keeps its name.
        if (names == null || order >= names.Length || names[order].Length == 0) return;
        // With Both, the line may carry its own extension, which then replaces the old one.
        if (ready.Rule.Part == Part.Both) (stem, ext) = FileItem.Split(names[order], item.IsDir);
        else stem = names[order];
    }

    /// <summary>One rule, with its pattern or table already made from the text the person typed.</summary>
    private sealed class Ready
    {
        public Rule Rule;
        public Regex Pattern;
        public Dictionary<string, string> Pairs;
        public string[] Names;
        public List<(string literal, string token, string arg)> Template;
        public int[] Order;
        public HashSet<string> Small;
    }

    /// <summary>Something wrong with a rule, worded for the person using Moniker.</summary>
    private sealed class Failed : Exception { public Failed(string message) : base(message) { } }

    /// <summary>One file deliberately left out, and why.</summary>
    private sealed class SkipFile : Exception { public SkipFile(string why) : base(why) { } }
}
