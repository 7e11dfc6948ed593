/*
 * Settings page for the theme, the Explorer Send to entry, what gets added when a folder arrives,
 * and links to the data folder and licence notices. Every control writes through: it loads the
 * stored settings, changes its own fields and saves them at once, so no stale copy of the settings
 * is held by the page. Shown reloads the three checkboxes and the Send to state on each visit,
 * while the theme choice is read only once, when the page is built.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Moniker.Core;

namespace Moniker.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    private readonly TextBlock _sendTo = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly Button _sendToButton = Kit.Ghost("");
    private readonly CheckBox _files = Kit.Check("The files in it");
    private readonly CheckBox _deep = Kit.Check("The files in all its subfolders too");
    private readonly CheckBox _folders = Kit.Check("The folder itself (and, with the box above, its subfolders)");

    public SettingsPage()
    {
        // "light" and "dark" map to the second and third pills; any other stored value, "system"
        // included, selects the first.
        var current = Session.Data.LoadSettings().Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        var theme = Kit.Pills(new (string, int)[] { ("Same as Windows", 0), ("Light", 1), ("Dark", 2) }, current, v =>
        {
            var settings = Session.Data.LoadSettings();
            settings.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" };
            Session.Data.SaveSettings(settings);
            // When App.ThemeForced is set, the choice is saved but not applied now.
            if (!App.ThemeForced) Kit.ApplyTheme(settings.Theme);
        });

        _sendToButton.HorizontalAlignment = HorizontalAlignment.Left;
        _sendToButton.Click += (_, _) =>
        {
            try
            {
                // Toggles the entry: removes it if present, otherwise creates it. A failure is
                // logged and reported, and ShowSendTo runs either way so the text matches the real
                // state.
                if (SendTo.Exists) SendTo.Remove(); else SendTo.Create();
            }
            catch (Exception ex)
            {
                Log.Write("Send to: " + ex);
                Session.Say("The Send to entry could not be changed: " + ex.Message, true);
            }
            ShowSendTo();
        };

        // A click on any box saves all three together.
        foreach (var box in new[] { _files, _deep, _folders })
            box.Click += (_, _) => SaveIncoming();

        var openData = Kit.Ghost("Open the data folder");
        openData.HorizontalAlignment = HorizontalAlignment.Left;
        openData.Click += (_, _) => Kit.OpenPath(Paths.DataDir);

        var notices = Kit.Ghost("Open-source licences");
        notices.HorizontalAlignment = HorizontalAlignment.Left;
        // The notices file is looked for beside the program itself.
        notices.Click += (_, _) => Kit.OpenPath(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", theme),
            Kit.Titled("Explorer's Send to menu", Kit.Stack(10, _sendTo, _sendToButton)),
            Kit.Titled("When a folder is sent or handed over", Kit.Stack(4, _files, _deep, _folders,
                Kit.T("Dropping a folder on the window asks each time, with these as the starting choice. A folder that arrives from the Send to menu is added this way without asking.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Your data", Kit.Stack(10,
                Kit.T($"Presets and the history of renames are kept in {Paths.DbFile}. Moniker makes no network calls except to check its licence and look for updates.",
                    13, Kit.Dim, wrap: true),
                openData)),
            Kit.Titled("About", Kit.Stack(10,
                Kit.T($"Moniker {Licensing.Version}. Renames files in bulk by rules, shows every new name before anything is touched, never overwrites a file, and can undo any batch.",
                    13, Kit.Dim, wrap: true),
                notices)));
    }

    public override void Shown()
    {
        // The boxes are refreshed from storage on each visit, so changes saved elsewhere show up.
        var settings = Session.Data.LoadSettings();
        _files.IsChecked = settings.AddFiles;
        _deep.IsChecked = settings.AddSubfolders;
        _folders.IsChecked = settings.AddFolders;
        ShowSendTo();
    }

    private void ShowSendTo()
    {
        // Read once so the text and the button label cannot disagree.
        var added = SendTo.Exists;
        _sendTo.Text = added
            ? "\"Rename with Moniker\" is in the Send to menu: select files or folders in Explorer, right-click, choose Send to, then Rename with Moniker."
            : "Add \"Rename with Moniker\" to the menu you get from right-click, Send to, in Explorer. It is a shortcut for you alone and needs no administrator.";
        _sendToButton.Content = added ? "Remove it from the Send to menu" : "Add it to the Send to menu";
    }

    private void SaveIncoming()
    {
        var settings = Session.Data.LoadSettings();
        settings.AddFiles = _files.IsChecked == true;
        settings.AddSubfolders = _deep.IsChecked == true;
        settings.AddFolders = _folders.IsChecked == true;
        // At least one choice must stay on: clearing all three re-ticks "The files in it" and
        // saves that, e.g. all false gives AddFiles true.
        if (!settings.AddFiles && !settings.AddSubfolders && !settings.AddFolders)
        {
            settings.AddFiles = true;
            _files.IsChecked = true;
        }
        Session.Data.SaveSettings(settings);
    }
}
