/*
 * Modal WPF window base that puts a title, any body element and a button row on one padded panel.
 * Static helpers cover plain messages, yes-or-no questions and the per-file list of an undo that
 * left files behind. The cancel button is always present and closes with no result. The optional
 * confirm button consults the overridable Accept before setting DialogResult to true, so
 * ShowDialog() == true means the user confirmed and Accept agreed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Moniker.Core;

namespace Moniker.Ui;

/// <summary>
/// Every confirmation and answer in Moniker goes through one of these, so the
/// app has the one look everywhere.
///
/// The window is modal and centred on the one it belongs to.
/// </summary>
public class Dialog : Window
{
    /// <summary>
    /// Protected so subclasses can reach the button row that the constructor fills.
    /// </summary>
    protected readonly StackPanel Buttons;

    public Dialog(Window? owner, string title, UIElement body, string? confirm, double width = 600, string? cancel = null)
    {
        Title                 = "Moniker";
        // WPF refuses an owner that has not been shown yet, so only a visible window becomes the
        // owner; without one, the dialog centres on the screen instead.
        Owner                 = owner is { IsVisible: true } ? owner : null;
        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        SizeToContent         = SizeToContent.Height;
        Width                 = width;
        ResizeMode            = ResizeMode.NoResize;
        ShowInTaskbar         = false;
        Background            = Kit.Bg;
        FontFamily            = new("Segoe UI");
        UseLayoutRounding     = true;

        Buttons = new()
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new(0, 20, 0, 0)
        };

        // With no confirm text, the lone button reads Close and is also the default, so Enter and
        // Escape both close a message. With a confirm button, Escape cancels and Enter confirms.
        var cancelButton = Kit.Ghost(cancel ?? (confirm == null ? "Close" : "Cancel"));
        cancelButton.IsCancel  = true;
        cancelButton.IsDefault = confirm == null;
        Buttons.Children.Add(cancelButton);

        if (confirm != null)
        {
            var accept = new Button
            {
                Content   = confirm,
                Margin    = new(10, 0, 0, 0),
                IsDefault = true
            };

            // When Accept returns false the window stays open, letting a subclass show a note and
            // wait for another try.
            accept.Click += (_, _) =>
            {
                if (Accept())
                {
                    DialogResult = true;
                }
            };

            Buttons.Children.Add(accept);
        }

        var panel = new Border { Background = Kit.Bg, Padding = new(24) };

        panel.Child = Kit.Stack(12, Kit.T(title, 17, null, true, true), body, Buttons);

        Content = panel;
        // TitleBar runs once the window's native handle exists, which SourceInitialized is the
        // first point for.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }

    /// <summary>Overridden where pressing the button should not always close the window.</summary>
    protected virtual bool Accept() => true;

    /// <summary>A rounded panel the body of a dialog sits on.</summary>
    public static Border Box(params UIElement[] kids) => new()
    {
        Background      = Kit.Panel,
        BorderBrush     = Kit.Line,
        BorderThickness = new(1),
        CornerRadius    = new(8),
        Padding         = new(14, 12, 14, 12),
        Child           = Kit.Stack(6, kids)
    };

    public static void Inform(Window? owner, string title, string text) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, false, true), null).ShowDialog();

    public static bool Confirm(Window? owner, string title, string text, string confirm) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim, false, true), confirm).ShowDialog() == true;

    /// <summary>
    /// An undo that could not put every file back says so, file by file, instead
    /// of counting them into the title.
    /// </summary>
    public static void ShowLeft(Window? owner, string title, string lead, IReadOnlyList<(string New, string Why)> left)
    {
        // Groups files by reason and heads each group with its count, then lists up to 12
        // non-empty names before a remainder line. Thirty files with one reason give "30 ×
        // reason", 12 names and "…and 18 more"; empty names still count in the total.
        var list = new StackPanel();

        foreach (var group in left.GroupBy(s => s.Why))
        {
            list.Children.Add(new TextBlock
            {
                Text         = $"{group.Count():N0} × {group.Key}",
                Foreground   = Kit.Fg,
                FontSize     = 13,
                FontWeight   = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new(0, 8, 0, 3)
            });

            foreach (var (name, _) in group.Take(12))
            {
                if (name.Length > 0)
                {
                    list.Children.Add(Kit.T(name, 12, Kit.Dim, false, false));
                }
            }

            if (group.Count() > 12)
            {
                list.Children.Add(Kit.T($"…and {group.Count() - 12:N0} more", 12, Kit.Faint, false, false));
            }
        }

        // Past 380 units the list scrolls, so a long report does not stretch the window off the
        // screen.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        new Dialog(owner, title, Kit.Stack(10, Kit.T(lead, 13, Kit.Dim, false, true), Box(scroll)), null, 700).ShowDialog();
    }

    /// <summary>
    /// Nothing is shown when every file was restored; the title tells a total failure apart from a
    /// partial one by whether any file came back.
    /// </summary>
    public static void ShowUndo(Window? owner, UndoReport report)
    {
        if (report.Left.Count == 0)
        {
            return;
        }

        ShowLeft(owner, report.Restored == 0 ? "Nothing could be undone" : "Some files were left as they are",
            report.Summary + " Moniker only puts a name back when the file is still exactly where it left it and its old name is free.",
            report.Left);
    }
}
