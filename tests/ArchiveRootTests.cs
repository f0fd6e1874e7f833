/*
 * Checks archive roots end to end: a root made by Harness.AddRoot is archived on SynchronizeNow
 * and followed through edits and deletions, while a folder the database has no record of is
 * skipped. Both tests go through the public manager API only, with events and archive contents as
 * the evidence.
 */
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using Xunit;

public class ArchiveRootTests
{
    [Fact]
    public void SynchronizeNowBacksTheFolderUpAndFollowsChangesAndDeletions()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "a.txt", "top");
            Harness.Write(root, "sub/b.txt", "one");
            Harness.Write(root, "sub/deeper/c.txt", "two");
            var manager = h.CreateManager();
            int started = 0, ended = 0;
            // Counting both events shows that each SynchronizeNow call raises exactly one start
            // and one end.
            manager.SynchronizeNowStarted += (s, e) => started++;
            manager.SynchronizeNowEnded += (s, e) => ended++;
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.Archive);

            // The first sync copies the whole tree, nested folders included, under /docs in the
            // archive.
            Harness.Sync(manager, root);
            Assert.Equal("top", h.ArchiveText("docs/a.txt"));
            Assert.Equal("one", h.ArchiveText("docs/sub/b.txt"));
            Assert.Equal("two", h.ArchiveText("docs/sub/deeper/c.txt"));

            Harness.Write(root, "a.txt", "changed");
            // The deletion is made on disk only; the second sync must notice it from the file
            // system alone.
            File.Delete(Path.Combine(root.FullPath, "sub/b.txt"));
            Harness.Sync(manager, root);
            manager.Stop();

            Assert.Equal("changed", h.ArchiveText("docs/a.txt"));
            // ArchiveText gives null when the archive holds no file, so this asserts that the
            // local deletion removed the archived copy.
            Assert.Null(h.ArchiveText("docs/sub/b.txt"));
            Assert.Equal("two", h.ArchiveText("docs/sub/deeper/c.txt"));
            // Two SynchronizeNow calls give two starts and two ends; nothing else starts a sync
            // while the manager runs.
            Assert.Equal(2, started);
            Assert.Equal(2, ended);
        }
    }

    [Fact]
    public void ARootTheDatabaseDoesNotKnowIsSkippedAndARemovedRootIsNoLongerSynchronized()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath known = h.AddRoot("known");
            Harness.Write(known, "k.txt", "k");
            // Wrapped directly instead of made by AddRoot, so the database has no root record for
            // this folder.
            IBardLocalPath unknown = IBardLocalPath.Wrap(Path.Combine(h.Folder, "local", "unknown"));
            Harness.Write(unknown, "x.txt", "x");
            var manager = h.CreateManager();
            int ended = 0;
            manager.SynchronizeNowEnded += (s, e) => ended++;
            manager.Start();
            manager.AddSynchronizationRoot(unknown, true, SynchronizationType.Archive);

            Harness.Sync(manager, unknown);
            Assert.Null(h.ArchiveText("unknown/x.txt"));
            // The sync still ends once, though nothing is archived for the unknown root.
            Assert.Equal(1, ended);
            // Known is never passed to AddSynchronizationRoot, yet it is the only task, so it
            // comes from the database's roots while the unknown root is left out.
            Assert.Equal(new[] { known }, manager.GetAllTasks().Select(r => r.LocalPath));

            manager.RemoveSynchronizationRoot(known);
            // After removal, syncing everything must not archive k.txt, which was written before
            // the manager started.
            manager.SynchronizeAllNow(IBardCoreStructure.HighLevelLogic.GUI.GuiProviderContext.InteractiveGui, SynchronizationType.Archive);
            manager.Stop();
            Assert.Null(h.ArchiveText("known/k.txt"));
        }
    }
}
