/*
 * Shows past rename batches as cards in one vertical list, which Refresh throws away and rebuilds
 * each time the page is shown and after an undo. Refresh reads the batches from Session.Data and
 * builds a card for each: a heading, the folder line, the batch's numbered rules, a status line
 * and the action buttons. A batch's file list is fetched only when its toggle is first clicked.
 * Undo counts on a background task how many files can still be put back, asks for confirmation,
 * runs Session.Undo, keeps the summary in _note and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Moniker.Core;

namespace Moniker.Ui;

public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Caps both the number of batch cards and the file rows inside one card; anything past it
    /// becomes a single "…and N more" line, e.g. 250 batches give 200 cards and "…and 50 older
    /// batches."
    /// </summary>
    private const int MaxShown = 200;

    public override string Title => "History";

    private readonly StackPanel _list = new();
    /// <summary>
    /// Kept as a field so it outlives the rebuild in Refresh; only Undo sets its text, so it stays
    /// hidden until the first undo and then keeps the latest summary.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public HistoryPage()
    {
        Content = _list;
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        // Everything is rebuilt, and the note goes in first so it always heads the list.
        _list.Children.Clear();
        _note.Margin = new Thickness(2, 0, 0, 12);
        // Collapsed while empty so a blank note takes no space.
        _note.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Add(_note);

        var batches = Session.Data.Batches();
        if (batches.Count == 0)
        {
            _list.Children.Add(Kit.Card(Kit.Stack(6,
                Kit.T("No renames yet", 15, null, true),
                Kit.T("Each batch will be listed here with its date, its folder, the number of files and the rules used. Any batch can be undone later, as long as the files are still where Moniker left them.",
                      13, Kit.Dim, wrap: true)), 18));
            return;
        }

        foreach (var batch in batches.Take(MaxShown))
        {
            // Any mode other than Copy or Move, Rename included, reads "renamed".
            var verb = batch.Mode == ActionMode.Copy ? "copied" : batch.Mode == ActionMode.Move ? "moved" : "renamed";
            var head = Kit.T($"{Fmt.Local(batch.Ts):ddd d MMM yyyy, HH:mm}   ·   {Fmt.Count(batch.Files, "file", "files")} {verb}",
                             14, null, true, true);
            // A plain rename stays in one folder, so only copies and moves show "source →
            // destination".
            var where = Kit.T(batch.Mode == ActionMode.Rename ? batch.Folder : batch.Folder + "  →  " + batch.Dest,
                              12.5, Kit.Dim, wrap: true);

            var rules = Rule.Load(batch.Rules);
            var ruleList = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            for (var i = 0; i < rules.Count; i++)
                ruleList.Children.Add(Kit.T($"{i + 1}.  {rules[i].Title}: {rules[i].Summary()}", 12.5, Kit.Dim, wrap: true));

            // Status "done" shows no line; any other status is shown with its first letter
            // upper-cased, e.g. "undone" becomes "Undone", plus the undo time when UndoneTs is
            // positive.
            var state = batch.Status == "done"
                ? ""
                : char.ToUpperInvariant(batch.Status[0]) + batch.Status[1..] +
                  (batch.UndoneTs > 0 ? $" on {Fmt.Local(batch.UndoneTs):d MMM yyyy, HH:mm}" : "");
            var stateLine = Kit.T(state, 12.5, Kit.Watch, true);
            stateLine.Visibility = stateLine.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            var files = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            var show = Kit.Ghost("Show the files");
            show.Click += (_, _) =>
            {
                // Items are loaded on the first click only; later clicks just toggle visibility,
                // so the rows show the data from that first opening until Refresh rebuilds the
                // card.
                if (files.Children.Count == 0)
                {
                    var changed = Session.Data.BatchItems(batch.Id);
                    foreach (var item in changed.Take(MaxShown))
                    {
                        // Case is ignored, so a destination in the same folder shows only its new
                        // name, while one elsewhere shows its full path; rows whose state is
                        // "restored" get "(put back)".
                        var sameFolder = string.Equals(Path.GetDirectoryName(item.Src),
                                                       Path.GetDirectoryName(item.Dst), StringComparison.OrdinalIgnoreCase);
                        files.Children.Add(Kit.T(Path.GetFileName(item.Src) + "  →  " +
                                                 (sameFolder ? Path.GetFileName(item.Dst) : item.Dst) +
                                                 (item.State == "restored" ? "   (put back)" : ""),
                                                 12, Kit.Dim));
                    }
                    if (changed.Count > MaxShown)
                        files.Children.Add(Kit.T($"…and {changed.Count - MaxShown:N0} more", 12, Kit.Faint));
                }
                files.Visibility = files.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                show.Content = files.Visibility == Visibility.Visible ? "Hide the files" : "Show the files";
            };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };

            // A copy leaves the originals where they are, so there is nothing to undo.
            if (batch.Mode != ActionMode.Copy && batch.Status != "undone")
            {
                // Reached only when the status is not "undone", so any status other than "done"
                // offers "Undo the rest".
                var undo = new Button { Content = batch.Status == "done" ? "Undo this batch" : "Undo the rest", Margin = new Thickness(0, 0, 8, 0) };
                undo.Click += async (_, _) => await Undo(batch);
                actions.Children.Add(undo);
            }

            var load = Kit.Ghost("Load these rules again");
            load.Margin = new Thickness(0, 0, 8, 0);
            // A batch with no stored rules has nothing to load, so the button is disabled.
            load.IsEnabled = rules.Count > 0;
            load.Click += (_, _) =>
            {
                // When Session.Allowed is false the click does nothing; otherwise the rules
                // replace the current ones and the page switches to "Rename" if a navigator is
                // set.
                if (!Session.Allowed()) return;
                Session.SetRules(rules);
                Session.Say("Loaded the rules of an earlier batch.");
                Kit.Navigate?.Invoke("Rename");
            };
            actions.Children.Add(load);
            actions.Children.Add(show);

            if (batch.Mode == ActionMode.Copy)
                ruleList.Children.Add(Kit.T("A copy leaves the originals as they were, so there is nothing to undo.", 12, Kit.Faint, wrap: true));

            var card = Kit.Card(Kit.Stack(3, head, where, stateLine, ruleList, actions, files), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }

        if (batches.Count > MaxShown)
            _list.Children.Add(Kit.T($"…and {batches.Count - MaxShown:N0} older batches.", 12.5, Kit.Faint));
    }

    private async Task Undo(Batch batch)
    {
        // A second undo while the session is busy is dropped silently.
        if (Session.Busy) return;
        var owner = Window.GetWindow(this);
        // The file check runs off the UI thread and yields the counts of files still in place and
        // files gone.
        var (restorable, missing) = await Task.Run(() => History.Check(Session.Data, batch.Id));
        // With nothing restorable the user is told why and no confirmation is asked.
        if (restorable == 0)
        {
            Dialog.Inform(owner, "Nothing can be undone",
                "None of the files of this batch are where Moniker left them any more (they were renamed, moved or deleted since), so there is nothing it can safely put back.");
            return;
        }
        // The wording depends on the counts: with none missing, one sentence for all files;
        // otherwise separate sentences for files put back and files left alone, singular or
        // plural.
        var put = missing == 0
            ? $"All {restorable:N0} files are still where Moniker left them. Each gets back exactly the name it had."
            : $"{Fmt.Count(restorable, "file is", "files are")} still where Moniker left {(restorable == 1 ? "it" : "them")} and will get the old {(restorable == 1 ? "name" : "names")} back. {Fmt.Count(missing, "file is", "files are")} no longer there and will be left alone; you will get a list.";
        if (!Dialog.Confirm(owner, "Undo this batch?", put, "Undo")) return;

        var report = await Session.Undo(batch.Id);
        // A null report leaves the page unchanged.
        if (report == null) return;
        _note.Text = report.Summary;
        // The note turns to the warning colour when any file was left behind.
        _note.Foreground = report.Left.Count > 0 ? Kit.Watch : Kit.Good;
        // Rebuilt before the dialog opens so the card already shows its new status behind it.
        Refresh();
        Dialog.ShowUndo(owner, report);
    }
}
