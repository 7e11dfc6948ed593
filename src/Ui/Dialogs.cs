/*
 * Two dialog subclasses use Accept to keep the window open until the input is usable.
 * AddFolderDialog asks which parts of a dropped folder to add, starting from the ticks saved in
 * settings and saving the new ticks only when at least one is set. NameDialog asks for one trimmed
 * line, re-runs a caller-given check on every edit to show a warning, and refuses an empty entry.
 * Each offers a static Ask that builds the body, shows the window modally and returns null on
 * cancel.
 */
using System.Windows;
using System.Windows.Controls;

using Moniker.Core;

namespace Moniker.Ui;

/// <summary>
/// Asks what a dropped folder means before it is added.
/// </summary>
public sealed class AddFolderDialog : Dialog
{
    public AddWhat What { get; private set; }

    private readonly CheckBox _files   = Kit.Check("The files in it");
    private readonly CheckBox _deep    = Kit.Check("The files in all its subfolders too");
    private readonly CheckBox _folders = Kit.Check("The folder itself (and, with the box above, its subfolders)");
    private readonly TextBlock _note   = Kit.T("", 12.5, Kit.Bad, false, true);

    private AddFolderDialog(Window? owner, UIElement body) : base(owner, "What should be added from the folder?", body, "Add", 560) { }

    public static AddWhat? Ask(Window? owner, int folders)
    {
        var panel = new StackPanel();
        var dialog = new AddFolderDialog(owner, panel);

        // What was ticked before is there again.
        var last = Session.Data.LoadSettings();

        // Ticks start from the saved settings and Accept writes them back, so the dialog opens as
        // it was last confirmed; a cancel saves nothing.
        dialog._files.IsChecked   = last.AddFiles;
        dialog._deep.IsChecked    = last.AddSubfolders;
        dialog._folders.IsChecked = last.AddFolders;

        if (folders > 1)
        {
            panel.Children.Add(Kit.T($"This applies to each of the {folders} folders.", 13, Kit.Dim, false, true));
        }

        panel.Children.Add(Box(dialog._files, dialog._deep, dialog._folders));
        panel.Children.Add(new Border { Height = 8 });
        panel.Children.Add(Kit.T("Folders can only be renamed where they are. Links and junctions to other places are not followed.", 12, Kit.Faint, false, true));

        dialog._note.Visibility = Visibility.Collapsed;
        panel.Children.Add(dialog._note);

        // What is only set in Accept, which has run and agreed whenever ShowDialog returns true.
        return dialog.ShowDialog() != true ? null : dialog.What;
    }

    protected override bool Accept()
    {
        // Unticked boxes contribute 0, so ticking files and the folder gives Files | Folders.
        What = (_files.IsChecked == true ? AddWhat.Files : 0)
             | (_deep.IsChecked  == true ? AddWhat.Subfolders : 0)
             | (_folders.IsChecked == true ? AddWhat.Folders : 0);

        if (What == 0)
        {
            _note.Text       = "Tick at least one.";
            _note.Visibility = Visibility.Visible;
            return false;
        }

        // Settings are loaded afresh and only the three add flags are overwritten, so the other
        // saved settings keep their values.
        var settings = Session.Data.LoadSettings();

        settings.AddFiles      = What.HasFlag(AddWhat.Files);
        settings.AddSubfolders = What.HasFlag(AddWhat.Subfolders);
        settings.AddFolders    = What.HasFlag(AddWhat.Folders);

        Session.Data.SaveSettings(settings);

        return true;
    }
}

/// <summary>
/// A single line of input, with any warning about it shown as it is typed.
/// Cancel answers null.
/// </summary>
public sealed class NameDialog : Dialog
{
    private readonly Func<string, string?> _warn;

    /// <summary>
    /// Trimmed on every read, so both the warning check and the returned name ignore surrounding
    /// spaces.
    /// </summary>
    public string Value => _name.Text.Trim();

    private readonly TextBox   _name = Kit.Input();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Watch, false, true);

    private NameDialog(Window? owner, string title, UIElement body, string confirm, Func<string, string?> warn) : base(owner, title, body, confirm, 520)
    {
        _warn = warn;
    }

    public static string? Ask(Window? owner, string title, string lead, string initial, string confirm, Func<string, string?> warn)
    {
        var panel  = new StackPanel();
        var dialog = new NameDialog(owner, title, panel, confirm, warn);

        dialog._name.Text = initial;

        // The warning follows each edit; the call below also runs it once before showing, so an
        // initial name gets its warning straight away.
        dialog._name.TextChanged += (_, _) => dialog.ShowWarning();

        panel.Children.Add(Kit.T(lead, 13, Kit.Dim, false, true));
        panel.Children.Add(new Border { Height = 10 });
        panel.Children.Add(dialog._name);

        dialog._note.Margin = new(0, 8, 0, 0);
        panel.Children.Add(dialog._note);

        dialog.ShowWarning();

        // Focus waits for Loaded, since the box cannot take focus before the window is shown;
        // selecting all lets typing replace the initial name.
        dialog.Loaded += (_, _) =>
        {
            dialog._name.Focus();
            dialog._name.SelectAll();
        };

        return dialog.ShowDialog() != true ? null : dialog.Value;
    }

    private void ShowWarning()
    {
        // An empty box shows no warning and never reaches the callback; a null from the callback
        // hides the note.
        var warning = Value.Length == 0 ? null : _warn.Invoke(Value);

        _note.Text       = warning ?? "";
        _note.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only an empty value blocks confirming; a warning from the callback does not, so a warned
    /// name can still be accepted.
    /// </summary>
    protected override bool Accept() => Value.Length > 0;
}
