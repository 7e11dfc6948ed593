using System.IO;
using System.Windows.Threading;

namespace Moniker.Core
{
    public static class Session
    {
        // Shared wording: the trial check and this session's guards all say the same sentence.
        public const string TrialEnded =
            "The free trial has ended. Enter a licence key to use Moniker again.";

        // The current preview computation, and a separate one for long work (adding a large
        // folder, renaming a big batch) so neither has to stop the other.
        private static CancellationTokenSource? _cancel, _work;
        /// <summary>
        /// Generation counter: each preview takes the next number, and any result or progress
        /// callback whose number no longer matches is dropped as stale.
        /// </summary>
        private static int _version;
        private static DispatcherTimer? _timer;

        public static List<FileItem> Items { get; private set; } = new();
        public static List<Rule> Rules { get; private set; } = new();
        public static PlanOptions Options { get; } = new();
        public static Db? Data { get; set; } = null;

        /// <summary>The current plan, or null when the preview is out of date or nothing is loaded.</summary>
        public static Plan? Plan { get; private set; }
        /// <summary>
        /// The last rename finished and nothing has changed since: every row shows its result, and
        /// the command to start again is Undo. Cleared by any change that alters the list, the
        /// rules or the settings (Touch), by adding or removing files, by Clear, and when Undo put
        /// the result away.
        ///
        /// This is the state that keeps the small print honest: a finished batch states that undo
        /// puts every name back, which stays true only while the list matches what was done.
        /// </summary>
        public static bool Settled { get; private set; }
        public static bool Busy { get; private set; }
        public static bool Previewing { get; private set; }
        /// <summary>What a long job says it is doing right now: "Adding…", "Undoing…". Empty otherwise.</summary>
        public static string Doing { get; private set; } = "";
        /// <summary>
        /// One line shown under the list: an error, "renamed 12 files", "undone". Plain text, so
        /// the window decides colour from MessageIsProblem.
        /// </summary>
        public static string Message { get; private set; } = "";
        public static bool MessageIsProblem { get; private set; }

        /// <summary>Wall-clock milliseconds and size of the last preview.</summary>
        public static (double Ms, int Files) LastPreview { get; private set; }

        public static event Action? ListChanged;
        public static event Action? PlanChanged;
        public static event Action? StateChanged;
        /// <summary>Rules were replaced wholesale (opening a sheet); the window needs a fresh list.</summary>
        public static event Action? RulesReplaced;

        public static void Say(string message, bool problem = false)
        {
            Message = message;
            MessageIsProblem = problem;
            StateChanged?.Invoke();
        }

        private static void SetDoing(string text)
        {
            if (Doing == text) return;
            Doing = text;
            StateChanged?.Invoke();
        }

        /// <summary>Something changed; recompute the preview after a short pause.</summary>
        public static void Touch()
        {
            if (!Allowed()) return;
            Settled = false;
            _version++;
            _cancel?.Cancel();
            // The timer is made once and restarted on every Touch, so a burst of edits gives one
            // preview 140 ms after the last one.
            _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            _timer.Stop();
            // Removing before adding keeps exactly one OnTimer handler, however many times Touch
            // runs. Without it each Touch would add another handler and start another preview per
            // tick.
            _timer.Tick -= OnTimer;
            _timer.Tick += OnTimer;
            _timer.Start();

            static async void OnTimer(object? sender, EventArgs e)
            {
                // Stop first so the timer fires once per Touch and does not repeat every 140 ms
                // while the preview runs.
                _timer!.Stop();
                await Preview();
            }
        }

        /// <summary>Compute the preview now. Called after the debounce, and before rename.</summary>
        public static async Task Preview()
        {
            // During a rename or undo the plan must not change under the running batch. The
            // pending Touch is simply dropped.
            if (!Allowed() || Busy) return;
            _timer?.Stop();

            // Bumping here as well as in Touch means a direct call (before rename) also
            // invalidates any preview still running.
            var version = ++_version;
            _cancel?.Cancel();
            var cts = _cancel = new CancellationTokenSource();

            // Snapshots: the worker thread reads copies, so edits on the UI thread while it runs
            // cannot change the lists it iterates.
            var items = Items.ToArray();
            var rules = Rules.Select(r => r.Clone()).ToList();
            var options = Options.Clone();

            // With an empty list there is no plan. Previewing is cleared here because the finally
            // below is not reached.
            if (items.Length == 0)
            {
                Plan = null;
                Previewing = false;
                PlanChanged?.Invoke();
                return;
            }

            Previewing = true;
            // Captured on the UI thread so progress from the worker can be marshalled back through
            // it.
            var ui = Dispatcher.CurrentDispatcher;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var plan = await Task.Run(
                    () => Planner.Build(items, rules, options, cts.Token,
                        (n, total) => ui.BeginInvoke(() =>
                        {
                            // Progress may arrive after a newer preview has started or this one
                            // has ended. Only the current, still-running preview may update Doing.
                            if (version == _version && Previewing)
                                SetDoing($"Reading file details: {n:N0} of {total:N0}");
                        })),
                    cts.Token);

                // A newer preview started while this one ran. Its result is discarded without
                // touching rows, Plan or Previewing, which belong to the newer run.
                if (version != _version) return;

                // Outcomes line up with items by index, which holds because the plan was built
                // from this same snapshot.
                var cleanUp = options.Mode != ActionMode.Copy;
                for (var i = 0; i < items.Length; i++)
                    items[i].Show(plan.Outcomes[i], cleanUp);

                Plan = plan;
                LastPreview = (watch.Elapsed.TotalMilliseconds, items.Length);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Log.Write("Preview: " + e);
                if (version == _version) Say("The preview could not be worked out: " + e.Message, true);
                return;
            }
            finally
            {
                // Only the current preview clears the flags, so an older one finishing late cannot
                // mark a newer one as done.
                if (version == _version)
                {
                    Previewing = false;
                    SetDoing("");
                }
            }

            PlanChanged?.Invoke();
        }

        /// <summary>Add files, folders, or a whole drop; folders scan on a thread, the list stays usable.</summary>
        public static async Task Add(IEnumerable<string> paths, AddWhat what)
        {
            if (!Allowed()) { Say(TrialEnded, true); return; }
            if (Busy) return;

            Busy = true;
            var work = _work = new CancellationTokenSource();
            SetDoing("Adding files…");

            var ui = Dispatcher.CurrentDispatcher;
            try
            {
                var list = paths.ToList();
                var found = await Task.Run(() =>
                {
                    var files = Adder.Collect(list, what, work.Token,
                        n => ui.BeginInvoke(() => SetDoing($"Adding files: {n:N0} found")));
                    // One order for every panel: each begins from this list, so the grid, the
                    // preview and the rename all use the same row order.
                    files.Sort((a, b) => NaturalComparer.Instance.Compare(a.Path, b.Path));
                    return files;
                }, work.Token);

                // Paths are compared without case, so the same file dropped twice, or in different
                // case, is added once. Earlier rows keep their place.
                var have = new HashSet<string>(Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
                var before = Items.Count;
                foreach (var f in found)
                    if (have.Add(f.Path)) Items.Add(f);

                // No message on success. With nothing new, the text tells apart "the folder had no
                // files" and "all were duplicates".
                Message = Items.Count - before == 0
                    ? found.Count == 0 ? "Nothing to add was found there." : "Those files are already in the list."
                    : "";
                MessageIsProblem = false;
            }
            catch (OperationCanceledException) { }
            finally
            {
                Busy = false;
                _work = null;
                // Doing is set directly rather than through SetDoing so that one StateChanged
                // covers both Busy and Doing.
                Doing = "";
                StateChanged?.Invoke();
            }

            ListChanged?.Invoke();
            Touch();
        }

        public static void Remove(IEnumerable<FileItem> items)
        {
            if (Busy) return;
            var gone = new HashSet<FileItem>(items);
            if (gone.Count == 0) return;
            Items.RemoveAll(gone.Contains);
            ListChanged?.Invoke();
            Touch();
        }

        public static void Reorder(List<FileItem> order)
        {
            if (Busy) return;
            // The list is replaced by the caller's list, not copied, so the caller must not keep
            // changing it afterwards.
            Items = order;
            ListChanged?.Invoke();
            Touch();
        }

        public static void SetRules(IEnumerable<Rule> rules)
        {
            if (!Allowed()) return;
            Rules = rules.Select(r => r.Clone()).ToList();
            RulesReplaced?.Invoke();
            Touch();
        }

        public static void Clear()
        {
            // Cancels the preview, the long job and the pending debounce. The version bump makes
            // any late preview result stale.
            _cancel?.Cancel();
            _work?.Cancel();
            _timer?.Stop();
            _version++;
            var hadItems = Items.Count > 0;
            Items = new();
            Plan = null;
            Settled = false;
            Previewing = false;
            SetDoing("");
            if (hadItems) ListChanged?.Invoke();
            PlanChanged?.Invoke();
        }

        public static void CancelWork() => _work?.Cancel();

        /// <summary>Rename the ready items. The result tells the window what happened.</summary>
        public static async Task<RenameResult?> Rename()
        {
            if (!Allowed()) { Say(TrialEnded, true); return null; }
            // A rename runs only from a finished plan with no blockers. Rename again after Preview
            // if the plan is missing.
            if (Busy || Previewing || Plan is not { Blocker.Length: 0 } plan) return null;

            var items = Items.ToArray();
            var rules = Rules.Select(r => r.Clone()).ToList();

            Busy = true;
            var work = _work = new CancellationTokenSource();
            SetDoing("Renaming…");
            var ui = Dispatcher.CurrentDispatcher;

            RenameResult result;
            string verb;
            try
            {
                verb = plan.Options.Mode switch
                {
                    ActionMode.Copy => "Copying",
                    ActionMode.Move => "Moving",
                    _ => "Renaming"
                };

                // Rules are passed as clones so the history records the rules as they stood when
                // the batch ran.
                result = await Task.Run(() => History.Run(Data!, plan, rules, work.Token,
                    (n, total) => ui.BeginInvoke(() =>
                    {
                        // Integer percent: 3 of 8 done shows 37%. Max(1, total) avoids division by
                        // zero on an empty batch.
                        if (Busy) SetDoing($"{verb}: {n * 100 / Math.Max(1, total)}%");
                    })));
            }
            finally
            {
                Busy = false;
                _work = null;
                Doing = "";
            }

            if (result.Ok)
            {
                // A move relocates the source files: put every row that followed its file to its
                // new path, and refresh the folders that were already chosen, so the list stays
                // true to the disk. A copy changes nothing about the sources.
                if (plan.Options.Mode != ActionMode.Copy)
                    Follow(items, plan.Ops.Select(o => (o.From, o.To, o.IsDir)));

                var did = plan.Options.Mode switch
                {
                    ActionMode.Copy => "copied",
                    ActionMode.Move => "moved",
                    _ => "renamed"
                };
                // Ops index into the snapshot taken before the rename, not into Items, which may
                // have been reordered since.
                foreach (var op in plan.Ops)
                    items[op.Index].ShowDone(char.ToUpperInvariant(did[0]) + did[1..]);

                // The batch is final. Let go of the plan so nothing can rename it again until the
                // list or the rules change, which needs a new preview anyway.
                Plan = null;
                Settled = true;
                // A preview still being worked out would otherwise repaint a moment later and undo
                // the result that was just shown.
                _version++;
                Message = plan.Options.Mode == ActionMode.Copy
                        ? $"{Fmt.Count(result.Done, "file", "files")} {did}{(result.Seconds >= 1 ? $" in {result.Seconds:0.0} s" : "")}."
                        : $"{Fmt.Count(result.Done, "file", "files")} {did}"
                          + $"{(result.Seconds >= 1 ? $" in {result.Seconds:0.0} s" : "")}. Undo puts every name back.";
                MessageIsProblem = false;
                Log.Write($"Batch: {result.Done} {did} in {result.Seconds:0.00} s.");
                PlanChanged?.Invoke();
            }
            else
            {
                Message = result.RolledBack
                    ? "Nothing was changed: the rename stopped and everything was put back."
                    : "The rename stopped, and some files could not be put back. See the list that was shown.";
                MessageIsProblem = true;
                Log.Write($"Batch stopped at {result.FailedPath}: {result.Reason}. Rolled back: {result.RolledBack}.");
            }

            StateChanged?.Invoke();
            return result;
        }

        /// <summary>
        /// Point every item whose file moved at its new path, then follow the moved folders.
        ///
        /// Files are matched first, by the exact path each row had when the move ran: only those
        /// change, so a row that happens to share text with a folder is left alone. Folders are
        /// handled second, deepest first, each child by its folder's prefix.
        /// </summary>
        private static void Follow(IReadOnlyList<FileItem> items, IEnumerable<(string From, string To, bool IsDir)> moves)
        {
            // The last row wins if two rows share a path. In practice Add keeps them unique.
            var byFrom = new Dictionary<string, FileItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items) byFrom[item.Path] = item;

            var folders = new List<(string From, string To)>();
            var files = new List<(FileItem Item, string To)>();
            foreach (var (from, to, isDir) in moves)
            {
                // A directory op that is also a listed row is moved here, and then its children
                // are moved as a folder.
                if (byFrom.TryGetValue(from, out var it)) files.Add((it, to));
                if (isDir) folders.Add((from, to));
            }

            foreach (var (item, to) in files) item.Moved(to);

            // Deepest folders first, counted by backslashes. A nested folder's children are
            // rewritten by their own folder's prefix before an outer folder's prefix rewrites
            // them.
            foreach (var (from, to) in folders.OrderByDescending(f => f.From.Count(c => c == '\\')))
            {
                // The trailing backslash stops C:\A from matching C:\AB. Example: moving C:\A to
                // C:\B turns C:\A\x\f.txt into C:\B\x\f.txt.
                var prefix = from + "\\";
                foreach (var item in items)
                    if (item.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        item.Moved(to + item.Path[from.Length..]);
            }
        }

        /// <summary>
        /// Undo a batch, or the last undoable one.
        ///
        /// The undo runs against the real disk, so the list is refreshed afterwards: rows whose
        /// file was put back follow it to its restored path.
        /// </summary>
        public static async Task<UndoReport?> Undo(long? batchId = null)
        {
            if (Busy) return null;

            // Without an id, the most recent undoable batch is used. If there is none, nothing
            // happens.
            var batch = batchId is { } id ? Data!.GetBatch(id) : Data!.LastUndoable();
            if (batch is null) return null;

            Busy = true;
            // The running preview is cancelled because the disk is about to change under it.
            _cancel?.Cancel();
            SetDoing("Undoing…");

            UndoReport report;
            try
            {
                report = await Task.Run(() => History.Undo(Data!, batch.Id));
            }
            catch (Exception e)
            {
                Log.Write("Undo: " + e);
                // A thrown undo becomes a report with one unnamed entry left over, so the window
                // still gets a summary and a problem flag.
                report = new UndoReport { Left = { ("", "the undo stopped: " + e.Message) } };
            }
            finally
            {
                Busy = false;
                Doing = "";
            }

            // The disk changed under the preview: point every row at where its file is now.
            // Folders the undo moved are followed too, so their children come along.
            if (report.Back.Count > 0 && Items.Count > 0)
            {
                // Restored paths are folders either by the batch record or by existing as a
                // directory now, so children are followed in both cases.
                var folders = Data!.BatchItems(batch.Id).Where(i => i.IsDir).Select(i => i.Dst)
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase);
                Follow(Items, report.Back.Select(b => (b.Key, b.Value, folders.Contains(b.Key) || Directory.Exists(b.Value))));
            }

            Message = report.Summary;
            MessageIsProblem = report.Left.Count > 0;
            Log.Write($"Undo of batch {batch.Id}: {report.Restored} restored, {report.Left.Count} left.");
            StateChanged?.Invoke();

            // A fresh preview is needed because the names on disk changed. This also clears
            // Settled through Touch.
            if (Allowed() && Items.Count > 0) Touch();
            return report;
        }

        // Whether the current session lets someone change things. Kept as a delegate so the core
        // does not decide it itself. Returns true by default so nothing is held back until the
        // window has decided.
        public static Func<bool> Allowed { get; set; } = () => true;
    }
}
