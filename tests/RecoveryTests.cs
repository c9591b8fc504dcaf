/*
 * Tests the crash copies ShotRecovery keeps for pictures with unsaved edits. Edited builds a saved
 * picture with no shapes, opens it as a ShotSession, has recovery watch it, and makes one edit.
 * From there the tests check that a copy appears after the delay or on Flush, is removed on save
 * or Unwatch, and that a later ShotRecovery lists it in Pending and rebuilds the session with
 * Restore, one undo step over the saved picture. Damaged copies are checked too: a shortened pack
 * keeps what it still holds, and broken entries are either dropped from Pending or fail to
 * restore.
 */
using System.Text;
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public class RecoveryTests
{
    static readonly byte[] BasePng = TestFiles.Png(8, 6);

    /// <summary>A picture saved at root/a.png with no shapes, opened, then given the sample shapes unsaved.</summary>
    static ShotSession Edited(TempFolder root, ShotRecovery recovery)
    {
        // The picture is written with an empty scene and read back through Extract, so the session
        // starts from what a real open would give.
        var path = root["a.png"];
        ShotFile.WriteAtomic(path, stream => ShotFile.EmbedTo(stream, BasePng, ShotScene.Empty(8, 6), BasePng));
        var opened = ShotFile.Extract(File.ReadAllBytes(path))!;
        var session = new ShotSession(opened.Scene, opened.BasePng, path);
        // Watching starts before the edit, so the edit is what makes the session dirty and due for
        // a copy.
        recovery.Watch(session);
        session.Do(_ => TestFiles.Scene());
        return session;
    }

    /// <summary>
    /// Lists the recovery folder's file names in order, and an empty list when the folder has not
    /// been made yet.
    /// </summary>
    static string[] Copies(ShotRecovery recovery) =>
        Directory.Exists(recovery.Folder) ? [.. Directory.GetFiles(recovery.Folder).Select(Path.GetFileName).Order()!] : [];

    [Fact]
    public void DirtySessionIsCopiedAndDroppedOnSave()
    {
        using var root = new TempFolder();
        // A 10 ms delay lets the timed copy happen while the test waits.
        var recovery = new ShotRecovery(() => root.Path, TimeSpan.FromMilliseconds(10));
        var session = Edited(root, recovery);
        var (scene, basePath) = recovery.PathsFor(session.Path!);
        // The scene is written last, so once it is there the copy is whole.
        for (var wait = 0; !File.Exists(scene) && wait < 500; wait++) Thread.Sleep(10);

        // The copy is three files: the scene, the base image and a pack for the scene's image
        // files.
        Assert.Equal(3, Copies(recovery).Length);
        Assert.Equal(BasePng, File.ReadAllBytes(basePath));
        Assert.Contains(Copies(recovery), name => name.EndsWith(ShotRecovery.FilesExtension));
        // Saving the session removes every file of its copy.
        session.MarkSaved();
        Assert.Empty(Copies(recovery));
    }

    [Fact]
    public void UnwatchRemovesTheCopy()
    {
        using var root = new TempFolder();
        // An hour's delay keeps the timer from writing, so only Flush writes.
        var recovery = new ShotRecovery(() => root.Path, TimeSpan.FromHours(1));
        var session = Edited(root, recovery);
        session.Do(s => s with { Elements = [s.Elements[1]] });
        // Flush writes at once and returns the scene path.
        Assert.Equal(recovery.PathsFor(session.Path!).Scene, recovery.Flush(session));
        // Without image files there is no pack.
        Assert.Equal(2, Copies(recovery).Length);
        recovery.Unwatch(session);
        Assert.Empty(Copies(recovery));
        // Once unwatched, the session is no longer copied, and Flush returns null.
        session.Do(s => s with { Elements = [] });
        Assert.Null(recovery.Flush(session));
    }

    [Fact]
    public void PendingAfterACrashRestoresTheEdit()
    {
        using var root = new TempFolder();
        var before = new ShotRecovery(() => root.Path, TimeSpan.FromHours(1));
        var session = Edited(root, before);
        before.Flush(session);

        // A new ShotRecovery over the same root stands in for the next run after a crash.
        var recovery = new ShotRecovery(() => root.Path);
        var entry = Assert.Single(recovery.Pending());
        Assert.Equal(session.Path, entry.ImagePath);
        // Restore rebuilds a dirty session with the same scene and base image as the one that was
        // copied.
        var restored = recovery.Restore(entry);
        TestFiles.AssertSame(session.Scene, restored.Scene);
        Assert.Equal(BasePng, restored.BasePng);
        Assert.True(restored.Dirty);

        // The restored edit is one step over the saved picture, and saving it drops the copy.
        Assert.True(restored.Undo());
        Assert.Empty(restored.Scene.Elements);
        restored.Redo();
        // The restored session is watched, so saving it removes the copy.
        restored.MarkSaved();
        Assert.Empty(Copies(recovery));
    }

    [Fact]
    public void CutPackKeepsWhatItHolds()
    {
        using var root = new TempFolder();
        var recovery = new ShotRecovery(() => root.Path, TimeSpan.FromHours(1));
        var session = Edited(root, recovery);
        recovery.Flush(session);
        var pack = Directory.GetFiles(recovery.Folder, "*" + ShotRecovery.FilesExtension).Single();
        // The last 5 bytes of the pack are cut off.
        File.WriteAllBytes(pack, File.ReadAllBytes(pack)[..^5]);

        // Restore still works, keeping only what did not depend on the lost part.
        var restored = recovery.Restore(Assert.Single(recovery.Pending()));
        // The image went with its file, and the label with its image.
        Assert.Equal(["e2"], restored.Scene.Elements.Select(e => e.Id));
    }

    [Fact]
    public void BrokenEntriesAreSkippedAndDeleted()
    {
        using var root = new TempFolder();
        var recovery = new ShotRecovery(() => root.Path);
        Directory.CreateDirectory(recovery.Folder);
        void Entry(string stem, string json, byte[] basePng)
        {
            File.WriteAllText(Path.Combine(recovery.Folder, stem + ShotRecovery.SceneExtension), json);
            File.WriteAllBytes(Path.Combine(recovery.Folder, stem + ShotRecovery.BaseExtension), basePng);
        }
        var scene = ShotFile.Serialize(ShotScene.Empty(8, 6));
        // Five entries, each broken in a different way: cut JSON, no path, an empty base, a base
        // that is not PNG, and a scene missing required fields.
        Entry("cut", "{\"path\":", BasePng);
        Entry("nopath", "{\"scene\":" + scene + "}", BasePng);
        Entry("nobase", "{\"path\":\"b.png\",\"scene\":" + scene + "}", []);
        Entry("notpng", "{\"path\":\"c.png\",\"scene\":" + scene + "}", Encoding.UTF8.GetBytes("text"));
        Entry("badscene", "{\"path\":\"d.png\",\"scene\":{\"baseWidth\":8}}", BasePng);

        var pending = recovery.Pending();
        // Pending keeps only the two entries whose JSON holds a path and whose base is not empty;
        // the content of the base and the scene are not checked here.
        Assert.Equal(["badscene", "notpng"], pending.Select(e => Path.GetFileName(e.ScenePath)[..^ShotRecovery.SceneExtension.Length]).Order());
        // The three rejected entries are deleted, which leaves 2 files for each of the two entries
        // kept.
        Assert.Equal(4, Copies(recovery).Length);
        // The two kept entries fail later, when Restore checks the base and the scene, with
        // InvalidDataException.
        Assert.All(pending, e => Assert.Throws<InvalidDataException>(() => recovery.Restore(e)));
    }
}
