/*
 * Builds a rename screen entirely in code: a filterable, sortable file list on the left, a stack
 * of rule cards on the right and a footer with counts, the action mode and the apply buttons.
 * Everything reads from and writes to the shared Session. User actions change Session state and
 * then call Session.Touch, and the Session events subscribed at the end of the constructor drive
 * Filter, ShowExtra, ShowPlan and RenderRules. Sorting and row dragging both build a complete new
 * order of Session.Items and hand it to Session.Reorder. The rule cards are rebuilt from scratch
 * on every change, and _open remembers which card has its editor expanded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using Moniker.Core;

namespace Moniker.Ui;

public sealed class RenamePage : PageBase {
    /// <summary>
    /// Column layout shared by the row template and the header grid, so header labels line up with
    /// row cells. The tick box gets a fixed 36 pixels and the four text columns get star weights 3,
    /// 3, 1.8 and 2; editing this string changes both at once.
    /// </summary>
    const string Columns =
        "<Grid.ColumnDefinitions>\n" +
        "    <ColumnDefinition Width=\"36\"/><ColumnDefinition Width=\"3*\"/><ColumnDefinition Width=\"3*\"/>\n" +
        "    <ColumnDefinition Width=\"1.8*\"/><ColumnDefinition Width=\"2*\"/>\n" +
        "</Grid.ColumnDefinitions>";

    /// <summary>
    /// Parsed once when the type loads and reused for every row. Ticked binds two-way with
    /// PropertyChanged so a click on the box reaches the item at once, and Focusable is off so the
    /// box does not take keyboard focus. Each name is split into three runs so only the middle run
    /// is coloured. Through StatusKind triggers the new name turns Faint for 0, 3 and 5, and the
    /// status text turns Bad and semibold for 2, Watch for 3 and 4 and Good for 6, staying Dim
    /// otherwise.
    /// </summary>
    static readonly DataTemplate Row = Parse(
        "<Grid Height=\"30\" Margin=\"0,0,6,0\" Background=\"Transparent\" ToolTip=\"{Binding Tip}\">\n" +
        "    " + Columns + "\n" +
        "    <CheckBox IsChecked=\"{Binding Ticked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}\" VerticalAlignment=\"Center\" Margin=\"10,0,0,0\" Focusable=\"False\"/>\n" +
        "    <TextBlock Grid.Column=\"1\" FontSize=\"12.5\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,0,14,0\" Foreground=\"{DynamicResource Fg}\"><Run Text=\"{Binding OldPre, Mode=OneWay}\"/><Run Text=\"{Binding OldMid, Mode=OneWay}\" Foreground=\"{DynamicResource Watch}\"/><Run Text=\"{Binding OldSuf, Mode=OneWay}\"/></TextBlock>\n" +
        "    <TextBlock Grid.Column=\"2\" FontSize=\"12.5\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,0,14,0\"><TextBlock.Style>\n" +
        "            <Style TargetType=\"TextBlock\">\n" +
        "                <Setter Property=\"Foreground\" Value=\"{DynamicResource Fg}\"/>\n" +
        "                <Style.Triggers>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"0\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Faint}\"/></DataTrigger>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"3\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Faint}\"/></DataTrigger>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"5\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Faint}\"/></DataTrigger>\n" +
        "                </Style.Triggers>\n" +
        "            </Style>\n" +
        "        </TextBlock.Style><Run Text=\"{Binding NewPre, Mode=OneWay}\"/><Run Text=\"{Binding NewMid, Mode=OneWay}\" Foreground=\"{DynamicResource Accent}\" FontWeight=\"SemiBold\"/><Run Text=\"{Binding NewSuf, Mode=OneWay}\"/></TextBlock>\n" +
        "    <TextBlock Grid.Column=\"3\" Text=\"{Binding Extra}\" Foreground=\"{DynamicResource Dim}\" FontSize=\"12\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,0,14,0\"/>\n" +
        "    <TextBlock Grid.Column=\"4\" Text=\"{Binding StatusText}\" FontSize=\"12\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\">\n" +
        "        <TextBlock.Style>\n" +
        "            <Style TargetType=\"TextBlock\">\n" +
        "                <Setter Property=\"Foreground\" Value=\"{DynamicResource Dim}\"/>\n" +
        "                <Style.Triggers>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"2\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Bad}\"/><Setter Property=\"FontWeight\" Value=\"SemiBold\"/></DataTrigger>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"3\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Watch}\"/></DataTrigger>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"4\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Watch}\"/></DataTrigger>\n" +
        "                    <DataTrigger Binding=\"{Binding StatusKind}\" Value=\"6\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Good}\"/></DataTrigger>\n" +
        "                </Style.Triggers>\n" +
        "            </Style>\n" +
        "        </TextBlock.Style>\n" +
        "    </TextBlock>\n" +
        "</Grid>");

    /// <summary>
    /// One choice for the extra column: Name fills the chooser and is the sort key passed to
    /// SortBy, Needs says which file details must be read first, Text gives the cell text and Key
    /// gives the sort value, where null means the value is missing.
    /// </summary>
    sealed record Column(string Name, Needs Needs, Func<FileItem, string> Text, Func<FileItem, IComparable?> Key);

    /// <summary>
    /// Key functions return null for missing values (empty strings through Null, non-positive
    /// numbers through the pattern guards), so SortBy can push those rows last. Folders get ""
    /// rather than null as their Type key, so they are compared rather than treated as missing.
    /// Dimensions casts Width to long before multiplying: 50000 x 50000 is 2.5 billion, past the
    /// int range.
    /// </summary>
    static readonly Column[] Extras = [
        new("Folder", Needs.None, i => Short(i.Folder), i => i.Folder),
        new("Type", Needs.None, i => i.IsDir ? "Folder" : i.Ext.ToLowerInvariant(), i => i.IsDir ? "" : i.Ext.ToLowerInvariant()),
        new("Size", Needs.None, i => i.IsDir ? "" : Fmt.Size(i.Size), i => i.Size),
        new("Modified", Needs.None, i => Fmt.Date(i.Modified), i => i.Modified),
        new("Created", Needs.None, i => Fmt.Date(i.Created), i => i.Created),
        new("Date taken", Needs.Photo, i => i.Meta?.Taken is { } taken ? Fmt.Date(taken) : "", i => i.Meta?.Taken),
        new("Camera", Needs.Photo, i => Camera(i), i => Null(Camera(i))),
        new("Dimensions", Needs.Photo | Needs.Video,
            i => i.Meta is { Width: > 0 } m ? $"{m.Width} x {m.Height}" : "",
            i => i.Meta is { Width: > 0 } m ? (long)m.Width * m.Height : null),
        new("Artist", Needs.Music, i => i.Meta?.Artist ?? "", i => Null(i.Meta?.Artist ?? "")),
        new("Album", Needs.Music, i => i.Meta?.Album ?? "", i => Null(i.Meta?.Album ?? "")),
        new("Title", Needs.Music, i => i.Meta?.Title ?? "", i => Null(i.Meta?.Title ?? "")),
        new("Track", Needs.Music,
            i => i.Meta is { Track: > 0 } m ? m.Track.ToString() : "",
            i => i.Meta is { Track: > 0 } m ? m.Track : null),
        new("Year", Needs.Music,
            i => i.Meta is { Year: > 0 } m ? m.Year.ToString() : "",
            i => i.Meta is { Year: > 0 } m ? m.Year : null),
        new("Duration", Needs.Music | Needs.Video, i => i.Meta?.Duration is { } length ? Fmt.Duration(length) : "", i => i.Meta?.Duration),
    ];

    readonly ListBox _list;
    readonly Border _empty;
    readonly TextBlock _hName, _hNew, _hExtra, _hStatus;
    readonly ComboBox _extra;
    readonly ComboBox _type;
    readonly TextBox _pattern;
    readonly TextBlock _counts, _hint, _timing;
    readonly Button _rename, _undo, _leaveOut, _export;
    readonly CheckBox _resolve;
    readonly TextBox _dest, _sub;
    readonly StackPanel _destRow, _cards;
    readonly ComboBox _addRule, _presets;
    /// <summary>
    /// Both lists are indexed by rule position: Card appends one summary and one error block per
    /// rule in order, so _errors[i] belongs to Session.Rules[i] until the next RenderRules.
    /// </summary>
    readonly List<TextBlock> _summaries = new(), _errors = new();

    /// <summary>
    /// Rows that pass the current type and name filter. It is the list's ItemsSource, and Tick acts
    /// only on these rows.
    /// </summary>
    List<FileItem> _shown = new();
    /// <summary>
    /// Key of the last sort, "" after a manual drag reorder. SortBy compares against it to flip the
    /// direction, and ShowSort uses it to place the arrow.
    /// </summary>
    string _sort = "";
    bool _asc = true;
    /// <summary>
    /// _open is the index of the rule card whose editor is expanded, -1 for none. _kind is a Kind
    /// value as an int, -1 meaning all types.
    /// </summary>
    int _open = -1, _kind = -1;
    Column _column;
    /// <summary>
    /// Lets a newer detail load cancel one still running.
    /// </summary>
    CancellationTokenSource? _metaCancel;

    public override string Title => "Rename";
    public override bool Fills => true;

    /// <summary>
    /// Static hook that opens a given rule card. The constructor assigns it, so the most recently
    /// built page owns it.
    /// </summary>
    public static Action<int>? OpenRuleForShot;

    /// <summary>
    /// XamlReader.Parse resolves element names only with the presentation namespace declared, so
    /// the body is wrapped in a DataTemplate root that carries it.
    /// </summary>
    static DataTemplate Parse(string body) => (DataTemplate)XamlReader.Parse(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + body + "</DataTemplate>");

    /// <summary>
    /// Empty text becomes null so a blank value sorts as missing instead of sorting first.
    /// </summary>
    static IComparable? Null(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// A folder path longer than 21 characters is shown as "…" plus its last 20 characters, 21 in
    /// all; a path of exactly 21 characters is shown whole.
    /// </summary>
    static string Short(string folder) => folder.Length > 21 ? "…" + folder[^20..] : folder;

    /// <summary>
    /// Joins make and model with one space and skips null or empty parts, so one part alone gives
    /// no stray space and none gives "".
    /// </summary>
    static string Camera(FileItem i) => string.Join(" ", new[] { i.Meta?.Make, i.Meta?.Model }.Where(s => !string.IsNullOrEmpty(s)));

    static TextBlock Head(string text) {
        var head = Kit.T(text, 11, Kit.Dim, semi: true);
        head.Cursor = Cursors.Hand;
        head.VerticalAlignment = VerticalAlignment.Center;
        head.ToolTip = "Click to sort. The order of the list is the order files are numbered in.";
        return head;
    }

    static Thickness Gap(double left = 0, double top = 0, double right = 0, double bottom = 0)
        => new(left, top, right, bottom);

    /// <summary>
    /// Builds the controls, wires their handlers into Session, lays out the three areas and then
    /// renders the current state once, because the events only report later changes.
    /// </summary>
    public RenamePage() {
        _list = new ListBox { ItemTemplate = Row, SelectionMode = SelectionMode.Extended, AllowDrop = true };
        _empty = new();
        _hName = Head("CURRENT NAME");
        _hNew = Head("NEW NAME");
        _hExtra = Head("");
        _hStatus = Head("STATUS");
        _pattern = Kit.Input(150, "Show only names like this. * stands for anything: *.jpg, IMG_*, or several separated by ;  Rows that are hidden are not renamed.");
        _counts = Kit.T("", 13, semi: true); _hint = Kit.T("", 12.5, Kit.Dim, wrap: true); _timing = Kit.T("", 11.5, Kit.Faint);
        _rename = new Button { Content = "Rename", MinWidth = 150 };
        _undo = Kit.Ghost("Undo last rename"); _leaveOut = Kit.Ghost("Leave out the files with problems");
        _export = Kit.Ghost("Export preview…");
        _resolve = Kit.Check("Settle clashes by adding (2), (3)", false);
        _dest = Kit.Input(0, "The folder the renamed files are copied or moved into.");
        _sub = Kit.Input(210, "Optional. Subfolders built from the same pieces a template uses, for example {date taken:yyyy}\\{date taken:MM}");
        _cards = new StackPanel();
        _addRule = new ComboBox { Tag = "Add a rule…", Width = 150 };
        _presets = new ComboBox { Tag = "Presets…", Width = 130 };

        // An unknown saved name falls back to the first column.
        var settings = Session.Data.LoadSettings();
        _column = Extras.FirstOrDefault(c => c.Name == settings.ExtraColumn) ?? Extras[0];

        var addFiles = new Button { Content = "Add files…" };
        var addFolder = Kit.Ghost("Add folder…");
        var remove = Kit.Ghost("Remove");
        remove.ToolTip = "Takes the selected rows off the list (Delete). The files themselves are not touched.";
        var clear = Kit.Ghost("Clear");
        addFiles.Click += (_, _) => {
            var dialog = new OpenFileDialog { Multiselect = true, Title = "Add files to rename" };
            // ShowDialog returns a nullable bool; only true means files were picked.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) AddPaths(dialog.FileNames);
        };
        addFolder.Click += (_, _) => { var folders = Kit.AskFolders("Add folders", multi: true); if (folders is { Length: > 0 }) AddPaths(folders); };
        remove.Click += (_, _) => RemoveSelected();
        // Ignored while Session is busy; otherwise it removes every item, passing a ToList
        // snapshot of Items.
        clear.Click += (_, _) => { if (!Session.Busy) Session.Remove(Session.Items.ToList()); };

        // Maps the chooser index to a Kind value: 0 gives -1 (no type filter), 1 to 6 map to
        // specific kinds, and 7 or anything else gives Folder. Filter(true) touches the session
        // because hidden rows are left out of the rename.
        _type = Kit.Choice(["All types", "Pictures", "Music", "Video", "Documents", "Archives", "Other files", "Folders"], 0,
            v => { _kind = v switch { 0 => -1, 1 => (int)Kind.Picture, 2 => (int)Kind.Music, 3 => (int)Kind.Video, 4 => (int)Kind.Document,
                5 => (int)Kind.Archive, 6 => (int)Kind.File, _ => (int)Kind.Folder }; Filter(true); }, 118);
        _pattern.TextChanged += (_, _) => Filter(true);
        var allButton = Kit.Ghost("All");
        var noneButton = Kit.Ghost("None");
        var invertButton = Kit.Ghost("Invert");
        // Tick only changes rows in _shown, so rows hidden by the filter keep their ticks.
        allButton.Click += (_, _) => Tick(_ => true);
        noneButton.Click += (_, _) => Tick(_ => false);
        invertButton.Click += (_, _) => Tick(i => !i.Ticked);

        // Picking a column saves its name to settings at once and then shows it, which can first
        // wait on a background detail load.
        _extra = Kit.Choice(Extras.Select(c => c.Name).ToArray(), Array.IndexOf(Extras, _column), async v => {
            _column = Extras[v];
            var saved = Session.Data.LoadSettings(); saved.ExtraColumn = _column.Name; Session.Data.SaveSettings(saved);
            await ShowExtra();
        }, 0);
        _extra.FontSize = 11.5;
        _extra.ToolTip = "Choose what this column shows. Click the arrow beside it to sort by it.";
        // This label is the sort arrow beside the chooser; "↕" means the list is not sorted by the
        // extra column.
        _hExtra.Text = "↕";
        _hExtra.Margin = Gap(8, 0, 4, 0);
        _hExtra.FontSize = 12;

        _hName.MouseLeftButtonUp += async (_, _) => await SortBy("Name");
        _hNew.MouseLeftButtonUp += async (_, _) => await SortBy("New");
        _hStatus.MouseLeftButtonUp += async (_, _) => await SortBy("Status");
        // Sorts by whichever column the chooser shows at click time.
        _hExtra.MouseLeftButtonUp += async (_, _) => await SortBy(_column.Name);

        var header = (Grid)XamlReader.Parse(
            "<Grid xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Margin=\"0,0,24,4\">" +
            Columns + "</Grid>");
        // Grid column 0 is left empty, above the tick boxes.
        _hName.SetValue(Grid.ColumnProperty, 1);
        header.Children.Add(_hName);
        _hNew.SetValue(Grid.ColumnProperty, 2);
        header.Children.Add(_hNew);
        // _hExtra is docked right and added first, so the chooser, as the last child, fills the
        // rest of the cell.
        var extraHead = new DockPanel { Margin = Gap(0, 0, 14, 0) };
        DockPanel.SetDock(_hExtra, Dock.Right);
        extraHead.Children.Add(_hExtra);
        extraHead.Children.Add(_extra);
        extraHead.SetValue(Grid.ColumnProperty, 3);
        header.Children.Add(extraHead);
        _hStatus.SetValue(Grid.ColumnProperty, 4);
        header.Children.Add(_hStatus);

        // The mouse handlers are Preview events so they run before the ListBox changes selection;
        // OnListDown relies on this to hold a multi-row selection back.
        _list.KeyDown += OnListKey;
        _list.PreviewMouseLeftButtonDown += OnListDown;
        _list.PreviewMouseLeftButtonUp += OnListUp;
        _list.PreviewMouseMove += OnListMove;
        _list.DragOver += OnListDragOver;
        _list.Drop += OnListDrop;

        // What is shown when the list is empty: it is what makes this window's single job
        // discoverable, so it is offered, not just described.
        var addFilesHere = new Button { Content = "Add files…", HorizontalAlignment = HorizontalAlignment.Center };
        // Raises the toolbar button's Click so both buttons share one handler.
        addFilesHere.Click += (_, _) => addFiles.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var dropHere = Kit.T("Drop files or folders here", 18, semi: true);
        dropHere.HorizontalAlignment = HorizontalAlignment.Center;
        var explain = Kit.T("Then add rules on the right and watch the new names appear beside the old ones. Nothing is renamed until you press Rename, and every rename can be undone.",
            13, Kit.Dim, wrap: true);
        explain.TextAlignment = TextAlignment.Center;
        explain.MaxWidth = 460;
        _empty.Child = Kit.Stack(12, dropHere, explain, addFilesHere);
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.HorizontalAlignment = HorizontalAlignment.Center;

        var listHost = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        listHost.Children.Add(header);
        var grid = new Grid();
        grid.Children.Add(_list);
        // _empty sits in the same grid cell after _list, so it draws on top; Filter shows it only
        // when the session has no items at all.
        grid.Children.Add(_empty);
        listHost.Children.Add(grid);

        var listCard = Kit.Card(listHost, 10);
        listCard.Padding = Gap(4, 10, 4, 6);

        var bar = new WrapPanel { Margin = Gap(0, 0, 0, 8) };
        // Wraps one tool group in an inline row; the right gap separates it from the next group in
        // the wrap panel.
        void Tools(double right, params UIElement[] parts) {
            var row = Kit.Inline(7, parts); row.Margin = Gap(0, 0, right, 6); bar.Children.Add(row);
        }
        Tools(18, addFiles, addFolder, remove, clear);
        Tools(18, Kit.T("Show", 12.5, Kit.Dim), _type, _pattern);
        Tools(0, Kit.T("Tick", 12.5, Kit.Dim), allButton, noneButton, invertButton);

        var left = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        left.Children.Add(bar);
        left.Children.Add(listCard);

        // The rule cards, with their controls above them.
        foreach (var (_, label) in Rule.Titles) _addRule.Items.Add(label);
        // The selection is reset to -1 so the same entry can be picked again; that reset raises
        // SelectionChanged again and the first guard ends it. The reset happens before the Allowed
        // check, so the combo clears even when adding is refused. A new rule goes to the end and
        // its card opens.
        _addRule.SelectionChanged += (_, _) => {
            if (_addRule.SelectedIndex < 0) return;
            var kind = Rule.Titles[_addRule.SelectedIndex].Kind;
            _addRule.SelectedIndex = -1;
            if (!Session.Allowed()) return;
            Session.Rules.Add(Rule.New(kind));
            _open = Session.Rules.Count - 1;
            RenderRules();
            Session.Touch();
        };
        // Presets are reloaded each time the list opens, so ones saved since then appear.
        _presets.DropDownOpened += (_, _) => {
            _presets.Items.Clear();
            foreach (var saved in Session.Data.LoadPresets())
                _presets.Items.Add(new ComboBoxItem { Content = saved.Name, Tag = saved });
        };
        // Same reset trick as the add-rule combo. _open goes to -1 so every loaded card starts
        // closed.
        _presets.SelectionChanged += (_, _) => {
            if (_presets.SelectedItem is not ComboBoxItem { Tag: Preset saved }) return;
            _presets.SelectedIndex = -1;
            _open = -1;
            Session.SetRules(Rule.Load(saved.Rules));
            Session.Say($"Loaded the preset \"{saved.Name}\".");
        };
        var saveButton = Kit.Ghost("Save as preset…");
        saveButton.Click += (_, _) => SavePreset();
        var controls = Kit.Inline(7, _addRule, _presets, saveButton);
        controls.Margin = Gap(0, 0, 0, 8);

        // Horizontal scrolling is off so the cards take the width of the 430-pixel rules pane.
        var scroll = new ScrollViewer {
            Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var rulesPane = new DockPanel { Margin = Gap(14, 0, 0, 0) };
        DockPanel.SetDock(controls, Dock.Top);
        rulesPane.Children.Add(controls);
        rulesPane.Children.Add(scroll);

        // Each option control writes straight into Session.Options and touches the session so the
        // preview is recomputed.
        _resolve.IsChecked = Session.Options.AutoResolve;
        _resolve.Click += (_, _) => { Session.Options.AutoResolve = _resolve.IsChecked == true; Session.Touch(); };
        _resolve.ToolTip = "When two files would get the same name, or a name is already taken in the folder, the later one becomes \"name (2)\", \"name (3)\".";

        // The pill values are ActionMode numbers; a mode change also shows or hides the
        // destination row.
        var modes = Kit.Pills([("Rename where they are", (int)ActionMode.Rename), ("Copy to a folder", (int)ActionMode.Copy), ("Move to a folder", (int)ActionMode.Move)],
            (int)Session.Options.Mode, v => { Session.Options.Mode = (ActionMode)v; ShowDest(); Session.Touch(); });
        _dest.Text = Session.Options.Dest; _dest.MinWidth = 220; _dest.MaxWidth = 380;
        _dest.TextChanged += (_, _) => { Session.Options.Dest = _dest.Text; Session.Touch(); };
        _sub.Text = Session.Options.Subfolder;
        _sub.TextChanged += (_, _) => { Session.Options.Subfolder = _sub.Text; Session.Touch(); };
        var browse = Kit.Ghost("Browse…");
        browse.Click += (_, _) => {
            var folders = Kit.AskFolders("Folder to put the renamed files in");
            // Only the first chosen folder is used.
            if (folders is { Length: >= 1 }) _dest.Text = folders[0];
        };
        // The chooser index is cast to Missing, so the order of these three entries must match
        // that enum.
        var missing = Kit.Choice(["Skip files that lack the detail", "Use the modified date instead", "Put those in the folder itself"],
            (int)Session.Options.SubfolderMissing, v => { Session.Options.SubfolderMissing = (Missing)v; Session.Touch(); }, 220);
        missing.ToolTip = "What happens to a file that lacks a detail the subfolders are built from, such as a photo with no date taken.";
        _destRow = Kit.Inline(8, Kit.T("Into", 12.5, Kit.Dim), _dest, browse, Kit.T("Subfolders", 12.5, Kit.Dim), _sub, missing);
        _destRow.Margin = Gap(0, 8, 0, 0);

        _rename.Click += async (_, _) => await Rename();
        _undo.Click += async (_, _) => await Undo();
        // Unticks every included row whose outcome has a problem, then touches the session once
        // after the loop.
        _leaveOut.Click += (_, _) => {
            foreach (var item in Session.Items)
                if (item.Included && item.Outcome.Problem != Problem.None) item.SetTicked(false);
            Session.Touch();
        };
        // Csv.Preview returns the number of rows written. Only I/O and access errors are caught
        // and shown as a problem message; any other exception propagates.
        _export.Click += (_, _) => {
            if (!Session.Allowed() || Session.Items.Count == 0) return;
            var file = Kit.AskCsvFile("Moniker preview");
            if (file is null) return;
            try { Session.Say($"Saved {Csv.Preview(Session.Items, file):N0} rows to {file}."); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Session.Say("Could not save: " + ex.Message, problem: true); }
        };

        var foot = new DockPanel();
        var applyRow = Kit.Inline(8, _leaveOut, _export, _undo, _rename);
        applyRow.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(applyRow, Dock.Right);
        foot.Children.Add(applyRow);
        _timing.Margin = Gap(12, 0, 0, 0);
        _timing.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(Kit.Inline(0, _counts, _timing));

        var footer = Kit.Card(Kit.Stack(0,
            foot,
            _hint,
            new Border { Height = 8 },
            Kit.Inline(14, modes, _resolve),
            _destRow), 14);
        footer.Margin = Gap(0, 12, 0, 0);
        _hint.Margin = Gap(0, 4, 0, 0);

        var pane = new Grid();
        pane.ColumnDefinitions.Add(new ColumnDefinition());
        // The rules pane keeps a fixed 430-pixel width and the list takes whatever is left.
        pane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        pane.Children.Add(left);
        rulesPane.SetValue(Grid.ColumnProperty, 1);
        pane.Children.Add(rulesPane);

        var outer = new DockPanel();
        footer.SetValue(DockPanel.DockProperty, Dock.Bottom);
        outer.Children.Add(footer);
        outer.Children.Add(pane);
        Content = outer;

        // These subscriptions are what keep the page current: list changes refilter and refresh
        // the extra column, plan and state changes redraw the footer, and replaced rules rebuild
        // the cards.
        FileItem.TickChanged += Session.Touch;
        Session.ListChanged += OnListChanged;
        Session.PlanChanged += ShowPlan;
        Session.StateChanged += ShowPlan;
        Session.RulesReplaced += RenderRules;
        ShowDest();
        RenderRules();
        OnListChanged();
        ShowPlan();

        OpenRuleForShot = index => { _open = index; RenderRules(); };
    }

    /// <summary>Adds files and folders to the list; for folders the user is asked what to take from them.</summary>
    public async void AddPaths(IReadOnlyList<string> paths, bool ask = true) {
        if (!Session.Allowed() || Session.Busy || paths.Count == 0) return;
        var what = AddWhat.Files;
        var folders = paths.Count(Directory.Exists);
        if (folders > 0) {
            var remembered = Session.Data.LoadSettings();
            // Rebuilds the remembered choice from three saved flags. When nothing was saved and
            // there is no asking, it falls back to files only.
            var saved = (remembered.AddFiles ? AddWhat.Files : 0) | (remembered.AddSubfolders ? AddWhat.Subfolders : 0) | (remembered.AddFolders ? AddWhat.Folders : 0);
            if (!ask) what = saved == AddWhat.None ? AddWhat.Files : saved;
            else {
                // A cancelled dialog returns null and nothing is added.
                var chosen = AddFolderDialog.Ask(Window.GetWindow(this), folders);
                if (chosen is not { } value) return;
                what = value;
            }
        }
        await Session.Add(paths, what);
    }

    void RemoveSelected() {
        // The selection is copied into a list of FileItem before it goes to Session.Remove.
        if (_list.SelectedItems.Count > 0) Session.Remove(_list.SelectedItems.Cast<FileItem>().ToList());
    }

    void Tick(Func<FileItem, bool> on) {
        // Ticks do not change while the session is busy.
        if (Session.Busy) return;
        foreach (var item in _shown) item.SetTicked(on(item));
        Session.Touch();
    }

    /// <summary>
    /// Splits on ';' or '|', trims each part and drops empty ones. A part with * or ? becomes an
    /// anchored, case-insensitive regex: Escape turns "IMG_*" into "IMG_\*", and the replacements
    /// give ^IMG_.*$, which matches "img_001.jpg". A part without wildcards is a substring test, so
    /// "jpg" also matches "jpgnotes.txt". A name passes if any part matches; a blank pattern lets
    /// everything through.
    /// </summary>
    static Func<string, bool> Matcher(string pattern) {
        var tests = new List<Func<string, bool>>();
        foreach (var part in pattern.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (part.Contains('*') || part.Contains('?')) {
                var expr = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(part).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                tests.Add(expr.IsMatch);
            } else tests.Add(name => name.Contains(part, StringComparison.OrdinalIgnoreCase));
        return tests.Count == 0 ? (_ => true) : name => tests.Any(t => t(name));
    }

    /// <summary>Shows the rows whose names match the pattern and whose type is chosen.</summary>
    void Filter(bool touch) {
        var test = Matcher(_pattern.Text);
        var shown = new List<FileItem>(Session.Items.Count);
        foreach (var item in Session.Items) {
            item.Hidden = (_kind >= 0 && (int)item.Kind != _kind) || !test(item.Name);
            if (!item.Hidden) shown.Add(item);
        }
        _shown = shown;
        _list.ItemsSource = _shown;
        _empty.Visibility = Session.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (touch) Session.Touch();
    }

    async void OnListChanged() {
        // Refilters without touching, because the change came from Session.
        Filter(false);
        await ShowExtra();
    }

    /// <summary>Reads the file details that are needed and not read yet, in the background.</summary>
    async Task LoadDetails(Needs needs) {
        if (needs == Needs.None ||  !Session.Items.Any(i => i.Meta is null && Metadata.Wanted(i, needs))) return;
        _metaCancel?.Cancel();
        var cancel = _metaCancel = new CancellationTokenSource();
        var items = Session.Items.ToList();
        Session.Say("Reading file details…");
        try { await Task.Run(() => Metadata.Load(items, needs, cancel.Token), cancel.Token); }
        catch (OperationCanceledException) { return; }
        Session.Say("");
    }

    async Task ShowExtra() {
        // The chosen column is captured before the await. If the user picks another column while
        // details load, this call stops and the newer call fills the cells for its own column.
        var column = _column;
        await LoadDetails(column.Needs);
        if (column != _column) return;
        foreach (var item in Session.Items) item.ShowExtra(column.Text(item));
    }

    async Task SortBy(string key) {
        if (Session.Busy || Session.Items.Count == 0) return;
        // Clicking the current key flips the direction, and a new key starts ascending: with Name
        // ascending, clicking Name gives descending, then clicking Size gives ascending again.
        _asc = _sort != key || !_asc;
        _sort = key;

        Func<FileItem, IComparable?> get;
        // Name and New get placeholder getters because Compare handles those keys itself.
        if (key == "Name") get = _ => null;
        else if (key == "New") get = _ => null;
        else if (key == "Status") get = i => i.StatusKind * 1000 + (int)i.Outcome.Problem;
        else {
            // First throws for an unknown key; keys come only from the header clicks.
            var column = Extras.First(c => c.Name == key);
            await LoadDetails(column.Needs);
            get = column.Key;
        }

        var natural = NaturalComparer.Instance;
        // Stable: ties keep the order they are in, and rows missing the value go last.
        var pairs = Session.Items.ToList().Select((item, n) => (item, n)).ToList();
        pairs.Sort((p, q) => {
            int c = Compare(p.item, q.item);
            return c != 0 ? c : p.n.CompareTo(q.n);
        });
        // The header arrows change before Session.Reorder is called.
        ShowSort();
        Session.Reorder(pairs.Select(p => p.item).ToList());

        // A missing value returns 1 or -1 before the direction is applied, so rows without a value
        // stay last whether ascending or descending, and two missing values are ordered by name
        // ascending either way. Strings use the natural comparer; other keys use CompareTo.
        int Compare(FileItem a, FileItem b) {
            int c;
            if (key == "Name") c = natural.Compare(a.Name, b.Name);
            else if (key == "New") c = natural.Compare(a.Outcome.NewName, b.Outcome.NewName);
            else {
                var x = get(a);
                var y = get(b);
                if (x is null || y is null) return x is null && y is null ? natural.Compare(a.Name, b.Name) : (x is null ? 1 : -1);
                c = x is string sx && y is string sy ? natural.Compare(sx, sy) : x.CompareTo(y);
            }
            // Equal values fall back to the current name before the direction is applied, so in
            // descending order ties are also reversed by name.
            if (c == 0) c = natural.Compare(a.Name, b.Name);
            return _asc ? c : -c;
        }
    }

    void ShowSort() {
        // The arrow is added only to the header of the active sort key.
        string arrow(string key) => _sort != key ? "" : "  " + (_asc ? "▲" : "▼");
        _hName.Text = "CURRENT NAME" + arrow("Name");
        _hNew.Text = "NEW NAME" + arrow("New");
        _hStatus.Text = "STATUS" + arrow("Status");
        // The extra column shows a bare arrow because the chooser beside it already carries the
        // label.
        _hExtra.Text = _sort == _column.Name ? (_asc ? "▲" : "▼") : "↕";
    }

    void OnListKey(object sender, KeyEventArgs e) {
        if (e.Key == Key.Delete) { RemoveSelected(); e.Handled = true; }
        else if (e.Key == Key.Space && _list.SelectedItems.Count > 0 && !Session.Busy) {
            var rows = _list.SelectedItems.Cast<FileItem>().ToList();
            bool on = !rows[0].Ticked;
            foreach (var item in rows) item.SetTicked(on);
            Session.Touch();
            e.Handled = true;
        }
    }

    static FileItem? RowAt(object source) {
        // Walks up from the hit element to its ListBoxItem, using the visual parent for visuals
        // and the logical parent for content elements such as a Run. Reaching the ScrollViewer
        // first means the press was on empty space below the rows, which gives null.
        for (var element = source as DependencyObject; element is not null; element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element)) {
            if (element is ListBoxItem row) return row.DataContext as FileItem;
            if (element is ScrollViewer) return null;
        }
        return null;
    }

    /// <summary>Whether the press was on a row's tick box, which already does its job.</summary>
    static bool InCheckBox(object source) {
        // Stops at the row's ListBoxItem, so only a tick box inside the row counts.
        for (var element = source as DependencyObject;
             element is not null && element is not ListBoxItem;
             element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            if (element is CheckBox) return true;
        return false;
    }

    /// <summary>
    /// State shared by the down, move and up handlers: press point, pressed row and whether the
    /// selection change was held back.
    /// </summary>
    Point _down;
    FileItem? _downRow;
    bool _heldSelection;

    void OnListDown(object sender, MouseButtonEventArgs e) {
        // A press on a tick box records no row, so no drag starts from it.
        _downRow = InCheckBox(e.OriginalSource) ? null : RowAt(e.OriginalSource);
        _down = e.GetPosition(_list);
        _heldSelection = false;
        // A press on an already selected row is held back until it turns out not to be a drag:
        // ListBox selects on the down, so without this holding several rows to move them would
        // collapse the selection to the one row under the mouse.
        if (_downRow is not null && Keyboard.Modifiers == ModifierKeys.None && _list.SelectedItems.Count > 1 && _list.SelectedItems.Contains(_downRow)) {
            _heldSelection = true;
            _list.Focus(); // keyboard actions still act on the whole selection
            e.Handled = true;
        }
    }

    void OnListUp(object sender, MouseButtonEventArgs e) {
        // When the press was held back and no drag followed, the click finishes by selecting just
        // that row, which is what ListBox would have done on the press.
        if (_heldSelection && _downRow is not null) _list.SelectedItem = _downRow;
        _heldSelection = false;
        _downRow = null;
    }

    void OnListMove(object sender, MouseEventArgs e) {
        if (e.LeftButton != MouseButtonState.Pressed || _downRow is null || Session.Busy) return;
        var point = e.GetPosition(_list);
        // A drag starts only after the mouse moves 6 pixels or more on either axis from the press
        // point.
        if (Math.Abs(point.X - _down.X) < 6 && Math.Abs(point.Y - _down.Y) < 6) return;
        // A drag begun on an unselected row selects that row first.
        if (!_list.SelectedItems.Contains(_downRow)) _list.SelectedItem = _downRow;
        // The whole selection goes with the drag.
        var rows = _list.SelectedItems.Cast<FileItem>().ToList();
        // State is cleared before DoDragDrop, which blocks until the drop ends.
        _downRow = null;
        _heldSelection = false;
        DragDrop.DoDragDrop(_list, new DataObject("moniker-rows", rows), DragDropEffects.Move);
    }

    /// <summary>
    /// Depth-first search for the first ScrollViewer in the list's visual tree, which is the one
    /// that scrolls the rows.
    /// </summary>
    static ScrollViewer? Scroller(DependencyObject root) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer scroller) return scroller;
            if (Scroller(child) is { } deeper) return deeper;
        }
        return null;
    }

    void OnListDragOver(object sender, DragEventArgs e) {
        // Only row drags from this list are handled; other data formats fall through.
        if (!e.Data.GetDataPresent("moniker-rows")) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
        // Scrolls the list when the drag nears its top or bottom edge.
        if (Scroller(_list) is not { } scroll) return;
        double where = e.GetPosition(_list).Y;
        // Each DragOver within 28 pixels of the top or bottom edge scrolls 24 pixels that way.
        if (where < 28) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 24);
        else if (where > _list.ActualHeight - 28) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 24);
    }

    void OnListDrop(object sender, DragEventArgs e) {
        if (e.Data.GetData("moniker-rows") is not List<FileItem> moving) return;
        e.Handled = true;
        var onto = RowAt(e.OriginalSource);
        var set = new HashSet<FileItem>(moving);
        // A drop onto one of the dragged rows changes nothing.
        if (onto is not null && set.Contains(onto)) return;
        // Works on the full list; the dragged rows land where they were dropped, in their own order.
        var rest = Session.Items.Where(i => !set.Contains(i)).ToList();
        // The dragged rows go before the target row, or to the end when dropped on empty space:
        // with A B C D E, dragging B and D onto A leaves A C E, inserts at 0 and gives B D A C E.
        int at = onto is null ? rest.Count : rest.IndexOf(onto);
        if (at < 0) at = rest.Count;
        rest.InsertRange(at, Session.Items.Where(set.Contains));
        // A manual order no longer matches any sort, so the sort key and arrows are cleared.
        _sort = ""; ShowSort();
        Session.Reorder(rest);
        // The moved rows are selected again after the reorder.
        foreach (var item in moving) _list.SelectedItems.Add(item);
    }

    /// <summary>
    /// Rebuilds every card because each card's handlers capture its index. _open is cleared when it
    /// points past the last rule, and errors are reapplied once _errors has been refilled.
    /// </summary>
    void RenderRules() {
        _cards.Children.Clear();
        _summaries.Clear(); _errors.Clear();
        var rules = Session.Rules;
        if (rules.Count == 0) {
            _cards.Children.Add(Kit.Card(Kit.Stack(6,
                Kit.T("No rules yet", 14, semi: true),
                Kit.T("Add a rule above: replace some text, add numbers, put the photo's date at the front. Stack as many as you like; they are applied from the top down, and each can be switched off without removing it. Or pick a ready-made preset.",
                    12.5, Kit.Dim, wrap: true)), 14));
            return;
        }
        if (_open >= rules.Count) _open = -1;
        for (int i = 0; i < rules.Count; i++) _cards.Children.Add(Card(i));
        ShowRuleErrors();
    }

    /// <summary>
    /// Builds one card with a tick to switch the rule on or off, a drag grip, up, down and remove
    /// buttons, the title and summary, an error line and an editor body shown only for the open
    /// card.
    /// </summary>
    Border Card(int index) {
        var rule = Session.Rules[index];
        var body = new Border { Margin = Gap(0, 10, 0, 0), Visibility = index == _open ? Visibility.Visible : Visibility.Collapsed };
        var summary = Kit.T(rule.Summary(), 12, Kit.Dim);
        var error = Kit.T("", 12, Kit.Bad, semi: true, wrap: true);
        error.Visibility = Visibility.Collapsed;
        error.Margin = Gap(0, 4, 0, 0);
        _summaries.Add(summary);
        _errors.Add(error);

        var on = new CheckBox { IsChecked = rule.On, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Switch this rule on or off without removing it." };
        on.Click += (_, _) => { rule.On = on.IsChecked == true; Session.Touch(); };
        var grip = Kit.T("\uE76F", 13, Kit.Faint);
        grip.FontFamily = new FontFamily("Segoe MDL2 Assets");
        grip.Cursor = Cursors.SizeAll;
        grip.ToolTip = "Drag to move this rule up or down. Rules are applied from the top.";
        grip.VerticalAlignment = VerticalAlignment.Center;
        grip.Margin = Gap(0, 0, 8, 0);
        grip.Padding = Gap(2, 6, 2, 6);

        var up = Kit.Icon("\uE70E", "Move up");
        var down = Kit.Icon("\uE70D", "Move down");
        var del = Kit.Icon("\uE711", "Remove this rule");
        up.IsEnabled = index > 0;
        down.IsEnabled = index < Session.Rules.Count - 1;
        up.Click += (_, _) => MoveRule(index, index - 1);
        down.Click += (_, _) => MoveRule(index, index + 1);
        del.Click += (_, _) => {
            Session.Rules.RemoveAt(index);
            // Keeps the same card open after a removal: open 3 with rule 1 removed becomes 2;
            // removing the open rule closes it.
            _open = _open == index ? -1 : _open > index ? _open - 1 : _open;
            RenderRules();
            Session.Touch();
        };

        var titles = Kit.Stack(1, Kit.T($"{index + 1}.  {rule.Title}", 13.5, semi: true), summary);
        titles.Margin = Gap(9, 0, 0, 0);
        titles.Cursor = Cursors.Hand;
        titles.Background = Brushes.Transparent;
        titles.ToolTip = "Click to open or close this rule's settings.";

        var headRow = new DockPanel { Background = Brushes.Transparent };
        var tools = Kit.Inline(0, up, down, del);
        DockPanel.SetDock(tools, Dock.Right);
        DockPanel.SetDock(grip, Dock.Left);
        DockPanel.SetDock(on, Dock.Left);
        headRow.Children.Add(tools);
        headRow.Children.Add(grip);
        headRow.Children.Add(on);
        headRow.Children.Add(titles);

        // Edit passes itself as the editor's rebuild callback so the editor can be rebuilt in
        // place; the change callback refreshes the summary and touches the session.
        void Edit() => body.Child = RuleEditor.Build(rule, () => { summary.Text = rule.Summary(); Session.Touch(); }, Edit);
        if (index == _open) Edit();

        var card = Kit.Card(Kit.Stack(0, headRow, error, body), 12);
        card.Margin = Gap(0, 0, 6, 8);
        if (index == _open) card.BorderBrush = Kit.Accent;

        titles.MouseLeftButtonUp += (_, _) => { _open = _open == index ? -1 : index; RenderRules(); };
        // The drag carries the rule's index, and a drop onto another card moves that rule to the
        // target card's index.
        grip.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragDrop.DoDragDrop(card, new DataObject("moniker-rule", index), DragDropEffects.Move); };
        card.AllowDrop = true;
        card.DragOver += (_, e) => {
            if (!e.Data.GetDataPresent("moniker-rule")) return;
            e.Effects = DragDropEffects.Move; e.Handled = true;
        };
        card.Drop += (_, e) => {
            if (e.Data.GetData("moniker-rule") is not int from) return;
            e.Handled = true;
            MoveRule(from, index);
        };
        return card;
    }

    void MoveRule(int from, int to) {
        var rules = Session.Rules;
        // Out-of-range or equal indexes do nothing.
        if (from == to || from < 0 || to < 0 || from >= rules.Count || to >= rules.Count) return;
        var rule = rules[from];
        rules.RemoveAt(from);
        rules.Insert(to, rule);
        // Keeps the same rule open: with open 2, moving 0 to 3 shifts it to 1, and moving 4 to 1
        // shifts it to 3.
        if (_open == from) _open = to;
        else {
            if (from < _open && to >= _open) _open--;
            else if (from > _open && to <= _open) _open++;
        }
        RenderRules();
        Session.Touch();
    }

    void ShowRuleErrors() {
        // Errors are keyed by rule index; a rule without an entry, or every rule when there is no
        // plan, gets its error line hidden.
        var errors = Session.Plan?.RuleErrors;
        for (int i = 0; i < _errors.Count; i++) {
            var word = errors is not null && errors.TryGetValue(i, out var problem) ? problem : "";
            _errors[i].Text = word;
            _errors[i].Visibility = word.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    void SavePreset() {
        if (!Session.Allowed()) return;
        if (Session.Rules.Count == 0) { Session.Say("Add at least one rule before saving a preset.", problem: true); return; }
        // The validator warns when the name already exists and returns null otherwise; a null name
        // means the dialog was cancelled.
        var name = NameDialog.Ask(Window.GetWindow(this), "Save these rules as a preset",
            "The preset keeps every rule in the stack, switched on or off as it is now.", "",
            "Save", n => Session.Data.PresetExists(n) ? "A preset of that name exists and will be replaced." : null);
        if (name is null) return;
        Session.Data.SavePreset(name, Rule.Save(Session.Rules));
        Session.Say($"Saved the preset \"{name}\".");
    }

    /// <summary>
    /// The destination row is needed only for copy and move.
    /// </summary>
    void ShowDest() => _destRow.Visibility = Session.Options.Mode == ActionMode.Rename ? Visibility.Collapsed : Visibility.Visible;

    void ShowPlan() {
        var plan = Session.Plan;
        var mode = Session.Options.Mode;
        string name = mode switch { ActionMode.Copy => "Copy", ActionMode.Move => "Move", _ => "Rename" };

        // Three states: an empty list, a finished or not yet previewed list, and a live plan.
        if (Session.Items.Count == 0) {
            _counts.Text = "No files yet";
            _hint.Text = Session.Message;
        } else if (Session.Settled || plan is null) {
            _counts.Text = Session.Settled ? "Done" : Session.Doing.Length > 0 ? Session.Doing : Fmt.Count(Session.Items.Count, "file", "files") + " in the list";
            _hint.Text = Session.Message;
        } else {
            string verb = plan.Options.Mode switch { ActionMode.Copy => "to copy", ActionMode.Move => "to move", _ => "to rename" };
            _counts.Text = $"{plan.Renamed:N0} {verb}   ·   {plan.Unchanged:N0} unchanged   ·   {plan.Problems:N0} with problems"
                         + (plan.Skipped > 0 ? $"   ·   {plan.Skipped:N0} skipped" : "")
                         + (plan.LeftOut > 0 ? $"   ·   {plan.LeftOut:N0} left out" : "");
            // The hint shows the first of these that applies: work in progress, the blocker when
            // there are problems or rule errors, a session message, then notes on settled clashes
            // or skipped files.
            _hint.Text = Session.Doing.Length > 0 ? Session.Doing
                : plan.Problems > 0 || plan.RuleErrors.Count > 0 ? plan.Blocker
                : Session.Message.Length > 0 ? Session.Message
                : plan.Resolved > 0 ? Fmt.Count(plan.Resolved, "clash was", "clashes were") + " settled by adding a number in brackets."
                : plan.Skipped > 0 ? Fmt.Count(plan.Skipped, "file is", "files are") + " skipped for lack of a detail a rule asks for; the Status column says which."
                : "";
        }

        bool warn = plan is not null && !Session.Settled && (plan.Problems > 0 || plan.RuleErrors.Count > 0);
        // && binds tighter than ||, so the hint turns Watch when the plan warns or when a
        // non-empty message is marked as a problem, but never while work is in progress.
        _hint.Foreground = Session.Doing.Length > 0 ? Kit.Dim : warn || Session.MessageIsProblem && Session.Message.Length > 0 ? Kit.Watch : Kit.Dim;
        _hint.Visibility = _hint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _counts.Foreground = plan is not null && plan.Problems > 0 && !Session.Settled ? Kit.Watch : Kit.Fg;

        // Applying needs a live plan with no blocker, and no running work or preview.
        bool canApply = plan is not null && !Session.Settled && plan.Blocker.Length == 0 && !Session.Busy && !Session.Previewing;
        _rename.IsEnabled = canApply;
        _rename.Content = plan is not null && !Session.Settled && plan.Renamed > 0
            ? name + " " + Fmt.Count(plan.Renamed, "file", "files")
            : name;
        _rename.ToolTip = canApply ? "Nothing is ever overwritten, and Undo puts every name back." : (plan is not null && !Session.Settled ? plan.Blocker : null);
        // Lets the blocker tooltip show while the button is disabled.
        ToolTipService.SetShowOnDisabled(_rename, true);
        _leaveOut.Visibility = plan is not null && plan.Problems > 0 && !Session.Settled ? Visibility.Visible : Visibility.Collapsed;
        _undo.IsEnabled = !Session.Busy && Session.Data.LastUndoable() is not null;
        _export.IsEnabled = Session.Items.Count > 0;

        var (ms, rows) = Session.LastPreview;
        // Shows how long the last preview took, for example "preview of 1,200 in 350 ms" below one
        // second.
        _timing.Text = plan is null || Session.Settled || rows <= 0 ? ""
            : $"preview of {rows:N0} in " + (ms < 1000 ? $"{ms:0} ms" : $"{ms / 1000:0.0} s");
        ShowRuleErrors();
    }

    async Task Rename() {
        var owner = Window.GetWindow(this);
        // When a file fails, the user may leave it out and try again with the rest, as long as
        // the new preview has nothing that blocks it.
        for (int attempt = 0; attempt < 50; attempt++) {
            var before = Session.Plan;
            var result = await Session.Rename();
            if (result is null || result.Ok) return;
            // The failed row is looked up by index in Session.Items, and only when a plan existed
            // before the run and the index is in range.
            FileItem? failed = before is not null && result.FailedIndex >= 0 && result.FailedIndex < Session.Items.Count
                ? Session.Items[result.FailedIndex] : null;
            if (!FailureDialog.Ask(owner, result, failed is not null) || failed is null) return;
            failed.SetTicked(false);
            await Session.Preview();
            // A fresh preview with an empty blocker starts the next try; a blocker or a missing
            // plan ends with a message.
            if (Session.Plan?.Blocker is { Length: 0 }) continue;
            Session.Say("With that file left out the rest needs another look: " +
                (Session.Plan?.Blocker ?? "nothing is left to rename."), problem: true);
            return;
        }
    }

    async Task Undo() {
        // Undoes the most recent batch that can still be undone and shows the result when there is
        // one.
        if (Session.Busy) return;
        var batch = Session.Data.LastUndoable();
        if (batch is null) return;
        var result = await Session.Undo(batch.Id);
        if (result is not null) Dialog.ShowUndo(Window.GetWindow(this), result);
    }
}
