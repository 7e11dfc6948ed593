/*
 * Keeps everything the program stores between launches in one SQLite file. That covers JSON
 * key/value state such as settings, named rule presets, and a history of applied operations with
 * one row per file or folder, which undo reads back. The constructor opens the connection, tunes
 * it, creates any missing tables and seeds the built-in presets once. Every query and write runs
 * under one lock, so a single connection serves all callers. The multi-row writes in AddBatch and
 * MarkRestored run inside a transaction, so a batch and its items change together. UndoReport
 * collects what an undo put back and turns it into a sentence.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace Moniker.Core;

/// <summary>One file or folder recorded as part of an applied operation, and where it stands now.</summary>
public sealed record BatchItem(long Id, int Seq, string Src, string Dst, bool IsDir, string State);

/// <summary>Sqlite-backed. Everything worth keeping across launches lives here, in one file.</summary>
public sealed class Db : IDisposable
{
  readonly SqliteConnection _c;
  /// <summary>
  /// Serializes all use of the single connection: commands are created, run and their readers
  /// drained while it is held.
  /// </summary>
  readonly object _gate = new();

  /// <summary>
  /// The order here must match the column indexes 0 to 8 that ReadBatch reads, so change both
  /// together.
  /// </summary>
  const string BatchColumns = "id, ts, folder, files, mode, dest, rules, status, undone_ts";

  public Db()
  {
    Paths.EnsureDataDir();
    _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
    _c.Open();
    // WAL lets reads continue while a write is in progress, and busy_timeout makes a locked file
    // wait up to 5000 ms instead of failing at once.
    Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
    Exec(@"CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS presets (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, rules TEXT NOT NULL, builtin INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS batches (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, folder TEXT NOT NULL, files INTEGER NOT NULL,
    mode TEXT NOT NULL, dest TEXT NOT NULL, rules TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'done', undone_ts INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS batch_items (id INTEGER PRIMARY KEY AUTOINCREMENT, batch_id INTEGER NOT NULL, seq INTEGER NOT NULL, src TEXT NOT NULL, dst TEXT NOT NULL,
    is_dir INTEGER NOT NULL, state TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS batch_items_batch ON batch_items (batch_id);");

    // Seed the built-in presets once. After that they're ordinary rows - editable, deletable - and a
    // preset someone deleted stays deleted, because the seeding only runs on a fresh install.
    if (GetState<string>("presets-seeded") == null)
    {
      foreach (var (name, rules) in Presets.BuiltIn)
        SavePreset(name, Rule.Save(rules), builtIn: true);
      SetState("presets-seeded", "1");
    }
  }

  public void Dispose() => _c.Dispose();

  // ---- low-level ----------------------------------------------------------------------------------------

  SqliteCommand Cmd(string sql, params (string, object?)[] args)
  {
    // Takes no lock itself, so callers must already hold _gate; a null argument is bound as DBNull
    // so SQLite stores NULL.
    var c = _c.CreateCommand();
    c.CommandText = sql;
    foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
    return c;
  }

  void Exec(string sql, params (string, object?)[] args) { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }

  /// <summary>
  /// The value is stored as JSON, so any serializable type fits, and writing an existing key
  /// replaces its value.
  /// </summary>
  public void SetState<T>(string key, T value) =>
    Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
      ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

  /// <summary>
  /// Returns null both for a missing key and for stored JSON that no longer deserializes to T, so a
  /// damaged or reshaped value quietly falls back to the caller's default.
  /// </summary>
  public T? GetState<T>(string key) where T : class
  {
    lock (_gate)
    {
      using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
      if (c.ExecuteScalar() is not string v) return null;
      try { return System.Text.Json.JsonSerializer.Deserialize<T>(v); } catch { return null; }
    }
  }

  // ---- settings -----------------------------------------------------------------------------------------

  public Settings LoadSettings() => GetState<Settings>("settings") ?? new();

  public void SaveSettings(Settings s) => SetState("settings", s);

  // ---- presets ------------------------------------------------------------------------------------------

  public List<Preset> LoadPresets()
  {
    var r = new List<Preset>();
    lock (_gate)
    {
      // Built-in presets come first, then the rest by name ignoring case.
      using var c = Cmd("SELECT id, name, rules, builtin FROM presets ORDER BY builtin DESC, name COLLATE NOCASE");
      using var rd = c.ExecuteReader();
      while (rd.Read()) r.Add(new Preset { Id = rd.GetInt64(0), Name = rd.GetString(1), Rules = rd.GetString(2), BuiltIn = rd.GetInt64(3) != 0 });
    }
    return r;
  }

  /// <summary>
  /// The name is trimmed, and the conflict check uses the column's NOCASE collation, so saving
  /// "Foo" over an existing "foo" updates that row's rules and flag but keeps its id and its stored
  /// spelling.
  /// </summary>
  public void SavePreset(string name, string rules, bool builtIn = false) =>
    Exec("""INSERT INTO presets (name, rules, builtin) VALUES (@n, @r, @b) ON CONFLICT(name) DO UPDATE SET rules = excluded.rules, builtin = excluded.builtin""",
      ("@n", name.Trim()), ("@r", rules), ("@b", builtIn ? 1 : 0));

  public void DeletePreset(long id) => Exec("DELETE FROM presets WHERE id = @i", ("@i", id));

  public bool PresetExists(string name)
  {
    // The comparison uses the column's NOCASE collation, so this check is case-insensitive,
    // matching how SavePreset detects conflicts.
    lock (_gate) { using var c = Cmd("SELECT count(*) FROM presets WHERE name = @n", ("@n", name.Trim())); return (long)c.ExecuteScalar()! > 0; }
  }

  // ---- batches (one row per operation that was applied) -------------------------------------------------

  /// <summary>Record an applied operation. Returns the batch id.</summary>
  public long AddBatch(string folder, ActionMode mode, string dest, string rules, IReadOnlyList<(string src, string dst, bool isDir)> items)
  {
    // Every item gets the same starting state; any mode other than Copy or Move is recorded as
    // renamed.
    var state = mode == ActionMode.Copy ? "copied" : mode == ActionMode.Move ? "moved" : "renamed";
    lock (_gate)
    {
      using var tx = _c.BeginTransaction();
      long id;
      // last_insert_rowid() runs in the same command, so it returns the id of the batch row just
      // inserted.
      using (var c = Cmd("INSERT INTO batches (ts, folder, files, mode, dest, rules) VALUES (@ts, @f, @n, @m, @d, @r); SELECT last_insert_rowid();",
               ("@ts", Fmt.Now), ("@f", folder), ("@n", items.Count), ("@m", mode.ToString()), ("@d", dest), ("@r", rules)))
      { c.Transaction = tx; id = (long)c.ExecuteScalar()!; }

      using (var c = Cmd("INSERT INTO batch_items (batch_id, seq, src, dst, is_dir, state) VALUES (@b, @q, @s, @d, @i, @st)"))
      {
        c.Transaction = tx;
        c.Parameters.AddWithValue("@b", id); c.Parameters.AddWithValue("@st", state);
        // The parameters are created once and only their values change per item; seq is the list
        // index starting at 0, which BatchItems orders by.
        var pq = c.Parameters.Add("@q", SqliteType.Integer); var ps = c.Parameters.Add("@s", SqliteType.Text);
        var pd = c.Parameters.Add("@d", SqliteType.Text); var pi = c.Parameters.Add("@i", SqliteType.Integer);
        for (int i = 0; i < items.Count; i++)
        {
          pq.Value = i; ps.Value = items[i].src; pd.Value = items[i].dst; pi.Value = items[i].isDir ? 1 : 0;
          c.ExecuteNonQuery();
        }
      }
      // If any insert throws, the transaction is disposed without a commit and rolls back, so a
      // batch is never recorded without its items.
      tx.Commit();
      return id;
    }
  }

  /// <summary>
  /// Mode text that does not parse as an ActionMode falls back to Rename.
  /// </summary>
  static Batch ReadBatch(SqliteDataReader r) => new()
  {
    Id = r.GetInt64(0),
    Ts = r.GetInt64(1), Folder = r.GetString(2), Files = r.GetInt64(3),
    Mode = Enum.TryParse<ActionMode>(r.GetString(4), out var m) ? m : ActionMode.Rename,
    Dest = r.GetString(5), Rules = r.GetString(6), Status = r.GetString(7), UndoneTs = r.GetInt64(8),
  };

  public List<Batch> Batches()
  {
    var r = new List<Batch>();
    lock (_gate)
    {
      using var c = Cmd($"SELECT {BatchColumns} FROM batches ORDER BY id DESC");
      using var rd = c.ExecuteReader();
      while (rd.Read()) r.Add(ReadBatch(rd));
    }
    return r;
  }

  public Batch? GetBatch(long id)
  {
    lock (_gate)
    {
      using var c = Cmd($"SELECT {BatchColumns} FROM batches WHERE id = @i", ("@i", id));
      using var rd = c.ExecuteReader();
      return rd.Read() ? ReadBatch(rd) : null;
    }
  }

  /// <summary>The most recent operation that hasn't been put back yet.</summary>
  public Batch? LastUndoable()
  {
    lock (_gate)
    {
      // Copy batches never qualify. A batch qualifies only if it is not fully undone and still has
      // at least one item not marked restored, and the newest such batch wins.
      using var c = Cmd($"SELECT {BatchColumns} FROM batches WHERE mode <> 'Copy' AND status <> 'undone' AND EXISTS (SELECT 1 FROM batch_items WHERE batch_id = batches.id AND state <> 'restored') ORDER BY id DESC LIMIT 1");
      using var rd = c.ExecuteReader();
      return rd.Read() ? ReadBatch(rd) : null;
    }
  }

  public List<BatchItem> BatchItems(long batchId)
  {
    var r = new List<BatchItem>();
    lock (_gate)
    {
      using var c = Cmd("SELECT id, seq, src, dst, is_dir, state FROM batch_items WHERE batch_id = @b ORDER BY seq", ("@b", batchId));
      using var rd = c.ExecuteReader();
      while (rd.Read()) r.Add(new BatchItem(rd.GetInt64(0), rd.GetInt32(1), rd.GetString(2), rd.GetString(3), rd.GetInt64(4) != 0, rd.GetString(5)));
    }
    return r;
  }

  /// <summary>Mark items as put back, and update the parent batch's status to reflect it.</summary>
  public void MarkRestored(long batchId, IEnumerable<long> itemIds)
  {
    // The batch status is computed after the item updates inside the same transaction. With 3
    // items and 2 restored it becomes 'partly undone', and with all 3 restored it becomes
    // 'undone'. undone_ts is set on every call, even when itemIds is empty.
    lock (_gate)
    {
      using var tx = _c.BeginTransaction();
      using (var c = Cmd("UPDATE batch_items SET state = 'restored' WHERE id = @i"))
      {
        c.Transaction = tx;
        var p = c.Parameters.Add("@i", SqliteType.Integer);
        foreach (var id in itemIds) { p.Value = id; c.ExecuteNonQuery(); }
      }
      using (var c = Cmd("""
        UPDATE batches SET undone_ts = @t,
            status = CASE WHEN EXISTS (SELECT 1 FROM batch_items WHERE batch_id = @b AND state <> 'restored') THEN 'partly undone' ELSE 'undone' END
        WHERE id = @b
        """, ("@t", Fmt.Now), ("@b", batchId)))
      { c.Transaction = tx; c.ExecuteNonQuery(); }
      tx.Commit();
    }
  }

  /// <summary>
  /// Both statements run as one command: items are deleted first, then the batch row.
  /// </summary>
  public void DeleteBatch(long id) => Exec("DELETE FROM batch_items WHERE batch_id = @i; DELETE FROM batches WHERE id = @i", ("@i", id));
}

/// <summary>
/// Filled in while names are put back: Restored counts successes, Left holds each path that was
/// skipped with its reason.
/// </summary>
public sealed class UndoReport
{
  public int Restored;
  public List<(string path, string reason)> Left = [];
  /// <summary>
  /// Keys compare ignoring case, so two paths differing only in letter case share one entry.
  /// </summary>
  public Dictionary<string, string> Back = new(StringComparer.OrdinalIgnoreCase); // every name that went back
  /// <summary>
  /// With nothing restored and nothing left, the fixed message is used. Otherwise "it was" or "they
  /// were" follows the restored count, for example 1 restored gives "it was", and the left-alone
  /// sentence is added only when Left is non-empty.
  /// </summary>
  public string Summary =>
    Restored == 0 && Left.Count == 0 ? "There was nothing left to undo."
    : Fmt.Count(Restored, "name", "names") + " put back exactly as " + (Restored == 1 ? "it was" : "they were") + "."
      + (Left.Count > 0 ? " " + Fmt.Count(Left.Count, "file was", "files were") + " left alone." : "");
}
