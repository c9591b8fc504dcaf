/*
 * Exercises the picture library on a real temporary folder: scanning for listed image files,
 * flattening the folder tree into rows, placing names in a hand order, renaming, making folders,
 * moving, copying, writing pasted images, and the per-folder LibraryState of ratings, open folders
 * and orders. Each test gets its own folder and fills it with Put. LibraryScan produces the file
 * list and tree, FolderRows turns these plus a LibraryState into rows or order changes, and
 * LibraryFiles does the disk work. The state tests then follow ratings and orders through moves,
 * removals, restores, saving, merging with a second writer, and bad input on disk.
 */
using System.IO;
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// A fresh uniquely named folder under the temp path, so that test instances never share files.
    /// </summary>
    readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lib-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Writes a zero-filled file of the given size and sets its write time to a fixed base time
    /// plus the given minutes, so size and date sorts are under the test's control.
    /// </summary>
    string Put(string relative, int bytes = 1, int minutes = 0)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 1, 1, 0, minutes, 0, DateTimeKind.Utc));
        return path;
    }

    /// <summary>
    /// Decides which paths count as images, by the extension list MediaFolders exposes, ignoring
    /// case.
    /// </summary>
    static bool Listed(string path) => MediaFolders.ListedImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    [Fact]
    public void ScanSkipsDotEntriesAndStopsAtTheLimit()
    {
        Put("a.png"); Put("notes.txt"); Put(".hidden.png"); Put(".thumbs/x.png"); Put("sub/b.jpg"); Put("sub/deep/c.png");
        // Entries whose names start with a dot are skipped, including the whole .thumbs folder,
        // and notes.txt is not listed, so three files are found across root, sub and sub/deep.
        var scan = LibraryScan.Read(_root, Listed);
        Assert.True(scan.Complete);
        Assert.Equal(["a.png", "b.jpg", "c.png"], scan.Files.Select(f => f.Name).Order());
        Assert.Equal(["", "sub", "sub/deep"], LibraryScan.All(scan.Tree).Select(n => n.Relative));
        // DeepCount counts every file below a node, giving 3 for the root, while Count holds only
        // the node's own files, giving 1 for sub; Find matches SUB regardless of case.
        Assert.Equal((3, 1), (scan.Tree.DeepCount, scan.Find("SUB")!.Count));

        // With a limit of 2, the scan stops early and reports itself as truncated and incomplete;
        // a root that does not exist is also incomplete.
        var cut = LibraryScan.Read(_root, Listed, limit: 2);
        Assert.True(cut.Truncated);
        Assert.False(cut.Complete);
        Assert.False(LibraryScan.Read(Path.Combine(_root, "gone"), Listed).Complete);
    }

    // a.gif 30 bytes newest, img2.png 20 bytes oldest, img10.jpg 10 bytes; the hand order is img10, a, img2.
    [Theory]
    [InlineData(TreeSort.Name, false, "a.gif img2.png img10.jpg")]
    [InlineData(TreeSort.Kind, false, "a.gif img10.jpg img2.png")]
    [InlineData(TreeSort.Size, false, "img10.jpg img2.png a.gif")]
    [InlineData(TreeSort.Date, false, "img2.png img10.jpg a.gif")]
    [InlineData(TreeSort.HandOrder, false, "img10.jpg a.gif img2.png")]
    [InlineData(TreeSort.HandOrder, true, "img2.png a.gif img10.jpg")]
    public void FlattenPutsFoldersFirstThenFilesInTheViewsOrder(TreeSort sort, bool descending, string want)
    {
        // The sizes and minutes are set so that each sort gives a different order, and sub/in.png
        // is there to show the folder row and its files come before the root's files.
        Put("a.gif", 30, 3); Put("img2.png", 20, 1); Put("img10.jpg", 10, 2); Put("sub/in.png");
        var scan = LibraryScan.Read(_root, Listed);
        var state = new LibraryState(_root);
        // This hand order applies only under HandOrder; the other sorts ignore it.
        state.SetOrder("", ["img10.jpg", "a.gif", "img2.png"]);
        state.SetOpen("sub", true);
        var rows = FolderRows.Flatten(scan.Tree, state, n => scan.Files.Where(f => f.DirectoryName == n.FullPath).ToList(),
            new TreeViewOptions { Sort = sort, Descending = descending });
        // Folders always come before files, whatever the sort: the row list starts with the root,
        // then sub and its file in.png because sub was set open, then the root's files in the
        // order the view asks for.
        Assert.Equal("/ sub in.png " + want, string.Join(' ', rows.Select(r => r.File?.Name ?? (r.Node.IsRoot ? "/" : r.Node.Name))));
        // The root is at depth 0, sub and the root's files at 1, and in.png inside the open sub at
        // 2.
        Assert.Equal([0, 1, 2, 1, 1, 1], rows.Select(r => r.Depth));
    }

    [Fact]
    public void PlaceDropsNamesBesideTheAnchor()
    {
        Put("b/x.png"); Put("a/x.png"); Put("p1.png"); Put("p2.png");
        var scan = LibraryScan.Read(_root, Listed);
        var state = new LibraryState(_root);
        var files = scan.Files.Where(f => f.DirectoryName == _root).ToList();
        // With no saved order, the listing starts as folders a, b then files p1, p2; placing p2
        // before a puts it first.
        FolderRows.Place(scan.Tree, state, ["p2.png"], "a", after: false, files);
        Assert.Equal(["p2.png", "a", "b", "p1.png"], state.Order(""));
        // The anchor a is among the names being placed, so nothing changes.
        FolderRows.Place(scan.Tree, state, ["p2.png", "a"], "a", after: true, files);   // onto itself: nothing
        FolderRows.Place(scan.Tree, state, ["a"], "gone", after: false, files);
        // With an anchor that is not in the folder, the placed name goes to the end, and the rest
        // of the order comes back with the folder b first and the files after it in their kept
        // order.
        Assert.Equal(["b", "p2.png", "p1.png", "a"], state.Order(""));   // rebuilt folders first
    }

    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("a/b")]
    [InlineData("a:b")]
    [InlineData("name.")]
    [InlineData("con.txt")]
    [InlineData("LPT1")]
    public void RenameRefusesBadNames(string name)
        => Assert.Throws<ArgumentException>(() => LibraryFiles.Rename(Put("a.png"), name));

    [Fact]
    public void RenameKeepsTheExtensionAndTakesTheVideosCompanions()
    {
        var png = Put("a.png");
        Put("b.png");
        // Surrounding spaces are trimmed and the old extension is kept, so " c " turns a.png into
        // c.png.
        Assert.Equal(Path.Combine(_root, "c.png"), LibraryFiles.Rename(png, " c "));
        // A name already taken in the folder throws instead of overwriting it.
        Assert.Throws<IOException>(() => LibraryFiles.Rename(Path.Combine(_root, "c.png"), "b"));
        // The original path no longer exists after the first rename, so renaming it again throws.
        Assert.Throws<FileNotFoundException>(() => LibraryFiles.Rename(png, "d"));

        var clip = Put("clip.mp4");
        Put("clip.srt"); Put("clip.png"); Put("clip.axb"); Put("clipper.srt");
        // Renaming the video carries clip.srt along as trip.srt, but not clip.png or clip.axb, and
        // clipper.srt is untouched because its stem is not exactly clip.
        Assert.Equal(Path.Combine(_root, "trip.mp4"), LibraryFiles.Rename(clip, "trip"));
        Assert.Equal(["b.png", "c.png", "clip.axb", "clip.png", "clipper.srt", "trip.mp4", "trip.srt"], Directory.GetFiles(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void MakeFolderNumbersAroundTakenNames()
    {
        // A file, not a folder, holds the numbered name, and it still counts as taken.
        Put("새 폴더 2");
        Assert.Equal(Path.Combine(_root, "새 폴더"), LibraryFiles.MakeFolder(_root));
        // The bare default name is used by now, and the " 2" name is taken by the file, so the
        // next number free is 3.
        Assert.Equal(Path.Combine(_root, "새 폴더 3"), LibraryFiles.MakeFolder(_root));
        Assert.Equal(Path.Combine(_root, "x"), LibraryFiles.MakeFolder(_root, "x"));
        Assert.True(Directory.Exists(Path.Combine(_root, "새 폴더 3")));
    }

    [Fact]
    public void MoveIntoReportsEachItemAndCarriesCompanions()
    {
        var into = Path.Combine(_root, "into");
        Put("into/same.png");
        var same = Put("same.png");
        var clip = Put("clip.mov");
        Put("clip.srt");
        var folder = Path.Combine(_root, "f");
        var inside = Put("f/g/x.png");
        // Five items go in, but only three results come out: the file inside the moved folder f
        // travels with it, and the file already in the target is skipped, so neither reports
        // anything.
        var done = LibraryFiles.MoveInto([same, clip, folder, inside, Path.Combine(into, "same.png")], into);
        Assert.Equal(3, done.Count);   // the file inside the moved folder and the one already there give no result
        // The name clash is given as an error, and the source file stays where it was.
        Assert.Equal("같은 이름이 이미 있습니다 · same.png", done[0].Error);
        Assert.True(File.Exists(same));
        Assert.Equal(Path.Combine(into, "clip.mov"), done[1].To);
        Assert.True(File.Exists(Path.Combine(into, "clip.srt")));
        Assert.True(File.Exists(Path.Combine(into, "f", "g", "x.png")));

        // keepBoth lets same.png in, since nothing in into/f/g has that name yet; moving into/f
        // into its own child folder gives an error instead.
        var again = LibraryFiles.MoveInto([same, Path.Combine(into, "f")], Path.Combine(into, "f", "g"), keepBoth: true);
        Assert.Equal(Path.Combine(into, "f", "g", "same.png"), again[0].To);
        Assert.Equal("폴더를 자기 안으로 옮길 수는 없습니다", again[1].Error);
        Put("same.png");
        // Now that same.png already exists in the target, keepBoth numbers the newcomer, giving
        // "same (2).png".
        Assert.Equal(Path.Combine(into, "f", "g", "same (2).png"), LibraryFiles.MoveInto([same], Path.Combine(into, "f", "g"), keepBoth: true)[0].To);
    }

    [Fact]
    public void CopyIntoNumbersCopiesAndRefusesItself()
    {
        var shot = Put("shots/a.png");
        var shots = Path.GetDirectoryName(shot)!;
        // Copying a file into its own folder numbers the copy; copying a folder into itself and
        // copying a missing file each give an error result instead of throwing.
        var done = LibraryFiles.CopyInto([shot, shots, Path.Combine(_root, "none.png")], shots);
        Assert.Equal(Path.Combine(shots, "a (2).png"), done[0].To);
        Assert.Equal("폴더를 자기 안으로 복사할 수는 없습니다", done[1].Error);
        Assert.Equal("없는 파일입니다", done[2].Error);
        Put("shots (2)");
        // "shots (2)" is taken by a file, so the folder copy takes "shots (3)", its contents
        // coming with it while the source stays in place.
        Assert.Equal(Path.Combine(_root, "shots (3)"), LibraryFiles.CopyInto([shots], _root)[0].To);
        Assert.True(File.Exists(Path.Combine(_root, "shots (3)", "a (2).png")));
        Assert.True(File.Exists(shot));
    }

    [Fact]
    public void WritePastedNeverOverwrites()
    {
        var now = new DateTime(2024, 5, 6, 7, 8, 9);
        // The name is built from the given time plus a counter, and the second call with the same
        // time gets the next counter instead of overwriting the first.
        var first = LibraryFiles.WritePasted([1], _root, now);
        var second = LibraryFiles.WritePasted([2], _root, now);
        Assert.Equal("paste_img_20240506_070809_0001.png", Path.GetFileName(first));
        Assert.Equal("paste_img_20240506_070809_0002.png", Path.GetFileName(second));
        Assert.Equal([1], File.ReadAllBytes(first));
    }

    [Fact]
    public void StateFollowsMovesRemovesAndRestores()
    {
        var state = new LibraryState(_root);
        var shot = Path.Combine(_root, "a", "x.png");
        // Ratings are clamped, so 9 is stored as 5; a rating on the root itself, or on a path
        // outside it, is not kept and reads back as 0.
        state.SetRating(shot, 9);
        state.SetRating(_root, 3);
        state.SetRating(Path.Combine(_root, "..", "out.png"), 3);
        Assert.Equal((5, 0), (state.Rating(shot), state.Rating(_root)));
        state.SetOpen("a", true);
        state.SetOrder("", ["b", "a"]);
        state.SetOrder("a", ["x.png"]);

        // A move carries ratings, the open flag, the folder's own order and its entry in the
        // parent's order from a to c.
        state.Moved(Path.Combine(_root, "a"), Path.Combine(_root, "c"));
        // Lookups ignore case, so C/X.PNG finds the rating set on c/x.png.
        Assert.Equal(5, state.Rating(Path.Combine(_root, "C", "X.PNG")));
        Assert.Equal((false, true), (state.IsOpen("a"), state.IsOpen("c")));
        Assert.Equal(["b", "c"], state.Order(""));
        Assert.Equal(["x.png"], state.Order("c"));

        // Removing a folder drops its ratings, its open flag and its order.
        state.Removed(Path.Combine(_root, "c"));
        Assert.Equal((0, false), (state.Rating(Path.Combine(_root, "c", "x.png")), state.AnyOpen));
        Assert.Empty(state.Order("c"));
        // Restoring the same folder brings back all three, so Removed keeps what it dropped
        // instead of throwing it away.
        state.Restored(Path.Combine(_root, "c"));
        Assert.Equal((5, true), (state.Rating(Path.Combine(_root, "c", "x.png")), state.IsOpen("c")));
        Assert.Equal(["x.png"], state.Order("c"));

        // A swap: each destination is the other's source.
        string b = Path.Combine(_root, "b"), c = Path.Combine(_root, "c");
        state.SetRating(b, 2);
        state.SetRating(c, 4);
        state.SetOpen("b", true);
        state.SetOrder("b", ["y.png"]);
        // Both moves are applied as one batch, so neither overwrites the other: b takes c's rating
        // 4 and c takes b's 2, c/x.png's rating follows to b/x.png, and each folder's open flag
        // and order swap as well.
        state.Moved([(b, c), (c, b)]);
        Assert.Equal((4, 2, 5), (state.Rating(b), state.Rating(c), state.Rating(Path.Combine(b, "x.png"))));
        Assert.Equal((true, true), (state.IsOpen("b"), state.IsOpen("c")));
        Assert.Equal(["x.png"], state.Order("b"));
        Assert.Equal(["y.png"], state.Order("c"));
        // The root order, b then c, swaps into c then b.
        Assert.Equal(["c", "b"], state.Order(""));
    }

    [Fact]
    public void StateSavesAndMergesWithAnotherMachine()
    {
        // Each call builds a separate state and loads from disk, standing in for another process
        // or machine.
        LibraryState Open() { var s = new LibraryState(_root); s.Load(); return s; }
        string P(string name) => Path.Combine(_root, name);
        var first = Open();
        first.SetRating(P("a.png"), 3);
        first.SetRating(P("gone.png"), 1);
        first.SetOpen("sub", true);
        first.Save();
        Assert.False(first.Dirty);
        // Save writes what was set and clears Dirty, and a fresh load sees it.
        Assert.Equal((3, true), (Open().Rating(P("a.png")), Open().IsOpen("sub")));

        var here = Open();
        // here and there load the same saved state and then change different keys.
        var there = Open();
        there.SetRating(P("a.png"), 5);
        there.SetOrder("", ["z", "y"]);
        there.Save();
        here.SetRating(P("b.png"), 2);
        here.SetRating(P("gone.png"), 0);
        here.SetOpen("sub", false);
        // here saves after there, yet it does not overwrite there's work: each save writes only
        // the keys that instance changed over what is on disk now.
        here.Save();
        var merged = Open();
        // a.png keeps there's 5, b.png takes here's 2, and gone.png is 0 because here's clear is a
        // change of its own.
        Assert.Equal((5, 2, 0), (merged.Rating(P("a.png")), merged.Rating(P("b.png")), merged.Rating(P("gone.png"))));
        Assert.Equal(["z", "y"], merged.Order(""));
        Assert.False(merged.AnyOpen);

        // A write that fails keeps the edit for the next Save.
        merged.SetRating(P("c.png"), 4);
        // A folder at the state file path makes the write fail without throwing, and the edit
        // stays pending.
        File.Delete(merged.FilePath);
        Directory.CreateDirectory(merged.FilePath);
        merged.Save();
        Directory.Delete(merged.FilePath);
        // With the folder gone, the next Save writes the edit kept from the failed one.
        merged.Save();
        Assert.Equal(4, Open().Rating(P("c.png")));
    }

    [Fact]
    public void StateDropsKeysThatEscapeAndSurvivesBadJson()
    {
        var state = new LibraryState(_root);
        // Keys that climb out, are absolute, or hold a backslash or a colon are dropped on load;
        // only ok.png is checked after it.
        File.WriteAllText(state.FilePath, """{"ratings":{"ok.png":4,"../out.png":5,"/abs.png":5,"a\\b.png":5,"c:x.png":5,"big.png":9}}""");
        state.Load();
        Assert.Equal(4, state.Rating(Path.Combine(_root, "ok.png")));
        state.SetRating(Path.Combine(_root, "n.png"), 1);
        state.Save();
        // Dropped keys are not written back on the next save.
        Assert.DoesNotContain("out.png", File.ReadAllText(state.FilePath));
        File.WriteAllText(state.FilePath, "{ not json");
        // Text that is not JSON loads as an empty state instead of throwing.
        state.Load();
        Assert.Equal(0, state.Rating(Path.Combine(_root, "ok.png")));
    }
}
