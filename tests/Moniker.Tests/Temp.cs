using Moniker.Core;

namespace Moniker.Tests;

/// <summary>A temporary folder for one test, with its own data folder, so each test has a fresh Db.</summary>
public sealed class Temp : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("moniker-").FullName;

    public Temp()
    {
        Paths.Init(["--data", Path.Combine(Dir, "data")]);
        Folders.Forget();
    }

    public string At(string relative) => Path.Combine(Dir, relative);

    /// <summary>Writes a file (its text is its own name unless given) and returns its full path.</summary>
    public string File(string relative, string? text = null)
    {
        var path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text ?? relative);
        return path;
    }

    public FileItem Item(string relative) => new(new FileInfo(File(relative)));

    /// <summary>The preview, as the Rename page has it worked out.</summary>
    public static Plan Preview(IReadOnlyList<FileItem> items, PlanOptions options, params Rule[] rules) =>
        Planner.Build(items, rules, options, CancellationToken.None, (_, _) => { });

    public static string Read(string path) => System.IO.File.ReadAllText(path);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
