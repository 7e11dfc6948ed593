using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Moniker.Core;

namespace Moniker.Ui;

/// <summary>One of the window's pages.</summary>
public abstract class PageBase : ContentControl
{
    public abstract string Title { get; }
    /// <summary>A page that fills the window itself instead of scrolling.</summary>
    public virtual bool Fills => false;
    /// <summary>The page has just been brought up.</summary>
    public virtual void Shown() { }
    public virtual void Refresh() { }
}

/// <summary>A small table of text: a heading row, then the rows, each column its share of the width.</summary>
public sealed class Table : Grid
{
    readonly (string Header, double Width, bool Right)[] _columns;

    public Table(params (string Header, double Width, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
    }

    public void SetRows(string[][] rows, Func<int, int, Brush> color, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        Add(0, _columns.Select(c => c.Header).ToArray(), (_, _) => Kit.Dim, true);
        for (var r = 0; r < rows.Length; r++) Add(r + 1, rows[r], (_, c) => color(r, c), false);
        if (rows.Length == 0)
        {
            var none = Kit.T(empty, 12.5, Kit.Faint);
            SetRow(none, 1);
            SetColumnSpan(none, Math.Max(1, _columns.Length));
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Children.Add(none);
        }
    }

    void Add(int row, string[] cells, Func<int, int, Brush> color, bool head)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < cells.Length && c < _columns.Length; c++)
        {
            var text = Kit.T(cells[c], head ? 11.5 : 12.5, color(row, c), head);
            text.Margin = new(0, 3, 10, 3);
            if (_columns[c].Right) text.TextAlignment = TextAlignment.Right;
            SetRow(text, row);
            SetColumn(text, c);
            Children.Add(text);
        }
    }
}

/// <summary>The one window: the pages and a way between them, or the trial-ended screen while the licence does not let Moniker run.</summary>
public sealed class MainWindow : Window
{
    readonly List<PageBase> _pages;
    readonly Dictionary<PageBase, Button> _tabs = new();
    readonly ContentControl _host = new();
    readonly DockPanel _frame = new();
    TrialEndedScreen? _ended;

    public RenamePage Rename { get; }

    public MainWindow()
    {
        Title = "Moniker";
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new("Segoe UI");
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => TitleBar(this);

        Rename = new RenamePage();
        _pages = [Rename, new PresetsPage(), new HistoryPage(), new SettingsPage(), new LicencePage()];

        var nav = new StackPanel { Width = 190, Margin = new(14, 18, 10, 18) };
        var logo = Logo(40);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        logo.Margin = new(6, 0, 0, 22);
        nav.Children.Add(logo);
        foreach (var page in _pages)
        {
            var tab = Kit.Ghost(page.Title);
            tab.BorderThickness = new(0);
            tab.HorizontalContentAlignment = HorizontalAlignment.Left;
            tab.Margin = new(0, 0, 0, 4);
            tab.Click += (_, _) => Show(page.Title);
            _tabs[page] = tab;
            nav.Children.Add(tab);
        }
        DockPanel.SetDock(nav, Dock.Left);
        _frame.Children.Add(nav);
        _frame.Children.Add(_host);

        // Files and folders dropped anywhere on the window go to the Rename page's list.
        AllowDrop = true;
        DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (Content != _frame || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            Show("Rename");
            Rename.AddPaths(paths);
        };

        Kit.Navigate = Show;
        Licensing.Changed += Gate;
        Gate();
        Show("Rename");
    }

    /// <summary>The pages while the licence lets Moniker run, the trial-ended screen otherwise.</summary>
    void Gate()
    {
        if (Licensing.Status.CanRun) { Content = _frame; return; }
        _ended ??= new TrialEndedScreen();
        _ended.Render();
        Content = _ended;
    }

    void Show(string title)
    {
        var page = _pages.FirstOrDefault(p => p.Title == title);
        if (page is null) return;
        foreach (var (p, tab) in _tabs)
        {
            tab.Background = p == page ? Kit.Selected : Brushes.Transparent;
            tab.FontWeight = p == page ? FontWeights.SemiBold : FontWeights.Normal;
        }
        if (page.Parent is ScrollViewer old) old.Content = null;
        _host.Content = page.Fills
            ? page
            : new ScrollViewer { Content = page, Padding = new(10, 18, 24, 18), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        if (page.Fills) page.Margin = new(10, 18, 18, 14);
        page.Shown();
    }

    /// <summary>The mark: an M on the accent colour.</summary>
    public static FrameworkElement Logo(double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new(size / 4), Background = Kit.Accent,
        Child = new TextBlock
        {
            Text = "M", FontSize = size * 0.55, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>Gives the window's own title bar the theme's light or dark.</summary>
    public static void TitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var dark = Kit.Dark ? 1 : 0;
        // 20 asks Windows 10 (build 18985 on) and 11 for a dark title bar; older Windows ignore it.
        try { DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
