/*
 * Tests of the background synchronization manager's process rules. They reach private state
 * through ManagerInternals, which reads fields such as "synchronizationProcess", "syncRunner",
 * "processFactory", "options" and "localPath2SynSyncTasks" by name, so renaming one of those
 * fields breaks the tests that use it. Most tests build a Harness in a using block, add roots to
 * it, then create the manager, because the roots must exist before the manager sees them. Together
 * they pin down how roots pass along the node chain, when a session queues or disposes a task, how
 * a process binds to and leaves a transfer group, how crash records compare, when the chron
 * servant asks for high priority, and how trees are merged and judged complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using JalvoMex;
using JalvoMex.Chronic;
using JalvoMex.CrashRecovery;
using JalvoMex.ObserversCommon;
using UsnJorunalReader.Exceptions;
using Xunit;

public class ProcessRuleTests
{
    /// <summary>
    /// Every factory and record call in these tests passes this same interactive context.
    /// </summary>
    private const GuiProviderContext Gui = GuiProviderContext.InteractiveGui;

    /// <summary>
    /// An Archive root stops at the first node, while a WorkingCopy root is handed on to the runner
    /// as well. A Moved removal leaves the runner's copy in place, and only a None removal clears
    /// it.
    /// </summary>
    [Fact]
    public void TheNodeChainHandsRootsUpUntilANodeConsumesThemAndRemovesThemAlongIt()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath archived = h.AddRoot("archived");
            IBardLocalPath copy = h.AddRoot("copy");
            var manager = h.CreateManager();
            manager.AddSynchronizationRoot(archived, false, SynchronizationType.Archive);
            manager.AddSynchronizationRoot(copy, false, SynchronizationType.WorkingCopy);
            // The two nodes are read as SyncNodeBase through field names, so only their shared
            // GetItems and RemoveItem members are used.
            var process = ManagerInternals.Field<SyncNodeBase>(manager, "synchronizationProcess");
            var runner = ManagerInternals.Field<SyncNodeBase>(manager, "syncRunner");
            Assert.Equal(new[] { archived, copy }, process.GetItems().Keys);
            Assert.Equal(new[] { copy }, runner.GetItems().Keys);

            // After the Moved removal, process no longer lists copy but runner still does.
            process.RemoveItem(copy, ChangeMode.Moved);
            Assert.Equal(new[] { archived }, process.GetItems().Keys);
            Assert.Equal(new[] { copy }, runner.GetItems().Keys);
            // The second call on process, this time with None, is what empties runner.
            process.RemoveItem(copy, ChangeMode.None);
            Assert.Empty(runner.GetItems());
        }
    }

    /// <summary>
    /// Passing true when the root is added already leaves one process in the session. The next two
    /// tasks must both be turned away and disposed.
    /// </summary>
    [Fact]
    public void ASessionQueuesATaskOnlyWhenNoQueuedTaskIsRelatedAndItsTreeMarksSomething()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            var manager = h.CreateManager();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.Archive);
            var session = ManagerInternals.Session(manager, root);
            var factory = ManagerInternals.Field<ProcessFactory>(manager, "processFactory");
            Assert.Single(session.GetProcesses());

            // A recovery task for a path under the root is related to the queued process, so the
            // session disposes it instead of queuing a second one.
            RecoveryProcess below = factory.CreateRecoveryProcess(root.Combine("sub"), Gui);
            session.AddTask(below);
            // An empty QuickFSTree marks nothing, so this tree process is disposed too, even
            // though nothing else blocks it.
            InitialSyncProcess empty = factory.CreateTreeProcess(root, new QuickFSTree(), DateTime.Now, Gui);
            session.AddTask(empty);
            Assert.Single(session.GetProcesses());
            Assert.Equal(RecoveryState.Disposed, below.GetState());
            Assert.Equal(RecoveryState.Disposed, empty.GetState());
            // The store still holds exactly one record after both tasks were rejected.
            Assert.Single(h.CrashRecovery.GetRecords());
        }
    }

    /// <summary>
    /// Covers the full life of a process bound to a TransferGroup: refused before binding, bound
    /// only once, held while the group is live, and released or disposed once the group is
    /// obsolete.
    /// </summary>
    [Fact]
    public void AProcessIsBoundOnceRunsOnlyWithAGroupAndLeavesItWhenTheGroupIsObsolete()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            var manager = h.CreateManager();
            manager.AddSynchronizationRoot(root, false, SynchronizationType.Archive);
            var session = ManagerInternals.Session(manager, root);
            var factory = ManagerInternals.Field<ProcessFactory>(manager, "processFactory");
            // Refreshing first puts the session into the state the later AddTask and AttachGroup
            // calls expect.
            session.TryRefresh(true);

            QuickFSTree tree = new QuickFSTree();
            // The Push mark gives the tree something to transfer, so the session queues the task
            // instead of disposing it.
            tree.AddRootedPath(root, QuickTreeAction.Push);
            SyncProcessRecovery pending = factory.CreateRevisionProcess(root, tree, DateTime.Now, new Dictionary<long, FileRevision>(), Gui);
            session.AddTask(pending);
            // A transfer cannot be created before a group is attached.
            Assert.Throws<InvalidOperationException>(() => pending.CreateTransfer(null));
            TransferGroup group = new TransferGroup(Guid.NewGuid(), null, new SourceConnection(h.Database), Gui);
            // Attaching with a preparing handle leaves the state at Unbinded, yet the crash record
            // already carries the group's id.
            pending.AttachGroup(group, group.CreatePreparingHandle());
            Assert.Equal(RecoveryState.Unbinded, pending.GetState());
            Assert.Equal(group.TransferGroupId, h.CrashRecovery.GetRecords().Cast<TwoWayUpdateChangesTreeCrashRecoveryInfo>().Single().GetTransferGroupGuid());
            // A second attach throws, even with a null handle.
            Assert.Throws<InvalidOperationException>(() => pending.AttachGroup(group, null));
            // While pending still belongs to the group, an obsoletion check keeps it attached.
            group.CheckGroupObsoletion();
            Assert.NotNull(pending.GetTransferGroup());

            // The first transfer does not finish, and the state moves to BindedPending.
            Assert.Equal(TransferResult.NotCompleted, pending.CreateTransfer(null));
            Assert.Equal(RecoveryState.BindedPending, pending.GetState());
            SyncProcessRecovery fresh = factory.CreateRevisionProcess(root, tree, DateTime.Now, new Dictionary<long, FileRevision>(), Gui);
            // IsRelatedTo is one-sided: the queued process is related to the new one, but not the
            // other way round.
            Assert.True(pending.IsRelatedTo(fresh));
            Assert.False(fresh.IsRelatedTo(pending));
            fresh.Dispose();
            // This check detaches pending: its state returns to Unbinded, its group becomes null
            // and its record's group id is reset to Guid.Empty.
            group.CheckGroupObsoletion();
            Assert.Equal(RecoveryState.Unbinded, pending.GetState());
            Assert.Null(pending.GetTransferGroup());
            Assert.Equal(Guid.Empty, h.CrashRecovery.GetRecords().Cast<TwoWayUpdateChangesTreeCrashRecoveryInfo>().Single().GetTransferGroupGuid());

            // A plain recovery process attached with a null handle is disposed once its group
            // turns obsolete. Its record is removed, which leaves only the record of pending.
            RecoveryProcess done = factory.CreateRecoveryProcess(root, Gui);
            session.AddTask(done);
            TransferGroup second = new TransferGroup(Guid.NewGuid(), null, new SourceConnection(h.Database), Gui);
            done.AttachGroup(second, null);
            second.CheckGroupObsoletion();
            Assert.Equal(RecoveryState.Disposed, done.GetState());
            Assert.Single(h.CrashRecovery.GetRecords());
        }
    }

    /// <summary>
    /// Needs no Harness. Each record kind reports the path and group it was built with, and record
    /// equality depends on the path alone.
    /// </summary>
    [Fact]
    public void EachKindOfRecordGivesItsPathAndGroupAndRecordsAreEqualByPath()
    {
        IBardLocalPath root = IBardLocalPath.Wrap(Path.Combine(Path.GetTempPath(), "r"));
        Guid group = Guid.NewGuid();
        var factory = new SynchronizationProcessRecoveryInfoFactory();
        var records = new ICrashRecoveryInfo[]
        {
            factory.CreateProcessRecoveryInfo(root, group, Gui),
            factory.CreateChangesTreeRecoveryInfo(root, group, new QuickFSTree(), DateTime.Now, Gui),
            factory.CreateTwoWayUpdateRecoveryInfo(root, group, new QuickFSTree(), DateTime.Now, new Dictionary<long, FileRevision>(), Gui),
            new UploadTransferTaskRecoveryInfo(root, IBardVisualRemotePath.Wrap("/r"), TransferAction.Upload, group, Gui)
        };
        // SyncOptions.GetPathInformation must return root and group for all four kinds, including
        // the upload transfer record.
        foreach (var record in records)
        {
            IBardLocalPath path;
            Guid id;
            SyncOptions.GetPathInformation(record, out path, out id);
            Assert.Equal(root, path);
            Assert.Equal(group, id);
        }

        // This record has the same path but a different group, and it must compare equal with an
        // equal hash code.
        var other = factory.CreateProcessRecoveryInfo(root, Guid.NewGuid(), Gui);
        Assert.Equal(records[0], other);
        Assert.Equal(records[0].GetHashCode(), other.GetHashCode());
        Assert.NotEqual(records[0], factory.CreateProcessRecoveryInfo(root.Combine("x"), group, Gui));
        // A two-way record with an empty group, null tree, DateTime.MinValue and null revisions
        // still equals records[2], because both share the same path.
        Assert.Equal(records[2], factory.CreateTwoWayUpdateRecoveryInfo(root, Guid.Empty, null, DateTime.MinValue, null, Gui));
    }

    /// <summary>
    /// CanHandleType accepts the synchronization record types only. Initialize rejects any other
    /// record, and a record it initializes can then be recovered and carried through to the
    /// archive.
    /// </summary>
    [Fact]
    public void TheFactoryHandsItsManagerToSynchronizationRecordsOnly()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "a.txt", "a");
            var manager = h.CreateManager();
            manager.AddSynchronizationRoot(root, false, SynchronizationType.Archive);
            Assert.True(h.RecoveryFactory.CanHandleType(typeof(ChangesTreeRecoveryInfo)));
            Assert.False(h.RecoveryFactory.CanHandleType(typeof(string)));
            // Assert.Throws matches the exact type, so Initialize must throw a plain Exception
            // here, not a subclass.
            Assert.Throws<Exception>(() => h.RecoveryFactory.Initialize(new PlainRecord()));

            // A record with Guid.Empty has no group. Initialize must run before Recover, and the
            // manager is started so the recovered process has something to run on.
            var record = h.RecoveryFactory.CreateProcessRecoveryInfo(root, Guid.Empty, Gui);
            h.RecoveryFactory.Initialize(record);
            manager.Start();
            record.Recover(h.CrashRecovery.Register(record));
            Harness.Sync(manager, root);
            manager.Stop();
            Assert.Equal("a", h.ArchiveText("docs/a.txt"));
            // Once the pass finishes, the file is in the archive and no crash record remains.
            Assert.Empty(h.CrashRecovery.GetRecords());
        }
    }

    /// <summary>
    /// Implements only Recover, which gives Initialize a record type from outside the
    /// synchronization family.
    /// </summary>
    private sealed class PlainRecord : ICrashRecoveryInfo
    {
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle)
        {
            return BehaviourAfterRecovery.STOP_PROCCESSING;
        }
    }

    /// <summary>
    /// Seven Serve calls must log SynchronizeAllNow at high priority on the 1st and 7th call and at
    /// low priority on the five in between, so the high-priority run repeats every six calls.
    /// </summary>
    [Fact]
    public void TheChronServantRunsEveryRatioThRunAtHighPriority()
    {
        using (Harness h = new Harness())
        {
            var manager = h.CreateManager();
            var servant = new SynchronizationChronServant(manager);
            List<string> modes = new List<string>();
            // Only trace lines containing "(SynchronizeAllNow)" are counted. Each one is classed
            // as high when it also contains "HighPriority".
            var listener = new Listener(line => { if (line.Contains("(SynchronizeAllNow)")) modes.Add(line.Contains("HighPriority") ? "high" : "low"); });
            // Trace.Listeners is shared by the whole process, so the finally block removes the
            // listener even if Serve throws.
            Trace.Listeners.Add(listener);
            try
            {
                for (int i = 0; i < 7; i++)
                    servant.Serve();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Equal(new[] { "high", "low", "low", "low", "low", "low", "high" }, modes);
        }
    }

    /// <summary>
    /// Passes every Write and WriteLine message to the callback separately. A line written in
    /// pieces therefore reaches the callback as separate strings.
    /// </summary>
    private sealed class Listener : TraceListener
    {
        private readonly Action<string> seen;

        public Listener(Action<string> seen)
        {
            this.seen = seen;
        }

        public override void Write(string message)
        {
            seen(message);
        }

        public override void WriteLine(string message)
        {
            seen(message);
        }
    }

    /// <summary>
    /// MergeTree copies the Update mark into the current tree. CheckTree then gives Incomplete or
    /// Cancelled depending on the time limit, the database entry and whether the file exists on
    /// disk.
    /// </summary>
    [Fact]
    public void TreesMergeTheirMarksAndATreeIsDoneWhenNothingItMarksIsLeftToTransfer()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "a.txt", "a");
            var manager = h.CreateManager();
            manager.AddSynchronizationRoot(root, false, SynchronizationType.Archive);
            var session = ManagerInternals.Session(manager, root);
            session.TryRefresh(true);
            var options = ManagerInternals.Field<SyncOptions>(manager, "options");
            var connection = new SourceConnection(h.Database);
            // CheckTree takes the drive root of the root path, not the root itself.
            IBardLocalPath drive = root.GetRoot();

            QuickFSTree current = new QuickFSTree();
            QuickFSTree added = new QuickFSTree();
            added.AddRootedPath(root.Combine("a.txt"), QuickTreeAction.Update);
            options.MergeTree(added, current);
            Assert.Equal(QuickTreeAction.Update, current.Find(root.Combine("a.txt")).QuickAction);

            DateTime later = DateTime.Now.AddMinutes(1);
            // With a limit one minute ahead and a file the database doesn't know, the tree is
            // still Incomplete.
            Assert.Equal(SyncOptions.TreeState.Incomplete, options.CheckTree(session, drive, current, connection, Gui, later));
            // A limit one minute in the past gives Cancelled.
            Assert.Equal(SyncOptions.TreeState.Cancelled, options.CheckTree(session, drive, current, connection, Gui, DateTime.Now.AddMinutes(-1)));
            h.Database.SaveElement(root.Combine("a.txt"), h.Remote("docs/a.txt"), false, null, 1);
            // Once the database records a.txt, nothing marked is left to transfer, and the same
            // later limit now gives Cancelled.
            Assert.Equal(SyncOptions.TreeState.Cancelled, options.CheckTree(session, drive, current, connection, Gui, later));
            File.Delete(Path.Combine(root.FullPath, "a.txt"));
            // After the local file is deleted, the tree counts as Incomplete again even though the
            // database entry remains.
            Assert.Equal(SyncOptions.TreeState.Incomplete, options.CheckTree(session, drive, current, connection, Gui, later));
        }
    }

    /// <summary>
    /// TryRecover must not block on the resolver's lock. The record is still queued on its session,
    /// and that session ends up holding one InitialSyncProcess.
    /// </summary>
    [Fact]
    public void ARecordIsQueuedOnItsSessionWhileAPassHoldsTheResolver()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "a.txt", "a");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, false, SynchronizationType.Archive);
            var session = ManagerInternals.Session(manager, root);
            var resolver = ManagerInternals.Field<ItemResolver<SynchronizationSession>>(manager, "localPath2SynSyncTasks");
            QuickFSTree changes = new QuickFSTree();
            changes.AddRootedPath(root.Combine("a.txt"), QuickTreeAction.Update);
            var record = new ChangesTreeRecoveryInfo(changes, new List<ISynchronizationAttemptRequestForRecovery>
            {
                new SynchronizationAttemptForRecovery(Guid.Empty, root)
            }, DateTime.Now, Gui);

            // The test thread holds the resolver's sync root while the recovery runs. If
            // TryRecover waited for that lock, Join would time out after 5 seconds and the assert
            // would fail. IsBackground keeps a stuck thread from keeping the test process alive.
            lock (resolver.GetSyncRoot())
            {
                var recovering = new System.Threading.Thread(() => manager.TryRecover(record, h.CrashRecovery.Register(record))) { IsBackground = true };
                recovering.Start();
                Assert.True(recovering.Join(TimeSpan.FromSeconds(5)));
            }
            // Checked after the lock is released: the record's session holds exactly one process,
            // and it is the initial sync process.
            Assert.IsType<InitialSyncProcess>(Assert.Single(session.GetProcesses()));
            manager.Stop();
        }
    }
}
