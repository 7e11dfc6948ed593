using System.Diagnostics;
using System.IO;
using System.Text;

namespace Moniker.Core;

/// <summary>
/// Carries out a compiled batch – and takes that batch back should part of it fail.
///
/// A batch is an ordered list of <see cref="Op"/>, each naming a file that exists and the
/// path it should have once the batch is done. Two files may trade places, and sit in one
/// another's way at every step, so there is no order in which they can simply be renamed in
/// turn – Tuesday.txt and Wednesday.txt exchanging names has no such order. So Execute sets
/// every file that is going to move aside under a name that is not taken, and only then sets
/// each one under its final name – which need not be the order given.
///
/// It never moves one file onto another's place, never overwrites a name that the batch did
/// not itself vacate, and journals each step as soon as it is taken. A power cut mid-batch leaves a
/// journal from which <see cref="Recover"/> puts the work back.
///
/// Copy does none of that. A copy that fails is removed again as far as possible.
/// </summary>
public static class Renamer
{
    /// <summary>
    /// Move is journalled as M, Copy as C and MakeDir as D; Recover reads any other tag as MakeDir.
    /// </summary>
    private enum StepKind { Move, Copy, MakeDir }

    /// <summary>
    /// A is where the step started and B where it ended; for MakeDir, A is the folder made and B is
    /// empty.
    /// </summary>
    private readonly record struct Step(StepKind Kind, string A, string B);

    /// <summary>
    /// Counts backslashes only, so a path written with forward slashes counts as depth zero and is
    /// set aside with the top level.
    /// </summary>
    internal static int Depth(string path)
    {
        int d = 0;
        foreach (char c in path)
        {
            if (c == '\\')
                d++;
        }
        return d;
    }

    public static RenameResult Execute(
        IReadOnlyList<Op> ops,
        ActionMode mode,
        CancellationToken ct = default,
        Action<int, int>? progress = null,
        Action? commit = null)
    {
        var result = new RenameResult();
        var sw = Stopwatch.StartNew();
        var steps = new List<Step>(ops.Count * 2);
        string? journalPath = null;
        StreamWriter? journal = null;

        // Records a step only after it has succeeded. The journal is flushed on every write, so
        // after a crash it never claims a step that did not happen.
        void Did(StepKind kind, string a, string b)
        {
            steps.Add(new Step(kind, a, b));
            journal!.Write(kind == StepKind.Move ? "M\t" : kind == StepKind.Copy ? "C\t" : "D\t");
            journal.Write(a);
            journal.Write('\t');
            journal.WriteLine(b);
        }

        try
        {
            Preflight(ops, mode);
            // An empty batch passes Preflight, opens no journal and reports success without
            // touching the disk.
            if (ops.Count == 0) { result.Ok = true; return result; }

            Directory.CreateDirectory(Paths.JournalDir);
            // The tag goes into both the journal name and every temporary name, so two batches
            // never pick the same aside name.
            string tag = Guid.NewGuid().ToString("N")[..8];
            journalPath = Path.Combine(
                Paths.JournalDir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{tag}.journal");
            journal = new StreamWriter(journalPath, false, new UTF8Encoding(false)) { AutoFlush = true };

            int done = 0;
            // A rename or move touches each file twice, once going aside and once going to its
            // final name, so progress counts two ticks per op.
            int total = mode == ActionMode.Copy ? ops.Count : ops.Count * 2;
            void Tick()
            {
                // Reports on every 64th tick and on the last one, which keeps the callbacks few on
                // large batches.
                if ((++done & 63) == 0 || done == total)
                    progress?.Invoke(done, total);
            }

            void EnsureFolder(string? folder, int index)
            {
                if (folder is null || Directory.Exists(folder)) return;
                // Collects each missing ancestor from the deepest one up. Popping the stack then
                // creates them from the top down, and each one is journalled so Undo can remove it
                // again.
                var missing = new Stack<string>();
                for (string? walk = folder; walk is not null && !Directory.Exists(walk);
                     walk = Path.GetDirectoryName(walk))
                    missing.Push(walk);
                foreach (var need in missing)
                {
                    try { Directory.CreateDirectory(need); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                  or NotSupportedException or ArgumentException)
                    { throw new Stop(index, need, 0, "the folder could not be made: " + ex.Message); }
                    // Logged after each folder is created, so a failure partway up the chain still
                    // undoes the folders already made.
                    Did(StepKind.MakeDir, need, "");
                }
            }

            if (mode == ActionMode.Copy)
            {
                foreach (var op in ops)
                {
                    ct.ThrowIfCancellationRequested();
                    // A failed copy throws before it is journalled, so Undo never deletes a file
                    // this batch did not create.
                    EnsureFolder(Path.GetDirectoryName(op.To), op.Index);
                    int err = Native.Copy(op.From, op.To);
                    if (err != 0) throw new Stop(op.Index, op.From, err, Native.Explain(err));
                    Did(StepKind.Copy, op.From, op.To);
                    Tick();
                }
            }
            else
            {
                // pass 1 — everything that is moving step aside, in depth order so a folder
                // is never moved on top of a file beneath it.
                var parked = new string[ops.Count];
                int serial = 0;
                // Groups are taken from the deepest level first, and each level is set aside and
                // then placed before the next level starts. That way a folder never moves while
                // files beneath it are still waiting to be placed. A move holds no folders, and its
                // files may land on names that files of any level leave, so it is one level.
                foreach (var level in ops.GroupBy(o => mode == ActionMode.Move ? 0 : Depth(o.From)).OrderByDescending(g => g.Key))
                {
                    var slice = level.ToList();
                    for (int i = 0; i < slice.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var op = slice[i];
                        var dir = Path.GetDirectoryName(op.From)!;
                        string aside;
                        // The serial never resets within a batch, so each aside name is new. The
                        // Exists check also skips any name that a leftover file already holds.
                        do { aside = Path.Combine(dir, $"~mnk{tag}-{serial++}.tmp"); }
                        while (Native.Exists(aside));

                        // Native.Move never lands on an existing name; the final argument (ignore
                        // read-only) stays false here.
                        int err = Native.Move(op.From, aside, false);
                        if (err != 0) throw new Stop(op.Index, op.From, err, Native.Explain(err));
                        // Indexed by position within this level, so parked[i] pairs with slice[i]
                        // in the second loop.
                        parked[i] = aside;
                        Did(StepKind.Move, op.From, aside);
                        Tick();
                    }

                    // pass 2 — from the temporary name to the real one, while its own
                    // neighbours are still standing aside, so it can land on them. That is
                    // what makes a swap, and a swap through another name, work at all.
                    for (int i = 0; i < slice.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var op = slice[i];
                        EnsureFolder(Path.GetDirectoryName(op.To), op.Index);
                        // Files may land on a name that a file of this batch has just left, read-only
                        // or not. Folders are passed false.
                        int err = Native.Move(parked[i], op.To, !op.IsDir);
                        if (err != 0) throw new Stop(op.Index, op.From, err, Native.Explain(err));
                        Did(StepKind.Move, parked[i], op.To);
                        Tick();
                    }
                }
            }

            // Runs before Ok is set, so a commit that throws is caught and the whole batch is
            // undone.
            commit?.Invoke();
            result.Ok = true;
            result.Done = ops.Count;
        }
        catch (Exception ex)
        {
            if (ex is Stop stop)
            {
                result.FailedIndex = stop.Index;
                result.FailedPath = stop.Path;
                result.Code = stop.Code;
                result.Reason = stop.Message;
            }
            else if (ex is OperationCanceledException)
            {
                result.Reason = "stopped before it finished";
            }
            else
            {
                Log.Write("Rename: " + ex);
                result.Reason = ex.Message;
            }
            // Runs for every failure, including a cancel. Stranded lists whatever could not be put
            // back.
            Undo(steps, result.Stranded);
            result.RolledBack = result.Stranded.Count == 0;
        }
        finally
        {
            // A batch that went through is marked done, so a journal that cannot be deleted below
            // is not put back by Recover.
            if (result.Ok && journal is not null)
                try { journal.WriteLine("done"); } catch (IOException) { }
            journal?.Dispose();
            // Kept whenever anything is stranded, so Recover can try again on a later start.
            if (journalPath is not null && result.Stranded.Count == 0)
            {
                try { File.Delete(journalPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            Folders.Forget();
            result.Seconds = sw.Elapsed.TotalSeconds;
        }
        return result;
    }

    /// <summary>
    /// Nothing is moved until all of this has passed – so a batch that cannot be done in
    /// full is not started at all.
    /// </summary>
    private static void Preflight(IReadOnlyList<Op> ops, ActionMode mode)
    {
        // Only a rename or move frees its source name. In copy mode every source stays, so a
        // target that equals a source counts as taken.
        var goingAway = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (mode != ActionMode.Copy)
            foreach (var op in ops) goingAway.Add(op.From);

        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var op in ops)
        {
            // In any mode other than Rename, a folder is refused.
            if (mode != ActionMode.Rename && op.IsDir)
                throw new Stop(op.Index, op.From, 0,
                    "a folder can only be renamed where it is");

            // The code 2 passed here is handed to Native.Explain for the message.
            if (!Native.Exists(op.From, op.IsDir))
                throw new Stop(op.Index, op.From, 2, Native.Explain(2));

            // Duplicate targets are compared without regard to case, so A.txt and a.txt count as
            // the same name.
            if (!claimed.Add(op.To))
                throw new Stop(op.Index, op.From, 183,
                    "another file in this batch is being given the same name");

            // An existing target passes only when this batch moves that file away first.
            if (!goingAway.Contains(op.To) && Native.Exists(op.To))
                throw new Stop(op.Index, op.From, 183,
                    Path.GetFileName(op.To) + " already exists in " +
                    Path.GetDirectoryName(op.To) + ", and Moniker never overwrites");
        }
    }

    /// <summary>Last made, first put back.</summary>
    private static void Undo(List<Step> steps, List<string> stranded)
    {
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            var s = steps[i];
            switch (s.Kind)
            {
                case StepKind.Move:
                    // a step is only recorded once its move succeeded, so moving back undoes it.
                    int err = Native.Move(s.B, s.A, ignoreReadOnly: true);
                    if (err != 0) stranded.Add($"{s.B} could not be put back as {s.A}: {Native.Explain(err)}");
                    break;
                case StepKind.Copy:
                    try { File.Delete(s.B); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { stranded.Add("The copy " + s.B + " could not be removed: " + ex.Message); }
                    break;
                case StepKind.MakeDir:
                    // Passing false deletes the folder only when it is empty. Undo runs in reverse
                    // order, so files are out of it before the MakeDir step is reached.
                    try { Directory.Delete(s.A, false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { /* no longer empty, so it stays */ }
                    break;
            }
        }
    }

    /// <summary>
    /// For a run that stopped in a way that could not be undone when it stopped – power, or
    /// the process being killed. Puts each unfinished journal back from its last step.
    /// Returns how many names were put back, and names of files it could not put back.
    /// </summary>
    public static (int Restored, List<string> Left) Recover()
    {
        int restored = 0;
        var left = new List<string>();
        string[] journals;
        try
        {
            journals = Directory.Exists(Paths.JournalDir)
                ? Directory.GetFiles(Paths.JournalDir, "*.journal")
                : Array.Empty<string>();
        }
        catch (IOException) { return (0, left); }

        // Journal names begin with a UTC timestamp, so a descending sort undoes the newest batch
        // first.
        foreach (var file in journals.OrderDescending())
        {
            var steps = new List<Step>();
            try
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var parts = line.Split('\t');
                    // A batch that went through ends in "done" and has nothing to put back.
                    if (line == "done") steps.Clear();
                    // A line cut short by a crash has fewer than three fields and is skipped. Copy
                    // steps are read but never reversed.
                    else if (parts.Length == 3)
                        steps.Add(new Step(parts[0] == "M" ? StepKind.Move
                                         : parts[0] == "C" ? StepKind.Copy : StepKind.MakeDir,
                                           parts[1], parts[2]));
                }
            }
            catch (IOException) { continue; }

            var stranded = new List<string>();
            for (int i = steps.Count - 1; i >= 0; i--)
            {
                var s = steps[i];
                if (s.Kind == StepKind.Move)
                {
                    // Moves back only when the later name exists and the earlier one is free. A
                    // step already undone, or a place taken since, is left alone.
                    if (Native.Exists(s.B) && !Native.Exists(s.A))
                    {
                        int e = Native.Move(s.B, s.A, ignoreReadOnly: true);
                        if (e == 0) restored++;
                        else stranded.Add($"{s.B} could not be put back as {s.A}: {Native.Explain(e)}");
                    }
                }
                else if (s.Kind == StepKind.MakeDir)
                {
                    // only where it is still empty – something else may have been put in it since
                    try { if (Directory.Exists(s.A)) Directory.Delete(s.A, false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }

            // A journal with anything stranded is kept, so the next Recover tries it again.
            left.AddRange(stranded);
            if (stranded.Count == 0)
            {
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        if (restored > 0 || left.Count > 0)
            Log.Write($"Recovery: {restored} put back, {left.Count} could not be.");
        Folders.Forget();
        return (restored, left);
    }

    private sealed class Stop : Exception
    {
        public readonly int Index;
        public readonly int Code;
        public readonly string Path;
        public Stop(int index, string path, int code, string reason) : base(reason)
        { Index = index; Code = code; Path = path; }
    }
}
