using System.IO;
using System.Text;

namespace Moniker.Core;

/// <summary>Runs a batch and records it; checks and carries out undo; exports the history.</summary>
public static class History
{
    /// <summary>Renames, copies or moves the plan's files, and records the batch once every step is done.</summary>
    public static RenameResult Run(Db db, Plan plan, IReadOnlyList<Rule> rules, CancellationToken ct, Action<int, int> progress)
    {
        var mode = plan.Options.Mode;
        // Recorded in the order the Renamer places them, deepest first, so undo can go the other way.
        var placed = plan.Ops.OrderByDescending(o => Renamer.Depth(o.From)).Select(o => (o.From, o.To, o.IsDir)).ToList();
        return Renamer.Execute(plan.Ops, mode, ct, progress, () =>
            db.AddBatch(Parent(plan.Ops.Select(o => o.From)), mode, mode == ActionMode.Rename ? "" : plan.Options.Dest.Trim(),
                        Rule.Save(rules), placed));
    }

    /// <summary>The folder that holds all the paths.</summary>
    static string Parent(IEnumerable<string> paths)
    {
        string? common = null;
        foreach (var p in paths)
        {
            var dir = Path.GetDirectoryName(p) ?? "";
            common ??= dir;
            while (common.Length > 0 && !string.Equals(dir, common, StringComparison.OrdinalIgnoreCase)
                   && !dir.StartsWith(Path.TrimEndingDirectorySeparator(common) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                common = Path.GetDirectoryName(common) ?? "";
        }
        return common ?? "";
    }

    /// <summary>How many files of the batch undo can put back, and how many it cannot.</summary>
    public static (int Safe, int Skipped) Check(Db db, long batchId)
    {
        var why = Blocked(Pending(db, batchId));
        var safe = why.Count(w => w is null);
        return (safe, why.Length - safe);
    }

    /// <summary>The batch's items that have not been put back yet, in the order they were placed.</summary>
    static List<BatchItem> Pending(Db db, long batchId) => db.BatchItems(batchId).Where(i => i.State != "restored").ToList();

    /// <summary>
    /// Why each item cannot be put back, or null when it can: it is still where the batch left it (a file
    /// in a folder of the batch is found where that folder is now) and its old name is free, or held only
    /// by itself under another case or by another item of the batch that goes back too.
    /// </summary>
    static string?[] Blocked(List<BatchItem> items)
    {
        var why = new string?[items.Count];
        var dirs = Enumerable.Range(0, items.Count).Where(f => items[f].IsDir).ToList();
        var leaving = new HashSet<string>(items.Select(i => i.Dst), StringComparer.OrdinalIgnoreCase);
        // A blocked item can block others in turn, so the loop runs again; the disk is read once.
        var seen = new Dictionary<(string, bool?), bool>();
        bool On(string path, bool? isDir = null) => seen.TryGetValue((path, isDir), out var on) ? on
            : seen[(path, isDir)] = isDir is { } dir ? Native.Exists(path, dir) : Native.Exists(path);
        for (var changed = true; changed;)
        {
            changed = false;
            for (var n = 0; n < items.Count; n++)
            {
                if (why[n] is not null) continue;
                // The batch placed a folder after the files in it, so undo puts it back before them.
                string Now(string path) => dirs.Where(f => f > n && why[f] is null).Aggregate(path, (p, f) =>
                    p.StartsWith(items[f].Src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? items[f].Dst + p[items[f].Src.Length..] : p);
                var item = items[n];
                why[n] = !On(Now(item.Dst), item.IsDir) ? "it is no longer where Moniker left it"
                    : On(Now(item.Src)) && !leaving.Contains(item.Src) ? Path.GetFileName(item.Src) + " is taken again"
                    : null;
                if (why[n] is null) continue;
                leaving.Remove(item.Dst);
                changed = true;
            }
        }
        return why;
    }

    /// <summary>
    /// Puts back every file that <see cref="Blocked"/> lets go back, last placed first, so a renamed folder
    /// is back before the files in it. One whose old name another file of the batch still holds is set
    /// aside until that file has gone back, so swapped and chained names go back too.
    /// </summary>
    public static UndoReport Undo(Db db, long batchId)
    {
        var report = new UndoReport();
        var restored = new List<long>();
        var items = Pending(db, batchId);
        var why = Blocked(items);
        var aside = new List<(BatchItem Item, string Temp)>();
        for (var n = items.Count - 1; n >= 0; n--)
        {
            var item = items[n];
            if (why[n] is null)
            {
                var to = Native.Exists(item.Src) && !string.Equals(item.Src, item.Dst, StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(Path.GetDirectoryName(item.Dst)!, $"~mnk{Guid.NewGuid():N}.tmp") : item.Src;
                var code = Native.Move(item.Dst, to, ignoreReadOnly: true);
                if (code != 0) why[n] = Native.Explain(code);
                else if (to == item.Src) Back(item);
                else aside.Add((item, to));
            }
            if (why[n] is { } reason) report.Left.Add((item.Dst, reason));
        }
        foreach (var (item, temp) in aside)
        {
            var code = Native.Move(temp, item.Src, ignoreReadOnly: true);
            if (code == 0) { Back(item); continue; }
            // Listed where it stays: back where the batch left it, or else still under its temporary name.
            var back = Native.Move(temp, item.Dst, ignoreReadOnly: true);
            report.Left.Add((back == 0 ? item.Dst : temp, Native.Explain(code)));
        }
        report.Restored = restored.Count;
        if (restored.Count > 0) db.MarkRestored(batchId, restored);
        Folders.Forget();
        return report;

        void Back(BatchItem item)
        {
            restored.Add(item.Id);
            report.Back[item.Dst] = item.Src;
        }
    }

    /// <summary>Writes every recorded file of every batch. Returns the rows written.</summary>
    public static int ExportCsv(Db db, string path) =>
        Csv.Write(path, ["Batch", "Date", "Action", "Old path", "New path", "State"],
            db.Batches().SelectMany(b => db.BatchItems(b.Id).Select(i => new[]
            {
                b.Id.ToString(), Fmt.Local(b.Ts).ToString("yyyy-MM-dd HH:mm:ss"), b.Mode.ToString(), i.Src, i.Dst, i.State,
            })));
}

public static class Csv
{
    /// <summary>The list as the preview shows it, one line a row. Returns the rows written.</summary>
    public static int Preview(IReadOnlyList<FileItem> items, string path) =>
        Write(path, ["Current name", "New name", "Folder", "Status"],
              items.Select(i => new[] { i.Name, i.Outcome.NewName, i.Folder, i.StatusText }));

    /// <summary>A CSV file that Excel opens as it is: UTF-8 with a byte order mark, quoted where needed.</summary>
    public static int Write(string path, string[] header, IEnumerable<string[]> rows)
    {
        var n = 0;
        using var w = new StreamWriter(path, false, new UTF8Encoding(true));
        w.WriteLine(Line(header));
        foreach (var row in rows) { w.WriteLine(Line(row)); n++; }
        return n;

        static string Line(string[] cells) => string.Join(",", cells.Select(c =>
            c.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c));
    }
}
