/*
 * Checks a two-way root. A first pass uploads the local files. The archive then gains a file, an
 * edit and a deletion, while mine.txt is edited on both sides. A second pass must bring the
 * archive changes down and keep the local edit.
 */
using System.IO;
using System.Text;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using Xunit;

public class TwoWayRootTests
{
    [Fact]
    public void ArchiveChangesComeDownAndLocalEditsAreKept()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("both", twoWay: true);
            Harness.Write(root, "mine.txt", "local");
            Harness.Write(root, "theirs.txt", "old");
            Harness.Write(root, "sub/gone.txt", "gone");
            var manager = h.CreateManager();
            int events = 0;
            manager.SynchronizeNowStarted += (s, e) => events++;
            manager.SynchronizeNowEnded += (s, e) => events++;
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.TwoWay);
            Harness.Sync(manager, root);
            Assert.Equal("old", h.ArchiveText("both/theirs.txt"));

            h.Archive.PutFile(h.Remote("both/sub/new.txt"), Encoding.UTF8.GetBytes("new"));
            h.Archive.PutFile(h.Remote("both/theirs.txt"), Encoding.UTF8.GetBytes("newer"));
            // mine.txt is changed both in the archive and locally before the next pass, which
            // creates the conflict checked at the end.
            h.Archive.PutFile(h.Remote("both/mine.txt"), Encoding.UTF8.GetBytes("remote edit"));
            h.Archive.Delete(h.Remote("both/sub/gone.txt"), 0);
            Harness.Write(root, "mine.txt", "local edit");
            Harness.Sync(manager, root);
            manager.Stop();

            Assert.Equal("new", File.ReadAllText(Path.Combine(root.FullPath, "sub/new.txt")));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(root.FullPath, "theirs.txt")));
            Assert.False(File.Exists(Path.Combine(root.FullPath, "sub/gone.txt")));
            // When both sides changed a file, the local content is kept and the archive edit is
            // not applied.
            Assert.Equal("local edit", File.ReadAllText(Path.Combine(root.FullPath, "mine.txt")));
            // Passes run through Harness.Sync are expected to raise neither SynchronizeNowStarted
            // nor SynchronizeNowEnded.
            Assert.Equal(0, events);
        }
    }
}
