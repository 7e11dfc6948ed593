/*
 * Checks that Adder.Collect turns folder and file paths into items of the right Kind for each mix
 * of AddWhat flags, and that NaturalComparer orders names with numbers in them by their value.
 */
using Moniker.Core;

namespace Moniker.Tests;

public sealed class AdderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose afterwards, so every test gets
    /// its own Temp.
    /// </summary>
    readonly Temp _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void EachChoiceAddsItsPartOfTheFolder()
    {
        _t.File("top/a.jpg"); _t.File("top/sub/b.mp3"); _t.File("top/sub/deep/c.zip"); _t.File("far/away.txt");
        // The link points at far, yet far/away.txt and the link appear in no expected list, so
        // walking subfolders does not go through the symbolic link.
        Directory.CreateSymbolicLink(_t.At("top/sub/link"), _t.At("far"));
        var single = _t.File("single.pdf");

        string[] Added(AddWhat what, params string[] paths)
        {
            var found = 0;
            // The helper requires the last count passed to the callback to equal the number of
            // items returned.
            var items = Adder.Collect(paths, what, CancellationToken.None, n => found = n);
            Assert.Equal(items.Count, found);
            return items.Select(i => Path.GetRelativePath(_t.Dir, i.Path) + ":" + i.Kind).Order().ToArray();
        }

        var top = _t.At("top");
        // With Files alone, a folder gives only its direct files and a file path is taken as it
        // is.
        Assert.Equal(["single.pdf:Document", "top/a.jpg:Picture"], Added(AddWhat.Files, top, single));
        Assert.Equal(["top/a.jpg:Picture", "top/sub/b.mp3:Music", "top/sub/deep/c.zip:Archive"], Added(AddWhat.Files | AddWhat.Subfolders, top));
        Assert.Equal(["top:Folder"], Added(AddWhat.Folders, top));
        // Folders with Subfolders lists the nested folders and the files under them, but not
        // a.jpg, which sits directly in top.
        Assert.Equal(["top:Folder", "top/sub:Folder", "top/sub/b.mp3:Music", "top/sub/deep:Folder", "top/sub/deep/c.zip:Archive"],
                     Added(AddWhat.Folders | AddWhat.Subfolders, top));
    }

    [Fact]
    public void NaturalOrder()
    {
        string[] names = ["img10.jpg", "IMG2.jpg", "img1.jpg", "img02b.jpg", "a", "img"];
        // Digit runs compare by value and letters ignore case, so IMG2 comes before img10, img02b
        // follows IMG2 because 02 equals 2, and img comes before img1.
        Assert.Equal(["a", "img", "img1.jpg", "IMG2.jpg", "img02b.jpg", "img10.jpg"], names.Order(NaturalComparer.Instance));
    }
}
