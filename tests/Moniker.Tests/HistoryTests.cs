/*
 * Runs batches through History and checks what Check reports and what Undo puts back after the
 * disk has changed. History.Run records a batch in Db from a plan built with Temp.Preview. Check
 * returns a pair of counts, items that can be undone and items that cannot. Undo restores what it
 * can, lists the rest in Left with a reason, and updates the batch status.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class HistoryTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void RunCheckAndUndoWhatIsStillThere()
    {
        using var db = new Db();
        var items = new[] { _t.Item("a.txt"), _t.Item("b.txt"), _t.Item("c.txt") };
        var rules = new[] { new Rule { Kind = RuleKind.Insert, Text = "new-" } };
        // The progress callback is not used here; the batch keeps the items' folder, their count,
        // the mode and the rules, which Rule.Load reads back.
        var result = History.Run(db, Temp.Preview(items, new PlanOptions(), rules), rules, CancellationToken.None, (_, _) => { });
        Assert.True(result.Ok);
        Assert.Equal(3, result.Done);

        var batch = db.Batches().Single();
        Assert.Equal((_t.Dir, 3L, ActionMode.Rename), (batch.Folder, batch.Files, batch.Mode));
        Assert.Equal(RuleKind.Insert, Rule.Load(batch.Rules).Single().Kind);
        Assert.Equal((3, 0), History.Check(db, batch.Id));

        // One file was moved away since, and another name is taken again.
        File.Move(_t.At("new-a.txt"), _t.At("elsewhere.txt"));
        _t.File("b.txt", "another");
        // With new-a.txt gone and b.txt taken again, only c can still be undone.
        Assert.Equal((1, 2), History.Check(db, batch.Id));

        // Back maps each current path to the path it was restored to, and Left pairs each file
        // left behind with the reason.
        var report = History.Undo(db, batch.Id);
        Assert.Equal(1, report.Restored);
        Assert.Equal(_t.At("c.txt"), report.Back[_t.At("new-c.txt")]);
        Assert.Equal([(_t.At("new-b.txt"), "b.txt is taken again"), (_t.At("new-a.txt"), "it is no longer where Moniker left it")], report.Left);
        Assert.Equal("c.txt", Temp.Read(_t.At("c.txt")));
        Assert.Equal("partly undone", db.GetBatch(batch.Id)!.Status);
        // The restored item no longer counts, which leaves (0, 2).
        Assert.Equal((0, 2), History.Check(db, batch.Id));
    }

    [Fact]
    public void SwappedAndChainedNamesAreUndoneWhole()
    {
        using var db = new Db();
        string[] names = ["a.txt", "b.txt", "file 1.txt", "file 2.txt"];
        // The list swaps a.txt and b.txt and chains file 1 to file 2 and file 2 to file 3.
        var rules = new[] { new Rule { Kind = RuleKind.List, Text = "a.txt|b.txt\nb.txt|a.txt\nfile 1.txt|file 2.txt\nfile 2.txt|file 3.txt" } };
        var plan = Temp.Preview(names.Select(_t.Item).ToArray(), new PlanOptions(), rules);
        Assert.True(History.Run(db, plan, rules, CancellationToken.None, (_, _) => { }).Ok);
        Assert.Equal("a.txt", Temp.Read(_t.At("b.txt")));
        var id = db.Batches().Single().Id;

        // A file of another's on the first old name of the chain holds back the whole chain.
        _t.File("file 1.txt", "another");
        // A file on file 1.txt blocks both links of that chain, giving (2, 2), while the a and b
        // swap stays undoable; once it is removed all four can be undone.
        Assert.Equal((2, 2), History.Check(db, id));
        File.Delete(_t.At("file 1.txt"));
        Assert.Equal((4, 0), History.Check(db, id));

        var report = History.Undo(db, id);
        Assert.Equal((4, 0), (report.Restored, report.Left.Count));
        // Each file is back under the name it holds as content, and no extra file is left in the
        // folder.
        Assert.All(names, n => Assert.Equal(n, Temp.Read(_t.At(n))));
        Assert.Equal(names.Length, Directory.GetFiles(_t.Dir).Length);
        Assert.Equal("undone", db.GetBatch(id)!.Status);
    }

    [Fact]
    public void MoveIsUndoneFromTheDestination()
    {
        using var db = new Db();
        var items = new[] { _t.Item("in/a.txt") };
        // Subfolder {folder} puts the file under out/in, named after the folder it came from.
        var options = new PlanOptions { Mode = ActionMode.Move, Dest = _t.At("out"), Subfolder = "{folder}" };
        Assert.True(History.Run(db, Temp.Preview(items, options), [], CancellationToken.None, (_, _) => { }).Ok);
        Assert.Equal("in/a.txt", Temp.Read(_t.At("out/in/a.txt")));

        var report = History.Undo(db, db.LastUndoable()!.Id);
        // Undo moves the file from out/in back to in/a.txt.
        Assert.Equal((1, 0), (report.Restored, report.Left.Count));
        Assert.True(File.Exists(_t.At("in/a.txt")));
        Assert.Equal("undone", db.Batches().Single().Status);
    }

    [Fact]
    public void HistoryAndPreviewAreWrittenAsCsv()
    {
        using var db = new Db();
        // This path holds a comma and the new path holds quotes, so the CSV must quote both fields
        // and double the inner quotes.
        db.AddBatch("/f", ActionMode.Rename, "", "[]", [("/f/a, b.txt", "/f/\"c\".txt", false)]);
        var file = _t.At("history.csv");
        // ExportCsv returns the number of rows written after the header.
        Assert.Equal(1, History.ExportCsv(db, file));
        var lines = File.ReadAllLines(file);
        Assert.Equal("Batch,Date,Action,Old path,New path,State", lines[0]);
        Assert.EndsWith(",Rename,\"/f/a, b.txt\",\"/f/\"\"c\"\".txt\",renamed", lines[1]);

        var items = new List<FileItem> { _t.Item("one.txt"), _t.Item("two.txt") };
        var plan = Temp.Preview(items, new PlanOptions(), new Rule { Kind = RuleKind.Replace, Text = "one", With = "1" });
        // Show copies each outcome onto its item, which is what Csv.Preview writes as the New name
        // and Status columns.
        for (var i = 0; i < items.Count; i++) items[i].Show(plan.Outcomes[i], true);
        Assert.Equal(2, Csv.Preview(items, file));
        Assert.Equal(["Current name,New name,Folder,Status", $"one.txt,1.txt,{_t.Dir},New name", $"two.txt,two.txt,{_t.Dir},Unchanged"],
                     File.ReadAllLines(file));
    }
}
