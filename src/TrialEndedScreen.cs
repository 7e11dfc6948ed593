/*
 * A full-window grid stands in for the rename screen when the licence does not allow running. It
 * holds a key entry row, a store link, a recheck button and two actions that stay usable without a
 * licence: undoing the latest rename batch and exporting presets and history. The constructor only
 * builds the layout and wires events, so Render must be called to fill the texts and set up the
 * undo button. Activate, Check and Undo all run through Busy, and after activating or checking,
 * the returned status is handed to Licensing.Set.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Win32;

using Moniker.Core;
using Moniker.Ui;

using Mint.Client;

namespace Moniker;

/// <summary>
/// Shown in place of the rename screen once the trial is over and no licence
/// covers this point in time.
///
/// Two things keep working without a licence: undoing the last rename, and
/// exporting the presets and the rename history.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    private readonly TextBlock _title   = Kit.T("", 24, null, true, true);
    private readonly TextBlock _message = Kit.T("", 14, Kit.Dim, false, true);
    private readonly TextBlock _note    = Kit.T("", 13, Kit.Bad, false, true) ;

    /// <summary>
    /// Typed characters are shown and sent in upper case, so Activate receives an upper-case key.
    /// </summary>
    private readonly TextBox _key      = new()
    {
        Width         = 340,
        TextAlignment = TextAlignment.Left,
        CharacterCasing = CharacterCasing.Upper,
        FontSize      = 14
    };

    private readonly Button _activate = new() { Content = "Enter licence key" };
    private readonly Button _buy = Kit.Ghost("Buy a licence");
    private readonly Button _check = Kit.Ghost("Check my licence again");
    private readonly Button _undo = Kit.Ghost("Undo my last rename");
    private readonly Button _export = Kit.Ghost("Export my presets and rename history");

    /// <summary>
    /// Set while an Activate, Check or Undo is running; Busy reads it to drop repeat clicks and
    /// Enter presses until the running one ends.
    /// </summary>
    private bool _busy;

    public TrialEndedScreen()
    {
        Background = Kit.Bg;

        _message.TextAlignment   = _note.TextAlignment = TextAlignment.Center;
        _title.TextAlignment     = TextAlignment.Center;
        _note.Visibility = Visibility.Collapsed;

        _activate.Margin = new(10, 0, 0, 0);
        _buy.Margin      = new(10, 0, 0, 0);
        _buy.FontSize    = 13;
        _check.HorizontalAlignment = HorizontalAlignment.Center;

        _activate.Click += async (_, _) => await Activate();
        // The button and Enter in the key box lead to the same Activate, so Busy is what keeps a
        // double activation from starting.
        _key.KeyDown    += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };

        _buy.Click += (_, _) =>
        {
            try
            {
                // Shell execution opens the store address with the system's handler. The returned
                // process, possibly null, is disposed at once since nothing waits on it, and a
                // failed launch is only logged.
                Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })
                    ?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write($"Open store: {ex.Message}");
            }
        };

        _check.Click += async (_, _) => await Check();
        _undo.Click  += async (_, _) => await Undo();
        _export.Click += (_, _) => Export();

        var logo = MainWindow.Logo(56);
        logo.HorizontalAlignment = HorizontalAlignment.Center;

        var keyRow = Kit.Inline(0, _key, _activate, _buy);
        keyRow.HorizontalAlignment = HorizontalAlignment.Center;

        var rescue = Kit.T("None of your files has changed. Your presets and the history of your renames are kept, and are there again as soon as a key is entered. Until then these two things still work:", 12.5, Kit.Faint, false, true);
        rescue.TextAlignment = TextAlignment.Center;

        var rescueRow = Kit.Inline(10, _undo, _export);
        rescueRow.HorizontalAlignment = HorizontalAlignment.Center;

        var card = Kit.Card(Kit.Stack(16, logo, _title, _message, keyRow, _note, _check, rescue, rescueRow), 36);
        card.MaxWidth            = 780;
        card.VerticalAlignment   = VerticalAlignment.Center;
        card.Margin              = new(30);

        Children.Add(card);
    }

    public void Render()
    {
        var status = Licensing.Status;

        // An expired trial gets its own wording; any other state that reaches this screen shows
        // the licence's short label and its own message.
        _title.Text   = status.State == LicenceState.Expired ? "Your free trial has ended" : Licensing.ShortLabel(status);
        _message.Text = status.State == LicenceState.Expired
            ? "The 14-day trial of Moniker is over. Enter a licence key to carry on, or buy one from the store."
            : status.Message;

        _check.Visibility = status.Licence != null || status.State == LicenceState.Offline
            ? Visibility.Visible : Visibility.Collapsed;

        // Undo and export are the two things that must keep working with no licence at all.
        _undo.IsEnabled = Session.Data.LastUndoable() != null;
        _undo.ToolTip   = _undo.IsEnabled
            ? "Puts back the names changed by the most recent rename."
            : "There is no rename left to undo.";
        // WPF hides tooltips on disabled controls by default, so without this the reason undo is
        // greyed out would never appear.
        ToolTipService.SetShowOnDisabled(_undo, true);
    }

    /// <summary>
    /// An empty text hides the note, so Say("") clears an earlier message; good switches from the
    /// error colour to the success colour.
    /// </summary>
    private void Say(string text, bool good = false)
    {
        _note.Text       = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs one action at a time: a call made while another is running returns at once without
    /// running its action. Any exception is logged in full and shown by its message, so the async
    /// click handlers never throw. Clearing the flag in finally keeps a failure from locking every
    /// button.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Write($"Licence action: {ex}");
            Say("Something went wrong: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private Task Activate() => Busy(async () =>
    {
        // Spaces around a pasted key are dropped before the empty check, so a key of only spaces
        // counts as empty.
        var key = _key.Text.Trim();

        if (key.Length == 0)
        {
            Say("Type or paste the licence key from your purchase email first.");
            return;
        }

        // Clears any earlier note before the server call, so an old error does not sit beside a
        // new result.
        Say("");

        var result = await Licensing.Client.ActivateAsync(key);

        if (result.Success)
        {
            _key.Clear();
        }
        else
        {
            Say(result.Message);
        }

        // The returned status reaches Licensing.Set whether or not activation succeeded.
        Licensing.Set(result.Status);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);

        // Only an unreachable server is reported here; every other outcome is left to the status
        // passed to Licensing.Set.
        if (result.Outcome == CheckOutcome.Unreachable)
        {
            Say("The licence server could not be reached, so nothing changed.");
        }

        Licensing.Set(result.Status);
    });

    private Task Undo() => Busy(async () =>
    {
        var owner = Window.GetWindow(this);
        // The batch is fetched again at click time rather than relying on Render's enabled state,
        // and a missing batch ends with a note instead of a dialog.
        var batch = Session.Data.LastUndoable();

        if (batch == null)
        {
            Say("There is no rename left to undo.");
            return;
        }

        // History.Check runs off the UI thread and splits the batch's files into those it can
        // restore and those it will skip. For 10 files with 3 moved, the confirmation reads "7
        // files are still where Moniker left them…; 3 will be left alone and listed."
        var (safe, skipped) = await Task.Run(() => History.Check(Session.Data, batch.Id));
        var when            = Fmt.Local(batch.Ts).ToString("d MMM yyyy, HH:mm");

        if (safe == 0)
        {
            Dialog.Inform(owner, "Nothing can be undone", $"The last rename was on {when}, in {batch.Folder}. None of its files are where Moniker left them any more, so there is nothing it can safely put back.");
            return;
        }

        var lead = $"The last rename was on {when}, in {batch.Folder}: {Fmt.Count(batch.Files, "file", "files")}. ";
        var outcome = skipped == 0
            ? "All of them are still where Moniker left them, and each gets back exactly the name it had."
            : $"{Fmt.Count(safe, "file is", "files are")} still where Moniker left {(safe == 1 ? "it" : "them")} and will get the old {(safe == 1 ? "name" : "names")} back; {skipped:N0} will be left alone and listed.";

        if (!Dialog.Confirm(owner, "Undo the last rename?", lead + outcome, "Undo"))
        {
            return;
        }

        var report = await Session.Undo(batch.Id);

        // A null report leaves the note and the screen as they were.
        if (report == null)
        {
            return;
        }

        // The note is green only when no file was left behind. Render then re-evaluates the undo
        // button for whatever batch is now last, and ShowUndo lists any files left behind.
        Say(report.Summary, report.Left.Count == 0);
        Render();
        Dialog.ShowUndo(owner, report);
    });

    private void Export()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Folder to save your presets and rename history in"
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Failures to read or write files, or to get access, become a red note instead of escaping
        // the click handler.
        try
        {
            Say(ExportTo(dialog.FolderName), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("Could not save there: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes both files under names stamped with the local time to the minute. Exports in
    /// different minutes sit side by side, while a second export within the same minute reuses the
    /// same two names. Returns the confirmation text with the preset and history-row counts for the
    /// caller to show.
    /// </summary>
    public string ExportTo(string folder)
    {
        var stamp   = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        var presets = Path.Combine(folder, "Moniker presets " + stamp + ".monikerpreset");
        var history = Path.Combine(folder, "Moniker rename history " + stamp + ".csv");

        var presetCount = Presets.Export(Session.Data.LoadPresets(), presets);
        var rowCount    = History.ExportCsv(Session.Data, history);

        return $"Saved {Fmt.Count(presetCount, "preset", "presets")} and {Fmt.Count(rowCount, "history row", "history rows")} to {folder}.";
    }
}
