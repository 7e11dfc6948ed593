using System.Globalization;
using System.IO;

namespace Moniker.Core;

/// <summary>Where Moniker keeps its database, its journals and its log.</summary>
public static class Paths
{
    public static string DataDir { get; private set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moniker");

    public static string DbFile => Path.Combine(DataDir, "moniker.db");
    public static string JournalDir => Path.Combine(DataDir, "journal");
    public static string LogFile => Path.Combine(DataDir, "moniker.log");

    /// <summary>The folder after --data, when given, holds everything instead of the usual one.</summary>
    public static void Init(string[] args)
    {
        var i = Array.IndexOf(args, "--data");
        if (i >= 0 && i + 1 < args.Length) DataDir = Path.GetFullPath(args[i + 1]);
    }

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

public static class Log
{
    static readonly object Gate = new();

    /// <summary>One line in the log file. Logging never stops the program, so a failed write is dropped.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Numbers, dates and sizes as Moniker writes them.</summary>
public static class Fmt
{
    public static string Count(long n, string one, string many) =>
        n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? one : many);

    /// <summary>Unix time in seconds.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static DateTime Local(long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;

    public static string Date(DateTime t) => t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public static string Size(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double v = bytes;
        var u = 0;
        for (; v >= 1024 && u < units.Length - 1; u++) v /= 1024;
        return u == 0 ? Count(bytes, "byte", "bytes") : v.ToString(v < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + units[u];
    }

    /// <summary>A length that can stand in a file name: 3m05s, 1h02m03s.</summary>
    public static string Duration(TimeSpan d) =>
        d.TotalHours >= 1 ? $"{(int)d.TotalHours}h{d.Minutes:00}m{d.Seconds:00}s" : $"{d.Minutes}m{d.Seconds:00}s";
}
