/*
 * Checks that crash-recovery records registered for a manager that has already stopped are
 * replayed and finished by a new manager. It prepares four roots: the first is added to a manager
 * that is then stopped, and files are staged locally or only in the archive. Five records of
 * different kinds are registered, one of them for a root path that was never added. A fresh
 * manager replays the records and starts, every root is synced, and the test checks the archive,
 * the local files and that no record is left, including after a further start and stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;
using JalvoMex.CrashRecovery;
using JalvoMex.ObserversCommon;
using UsnJorunalReader.Exceptions;
using Xunit;

public class CrashRecoveryTests
{
    [Fact]
    public void ASecondManagerTakesOverTheRecordsOfOneThatStoppedBeforeItsWorkRan()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath first = h.AddRoot("r1");
            IBardLocalPath second = h.AddRoot("r2");
            IBardLocalPath third = h.AddRoot("r3");
            IBardLocalPath fourth = h.AddRoot("r4");
            Harness.Write(first, "a.txt", "a");
            Harness.Write(first, "up.txt", "up");
            Harness.Write(second, "b.txt", "b");
            Harness.Write(third, "c.txt", "c");
            // This file exists only in the archive. The two-way record below marks it Push, and
            // the final assertion expects it to appear in the fourth local folder.
            h.Archive.PutFile(h.Remote("r4/w.txt"), Encoding.UTF8.GetBytes("w"));

            var stopped = h.CreateManager();
            stopped.Start();
            stopped.AddSynchronizationRoot(first, true, SynchronizationType.Archive);
            // The manager is stopped before any record is registered, so none of the records below
            // is worked on by it.
            stopped.Stop();

            QuickFSTree changes = new QuickFSTree();
            changes.AddRootedPath(second.Combine("b.txt"), QuickTreeAction.Update);
            changes.AddRootedPath(third.Combine("c.txt"), QuickTreeAction.Update);
            // The changes tree names one file in each of two roots, and each of those roots also
            // gets an attempt. The test expects this record to be gone once the new manager
            // starts.
            var changesRecord = new ChangesTreeRecoveryInfo(changes, new List<ISynchronizationAttemptRequestForRecovery>
            {
                new SynchronizationAttemptForRecovery(Guid.Empty, second), new SynchronizationAttemptForRecovery(Guid.Empty, third)
            }, DateTime.Now, GuiProviderContext.InteractiveGui);
            h.CrashRecovery.Register(changesRecord);
            QuickFSTree pushed = new QuickFSTree();
            pushed.AddRootedPath(fourth.Combine("w.txt"), QuickTreeAction.Push);
            h.CrashRecovery.Register(h.RecoveryFactory.CreateTwoWayUpdateRecoveryInfo(fourth, Guid.Empty, pushed, DateTime.Now, new Dictionary<long, FileRevision>(), GuiProviderContext.InteractiveGui));
            // The upload target is a kept subfolder rather than the file's own place. The
            // assertion at the end reads the archive copy from that target.
            h.CrashRecovery.Register(new UploadTransferTaskRecoveryInfo(first.Combine("up.txt"), h.Remote("r1/kept/up.txt"), TransferAction.Upload, Guid.Empty, GuiProviderContext.InteractiveGui));
            Harness.Write(first, "c.tmp", "committed");
            // The conflict record pairs the staged c.tmp with c.txt. c.txt was never written
            // locally, so reading "committed" from it at the end shows the staged content was
            // moved into place.
            h.CrashRecovery.Register(new CommitConflictedTransferTaskRecoveryInfo(first.Combine("c.txt"), h.Remote("r1/c.txt"), Guid.Empty, GuiProviderContext.InteractiveGui, first.Combine("c.tmp"), first.Combine("c.txt")));
            // This path was never created by AddRoot, and the record for it must be dropped when
            // the manager starts.
            var goneRecord = h.RecoveryFactory.CreateProcessRecoveryInfo(IBardLocalPath.Wrap(Path.Combine(h.Folder, "local", "gone")), Guid.Empty, GuiProviderContext.InteractiveGui);
            h.CrashRecovery.Register(goneRecord);
            int records = h.CrashRecovery.GetRecords().Count;

            var manager = h.CreateManager();
            // Replay initializes each record through the recovery factory and calls Recover. The
            // unchanged count shows that replaying alone removes nothing.
            h.CrashRecovery.Replay(h.RecoveryFactory);
            Assert.Equal(records, h.CrashRecovery.GetRecords().Count);
            manager.Start();
            Assert.DoesNotContain(goneRecord, h.CrashRecovery.GetRecords());
            Assert.DoesNotContain(changesRecord, h.CrashRecovery.GetRecords());
            // Two records are gone, yet the total is unchanged, so starting the manager registered
            // as many new records as it removed.
            Assert.Equal(records, h.CrashRecovery.GetRecords().Count);
            foreach (IBardLocalPath root in new[] { first, second, third, fourth })
                Harness.Sync(manager, root);
            manager.Stop();

            Assert.Equal("a", h.ArchiveText("r1/a.txt"));
            Assert.Equal("up", h.ArchiveText("r1/kept/up.txt"));
            Assert.Equal("b", h.ArchiveText("r2/b.txt"));
            Assert.Equal("c", h.ArchiveText("r3/c.txt"));
            Assert.Equal("committed", File.ReadAllText(Path.Combine(first.FullPath, "c.txt")));
            Assert.Equal("w", File.ReadAllText(Path.Combine(fourth.FullPath, "w.txt")));
            // After every root is synced and the manager stops, each record, old or new, has been
            // removed.
            Assert.Empty(h.CrashRecovery.GetRecords());

            manager.Start();
            manager.Stop();
            // A second start and stop registers nothing that outlives it.
            Assert.Empty(h.CrashRecovery.GetRecords());
        }
    }
}
