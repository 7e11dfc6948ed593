/*
 * Exercises what Db keeps: built-in presets, saved presets, the batch history that undo relies on,
 * settings, and preset export and import through a file. Several tests dispose one Db and open
 * another to show the data outlives it, so each using block must close before the next Db opens.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class DbTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void BuiltInPresetsAreSeededOnce()
    {
        // Every built-in preset is there after the first open, and after one is deleted a reopened
        // Db has one fewer, so the built-ins are not added again.
        using (var db = new Db())
        {
            Assert.Equal(Presets.BuiltIn.Select(p => p.Name).Order(), db.LoadPresets().Select(p => p.Name).Order());
            Assert.All(db.LoadPresets(), p => Assert.True(p.BuiltIn));
            db.DeletePreset(db.LoadPresets()[0].Id);
        }
        using var again = new Db();
        Assert.Equal(Presets.BuiltIn.Count - 1, again.LoadPresets().Count);
    }

    [Fact]
    public void PresetIsSavedOverwrittenAndDeleted()
    {
        using var db = new Db();
        var rules = Rule.Save([Rule.New(RuleKind.Number)]);
        // A name is trimmed and matched ignoring case: saving MINE replaces the rules of the
        // preset first saved as " Mine " but keeps the name Mine.
        db.SavePreset(" Mine ", "[]");
        db.SavePreset("MINE", rules);
        var mine = Assert.Single(db.LoadPresets(), p => !p.BuiltIn);
        Assert.Equal(("Mine", rules), (mine.Name, mine.Rules));
        // PresetExists trims and ignores case in the same way.
        Assert.True(db.PresetExists("mine "));
        db.DeletePreset(mine.Id);
        Assert.False(db.PresetExists("Mine"));
    }

    [Fact]
    public void BatchIsRecordedAndUndoneInParts()
    {
        using var db = new Db();
        // LastUndoable passes over the Copy batch, so it stays null until the Rename batch is
        // added.
        var copy = db.AddBatch("/c", ActionMode.Copy, "/d", "[]", [("/c/a", "/d/a", false)]);
        Assert.Null(db.LastUndoable());

        // Files is the number of items, Status starts as done, every item starts as renamed, and
        // Batches lists the newest batch first.
        var id = db.AddBatch("/f", ActionMode.Rename, "", "[]", [("/f/a", "/f/b", false), ("/f/x", "/f/y", true)]);
        var batch = db.GetBatch(id)!;
        Assert.Equal(("/f", 2L, ActionMode.Rename, "done"), (batch.Folder, batch.Files, batch.Mode, batch.Status));
        Assert.Equal([id, copy], db.Batches().Select(b => b.Id));
        var items = db.BatchItems(id);
        Assert.Equal([("/f/a", "/f/b", false, "renamed"), ("/f/x", "/f/y", true, "renamed")],
                     items.Select(i => (i.Src, i.Dst, i.IsDir, i.State)));
        Assert.Equal(id, db.LastUndoable()!.Id);

        // After one of two items is restored the batch is partly undone and still undoable; after
        // the other it is undone, UndoneTs is set and LastUndoable no longer returns it.
        db.MarkRestored(id, [items[0].Id]);
        Assert.Equal("partly undone", db.GetBatch(id)!.Status);
        Assert.Equal(id, db.LastUndoable()!.Id);
        db.MarkRestored(id, [items[1].Id]);
        Assert.Equal("undone", db.GetBatch(id)!.Status);
        Assert.True(db.GetBatch(id)!.UndoneTs > 0);
        Assert.Null(db.LastUndoable());

        db.DeleteBatch(id);
        // Deleting a batch removes its items as well.
        Assert.Empty(db.BatchItems(id));
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        using (var db = new Db())
        {
            var s = db.LoadSettings();
            // These are the defaults of a new Db.
            Assert.Equal((true, "system", ""), (s.AddFiles, s.Theme, s.ExtraColumn));
            s.Theme = "dark"; s.AddFolders = true; s.RegexSample = "IMG_0001";
            db.SaveSettings(s);
        }
        using var again = new Db();
        var back = again.LoadSettings();
        Assert.Equal(("dark", true, "IMG_0001"), (back.Theme, back.AddFolders, back.RegexSample));
    }

    [Fact]
    public void PresetsGoThroughAFileIntoAFreshDb()
    {
        // Export returns the number of presets it wrote, here the one user preset.
        var file = _t.At("mine.monikerpreset");
        using (var db = new Db())
        {
            db.SavePreset("Mine", Rule.Save([new Rule { Kind = RuleKind.Replace, Text = "a", With = "b", Occur = Occur.Last }]));
            Assert.Equal(1, Presets.Export(db.LoadPresets().Where(p => !p.BuiltIn).ToList(), file));
        }

        // Paths.Init is given a --data folder under the test folder before the next Db opens, and
        // the import is checked against that Db alone.
        Paths.Init(["--data", _t.At("fresh")]);
        using var fresh = new Db();
        // Import returns the names it added, and the rule comes back with its kind, texts and
        // Occur as saved.
        Assert.Equal(["Mine"], Presets.Import(fresh, file));
        var rule = Assert.Single(Rule.Load(fresh.LoadPresets().Single(p => p.Name == "Mine").Rules));
        Assert.Equal((RuleKind.Replace, "a", "b", Occur.Last), (rule.Kind, rule.Text, rule.With, rule.Occur));

        // A JSON file holding only rules, and a file that is not JSON at all, both raise
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Presets.Import(fresh, _t.File("x.json", "{\"rules\": []}")));
        Assert.Throws<InvalidDataException>(() => Presets.Import(fresh, _t.File("x.txt", "not json")));
    }
}
