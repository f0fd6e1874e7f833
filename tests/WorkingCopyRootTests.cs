/*
 * End-to-end test of a working-copy root. After the first upload, files are added, changed and
 * deleted directly in the archive, and the local folder must follow on the next pass. The
 * revisions stored in the database must match the archive's. The test then checks three more
 * cases: a synchronize-now call that leaves a new archive file for a later pass, a deleted archive
 * folder that disappears locally, and a local edit that is kept over a newer archive edit.
 */
using System.IO;
using System.Linq;
using System.Text;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;
using Xunit;

public class WorkingCopyRootTests
{
    /// <summary>
    /// Returns null for a missing file so that deleted files can be checked with Assert.Null.
    /// </summary>
    private static string Read(IBardLocalPath root, string relative)
    {
        string path = Path.Combine(root.FullPath, relative);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Turns text into UTF-8 bytes for PutFile.
    /// </summary>
    private static byte[] Bytes(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    [Fact]
    public void ArchiveChangesOfEachFolderReachTheWorkingCopyAndTheirRevisionsAreStored()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("wc");
            Harness.Write(root, "a/x.txt", "x");
            Harness.Write(root, "b/y.txt", "y");
            Harness.Write(root, "c/z.txt", "z");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.WorkingCopy);
            Harness.Sync(manager, root);
            Assert.Equal("y", h.ArchiveText("wc/b/y.txt"));

            h.Archive.PutFile(h.Remote("wc/a/new.txt"), Bytes("new"));
            h.Archive.PutFile(h.Remote("wc/b/y.txt"), Bytes("y2"));
            h.Archive.Delete(h.Remote("wc/c/z.txt"), 0);
            h.Archive.PutFile(h.Remote("wc/a/sub/s.txt"), Bytes("s"));
            // One pass has to apply all four archive changes across three folders, one of them in
            // a new subfolder.
            Harness.Sync(manager, root);

            Assert.Equal("new", Read(root, "a/new.txt"));
            Assert.Equal("y2", Read(root, "b/y.txt"));
            Assert.Null(Read(root, "c/z.txt"));
            Assert.Equal("s", Read(root, "a/sub/s.txt"));
            // Each stored folder's database id and revision are compared with the archive. No
            // differences means the stored revisions are current.
            IFileRevision[] stored = h.Database.GetAllElementBelow(h.Remote("wc")).OfType<ISynchronizedFolder>()
                .Select(f => (IFileRevision)new FileRevision(f.DatabaseId, f.Revision)).ToArray();
            Assert.Empty(h.Archive.GetRevisionDifferences(stored));

            h.Archive.PutFile(h.Remote("wc/b/y.txt"), Bytes("theirs"));
            Harness.Write(root, "b/y.txt", "mine");
            h.Archive.PutFile(h.Remote("wc/a/later.txt"), Bytes("later"));
            // The AlwaysTakeVersion call does not bring down later.txt, as the next assert shows.
            // The pass that follows does.
            manager.SynchronizeNow(GuiProviderContext.InteractiveGui, root, SyncNowMode.AlwaysTakeVersion);
            Assert.Null(Read(root, "a/later.txt"));
            Harness.Sync(manager, root);
            // Deleting the whole archive folder must remove the local directory on the next pass.
            h.Archive.Delete(h.Remote("wc/c"), 0);
            Harness.Sync(manager, root);
            manager.Stop();

            Assert.False(Directory.Exists(Path.Combine(root.FullPath, "c")));
            Assert.Equal("x", Read(root, "a/x.txt"));

            // The local edit made after the archive changed is kept, and the archive's version is
            // not applied.
            Assert.Equal("mine", Read(root, "b/y.txt"));
            Assert.Equal("later", Read(root, "a/later.txt"));
        }
    }
}
