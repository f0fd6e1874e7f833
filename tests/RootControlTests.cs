/*
 * End-to-end tests of a single root while the manager runs. Each test starts the manager, adds a
 * root of one type, runs passes with Harness.Sync and then checks archive contents with
 * ArchiveText, which is asserted null for a file that was never uploaded. They cover a one-call
 * active resync, ignoring and un-ignoring a folder, a continuous root across passes, and a
 * one-time root whose process is gone after it succeeds.
 */
using System.IO;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using Xunit;

public class RootControlTests
{
    [Fact]
    public void SynchronizeNowActivelyResynchronizesARootInOneCall()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "sub/a.txt", "a");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, false, SynchronizationType.Archive);
            // No Harness.Sync follows this call. This one call must upload the nested file before
            // Stop.
            manager.SynchronizeNowActively(root);
            manager.Stop();
            Assert.Equal("a", h.ArchiveText("docs/sub/a.txt"));
        }
    }

    [Fact]
    public void AnIgnoredFileIsNotTransferredUntilItIsNoLongerIgnored()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "ignored/i.txt", "i");
            Harness.Write(root, "n.txt", "n");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.Archive);
            // The ignored path is a folder, so the file inside it is left out of every pass.
            manager.StartIgnoringFile(root.Combine("ignored"));
            Harness.Sync(manager, root);
            // The second pass proves that passes still run and upload n.txt while the folder stays
            // ignored.
            Harness.Write(root, "n.txt", "n2");
            Harness.Sync(manager, root);
            Assert.Null(h.ArchiveText("docs/ignored/i.txt"));
            Assert.Equal("n2", h.ArchiveText("docs/n.txt"));

            // One more pass after un-ignoring is enough to upload the file that was skipped.
            manager.StopIgnoringFile(root.Combine("ignored"));
            Harness.Sync(manager, root);
            manager.Stop();
            Assert.Equal("i", h.ArchiveText("docs/ignored/i.txt"));
        }
    }

    [Fact]
    public void AContinuousRootUploadsTheChangesOfEachPass()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("live");
            Harness.Write(root, "a.txt", "a");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.Continuous);
            Harness.Sync(manager, root);
            Harness.Write(root, "a.txt", "a2");
            // A file in a new subfolder must be picked up by the same pass as the edit to a.txt.
            Harness.Write(root, "sub/b.txt", "b");
            Harness.Sync(manager, root);
            manager.Stop();
            Assert.Equal("a2", h.ArchiveText("live/a.txt"));
            Assert.Equal("b", h.ArchiveText("live/sub/b.txt"));
        }
    }

    [Fact]
    public void AOneTimeRootsProcessIsGoneAfterItsFirstSuccessfulTransfer()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("once");
            Harness.Write(root, "a.txt", "a");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.OneTime);
            Harness.Sync(manager, root);
            manager.Stop();
            Assert.Equal("a", h.ArchiveText("once/a.txt"));
            // After the successful transfer, the one-time root's session is left with no
            // processes.
            Assert.Empty(ManagerInternals.Session(manager, root).GetProcesses());
        }
    }
}
