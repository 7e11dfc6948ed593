/*
 * Runs the program's entry point. Paths.Init reads the arguments first. A --activate followed by a
 * key, a --licence or a --deactivate then does its licence task, logs the outcome and returns an
 * exit code without opening any window. With none of these, the WPF App is built and run, and its
 * result becomes the exit code.
 */
using System.Windows;

using Moniker.Core;

using Mint.Client;

namespace Moniker;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Paths.Init(args);

        // Licensing is answered before anything is disturbed: no rename,
        // nothing that can move a file.
        var act = Array.IndexOf(args, "--activate");

        // The key must follow the flag, so a trailing --activate with nothing after it falls
        // through to the other checks.
        if (act >= 0 && act + 1 < args.Length)
        {
            var result = Licensing.Client.ActivateAsync(args[act + 1]).GetAwaiter().GetResult();
            Log.Write($"Activate: {(result.Success ? "ok" : result.Error)} - {result.Message}");
            return result.Success ? 0 : 1;
        }

        if (args.Contains("--licence"))
        {
            var status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | may run: {status.CanRun} | {status.Message}");
            // Exit 2 keeps a licence that forbids running apart from the 1 that a failed activate
            // or deactivate returns.
            return status.CanRun ? 0 : 2;
        }

        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write($"Deactivate: {(ok ? "ok" : "the licence server could not be reached")}");
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();

        return app.Run();
    }
}
