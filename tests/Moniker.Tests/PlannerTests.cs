/*
 * Builds plans with Temp.Preview and checks each outcome's Status, Problem and new name, the
 * plan's counts and Ops, and the Blocker text that says why a plan cannot run. The tests cover
 * unticked rows, broken rules, clashes within the batch and with files already there, automatic
 * numbering, copy and move targets with subfolder templates, and names Windows cannot take.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class PlannerTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// A template without Part.Both replaces only the stem, so y gives y.txt.
    /// </summary>
    static Rule Whole(string template) => new() { Kind = RuleKind.Template, Text = template };

    [Fact]
    public void PreviewNamesIncludedRowsAndSaysWhatBlocks()
    {
        var items = new[] { _t.Item("apple.txt"), _t.Item("berry.txt"), _t.Item("kiwi.txt"), _t.Item("plum.txt") };
        // The unticked row is left out: Status 5, and it counts in LeftOut.
        items[3].SetTicked(false);
        var broken = new Rule { Kind = RuleKind.Replace, Regex = true, Text = "(" };
        var plan = Temp.Preview(items, new PlanOptions(), new Rule { Kind = RuleKind.Replace, Text = "e", With = "3" }, broken);

        // Status 1 is a new name and 0 unchanged; the broken rule at index 1 fills RuleErrors and
        // sets Blocker, yet the working rule still previews its names.
        Assert.Equal([1, 1, 0, 5], plan.Outcomes.Select(o => o.Status));
        Assert.Equal(["appl3.txt", "b3rry.txt", "kiwi.txt", "plum.txt"], plan.Outcomes.Select(o => o.NewName));
        Assert.Equal([1], plan.RuleErrors.Keys);
        Assert.Equal("A rule has a problem: mend it or switch it off.", plan.Blocker);

        broken.On = false;
        plan = Temp.Preview(items, new PlanOptions(), new Rule { Kind = RuleKind.Replace, Text = "e", With = "3" }, broken);
        Assert.Equal("", plan.Blocker);
        // Once the broken rule is off nothing blocks, and Ops holds only the two renamed rows,
        // each with its item index.
        Assert.Equal((2, 1, 0, 0, 1), (plan.Renamed, plan.Unchanged, plan.Problems, plan.Skipped, plan.LeftOut));
        Assert.Equal([new Op(0, items[0].Path, _t.At("appl3.txt"), false), new Op(1, items[1].Path, _t.At("b3rry.txt"), false)], plan.Ops);

        items[1].Show(plan.Outcomes[1], cleanUp: true);
        // Show with cleanUp splits each name into a shared start, the changed middle and a shared
        // end: b, e, rry.txt before and b, 3, rry.txt after.
        Assert.Equal(("b", "e", "rry.txt", "b", "3", "rry.txt"),
                     (items[1].OldPre, items[1].OldMid, items[1].OldSuf, items[1].NewPre, items[1].NewMid, items[1].NewSuf));

        plan = Temp.Preview(items, new PlanOptions(), Whole("{name}"));
        Assert.Equal("There is nothing to rename: no file gets a new name.", plan.Blocker);
        plan = Temp.Preview(items, new PlanOptions(), Rule.New(RuleKind.Photo));
        // Photo's default skips files with no date taken, Status 3 with the reason in Text; the
        // unticked row stays at 5.
        Assert.Equal([3, 3, 3, 5], plan.Outcomes.Select(o => o.Status));
        Assert.Equal("Skipped: no date taken", plan.Outcomes[0].Text);
    }

    [Fact]
    public void ClashesInTheBatchAndOnDisk()
    {
        _t.File("x.txt");
        var items = new[] { _t.Item("a.txt"), _t.Item("b.txt") };
        var plan = Temp.Preview(items, new PlanOptions(), Whole("y"));
        // Both files would become y.txt: the first keeps it and the second is a Clash, and Blocker
        // counts the files with problems.
        Assert.Equal([Problem.None, Problem.Clash], plan.Outcomes.Select(o => o.Problem));
        Assert.Equal("1 file has a problem: change the rules or leave them out.", plan.Blocker);

        plan = Temp.Preview(items, new PlanOptions(), Whole("X"));
        // X.txt matches the existing x.txt ignoring case, so both are Taken.
        Assert.Equal([Problem.Taken, Problem.Taken], plan.Outcomes.Select(o => o.Problem));

        plan = Temp.Preview(items, new PlanOptions { AutoResolve = true }, Whole("x"));
        // AutoResolve starts numbering at (2) because x.txt exists already; Status 4 marks a name
        // changed to avoid a clash.
        Assert.Equal(["x (2).txt", "x (3).txt"], plan.Outcomes.Select(o => o.NewName));
        Assert.Equal((2, 2, ""), (plan.Resolved, plan.Renamed, plan.Blocker));
        Assert.All(plan.Outcomes, o => Assert.Equal(4, o.Status));

        // Names this batch frees are no clash: two files may swap.
        plan = Temp.Preview(items, new PlanOptions(), new Rule { Kind = RuleKind.List, Text = "a.txt|b.txt\nb.txt|a.txt" });
        Assert.Equal(("", 2), (plan.Blocker, plan.Renamed));
        // A copy frees nothing.
        plan = Temp.Preview(items, new PlanOptions { Mode = ActionMode.Copy, Dest = _t.Dir }, new Rule { Kind = RuleKind.List, Text = "a.txt|b.txt" });
        // In Copy mode a.txt keeps its name on disk, so b.txt is still Taken.
        Assert.Equal(Problem.Taken, plan.Outcomes[0].Problem);
    }

    [Fact]
    public void CopyAndMoveTargetsWithSubfolders()
    {
        var dated = _t.Item("in/dated.jpg");
        dated.Meta = new Meta { Taken = new DateTime(2023, 4, 5) };
        var undated = _t.File("in/undated.jpg");
        File.SetLastWriteTime(undated, new DateTime(2020, 1, 2));
        var items = new[] { dated, new FileItem(new FileInfo(undated)) };
        // The backslash in the subfolder template makes nested folders, year then month.
        var options = new PlanOptions { Mode = ActionMode.Move, Dest = _t.At("out"), Subfolder = @"{taken:yyyy}\{taken:MM}" };
        // Targets shows each target relative to the test folder, or the outcome's Text when there
        // is no target.
        string[] Targets() => Temp.Preview(items, options).Outcomes.Select(o => o.Target.Length > 0 ? Path.GetRelativePath(_t.Dir, o.Target) : o.Text).ToArray();

        Assert.Equal(["out/2023/04/dated.jpg", "Skipped: no date taken"], Targets());
        options.SubfolderMissing = Missing.Fallback;
        // Fallback uses the last write time for the missing date taken, and Empty drops the
        // subfolder.
        Assert.Equal(["out/2023/04/dated.jpg", "out/2020/01/undated.jpg"], Targets());
        options.SubfolderMissing = Missing.Empty;
        Assert.Equal(["out/2023/04/dated.jpg", "out/undated.jpg"], Targets());

        options.Dest = " ";
        // A blank Dest blocks the plan, and so does an unknown field in Subfolder.
        Assert.Equal("Choose the folder to move the files into.", Temp.Preview(items, options).Blocker);
        options.Subfolder = "{nonsense}";
        Assert.StartsWith("The subfolders cannot be made: ", Temp.Preview(items, options).Blocker);

        var folder = new FileItem(Directory.CreateDirectory(_t.At("in/sub")));
        var plan = Temp.Preview([folder], new PlanOptions { Mode = ActionMode.Copy, Dest = _t.At("out") });
        // A folder set to be copied elsewhere gets FolderCannotMove.
        Assert.Equal(Problem.FolderCannotMove, plan.Outcomes[0].Problem);
    }

    [Theory]
    [InlineData("a?b"), InlineData("name."), InlineData("name "), InlineData("CON"), InlineData("lpt1.backup"), InlineData("tab\there")]
    public void NameWindowsCannotTakeIsAProblem(string name)
    {
        // Part.Both makes the template the whole name, so a trailing dot or space, a reserved
        // device name such as CON or LPT1 even with an extension, a forbidden character and a tab
        // are all tested as given.
        var plan = Temp.Preview([_t.Item("a.txt")], new PlanOptions(), new Rule { Kind = RuleKind.Template, Text = name, Part = Part.Both });
        Assert.Equal(Problem.BadName, plan.Outcomes[0].Problem);
    }
}
