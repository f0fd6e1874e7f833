/*
 * Tests of what Start and Stop do. Start restores roots from the database, clears deferred
 * synchronizations whose element is gone and migrates the synchronization version. It also either
 * restarts recovered processes or cancels their group, depending on the profile. Stop removes the
 * chron servants again. Start runs once per test unless a test checks that repeating it adds
 * nothing. The last test also changes a static interval and writes a configuration file beside the
 * assembly, and both are undone in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;
using JalvoMex.CrashRecovery;
using Xunit;

public class StartStopTests
{
    [Fact]
    public void StartRestoresTheDatabaseRootsByTypeAndSynchronizeAllNowTakesThoseInTheMask()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath archived = h.AddRoot("archived");
            // The roots are added through the Harness only and never through
            // AddSynchronizationRoot, so any root that gets synchronized must have been restored
            // by Start.
            IBardLocalPath both = h.AddRoot("both", twoWay: true);
            var manager = h.CreateManager();
            manager.Start();
            Harness.Write(archived, "a.txt", "a");
            Harness.Write(both, "b.txt", "b");

            // With the TwoWay mask, only the two-way root is uploaded and the archive root is left
            // alone.
            manager.SynchronizeAllNow(GuiProviderContext.InteractiveGui, SynchronizationType.TwoWay);
            manager.Stop();
            Assert.Equal("b", h.ArchiveText("both/b.txt"));
            Assert.Null(h.ArchiveText("archived/a.txt"));

            manager.Start();
            // The mask combines flags, and Archive in it selects the remaining root on the second
            // run.
            manager.SynchronizeAllNow(GuiProviderContext.InteractiveGui, SynchronizationType.Archive | SynchronizationType.OneTime);
            manager.Stop();
            Assert.Equal("a", h.ArchiveText("archived/a.txt"));
        }
    }

    [Fact]
    public void DeferredSynchronizationsOfGoneElementsAreDeletedAndTheOthersRecoveredAtStart()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            // Only "docs" has an element in the database. Its deferred entry is kept, and the
            // "gone" entry is deleted at start.
            h.Database.SaveElement(root, h.Remote("docs"), true, 1, 1);
            h.Database.AddDeferredSynchronization(new IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DeferredSynchronizationData(h.Remote("docs")));
            h.Database.AddDeferredSynchronization(new IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DeferredSynchronizationData(h.Remote("gone")));
            var manager = h.CreateManager();
            manager.Start();
            manager.Stop();
            Assert.Equal(new[] { h.Remote("docs") }, h.Database.GetAllDeferredSynchronizations().Select(d => d.RemotePath));
            // The kept deferred entry becomes one process recovery record for the docs root.
            Assert.Equal(root, h.CrashRecovery.GetRecords().Cast<SynchronizationProcessRecoveryInfo>().Single().GetElementPath());
        }
    }

    [Fact]
    public void TheVersionMigrationGivesEveryRootARecoveryProcessOnce()
    {
        using (Harness h = new Harness())
        {
            h.AddRoot("one");
            h.AddRoot("two");
            // Setting version 1 makes Start migrate: the version becomes 2 and one process record
            // is made for each of the two roots.
            h.Profile.SynchronizationVersion = 1;
            var manager = h.CreateManager();
            manager.Start();
            manager.Stop();
            Assert.Equal(2, h.Profile.SynchronizationVersion);
            Assert.Equal(2, h.CrashRecovery.GetRecords().OfType<SynchronizationProcessRecoveryInfo>().Count());

            // The migration must not repeat, so a second start leaves the record count at 2.
            manager.Start();
            manager.Stop();
            Assert.Equal(2, h.CrashRecovery.GetRecords().Count);
        }
    }

    [Fact]
    public void WithoutAutoRestartRecoveredProcessesLeaveTheirGroupWhichLogsOneCancellation()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath one = h.AddRoot("one");
            IBardLocalPath two = h.AddRoot("two");
            var manager = h.CreateManager();
            Guid group = Guid.NewGuid();
            // Two records share one group and are replayed before Start, so the manager finds them
            // when it starts.
            h.CrashRecovery.Register(h.RecoveryFactory.CreateProcessRecoveryInfo(one, group, GuiProviderContext.InteractiveGui));
            h.CrashRecovery.Register(h.RecoveryFactory.CreateProcessRecoveryInfo(two, group, GuiProviderContext.InteractiveGui));
            h.CrashRecovery.Replay(h.RecoveryFactory);
            manager.Start();
            manager.Stop();

            TransferGroup rebuilt = h.Statistics.GetGroups().Single(g => g.TransferGroupId == group);
            // The rebuilt group logs a single UserCancelledTransfer, one entry for the whole group
            // and not one per process.
            Assert.Equal(new[] { TransferEventIds.UserCancelledTransfer }, ((TransferLog)rebuilt.Log).GetEntries());
            // Each record is left with Guid.Empty as its element id.
            Assert.All(h.CrashRecovery.GetRecords().Cast<SynchronizationProcessRecoveryInfo>(), r => Assert.Equal(Guid.Empty, r.GetElementId()));
        }
    }

    [Fact]
    public void WithAutoRestartRecoveredProcessesRunAfterStart()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath one = h.AddRoot("one");
            // With auto restart on, the recovered process must run and remove its own record.
            h.Profile.AutoRestartBackups = true;
            var manager = h.CreateManager();
            var record = h.RecoveryFactory.CreateProcessRecoveryInfo(one, Guid.NewGuid(), GuiProviderContext.InteractiveGui);
            h.CrashRecovery.Register(record);
            h.CrashRecovery.Replay(h.RecoveryFactory);
            manager.Start();
            // Polls at most 100 times 50 ms, about 5 seconds, and stops as soon as the record is
            // gone.
            for (int i = 0; i < 100 && h.CrashRecovery.GetRecords().Contains(record); i++)
                Thread.Sleep(50);
            manager.Stop();

            Assert.DoesNotContain(record, h.CrashRecovery.GetRecords());
            Assert.True(Directory.Exists(h.Archive.GetStoragePath(h.Remote("one"))));
        }
    }

    [Fact]
    public void TheChronServantSynchronizesLocalRootsUntilStopUnlessTheConfigurationTurnsItOff()
    {
        // The interval is a static shared by every test, so it is saved here and restored in
        // finally.
        int interval = SynchronizationConstants.TwoWayLocalSynchroIntervalSec;
        string config = typeof(SynchronizationManager).Assembly.Location + SynchronizationConstants.synchIncludeFileExtension;
        // A 1-second interval lets the servant fire well within each polling loop of up to 100
        // times 100 ms.
        SynchronizationConstants.TwoWayLocalSynchroIntervalSec = 1;
        try
        {
            using (Harness h = new Harness())
            {
                IBardLocalPath local = h.AddRoot("local");
                var manager = h.CreateManager();
                manager.Start();
                manager.AddSynchronizationRoot(local, false, SynchronizationType.LocalToLocal);
                Harness.Write(local, "l.txt", "l");
                for (int i = 0; i < 100 && h.ArchiveText("local/l.txt") == null; i++)
                    Thread.Sleep(100);
                Assert.Equal("l", h.ArchiveText("local/l.txt"));
                Harness.Write(local, "l.txt", "l2");
                for (int i = 0; i < 100 && h.ArchiveText("local/l.txt") == "l"; i++)
                    Thread.Sleep(100);
                Assert.Equal("l2", h.ArchiveText("local/l.txt"));

                manager.Stop();
                // Stop must remove every servant. A write made afterwards is still unarchived
                // after 2.5 seconds, which is longer than two intervals.
                Assert.Equal(0, h.ChronMaster.ServantCount);
                Harness.Write(local, "l.txt", "after stop");
                Thread.Sleep(2500);
                Assert.Equal("l2", h.ArchiveText("local/l.txt"));

                // A configuration file named after the assembly with twoWayAutoBackup="false"
                // makes the next Start register no servant.
                File.WriteAllText(config, "<configuration><configSections><section name=\"synchronization\" type=\"JalvoMex.Configuration.SynchronizationConfig, JalvoMex\"/></configSections><synchronization twoWayAutoBackup=\"false\"/></configuration>");
                var unscheduled = h.CreateManager();
                unscheduled.Start();
                Assert.Equal(0, h.ChronMaster.ServantCount);
                unscheduled.Stop();
            }
        }
        finally
        {
            SynchronizationConstants.TwoWayLocalSynchroIntervalSec = interval;
            File.Delete(config);
        }
    }
}
