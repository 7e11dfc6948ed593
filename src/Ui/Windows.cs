/*
 * Three WPF surfaces of the renamer live here: a dialog that reports a rename which stopped
 * partway, a licence page, and a presets page. FailureDialog.Ask builds its text from a
 * RenameResult, and its boolean result tells the caller whether to skip the failed file.
 * LicencePage renders the static Licensing status and re-renders on Licensing.Changed. Its
 * activation, check, deactivation and update actions go through Licensing.Client, and a shared
 * busy flag lets only one run at a time. PresetsPage rebuilds its whole list from Session.Data on
 * every refresh, and each action first asks Session.Allowed.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Mint.Client;
using Moniker.Core;

namespace Moniker.Ui;

/// <summary>
/// Shown when a rename stopped partway: says which file failed and why, and whether the files
/// renamed before it were all put back.
/// </summary>
public sealed class FailureDialog : Dialog
{
    /// <summary>
    /// The constructor is private, so Ask is the only way to build the dialog; the second label is
    /// "Close" only when a confirm label is given, otherwise both are null.
    /// </summary>
    FailureDialog(Window owner, string title, UIElement body, string? confirm)
        : base(owner, title, body, confirm, 680, confirm is null ? null : "Close") { }

    /// <param name="canSkip">Whether leaving the failed file out and retrying may be offered.</param>
    public static bool Ask(Window owner, RenameResult r, bool canSkip)
    {
        // Ask returns true only when ShowDialog returns true, and the skip label is passed only
        // when skipping is offered.
        var kids = new List<UIElement>();
        // An empty FailedPath leaves the name empty, so only the reason is shown. A positive Code
        // is appended (e.g. 32 gives "(Windows error 32)") and 0 adds nothing.
        var name = r.FailedPath.Length > 0 ? Path.GetFileName(r.FailedPath) : "";
        if (name.Length > 0)
            kids.Add(Box(Kit.T(name, 14, null, true), Kit.T(Path.GetDirectoryName(r.FailedPath) ?? "", 12, Kit.Dim),
                         Kit.T("Why: " + r.Reason + (r.Code > 0 ? $"  (Windows error {r.Code})" : ""), 13, Kit.Watch)));
        else kids.Add(Box(Kit.T("Why: " + r.Reason, 13, Kit.Watch)));

        // RolledBack chooses between the all-restored message and a list of the stranded entries
        // that could not be put back.
        if (r.RolledBack)
            kids.Add(Kit.T("Nothing was changed. The files renamed before this one were all put back, so every file has the name it had before you pressed Rename.", 13, Kit.Dim));
        else
        {
            var list = new StackPanel();
            // At most 40 stranded lines are listed; with 45 the list shows 40 followed by "…and 5
            // more", inside a scroll viewer capped at 220 high.
            foreach (var line in r.Stranded.Take(40)) list.Children.Add(Kit.T(line, 12, Kit.Dim));
            if (r.Stranded.Count > 40) list.Children.Add(Kit.T($"…and {r.Stranded.Count - 40:N0} more", 12, Kit.Faint, false, false));
            kids.Add(Kit.T("The files renamed before this one were put back, except these, which could not be. Moniker will try again the next time it starts.", 13, Kit.Bad));
            kids.Add(Box(new ScrollViewer { Content = list, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        }
        // Skipping is offered only if the caller allows it, everything was rolled back, and
        // FailedIndex identifies the file; otherwise the confirm label is null.
        bool offerSkip = canSkip && r.RolledBack && r.FailedIndex >= 0;
        if (offerSkip) kids.Add(Kit.T("You can close the program that has the file open and press Rename again, or leave this one file out and rename the rest now.", 12.5, Kit.Faint));
        return new FailureDialog(owner, "The rename stopped", Kit.Stack(12, kids.ToArray()),
                                 offerSkip ? "Skip that file and retry" : null).ShowDialog() == true;
    }
}

/// <summary>Licence, purchase and self-update. Driven by the embedded Mint client.</summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// _note holds the feedback from the last action and is written only through Say; Render
    /// changes its visibility but not its text.
    /// </summary>
    readonly TextBlock _state = Kit.T("", 24, null, true, false), _message = Kit.T("", 13.5),
                       _detail = Kit.T("", 12.5, Kit.Dim), _note = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// Upper casing turns every typed character of the key into a capital before it reaches
    /// Activate.
    /// </summary>
    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    readonly Button _activate = Btn("Activate"), _buy = Btn("Buy a licence"), _check = Btn("Check licence now"),
                    _deactivate = Btn("Deactivate this PC"), _manage = Btn("Manage licence online");
    /// <summary>
    /// Render shows _keyPanel when there is no licence and _ownerPanel when there is one, never
    /// both.
    /// </summary>
    readonly StackPanel _keyPanel, _ownerPanel;
    readonly TextBlock _updateText = Kit.T("", 13);
    readonly Button _updateCheck = Btn("Check for updates"), _install = Btn("Download and install");
    /// <summary>
    /// Busy sets this flag, so a click or Enter while an action is still awaiting is dropped rather
    /// than queued.
    /// </summary>
    bool _busy;

    public override string Title => "Licence";
    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Builds a horizontal row and centres each FrameworkElement child vertically, so the text box
    /// and buttons line up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(kid);
        }
        return row;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);
        // Enter in the key box and the Activate button both call Activate, and the busy flag
        // ignores a second trigger while the first is running.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim), Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        // Columns take relative widths 2.2, 0.8 and 0.8. The colour callback paints column 2 with
        // Kit.Good, column 0 with Kit.Fg and the rest with Kit.Dim.
        var grid = new Table(("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
        grid.SetRows([["Scanning folders and drives for identical files", "No", "Yes"],
                      ["Similar photos", "No", "Yes"],
                      ["Results, preview, folder comparison and export to CSV", "No", "Yes"],
                      ["Auto-select rules and clean-up: Recycle Bin, move to a folder, hard links", "No", "Yes"],
                      ["History and undo", "No", "Yes"]],
                     (_, c) => c == 2 ? Kit.Good : c == 0 ? Kit.Fg : Kit.Dim, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12, grid, Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that. After the trial Moniker shows only a screen for entering a key; what it learned about your files and your clean-up history are kept, so they are there when you decide.", 12, Kit.Faint))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));
        // This text remains until CheckUpdate, Install or ShowPendingUpdate replaces it; the
        // install button stays hidden until a pending update exists.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Subscribing before the first Render means a status set by any action on this page, or
        // elsewhere, redraws it.
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Showing the page clears the previous action's note, then renders and brings back an update
    /// found on an earlier check.
    /// </summary>
    public override void Shown() { _note.Text = ""; Render(); ShowPendingUpdate(); }

    /// <summary>
    /// The headline colour is Good for Licensed, Accent for any other state that can still run, and
    /// Watch otherwise. Trial and Expired get fixed messages and every other state shows the
    /// status's own message.
    /// </summary>
    void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. After it ends, Moniker stops working until a licence key is entered; nothing on your disk is touched and your history is kept.",
            LicenceState.Expired => "The trial has ended. Enter a licence key to carry on.",
            _ => s.Message,
        };
        // The detail lines are joined with spaces and hidden when there are none. A null
        // OfflineUntil is shown as working offline indefinitely.
        var lines = new List<string>();
        if (s.Licence is { } l)
        {
            lines.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            lines.Add(l.OfflineUntil is { } off ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can." : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The panels depend on whether a Licence object exists, not on State, so a rejected or
        // missing licence shows the key entry.
        bool licensed = s.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false) { _note.Text = text; _note.Foreground = problem ? Kit.Bad : Kit.Good; _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible; }

    static void Open(string url)
    {
        // UseShellExecute hands the URL to its default handler. A failure is only logged, with no
        // note on the page.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>
    /// Busy is the wrapper for every async action: it returns at once if one is running, logs any
    /// unhandled exception and shows it as a problem note, and clears the flag in finally even
    /// after a failure.
    /// </summary>
    async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        // A key that is empty after trimming only shows a problem note; the server is not
        // contacted.
        var key = _key.Text.Trim();
        if (key.Length == 0) { Say("Enter your licence key first.", true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key box is cleared only on success, so a mistyped key can be corrected. The returned
        // status is applied whether or not activation succeeded.
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        // force: true asks for a check with the server now. Outcomes other than the three handled
        // below update the status but leave the note as it was.
        var r = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(r.Status);
        if (r.Outcome == CheckOutcome.Confirmed) Say("Confirmed with the licence server just now.");
        else if (r.Outcome == CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.", true);
        else if (r.Outcome == CheckOutcome.NoHardware) Say(r.Status.Message, true);
    });

    Task Deactivate() => Busy(async () =>
    {
        // Cancelling the confirmation returns inside Busy, so nothing is sent and the flag is
        // released.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Moniker", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var ok = await Licensing.Client.DeactivateAsync();
        // The status is reloaded and re-applied whether or not deactivation succeeded, so the
        // panels reflect whatever is now stored.
        Licensing.Reload(); Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", !ok);
    });

    void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } u) return;
        // Size is divided by 1048576 to give megabytes, e.g. 52428800 gives "50.0 MB". TrimEnd
        // drops the trailing newline when Notes is empty.
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // The old offer is cleared before asking, so a failed check leaves no stale install
        // button.
        _install.Visibility = Visibility.Collapsed; Licensing.PendingUpdate = null;
        try
        {
            // An update found is stored and shown. No update but not entitled names the latest
            // version and the renewal address, otherwise it reports up to date. Verification and
            // unreachable errors go to the update text and others fall through to Busy.
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null) ShowPendingUpdate();
            else if (!check.Entitled) _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    Task Install() => Busy(async () =>
    {
        // Install does nothing without a pending update, which only CheckUpdate sets.
        if (Licensing.PendingUpdate is not { } u) return;
        try
        {
            // Progress created here reports on the UI thread; a fraction such as 0.42 is shown as
            // "42%".
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(u, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer is started before quitting. If starting it throws Win32Exception,
            // QuitForUpdate is never reached and the app keeps running.
            Licensing.Client.LaunchInstaller(path, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}

/// <summary>Named rule stacks: build once, reuse, share.</summary>
public sealed class PresetsPage : PageBase
{
    public override string Title => "Presets";
    readonly StackPanel _list = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    /// <summary>
    /// The page's content is _list, which Refresh empties and rebuilds completely.
    /// </summary>
    public PresetsPage() => Content = _list;
    /// <summary>
    /// Every visit re-reads the presets from Session.Data, so changes made on the Rename page show
    /// up.
    /// </summary>
    public override void Shown() => Refresh();

    /// <summary>
    /// Same note helper as the licence page; an empty text hides the note.
    /// </summary>
    void Say(string text, bool problem = false) { _note.Text = text; _note.Foreground = problem ? Kit.Bad : Kit.Good; _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; }

    public override void Refresh()
    {
        // Because Refresh rebuilds everything, actions call it first and Say afterwards, so their
        // message lands on the rebuilt note.
        _list.Children.Clear();
        var presets = Session.Data.LoadPresets();

        var import = new Button { Content = "Import presets…" };
        import.Click += (_, _) =>
        {
            // Every action that uses or changes presets first checks Session.Allowed and does
            // nothing if it returns false.
            if (!Session.Allowed()) return;
            var dlg = new OpenFileDialog { Filter = "Moniker presets (*.monikerpreset)|*.monikerpreset|All files (*.*)|*.*", Title = "Import presets" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // Only IO, access and invalid-data errors become a note; an empty import reports
                // that the file held no presets.
                var names = Core.Presets.Import(Session.Data, dlg.FileName);
                Refresh();
                Say(names.Count == 0 ? "That file holds no presets." : $"Imported {Fmt.Count(names.Count, "preset", "presets")}: {string.Join(", ", names)}.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            { Say("Could not import: " + e.Message, true); }
        };
        var exportAll = Kit.Ghost("Export all…");
        // Export all uses the list loaded by this Refresh, so it matches what the page shows.
        exportAll.Click += (_, _) => Export(presets, "Moniker presets");

        var intro = Kit.Card(Kit.Stack(10, Kit.T("A preset is a rule stack saved under a name. Save one from the Rename page; load it there, or here. Preset files can be shared with another PC.", 13, Kit.Dim),
                                       Kit.Inline(8, import, exportAll)), 16);
        intro.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(intro);
        // The note sits under the intro card and keeps its text across rebuilds; visibility
        // follows that text.
        _note.Margin = new Thickness(2, 0, 0, 12);
        _note.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Add(_note);

        foreach (var p in presets)
        {
            // Rules are parsed again on each rebuild and numbered from 1; rules that are off are
            // marked "(switched off)".
            var rules = Rule.Load(p.Rules);
            var head = Kit.T(p.Name, 14.5, null, true);
            var tag = Kit.T(p.BuiltIn ? "Ready-made" : "Yours", 11.5, p.BuiltIn ? Kit.Accent : Kit.Dim, true, false);
            var steps = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            for (int i = 0; i < rules.Count; i++)
                steps.Children.Add(Kit.T($"{i + 1}.  {rules[i].Title}: {rules[i].Summary()}" + (rules[i].On ? "" : "  (switched off)"), 12.5, Kit.Dim));

            var load = new Button { Content = "Use on the Rename page" };
            load.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                // Loading replaces the session's rules, reports it, then switches to the Rename
                // page if a navigator is set.
                Session.SetRules(rules);
                Session.Say("Loaded the preset \"" + p.Name + "\".");
                Kit.Navigate?.Invoke("Rename");
            };
            var export = Kit.Ghost("Export…");
            export.Click += (_, _) => Export([p], p.Name);
            var delete = Kit.Ghost("Delete");
            delete.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                if (!Dialog.Confirm(Window.GetWindow(this), "Delete the preset \"" + p.Name + "\"?",
                    p.BuiltIn ? "This is one of the ready-made presets. It will not come back by itself." : "The preset is removed from Moniker. Files it was used on are not affected.", "Delete")) return;
                // Deletion happens only after confirmation. Built-in presets get a warning that
                // they will not return.
                Session.Data.DeletePreset(p.Id); Refresh(); Say("Deleted \"" + p.Name + "\".");
            };

            var card = Kit.Card(Kit.Stack(4, tag, head, steps, new Border { Height = 6 }, Kit.Inline(8, load, export, delete)), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }
        // The empty message is added after the intro and note, so import stays available.
        if (presets.Count == 0) _list.Children.Add(Kit.T("No presets. Build a rule stack on the Rename page and choose \"Save as preset\".", 13, Kit.Dim));
    }

    void Export(IReadOnlyList<Preset> presets, string name)
    {
        // Nothing happens when the session is not allowed or there is nothing to export.
        if (!Session.Allowed() || presets.Count == 0) return;
        // Invalid file-name characters are removed by splitting on them and joining the pieces,
        // e.g. "A/B: C" becomes "AB C". A null path means the save was cancelled.
        var path = Kit.AskPresetFile(string.Concat(name.Split(Path.GetInvalidFileNameChars())));
        if (path is null) return;
        // The count shown is the value Presets.Export returns. Only IO and access errors become a
        // note.
        try { Say($"Saved {Fmt.Count(Presets.Export(presets, path), "preset", "presets")} to {path}."); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say("Could not save: " + e.Message, true); }
    }
}
