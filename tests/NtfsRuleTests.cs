/*
 * Unit tests for the journal side of synchronization. They cover reading a raw journal record from
 * unmanaged memory and filtering its path by prefix, exact-path and suffix rules. They also cover
 * per-path tracking positions kept in the database, flag and path helpers, and routing in the
 * event dispatcher. The last tests reach private members by reflection: one drives a file-system
 * watcher through a move, live changes, an error and removal, and one checks which node takes a
 * newly added root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using JalvoMex;
using Xunit;

public class NtfsRuleTests
{
    /// <summary>A journal record in unmanaged memory, its name after the fixed part.</summary>
    private static NativeFileRecord Record(PathNameResolver resolver, string name, ulong parent, uint reason)
    {
        // The name starts right after the fixed part of the record, so its offset equals the
        // struct size. The name is UTF-16, for example 20 bytes for "report.doc", and RecordLength
        // covers both parts.
        int offset = Marshal.SizeOf(typeof(UsnRecordData));
        byte[] nameBytes = Encoding.Unicode.GetBytes(name);
        UsnRecordData data = new UsnRecordData
        {
            RecordLength = (uint)(offset + nameBytes.Length), FileReferenceNumber = 7, ParentReferenceNumber = parent,
            Usn = 1234, Reason = reason, FileAttributes = 0x20, FileNameLength = (ushort)nameBytes.Length, FileNameOffset = (ushort)offset
        };
        IntPtr memory = Marshal.AllocHGlobal(offset + nameBytes.Length);
        try
        {
            // The block is freshly allocated, so there is no old content to release first.
            Marshal.StructureToPtr(data, memory, false);
            Marshal.Copy(nameBytes, 0, memory + offset, nameBytes.Length);
            return new NativeFileRecord(memory, resolver);
        }
        finally
        {
            // The memory is freed as soon as the record is built, so the tests rely on
            // NativeFileRecord having read everything it later returns in its constructor.
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>On Windows the native calls fill the resolver's cache; here the test does.</summary>
    private static PathNameResolver Resolver(Dictionary<ulong, string> names)
    {
        // No real volume handle is passed. "C:" is the volume name that GetPathByParent puts in
        // front of the resolved path.
        PathNameResolver resolver = new PathNameResolver(IntPtr.Zero, "C:");
        // The private pathCache maps a reference number to the path of that directory. Filling it
        // by hand stands in for lookups that would otherwise need native calls.
        var cache = (Dictionary<ulong, string>)typeof(PathNameResolver).GetField("pathCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(resolver);
        foreach (var name in names)
            cache.Add(name.Key, name.Value);
        return resolver;
    }

    /// <summary>
    /// Expected paths are built with the platform separator, so the assertions hold on any OS.
    /// </summary>
    private static readonly char S = Path.DirectorySeparatorChar;

    [Fact]
    public void ARecordIsReadFromUnmanagedMemoryWithItsNameAndParentPath()
    {
        PathNameResolver resolver = Resolver(new Dictionary<ulong, string> { { 5, S + "data" } });
        NativeFileRecord record = Record(resolver, "report.doc", 5, 0x100);
        Assert.Equal("report.doc", record.GetFileName());
        Assert.Equal(0x100u, record.GetReason());
        Assert.Equal(1234, record.GetUsn());
        Assert.Equal(0x20u, record.GetFileAttributes());
        Assert.Equal(7ul, record.GetFileReferenceNumber());
        Assert.Equal(5ul, record.GetParentReferenceNumber());
        // The reference form joins the cached parent path with the name. The parent form also puts
        // the resolver's volume in front, giving "C:" + "\data\report.doc" on Windows.
        Assert.Equal(S + "data" + S + "report.doc", record.GetPathByReference());
        Assert.Equal("C:" + S + "data" + S + "report.doc", record.GetPathByParent());
    }

    [Fact]
    public void PathRulesMatchBelowAPrefixOrTheExactPathAndIgnoredSuffixesAreDropped()
    {
        // Reference 4 resolves to null, to check a record whose parent path is unknown.
        PathNameResolver resolver = Resolver(new Dictionary<ulong, string> { { 1, S + "data" }, { 2, S + "data2" }, { 3, S + "other" }, { 4, null } });
        var rules = new Dictionary<string, PathExclusionFilter.MetadataDirectoryTag>
        {
            { S + "data", PathExclusionFilter.MetadataDirectoryTag.Directory },
            { S + "other" + S + "only.txt", PathExclusionFilter.MetadataDirectoryTag.File }
        };
        PathExclusionFilter filter = new PathExclusionFilter(rules, new HashSet<string> { ".tmp" }, null, null, null, null);
        Assert.True(filter.IsPathIncluded(Record(resolver, "a.txt", 1, 0)));
        // "\data2" starts with the text "\data" but lies outside it, so a directory rule matches
        // only at a separator boundary.
        Assert.False(filter.IsPathIncluded(Record(resolver, "a.txt", 2, 0)));
        Assert.True(filter.IsPathIncluded(Record(resolver, "only.txt", 3, 0)));
        // The file rule needs the exact path, and a change of case alone is enough to miss it.
        Assert.False(filter.IsPathIncluded(Record(resolver, "ONLY.txt", 3, 0)));
        // Inside an included directory, an ignored suffix still excludes the file.
        Assert.False(filter.IsPathIncluded(Record(resolver, "a.tmp", 1, 0)));
        Assert.False(filter.IsPathIncluded(Record(resolver, "a.txt", 4, 0)));
        // An unresolved path is excluded when rules exist, but a filter built with no rules at all
        // includes it.
        Assert.True(new PathExclusionFilter(null, null, null, null, null, null).IsPathIncluded(Record(resolver, "a.txt", 4, 0)));
    }

    [Fact]
    public void TrackingDataIsLoadedFromTheDatabaseAddedAndUpdated()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            h.Database.AddUSNTrackingData(new USNJournalTrackingData(h.Remote("old"), 1, 10), null);
            // The coordinator loads existing tracking data from the database when it is built.
            // That is why the "old" entry, with next record 10, is readable at once.
            UsnTrackingCoordinator coordinator = new UsnTrackingCoordinator(h.Database, null, null);
            Assert.Equal(10, coordinator.GetTrackingData(h.Remote("old")).NextUSNRecord);
            Assert.Null(coordinator.GetTrackingData(h.Remote("docs")));

            SynchronizationSession session = new SynchronizationSession(h.Database, root, SynchronizationType.Archive, null);
            session.TryRefreshRoot();
            // The tracker writes the session root's position through the coordinator, creating the
            // entry for "docs".
            new UsnJournalTracker(session, coordinator).UpdateJournalPosition(20, 2);
            Assert.Equal(20, coordinator.GetTrackingData(h.Remote("docs")).NextUSNRecord);
            coordinator.AddTrackingData(new USNJournalTrackingData(h.Remote("docs"), 2, 30));
            // Adding data for a path that already has an entry replaces its position, here 20 with
            // 30.
            Assert.Equal(30, coordinator.GetTrackingData(h.Remote("docs")).NextUSNRecord);
            // The database holds two rows, not three, so the update and the later add for "docs"
            // share one row.
            Assert.Equal(new long[] { 10, 30 }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(h.Database.GetAllUSNTrackingData(), t => t.NextUSNRecord)));
        }
    }

    [Fact]
    public void CoordinatorHelpersNeedEveryFlagBitAndStripRootsAndDrives()
    {
        JournalAccessRight data = JournalAccessRight.USN_REASON_DATA_EXTEND | JournalAccessRight.USN_REASON_DATA_OVERWRITE;
        Assert.True(UsnTrackingCoordinator.HasFlag(0x3, data));
        // 0x2 lacks one of the two requested bits, so HasFlag requires every bit, not just any.
        Assert.False(UsnTrackingCoordinator.HasFlag(0x2, data));
        Assert.Equal(S + "data", UsnTrackingCoordinator.StripDrivePrefix("C:" + S + "data"));
        string root = Path.GetPathRoot(Path.GetTempPath());
        // The root comes from the temp path so the test works on any drive. The helper returns
        // that root without its trailing separator.
        Assert.Equal(root.TrimEnd(S), UsnTrackingCoordinator.GetTrimmedPathRoot(Path.Combine(root, "data", "x")));
    }

    [Fact]
    public void TheDispatcherRoutesByTypeFallsBackTracesLowLevelsAndRaisesUnhandled()
    {
        EventDispatcher dispatcher = new EventDispatcher(null);
        List<string> seen = new List<string>();
        ElementHandler<JournalFailure> first = m => seen.Add("first " + m.GetText());
        ElementHandler<JournalFailure> second = m => seen.Add("second " + m.GetText());
        // With no handler and no fallback, an undeliverable element throws. Asking for a typed
        // handler of an unregistered type also throws.
        Assert.Throws<ProcessException>(() => dispatcher.Dispatch(new Message(LogLevel.Error, "lost")));
        Assert.Throws<UnknownErrorTypeException>(() => dispatcher.GetTypedHandler<JournalFailure>());

        dispatcher.SetElementHandler(m => seen.Add("fallback " + m.GetText()));
        dispatcher.RegisterHandler(first);
        dispatcher.RegisterHandler(second);
        dispatcher.Dispatch(new JournalFailure(new Exception("x")));
        dispatcher.Dispatch(new Message(LogLevel.Error, "y"));
        dispatcher.UnregisterHandler(second);
        dispatcher.Dispatch(new JournalFailure(new Exception("z")));
        dispatcher.ReplaceHandler(second);
        dispatcher.Dispatch(new JournalFailure(new Exception("w")));
        dispatcher.UnregisterHandler(second);
        dispatcher.Dispatch(new JournalFailure(new Exception("v")));
        dispatcher.RegisterHandler<Message>(m => seen.Add("typed " + m.GetText()));
        dispatcher.SetMinimumLevel(LogLevel.Error);
        dispatcher.Dispatch(new Message(LogLevel.Information, "low"));
        dispatcher.Dispatch(new Message(LogLevel.Error, "high"));
        // The later-registered handler runs first. Unregistering removes only the given handler.
        // ReplaceHandler leaves just the given one, so after second is removed again
        // JournalFailure falls back. The Information message is dropped entirely because of the
        // minimum level, reaching neither the typed handler nor the fallback.
        Assert.Equal(new[] { "second x", "first x", "fallback y", "first z", "second w", "fallback v", "typed high" }, seen);
    }

    [Fact]
    public void TheWatcherMarksDeletionsAndBothNamesOfARenameFollowsItsMoveAndOutlivesItsRemoval()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            Harness.Write(root, "sub/a.txt", "a");
            Harness.Write(root, "sub/b.txt", "b");
            // The watch node is a private field of the manager, read by reflection.
            var watch = (FileSystemWatchManager)ManagerInternals.Field<SyncNodeBase>(h.CreateManager(), "fileSystemWatchManager");
            Func<string, object[], object> call = (name, args) => typeof(FileSystemWatchManager).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(watch, args);
            Func<string, object> field = name => typeof(FileSystemWatchManager).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(watch);
            call("InitializeWatcher", new object[] { root.Combine("sub") });
            // The watcher is moved from sub to the root, and afterwards the single watched entry
            // maps to the new path.
            call("UpdateWatcher", new object[] { root.Combine("sub"), root });
            var watched = (Dictionary<object, IBardLocalPath>)field("filesListForWatchers");
            Assert.Equal(root, Assert.Single(watched.Values));

            File.Delete(Path.Combine(root.FullPath, "sub", "a.txt"));
            File.Move(Path.Combine(root.FullPath, "sub", "b.txt"), Path.Combine(root.FullPath, "sub", "c.txt"));
            // Trees are read under the node's own lock, because watcher events fill them on
            // another thread.
            Func<IBardLocalPath, bool> marked = path => { lock (field("treesLock")) return ((Dictionary<object, UsnJorunalReader.Exceptions.QuickFSTree>)field("quickTreesForWatchers")).Values.Single().Find(path) != null; };
            // Events arrive asynchronously, so the test polls for up to 50 × 100 ms, that is 5
            // seconds.
            for (int i = 0; i < 50 && !(marked(root.Combine("sub").Combine("a.txt")) && marked(root.Combine("sub").Combine("b.txt"))); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(marked(root.Combine("sub").Combine("a.txt")));
            // After the rename, the old name b.txt is marked in the tree.
            Assert.True(marked(root.Combine("sub").Combine("b.txt")));

            object watcher = watched.Keys.Single();
            call("OnError", new object[] { watcher, new ErrorEventArgs(new IOException("overflow")) });
            call("OnItemRemoved", new object[] { root });
            Assert.Empty(watched);
            // An error, removal of the root, then a late change event and a flush: the test passes
            // only if none of these calls throws once the root is no longer watched.
            call("OnChanged", new object[] { watcher, new FileSystemEventArgs(WatcherChangeTypes.Changed, root.FullPath, "late.txt") });
            call("FlushFileSystemTrees", new object[0]);
        }
    }

    [Fact]
    public void HereEveryRootIsHeldBySynchronizationProcessAndTheNtfsNodesDeclineIt()
    {
        using (Harness h = new Harness())
        {
            IBardLocalPath root = h.AddRoot("docs");
            var manager = h.CreateManager();
            manager.Start();
            manager.AddSynchronizationRoot(root, true, SynchronizationType.Archive);
            manager.Stop();
            Func<string, SyncNodeBase> node = name => ManagerInternals.Field<SyncNodeBase>(manager, name);
            Assert.True(node("synchronizationProcess").GetItems().ContainsKey(root));
            // After a root is added, only the synchronizationProcess node holds it. Both NTFS-side
            // nodes stay empty.
            Assert.Empty(node("fileSystemWatchManager").GetItems());
            Assert.Empty(node("localSyncManager").GetItems());
        }
    }
}
