using System.IO;
using System.Windows;
using Moniker.Core;
using Moniker.Ui;

namespace Moniker;

/// <summary>The program: its theme, its start, and the paths it was handed.</summary>
public sealed class App : Application
{
    /// <summary>Started with --theme light or --theme dark; a changed setting is then saved but not applied.</summary>
    public static bool ThemeForced { get; private set; }

    readonly string[] _args = Environment.GetCommandLineArgs().Skip(1).ToArray();

    public void InitializeComponent()
    {
        var i = Array.IndexOf(_args, "--theme");
        ThemeForced = i >= 0 && i + 1 < _args.Length && _args[i + 1] is "light" or "dark";
        Kit.ApplyTheme(ThemeForced ? _args[i + 1] : "system");
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        DispatcherUnhandledException += (_, e) => Log.Write("Unhandled: " + e.Exception);
        Startup += (_, _) => Start();
    }

    void Start()
    {
        Session.Data = new Db();
        if (!ThemeForced) Kit.ApplyTheme(Session.Data.LoadSettings().Theme);
        var (restored, left) = Renamer.Recover();
        Session.Allowed = () => Licensing.Status.CanRun;

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (restored > 0 || left.Count > 0)
            Session.Say($"A rename was cut short last time: {Fmt.Count(restored, "name was", "names were")} put back"
                        + (left.Count > 0 ? $", and {Fmt.Count(left.Count, "file", "files")} could not be; the log names them." : "."), left.Count > 0);

        // Paths from the command line, as Explorer's Send to hands them over; a switch's value is not one.
        var paths = new List<string>();
        for (var a = 0; a < _args.Length; a++)
        {
            if (_args[a] is "--data" or "--theme" or "--activate") a++;
            else if (File.Exists(_args[a]) || Directory.Exists(_args[a])) paths.Add(Path.GetFullPath(_args[a]));
        }
        if (paths.Count > 0) window.Rename.AddPaths(paths, ask: false);
    }

    public static void QuitForUpdate() => Current.Shutdown();
}
