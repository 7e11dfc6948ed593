/*
 * Runs Renamer.Execute on lists of Op, each with an index, a source, a target and a folder flag,
 * and checks the result, the files on disk and the journal in Paths.JournalDir. The last test
 * writes a journal by hand to show Renamer.Recover putting back a batch that stopped partway.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class RenamerTests : IDisposable
{
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void TwoFilesSwapNames()
    {
        string a = _t.File("a.txt"), b = _t.File("b.txt");
        // Two files can swap names within one batch, and the journal folder is empty once the
        // batch succeeds.
        var r = Renamer.Execute([new Op(0, a, b, false), new Op(1, b, a, false)], ActionMode.Rename);
        Assert.True(r.Ok);
        Assert.Equal(("b.txt", "a.txt"), (Temp.Read(a), Temp.Read(b)));
        Assert.Empty(Directory.GetFiles(Paths.JournalDir));

        // A journal that could not be deleted after the batch went through is not put back later.
        var held = Paths.JournalDir + "-held";
        // The commit callback moves the journal folder away and it is moved back after Execute
        // returns, so its journal survives; Recover restores nothing from it and removes it, and
        // the swapped-back names stay.
        r = Renamer.Execute([new Op(0, a, b, false), new Op(1, b, a, false)], ActionMode.Rename,
                            commit: () => Directory.Move(Paths.JournalDir, held));
        Directory.Move(held, Paths.JournalDir);
        Assert.True(r.Ok);
        Assert.Equal(0, Renamer.Recover().Restored);
        Assert.Equal(("a.txt", "b.txt"), (Temp.Read(a), Temp.Read(b)));
        Assert.Empty(Directory.GetFiles(Paths.JournalDir));
    }

    [Fact]
    public void CopyAndMoveIntoFoldersThatDoNotExistYet()
    {
        string a = _t.File("a.txt"), b = _t.File("b.txt");
        // Execute makes the missing target folders for both copy and move.
        var copy = Renamer.Execute([new Op(0, a, _t.At("out/2024/x.txt"), false)], ActionMode.Copy);
        var move = Renamer.Execute([new Op(1, b, _t.At("moved/deep/y.txt"), false)], ActionMode.Move);
        Assert.True(copy.Ok && move.Ok);
        Assert.Equal(("a.txt", "a.txt"), (Temp.Read(a), Temp.Read(_t.At("out/2024/x.txt"))));
        Assert.False(File.Exists(b));
        Assert.Equal("b.txt", Temp.Read(_t.At("moved/deep/y.txt")));

        // A file from a subfolder moves onto the name of a file that moves on. Depth counts
        // backslashes, so here the backslash in the name makes the subfolder.
        string deep = _t.File("sub\\c.txt"), d = _t.File("d.txt");
        // The chain works although d is listed as a target before it moves on.
        var chain = Renamer.Execute([new Op(2, deep, d, false), new Op(3, d, _t.At("moved/d.txt"), false)], ActionMode.Move);
        Assert.True(chain.Ok);
        Assert.Equal(("sub\\c.txt", "d.txt"), (Temp.Read(d), Temp.Read(_t.At("moved/d.txt"))));
    }

    [Fact]
    public void RefusesWhatWouldOverwriteOrCannotBeDone()
    {
        string a = _t.File("a.txt"), b = _t.File("b.txt");
        var taken = Renamer.Execute([new Op(0, a, b, false)], ActionMode.Rename);
        // A target that already exists fails the first op with code 183 and nothing done.
        Assert.Equal((false, 0, 183), (taken.Ok, taken.FailedIndex, taken.Code));
        // Targets that differ only in case collide, so the second op fails.
        var twice = Renamer.Execute([new Op(0, a, _t.At("c.txt"), false), new Op(1, b, _t.At("C.TXT"), false)], ActionMode.Rename);
        Assert.Equal(1, twice.FailedIndex);
        // A folder op that moves it elsewhere fails with this Reason, and both files keep their
        // content.
        var folder = Renamer.Execute([new Op(0, _t.Dir, _t.At("x"), true)], ActionMode.Move);
        Assert.Equal("a folder can only be renamed where it is", folder.Reason);
        Assert.Equal(("a.txt", "b.txt"), (Temp.Read(a), Temp.Read(b)));
    }

    [Fact]
    public void FailurePartWayPutsEveryNameBack()
    {
        string a = _t.File("a.txt"), b = _t.File("b.txt");
        // blocker is a file, so no folder can be made under it: op 1 fails, the move of a is
        // undone, and FailedPath names blocker.
        _t.File("blocker");
        var r = Renamer.Execute([new Op(0, a, _t.At("x.txt"), false), new Op(1, b, _t.At("blocker/y.txt"), false)], ActionMode.Move);
        Assert.False(r.Ok);
        Assert.True(r.RolledBack);
        Assert.Equal((1, _t.At("blocker")), (r.FailedIndex, r.FailedPath));
        Assert.Equal(["a.txt", "b.txt", "blocker"], Directory.GetFiles(_t.Dir).Select(Path.GetFileName).Order());
        Assert.Equal(("a.txt", "b.txt"), (Temp.Read(a), Temp.Read(b)));
    }

    [Fact]
    public void RecoverPutsBackABatchThatWasKilled()
    {
        var a = _t.At("a.txt");
        // Each M line gives the original path and then where the file was set aside; the D line
        // names a folder the batch made.
        var aside = _t.File("~mnk0000-0.tmp", "a.txt");
        var made = Directory.CreateDirectory(_t.At("made")).FullName;
        Directory.CreateDirectory(Paths.JournalDir);
        File.WriteAllLines(Path.Combine(Paths.JournalDir, "20240101-000000-0000.journal"),
                           [$"D\t{made}\t", $"M\t{a}\t{aside}", "M\tcut short"]);

        // Recover moves the set-aside file back to a.txt, removes the made folder, passes over the
        // cut-short line, counts one file restored and deletes the journal.
        var (restored, left) = Renamer.Recover();
        Assert.Equal((1, 0), (restored, left.Count));
        Assert.Equal("a.txt", Temp.Read(a));
        Assert.False(File.Exists(aside) || Directory.Exists(made));
        Assert.Empty(Directory.GetFiles(Paths.JournalDir));
    }
}
