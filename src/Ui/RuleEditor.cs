/*
 * Builds the WPF parameter editor for one renaming step: a two-column grid where each row pairs a
 * label with a control bound to one field of a Rule through getter and setter lambdas. Build
 * creates the editor and Fill picks the rows for the rule's kind, using the small helpers Row,
 * Text, Number, Check and Choice to add rows and wire their events. Every edit writes into the
 * Rule and then calls the changed callback. A choice that alters which rows should exist also
 * calls the rebuild callback, because this editor never adds or removes rows after Fill. Two
 * optional actions, _formatChanged and _tester, let a text edit refresh the date example or the
 * pattern tester built further down the same grid.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Moniker.Core;

namespace Moniker.Ui;

/// <summary>
/// The controls under each step of the chain, one set for each kind. Every control writes
/// straight into the Rule, so the preview and the row's summary follow without a second step.
/// </summary>
public sealed class RuleEditor
{
    readonly Rule _r;
    readonly Action _changed;       // the rule changed: refresh preview and summary
    /// <summary>
    /// Changing a value alone only needs _changed; _rebuild is called in addition, after _changed,
    /// when that change decides which rows Fill would create.
    /// </summary>
    readonly Action _rebuild;       // the parameter area must be built again (a kind changed
                                    // which controls exist, not just a value)
    readonly Grid _grid = new();
    /// <summary>
    /// Both are null while Fill runs and are set later by FormatExample and Tester. The setters
    /// that invoke them read the field when the user edits, which is after the grid is complete, so
    /// they still reach the right action.
    /// </summary>
    Action? _formatChanged;
    Action? _tester;

    RuleEditor(Rule rule, Action changed, Action rebuild)
    {
        _r = rule; _changed = changed; _rebuild = rebuild;
        // Column 0 has a fixed width of 112 for labels, and column 1 takes the remaining width for
        // controls.
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
    }

    /// <summary>Builds the editor for one step. The caller supplies both callbacks.</summary>
    public static UIElement Build(Rule rule, Action changed, Action rebuild)
    {
        // The editor instance is not returned; it stays alive only through the lambdas its
        // controls hold.
        var e = new RuleEditor(rule, changed, rebuild);
        e.Fill();
        return e._grid;
    }

    void Row(string label, UIElement control)
    {
        // The new row's index is the row count before adding, so each call appends one row below
        // the previous ones.
        int row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (label.Length > 0)
        {
            var l = Kit.T(label, 12.5, Kit.Dim);
            l.VerticalAlignment = VerticalAlignment.Center;
            l.Margin = new Thickness(0, 4, 8, 4);
            Grid.SetRow(l, row);
            _grid.Children.Add(l);
        }
        // Any margin the control already had is replaced here.
        if (control is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetRow(control, row);
        // An empty label means no label is placed and the control spans both columns, which is how
        // notes, checkboxes and buttons fill the full width.
        Grid.SetColumn(control, label.Length > 0 ? 1 : 0);
        if (label.Length == 0) Grid.SetColumnSpan(control, 2);
        _grid.Children.Add(control);
    }

    void Note(string text, bool warning = false) =>
        Row("", Kit.T(text, 12, warning ? Kit.Watch : Kit.Faint, italic: true));

    TextBox Text(Func<string> get, Action<string> set, string tip = "", double width = 0)
    {
        var box = Kit.Input(width, tip);
        // The initial text is set before TextChanged is subscribed, so filling the box does not
        // write back to the rule or report a change.
        box.Text = get();
        if (width > 0) box.HorizontalAlignment = HorizontalAlignment.Left;
        box.TextChanged += (_, _) => { set(box.Text); _changed(); };
        return box;
    }

    TextBox Number(Func<int> get, Action<int> set, int min, int max)
    {
        var box = Kit.Input(70);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        box.Text = get().ToString();
        box.TextChanged += (_, _) =>
        {
            // Text that does not parse as an integer stores nothing, so the rule keeps its last
            // valid value. A parsed value is clamped but the box is not rewritten: typing 0 in a
            // box with min 1 stores 1 while the box still shows 0.
            if (int.TryParse(box.Text.Trim(), out int v)) { set(Math.Clamp(v, min, max)); _changed(); }
        };
        return box;
    }

    CheckBox Check(string label, Func<bool> get, Action<bool> set, bool rebuilds = false)
    {
        var b = Kit.Check(label, get());
        b.FontSize = 12.5;
        // Click is used rather than Checked/Unchecked, so setting the initial state does not fire;
        // the rule is written first, then the change is reported, then the area is rebuilt if
        // asked.
        b.Click += (_, _) => { set(b.IsChecked == true); _changed(); if (rebuilds) _rebuild(); };
        return b;
    }

    ComboBox Choice(string[] options, int current, Action<int> set, bool rebuilds = true)
    {
        // Unlike Check, a choice rebuilds by default; callers pass rebuilds: false only when the
        // rows that follow stay the same for every option.
        var c = Kit.Choice(options, current, v => { set(v); _changed(); if (rebuilds) _rebuild(); });
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        return c;
    }

    /// <summary>Where a changed piece goes.</summary>
    void PartRow(bool withExtensionOnly = true)
    {
        var opts = withExtensionOnly
            ? new[] { "The name", "The extension", "The name and the extension together" }
            : new[] { "The name", "The name and the extension together" };
        // With the full list the index and the Part value are cast to each other, so the three
        // entries must stay in the order of the Part enum.
        int cur = withExtensionOnly ? (int)_r.Part
                                    : _r.Part == Part.Both ? 1 : 0;
        // The short list has no extension entry, so its index 1 stands for Part.Both. For example,
        // picking "The name and the extension together" stores Part.Both, and picking "The name"
        // stores Part.Name.
        Row("Apply to", Choice(opts, cur, v => _r.Part = withExtensionOnly ? (Part)v : v == 1 ? Part.Both : Part.Name, rebuilds: false));
    }

    void PlaceRows(bool separator, bool whole)
    {
        var opts = new List<string>
        {
            "At the start", "At the end", "Counted from the start", "Counted from the end",
        };
        if (whole) opts.Add("In place of the whole name");
        // The index is cast straight to and from Place. With whole false the list has four
        // entries, so a stored value of 4 (the fifth entry) is shown as index 3 until the user
        // picks again. Changing the choice rebuilds the area so the rows below appear or vanish.
        Row("Where", Choice(opts.ToArray(), Math.Min((int)_r.Place, opts.Count - 1), v => _r.Place = (Place)v));
        if (_r.Place is Place.FromStart or Place.FromEnd)
            Row("Characters in", Number(() => _r.Position, v => _r.Position = v, 0, 10000));
        // A piece that replaces the whole name has nothing to be separated from, so the separator
        // box is left out.
        if (separator && _r.Place != Place.Whole)
            Row("Separator", Text(() => _r.Separator, v => _r.Separator = v,
                "What goes between this piece and the rest of the name. A space, a dash, an underscore, or nothing.", 90));
    }

    void MissingRows(string what, bool date)
    {
        // The middle entry means Missing.Fallback either way; for a date it reads as the modified
        // date, and no words box follows.
        Row("If there is none", Choice(new[] { "Skip that file", date ? "Use the file's modified date" : "Use words of my own", "Leave that part empty" }, (int)_r.Missing, v => _r.Missing = (Missing)v));
        if (_r.Missing == Missing.Fallback && !date)
            Row("Use instead", Text(() => _r.Fallback, v => _r.Fallback = v,
                "Used for a file with " + what + ". Moniker never invents a value of its own."));
    }

    /// <summary>What the format in the row above would produce, refreshed as the rule changes.</summary>
    TextBlock FormatExample()
    {
        var example = Kit.T("", 12, Kit.Faint, italic: true);
        var show = () =>
        {
            try
            {
                // An empty format shows no example rather than an error.
                example.Text = _r.Format.Length == 0 ? ""
                    : "Today that gives: " + Engine.FormatDate(DateTime.Now, _r.Format);
                example.Foreground = Kit.Faint;
            }
            catch (FormatException)
            {
                example.Text = "That is not a format Moniker understands.";
                example.Foreground = Kit.Bad;
            }
        };
        show();
        // Stored so that edits to the Format box, made in FormatRows, refresh this example; an
        // editor holds only one such action.
        _formatChanged = show;
        return example;
    }

    void FormatRows()
    {
        // The setter refreshes the example but does not itself report _changed; Text's own handler
        // does that after the setter returns.
        var format = Text(() => _r.Format, v => { _r.Format = v; _formatChanged?.Invoke(); },
            "yyyy year, MM month, dd day, HH hour, mm minute, ss second, MMM month name, ddd weekday. " +
            "Example: yyyy-MM-dd HH.mm.ss");
        Row("Format", format);
        Row("", FormatExample());
    }

    /// <summary>The per-kind controls.</summary>
    void Fill()
    {
        switch (_r.Kind)
        {
            case RuleKind.Replace:
                // Find, Replace with, Match case and Which call the tester so its result follows
                // each edit without rebuilding the grid.
                Row("Find", Text(() => _r.Text, v => { _r.Text = v; _tester?.Invoke(); }));
                // The group hint is chosen when the rows are built; toggling Regular expression
                // rebuilds the area so it appears or disappears.
                Row("Replace with", Text(() => _r.With, v => { _r.With = v; _tester?.Invoke(); }, _r.Regex ? "$1, $2 stand for the bracketed groups of the pattern." : ""));
                // Rebuilding here is what adds or removes the pattern tester below.
                Row("", Check("Regular expression", () => _r.Regex, v => _r.Regex = v, rebuilds: true));
                Row("", Check("Match case", () => _r.MatchCase, v => { _r.MatchCase = v; _tester?.Invoke(); }));
                Row("Which", Choice(new[] { "Every occurrence", "The first only", "The last only" }, (int)_r.Occur, v => { _r.Occur = (Occur)v; _tester?.Invoke(); }, rebuilds: false));
                PartRow();
                // The tester is built last, after the Apply to row.
                if (_r.Regex) Tester();
                break;

            case RuleKind.Insert:
                Row("Text", Text(() => _r.Text, v => _r.Text = v));
                PlaceRows(separator: false, whole: false);
                PartRow();
                break;

            case RuleKind.Remove:
                // The index is cast straight to RemoveMode, so these seven entries follow that
                // enum's order; the rows below depend on the mode, hence the rebuild.
                Row("What", Choice(new[] { "A range of characters", "Everything before a text", "Everything after a text", "Digits", "Brackets and what is in them", "Repeated spaces", "Spaces at the start and end" }, (int)_r.Remove, v => _r.Remove = (RemoveMode)v, rebuilds: true));
                if (_r.Remove == RemoveMode.Range)
                {
                    Row("From character", Number(() => _r.From, v => _r.From = v, 1, 10000));
                    Row("How many", Number(() => _r.Count, v => _r.Count = v, 0, 10000));
                    Row("", Check("Count from the end of the name", () => _r.FromEnd, v => _r.FromEnd = v));
                }
                else if (_r.Remove is RemoveMode.Before or RemoveMode.After)
                {
                    Row("The text", Text(() => _r.Text, v => _r.Text = v));
                    Row("", Check("Remove the text itself too", () => _r.Inclusive, v => _r.Inclusive = v));
                    // This short list shares Occur with the Replace kind. Only Occur.Last shows as
                    // the second entry; any other stored value shows as the first, and picking the
                    // first stores Occur.First.
                    Row("Which", Choice(new[] { "Where it first appears", "Where it last appears" },
                        _r.Occur == Occur.Last ? 1 : 0, v => _r.Occur = v == 1 ? Occur.Last : Occur.First, rebuilds: false));
                    Row("", Check("Match case", () => _r.MatchCase, v => _r.MatchCase = v));
                }
                else if (_r.Remove == RemoveMode.Brackets)
                    Note("Takes out (round), [square] and {curly} brackets with everything inside them, and the space in front.");
                PartRow();
                break;

            case RuleKind.Case:
                Row("Change to", Choice(new[] { "lower case", "UPPER CASE", "Title Case", "Sentence case" }, (int)_r.Case, v => _r.Case = (CaseMode)v, rebuilds: true));
                // Only Title Case uses the list of small words.
                if (_r.Case == CaseMode.Title)
                {
                    Row("Small words", Text(() => _r.SmallWords, v => _r.SmallWords = v));
                    Note("These stay in lower case unless they come first: The Lord of the Rings.");
                }
                PartRow();
                break;

            case RuleKind.Number:
                // The style decides whether the Digits row exists, so this choice rebuilds.
                Row("Kind", Choice(new[] { "1, 2, 3", "a, b, c", "i, ii, iii" }, (int)_r.Style, v => _r.Style = (NumberStyle)v, rebuilds: true));
                Row("Start at", Number(() => _r.Start, v => _r.Start = v, -1000000, 100000000));
                Row("Step", Number(() => _r.Step, v => _r.Step = v, -100000, 100000));
                if (_r.Style == NumberStyle.Digits)
                    Row("Digits", Number(() => _r.Pad, v => _r.Pad = v, 1, 12));
                PlaceRows(separator: true, whole: true);
                Row("", Check("Start again in each folder", () => _r.PerFolder, v => _r.PerFolder = v));
                Note("Files are numbered in the order of the list. Sort it, or drag rows, to change the order.");
                PartRow();
                break;

            case RuleKind.Date:
                // Field is stored as a lowercase word. Any value other than "created", such as one
                // left over from another kind, is shown as Modified until the user picks.
                Row("Which date", Choice(new[] { "Modified", "Created" }, _r.Field == "created" ? 1 : 0, v => _r.Field = v == 1 ? "created" : "modified", rebuilds: false));
                FormatRows();
                PlaceRows(separator: true, whole: true);
                PartRow();
                break;

            case RuleKind.Photo:
            {
                var photo = new[] { "taken", "make", "model", "dimensions" };
                // Array.IndexOf returns -1 for a Field not in the list, and Math.Max turns that
                // into 0, so a leftover value is shown as Date taken.
                Row("Detail", Choice(new[] { "Date taken", "Camera make", "Camera model", "Dimensions (width x height)" },
                    Math.Max(0, Array.IndexOf(photo, _r.Field)), v => _r.Field = photo[v], rebuilds: true));
                // The test names the three non-date details, so any other Field, including one
                // shown as Date taken above, gets the date format rows.
                bool date = _r.Field is not ("make" or "model" or "dimensions");
                if (date) FormatRows();
                PlaceRows(separator: true, whole: true);
                MissingRows(date ? "no date taken" : "no such detail", date);
                Note("Read from the picture's own embedded data, not from the file's dates.");
                break;
            }

            case RuleKind.Music:
            {
                var music = new[] { "artist", "album", "title", "track", "year" };
                Row("Detail", Choice(new[] { "Artist", "Album", "Title", "Track number", "Year" },
                    Math.Max(0, Array.IndexOf(music, _r.Field)), v => _r.Field = music[v], rebuilds: true));
                // Only the track number can be padded, from 1 to 6 digits.
                if (_r.Field == "track")
                    Row("Digits", Number(() => _r.Pad, v => _r.Pad = v, 1, 6));
                PlaceRows(separator: true, whole: true);
                MissingRows("no such tag", false);
                Note("Read from the file's tags.");
                break;
            }

            case RuleKind.Video:
            {
                // Both details use the same rows, so this choice does not rebuild.
                Row("Detail", Choice(new[] { "Resolution (width x height)", "Duration" },
                    _r.Field == "duration" ? 1 : 0, v => _r.Field = v == 1 ? "duration" : "resolution", rebuilds: false));
                PlaceRows(separator: true, whole: true);
                MissingRows("no such detail", false);
                break;
            }

            case RuleKind.Folder:
                // Level 1 is the file's own folder and 2 the one above; the index is stored as
                // level minus one, and any level of 2 or more shows as the second entry.
                Row("Which folder", Choice(new[] { "The folder the file is in", "The folder above that one" }, _r.Level >= 2 ? 1 : 0, v => _r.Level = v + 1, rebuilds: false));
                PlaceRows(separator: true, whole: true);
                MissingRows("no such folder", false);
                break;

            case RuleKind.Tidy:
                // The Replace with box exists only while this is ticked, so the checkbox rebuilds.
                Row("", Check("Replace characters Windows does not allow  ( < > : \" / \\ | ? * )", () => _r.Illegal, v => _r.Illegal = v, rebuilds: true));
                if (_r.Illegal) Row("Replace with", Text(() => _r.With, v => _r.With = v, "Leave empty to simply remove them.", 90));
                Row("", Check("Turn accented letters into plain ones  (é → e, ñ → n, ß → ss)", () => _r.Accents, v => _r.Accents = v));
                Row("Spaces", Choice(new[] { "Leave as they are", "Spaces → dashes", "Spaces → underscores", "Dashes → spaces", "Underscores → spaces" }, (int)_r.Spaces, v => _r.Spaces = (SpaceMode)v, rebuilds: false));
                PartRow();
                break;

            case RuleKind.Rearrange:
                // This kind reuses Text for the separator, Field for the order and With for the
                // joining text.
                Row("Split on", Text(() => _r.Text, v => _r.Text = v, "The separator between the parts, spaces included: \" - \" is space, dash, space.", 120));
                Row("New order", Text(() => _r.Field, v => _r.Field = v, "The parts to keep, in their new order. Leave a number out to drop that part. -1 is the last part.", 160));
                Row("Join with", Text(() => _r.With, v => _r.With = v, "", 120));
                Note("\"Artist - Album - Song\" split on \" - \" with order 3,1 becomes \"Song - Artist\".");
                PartRow();
                break;

            case RuleKind.Extension:
            {
                // The list order maps each entry to an ExtMode through this array, so it need not
                // follow the enum's own order; an unknown value shows as the first entry.
                var modes = new[] { ExtMode.Lower, ExtMode.Upper, ExtMode.Change, ExtMode.AddIfMissing };
                // Choice rebuilds by default, so picking Change or Add makes the Extension box
                // appear.
                Row("Do what", Choice(new[] { "Make it lower case  (.JPG → .jpg)", "Make it UPPER CASE", "Change it to…", "Add one where there is none" }, Math.Max(0, Array.IndexOf(modes, _r.Ext)), v => _r.Ext = modes[v]));
                if (_r.Ext is ExtMode.Change or ExtMode.AddIfMissing)
                    Row("Extension", Text(() => _r.Text, v => _r.Text = v, "", 110));
                if (_r.Ext == ExtMode.Change)
                    Note("Changing an extension does not convert the file. A PNG picture renamed to .jpg is still a PNG inside, and may stop opening. Use this to correct a wrong extension, not to change a file's format.", true);
                break;
            }

            case RuleKind.List:
            {
                // This choice rebuilds, which swaps the note and the Apply to row below.
                Row("The list is", Choice(new[] { "Two columns: old name, new name", "New names, used in the order of the list" }, (int)_r.List, v => _r.List = (ListMode)v));
                var list = Text(() => _r.Text, v => _r.Text = v);
                list.AcceptsReturn = true;
                list.AcceptsTab = true;
                list.Height = 130;
                list.VerticalContentAlignment = VerticalAlignment.Top;
                list.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                list.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                list.FontFamily = new FontFamily("Consolas");
                Row("", list);
                var load = Kit.Ghost("Load from a file…");
                load.HorizontalAlignment = HorizontalAlignment.Left;
                load.Click += (_, _) =>
                {
                    // The filter lists the three text list types first, with all files as a second
                    // entry.
                    var d = new OpenFileDialog { Filter = "Lists (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|All files (*.*)|*.*" };
                    // The dialog is owned by the window holding this grid; a cancelled dialog
                    // changes nothing.
                    if (d.ShowDialog(Window.GetWindow(_grid)) != true) return;
                    try
                    {
                        var info = new FileInfo(d.FileName);
                        // The size is checked before reading, so a file over 20,000,000 bytes is
                        // never loaded into memory.
                        if (info.Length > 20_000_000)
                        {
                            Session.Say("That file is too large to be a list of names.", problem: true);
                            return;
                        }
                        // Setting the box's text fires its TextChanged handler, which stores the
                        // list in the rule and reports the change.
                        list.Text = File.ReadAllText(d.FileName);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { Session.Say("The list could not be read: " + e.Message, problem: true); }
                };
                Row("", load);
                if (_r.List == ListMode.Pairs)
                    Note("One file per line: the name it has now, then the name it should get. The two may be separated by a tab (as pasted from Excel), a comma, a semicolon, a bar or an arrow. Files that are not in the list are left alone.");
                else
                {
                    Note("One new name per line; the first line goes to the first file in the list, and so on. An empty line leaves that file alone.");
                    // Only the new-names mode lets the user choose where the names go; the short
                    // list offers the name or the name and extension together.
                    PartRow(withExtensionOnly: false);
                }
                break;
            }

            case RuleKind.Template:
            {
                var box = Text(() => _r.Text, v => _r.Text = v);
                Row("Template", box);
                var pieces = new WrapPanel();
                foreach (var p in new[] { "{name}", "{ext}", "{counter:3}", "{date taken:yyyy-MM-dd}", "{modified:yyyy-MM-dd}",
                        "{created:yyyy-MM-dd}", "{folder}", "{folder2}", "{make}", "{model}", "{dimensions}", "{artist}", "{album}",
                        "{title}", "{track:2}", "{year}", "{duration}", "{resolution}" })
                {
                    var put = Kit.Ghost(p);
                    put.FontSize = 11.5;
                    put.Margin = new Thickness(0, 0, 5, 5);
                    put.Click += (_, _) =>
                    {
                        // The piece replaces the current selection, or is inserted at the caret
                        // when nothing is selected. For example, in "IMG_abc" with "abc" selected
                        // (start 4, length 3), clicking {name} gives "IMG_{name}" and puts the
                        // caret at 10.
                        int at = box.SelectionStart;
                        // Assigning Text fires TextChanged, so the rule is updated as if the piece
                        // had been typed.
                        box.Text = box.Text[..at] + p + box.Text[(at + box.SelectionLength)..];
                        box.SelectionStart = at + p.Length;
                        box.Focus();
                    };
                    pieces.Children.Add(put);
                }
                Row("", pieces);
                Note("Click a piece to put it in. The whole name is built from the template; anything outside the braces is kept as typed. {folder2} is the folder above the file's folder.");
                Row("Counter from", Number(() => _r.Start, v => _r.Start = v, -1000000, 100000000));
                Row("Counter step", Number(() => _r.Step, v => _r.Step = v, -100000, 100000));
                Row("", Check("Start the counter again in each folder", () => _r.PerFolder, v => _r.PerFolder = v));
                MissingRows("a missing detail", false);
                // The Missing choice rebuilds, so this note follows it.
                if (_r.Missing == Missing.Fallback)
                    Note("A missing date taken falls back to the file's modified date; any other missing detail to the words above.");
                PartRow(withExtensionOnly: false);
                break;
            }
        }
    }

    /// <summary>Builds the small pattern tester under a Regex rule.</summary>
    void Tester()
    {
        // the tester starts with the names that are being renamed, so the user tries
        // the pattern on something real; what was typed here before is remembered
        var settings = Session.Data.LoadSettings();
        // The stem of the first included item, or an empty string when no item is included.
        string starting = Session.Items.FirstOrDefault(i => i.Included)?.Stem ?? "";
        var sample = Kit.Input(0, "Type or paste any name to try the pattern on.");
        // A saved sample comes first, then that stem, then a fixed example name.
        sample.Text = settings.RegexSample.Length > 0 ? settings.RegexSample
            : starting.Length > 0 ? starting : "Holiday 2024 (edited) IMG_0412";
        var matches = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Kit.Fg };
        var result = Kit.T("", 12.5, Kit.Dim, italic: true);
        var test = () =>
        {
            matches.Inlines.Clear();
            string input = sample.Text;
            if (_r.Text.Length == 0) { result.Text = "Type a pattern above."; result.Foreground = Kit.Faint; return; }
            try
            {
                // The pattern is compiled again on each test, culture-invariant and
                // case-insensitive unless Match case is ticked, with Engine.PatternLimit as the
                // match timeout.
                var rx = new System.Text.RegularExpressions.Regex(_r.Text,
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    (_r.MatchCase ? 0 : System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                    Engine.PatternLimit);
                // Matches are found lazily as the loop walks them, so a timeout can be thrown
                // inside the loop, not only here.
                var found = rx.Matches(input);
                int next = 0;
                int used = 0;
                foreach (System.Text.RegularExpressions.Match m in found)
                {
                    // Empty matches are skipped, so they are neither highlighted nor counted.
                    if (m.Length == 0) continue;
                    // The text between the previous match and this one is added unhighlighted. For
                    // "IMG_0412" and the pattern \d+, the one match is at index 4 with length 4:
                    // "IMG_" is added plain, "0412" highlighted, and next becomes 8, the input's
                    // length, so nothing is added after.
                    if (m.Index > next) matches.Inlines.Add(new Run(input[next..m.Index]));
                    matches.Inlines.Add(new Run(m.Value) { Background = Kit.Selected, Foreground = Kit.Accent, FontWeight = FontWeights.SemiBold });
                    next = m.Index + m.Length;
                    used++;
                }
                if (next < input.Length) matches.Inlines.Add(new Run(input[next..]));

                result.Foreground = Kit.Dim;
                // used counts only highlighted matches, while found.Count also includes empty
                // ones, so the "No match" text appears only when there were no matches at all.
                result.Text = found.Count == 0
                    ? "No match in this name."
                    : Fmt.Count(used, "match", "matches") +
                      (found.Count > 0 && found[0].Groups.Count > 1
                          ? ", groups of the first: " + string.Join("  ",
                              Enumerable.Range(1, found[0].Groups.Count - 1).Select(g => $"${g} = \"{found[0].Groups[g].Value}\""))
                          : "") +
                      "\nBecomes: " + Engine.ReplacePattern(rx, input, _r.With, _r.Occur);
            }
            catch (ArgumentException e)
            {
                matches.Inlines.Add(new Run(input));
                result.Foreground = Kit.Bad;
                result.Text = "The pattern is not valid: " + e.Message;
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                matches.Inlines.Add(new Run(input));
                result.Foreground = Kit.Bad;
                result.Text = "The pattern takes too long on this name.";
            }
        };
        sample.TextChanged += (_, _) =>
        {
            test();
            // keep what the user tried, so it is there next time too
            var s = Session.Data.LoadSettings(); s.RegexSample = sample.Text; Session.Data.SaveSettings(s);
        };
        // From here on, edits to the Find, Replace with, Match case and Which rows re-run this
        // test.
        _tester = test;
        test();

        // The tester sits in one box row spanning both columns: a heading, the sample box, the
        // highlighted name and the result text.
        var box = Dialog.Box(Kit.T("TRY THE PATTERN", 11, Kit.Dim, true), sample, matches, result);
        box.Margin = new Thickness(0, 6, 0, 0);
        Row("", box);
    }
}
