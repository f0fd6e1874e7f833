using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Utils;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.Impl;

//implementation of the file system watching part
//synhronized access to the collections of watchers and trees with the use of two different semaphores 
internal sealed class FileSystemWatchManager : SyncRootHandle
{
    /// <summary>
    /// Field ProcessFactory processFactory
    /// </summary>
    private readonly ProcessFactory processFactory;

    /// <summary>
    /// Field FileSystemWatcher --> IBardLocalPath ListWatchers
    /// </summary>
    private readonly Dictionary <Object, IBardLocalPath> filesListForWatchers = new Dictionary<Object, IBardLocalPath>();

    /// <summary>
    /// Guards filesListForWatchers; when taken with treesLock, watchingLock always comes first,
    /// then treesLock.
    /// </summary>
    private readonly object watchingLock = new object();

    /// <summary>
    /// Field FileSystemWatcher --> UsnJorunalReader.Exceptions.QuickFSTree  ModifiedQuickTrees
    /// </summary>
    private Dictionary<Object, UsnJorunalReader.Exceptions.QuickFSTree> quickTreesForWatchers = new Dictionary<Object, UsnJorunalReader.Exceptions.QuickFSTree>();

    /// <summary>
    /// Field Queue<> FlushingQueue
    /// </summary>
    private Queue<Object> flushingQueue = new Queue<Object>();

    /// <summary>
    /// Guards quickTreesForWatchers and flushingQueue, which the watcher event handlers fill from
    /// their own threads.
    /// </summary>
    private readonly object treesLock = new object();

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemWatchManager"/> class.
    /// </summary>
    /// <param name="database">The database.</param>
    /// <param name="callbackRegistry">The callback registry.</param>
    /// <param name="options">The options.</param>
    /// <param name="processFactory">The process factory.</param>
    public FileSystemWatchManager(ISynchronizationDatabase database, ICallbackRegistry callbackRegistry, SyncOptions options, ProcessFactory processFactory)
        : base(database, callbackRegistry, options)
    {
        if (processFactory == null)
        {
            throw new ArgumentNullException("processFactory");
        }

        this.processFactory = processFactory;
    }

    /// <summary>
    /// Initializes the watcher.
    /// </summary>
    /// <param name="path">The path.</param>
    private void InitializeWatcher(IBardLocalPath path)
    {
        // A path that is not an existing directory is treated as a file, so its parent directory
        // is watched instead.
        bool isLocalPathFile = !Directory.Exists(path.FullPath);

        IBardLocalPath watchpath = isLocalPathFile ? path.GetParent() : path;

        FileSystemWatcher newWatcher = new FileSystemWatcher(watchpath.FullPath);

        // Both maps are filled before events are enabled, so a handler always finds its watcher
        // key in quickTreesForWatchers.
        lock (this.watchingLock)
        {
            lock (this.treesLock)
            {
                this.quickTreesForWatchers.Add(newWatcher, new UsnJorunalReader.Exceptions.QuickFSTree());
                this.filesListForWatchers.Add(newWatcher, path);
            }
        }

        // A larger buffer than the default lowers the chance of overflow; overflow raises Error,
        // which queues this watcher for a rescan.
        newWatcher.InternalBufferSize = 8096;
        newWatcher.IncludeSubdirectories = true;
        newWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

        newWatcher.Error += new ErrorEventHandler(OnError);
        newWatcher.Changed += new FileSystemEventHandler(OnChanged);
        newWatcher.Created += new FileSystemEventHandler(OnCreated);
        // A deleted path is marked like a changed one; the pass finds it gone locally.
        newWatcher.Deleted += new FileSystemEventHandler(OnChanged);
        newWatcher.Renamed += new RenamedEventHandler(OnRenamed);

        // Turned on last, after the handlers are attached, so no event arrives without a handler
        // or tree.
        newWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Updates the watcher.
    /// </summary>
    /// <param name="oldPath">The old path.</param>
    /// <param name="newPath">The new path.</param>
    private void UpdateWatcher(IBardLocalPath oldPath, IBardLocalPath newPath)
    {
        List<SynchronizationSession> updatableBranches = new List<SynchronizationSession>();

        lock (this.syncLock)
        {
            foreach (var branch in this.GetItems().Values)
            {
                if ((oldPath.IsAncestorOf(branch.GetLocalPath()) ||
                     oldPath == branch.GetLocalPath()))
                {
                    updatableBranches.Add(branch);
                }
            }
        }

        // Branches under the old path are visited before the watcher moves, so changes seen at the
        // old location are handled first.
        this.VisitBranches(updatableBranches);

        FileSystemWatcher tempWatcher = null;

        // If several watchers map to oldPath, the last one is moved; if none does, tempWatcher
        // stays null and the next line throws.
        lock (this.watchingLock)
        {
            foreach (var irrelevantWatcher in
                (from watch in this.filesListForWatchers
                where (watch.Value == oldPath)
                select watch.Key))
            {
                tempWatcher = (FileSystemWatcher)irrelevantWatcher;
            }
        }

        // Events are turned off while Path changes and the watcher is mapped to it, then turned
        // back on.
        tempWatcher.EnableRaisingEvents = false;
        tempWatcher.Path = newPath.FullPath;
        lock (this.watchingLock)
        {
            this.filesListForWatchers[tempWatcher] = newPath;
        }
        tempWatcher.EnableRaisingEvents = true;

        this.CaptureBranches(updatableBranches);

        this.UpdateCachedTreesForBranches(updatableBranches);
    }

    /// <summary>
    /// Deletes the watcher.
    /// </summary>
    /// <param name="path">The path.</param>
    protected override void OnItemRemoved(IBardLocalPath path)
    {
        lock (this.watchingLock)
        {
            lock (this.treesLock)
            {
                FileSystemWatcher relevantWatcher = null;
                IBardLocalPath watchedPath = null;

                //single search all keys and compare equivalent values
                foreach (var elem in this.filesListForWatchers.Keys)
                {
                    // Picks the first watcher whose path equals the removed path or contains it.
                    if (this.filesListForWatchers[elem].Equals(path) || this.filesListForWatchers[elem].IsAncestorOf(path))
                    {
                        relevantWatcher = (FileSystemWatcher)elem;
                        watchedPath = this.filesListForWatchers[elem];
                        break;
                    }
                }

                if (relevantWatcher == null)
                {
                    return;
                }

                lock (this.syncLock)
                {
                    // The watcher is kept while any remaining branch still lies under its path.
                    foreach (var watchableBranchInCache in this.GetItems().Values)
                    {
                        if (watchableBranchInCache.GetLocalPath().Equals(watchedPath) || watchedPath.IsAncestorOf(watchableBranchInCache.GetLocalPath()))
                        {
                            return;
                        }
                    }
                }

                // Stops events before the map entries are removed; a handler already running finds
                // no tree for the watcher and records nothing.
                relevantWatcher.EnableRaisingEvents = false;

                this.filesListForWatchers.Remove(relevantWatcher);
                this.quickTreesForWatchers.Remove(relevantWatcher);
                relevantWatcher.Dispose();
            }
        }
    }

    /// <summary>
    /// Starts or moves the watcher for the path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="doFlush">if set to <c>true</c> [do flush].</param>
    /// <returns></returns>
    protected override ChangeMode OnItemAdded(IBardLocalPath path, bool doFlush)
    {
        SynchronizationSession tempPrefix;

        lock (this.syncLock)
        {
            // Throws KeyNotFoundException when path is not a registered item.
            tempPrefix = this.GetItems()[path];
        }

        VisitBranch(tempPrefix);

        IBardLocalPath tempPath = null;

        lock (this.watchingLock)
        {
            foreach (var watchedPath in this.filesListForWatchers.Values)
            {
                // Any watcher on the same path, an ancestor or a descendant counts; with several
                // matches the last one wins.
                if (watchedPath == path ||
                    watchedPath.IsAncestorOf(path) || path.IsAncestorOf(watchedPath))
                {
                    tempPath = watchedPath;
                }
            }
        }

        if (tempPath == null)
        {
            this.InitializeWatcher(path);
        }
        else
        {
            // An ancestor or the same path already covers this path; only a watcher on a
            // descendant is moved up to path.
            if (!tempPath.IsAncestorOf(path) && (tempPath != path))
            {
                UpdateWatcher(tempPath, path);
            }
        }

        tempPrefix.SetEnabled(true);

        return ChangeMode.Watched;
    }

    /// <summary>
    /// Determines whether the volume with the specified root is formatted with NTFS.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// 	<c>true</c> if the volume is formatted with NTFS; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsSupportedDrive(string path)
    {
        DriveInfo[] driveInfos = DriveInfo.GetDrives();

        foreach (DriveInfo driveInfo in driveInfos)
        {
            if (driveInfo.RootDirectory.Name == path)
            {
                // DriveFormat is compared only to these two spellings; any other format, or a root
                // that matches no drive, is not supported.
                if ((driveInfo.DriveFormat == "NTFS") ||
                    (driveInfo.DriveFormat == "ntfs"))
                {
                    return true;
                }

                return false;
            }
        }

        return false;
    }

    protected override bool AcceptsItem(SynchronizationSession prefix)
    {
        return IsSupportedDrive(Path.GetPathRoot(prefix.GetLocalPath().FullPath));
    }

    public override void SyncNow(IBardLocalPath prefix, SyncNowMode mode, GuiProviderContext callerContext)
    {
        // Only queues a flush of all trees; prefix, mode and callerContext are not used.
        this.GetOptions().Enqueue(new Action(this.FlushFileSystemTrees));
    }

    /// <summary>
    /// Called when [error].
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="e">The <see cref="System.IO.ErrorEventArgs"/> instance containing the event data.</param>
    private void OnError(Object source, ErrorEventArgs e)
    {
        // Only records the watcher; the flush later rebuilds the trees of branches under its path,
        // since events may have been lost.
        lock (this.treesLock)
        {
            this.flushingQueue.Enqueue(source);
        }
    }

    /// <summary>
    /// Called when [changed].
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="e">The <see cref="System.IO.FileSystemEventArgs"/> instance containing the event data.</param>
    private void OnChanged(Object source, FileSystemEventArgs e)
    {
        lock (this.treesLock)
        {
            UsnJorunalReader.Exceptions.QuickFSTree tree;
            if (quickTreesForWatchers.TryGetValue(source, out tree))
                tree.AddRootedPath(IBardLocalPath.Wrap(e.FullPath), QuickTreeAction.Update, null);
        }
    }

    /// <summary>
    /// Called when [create].
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="e">The <see cref="System.IO.FileSystemEventArgs"/> instance containing the event data.</param>
    private void OnCreated(Object source, FileSystemEventArgs e)
    {
        lock (this.treesLock)
        {
            UsnJorunalReader.Exceptions.QuickFSTree tree;
            if (quickTreesForWatchers.TryGetValue(source, out tree))
                tree.AddRootedPath(IBardLocalPath.Wrap(e.FullPath), QuickTreeAction.Update, null);
        }
    }

    /// <summary>
    /// Called when [renamed].
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="e">The <see cref="System.IO.RenamedEventArgs"/> instance containing the event data.</param>
    private void OnRenamed(Object source, RenamedEventArgs e)
    {
        lock (this.treesLock)
        {
            UsnJorunalReader.Exceptions.QuickFSTree tree;
            if (quickTreesForWatchers.TryGetValue(source, out tree))
            {
                tree.AddRootedPath(IBardLocalPath.Wrap(e.OldFullPath), QuickTreeAction.Update, null);
                tree.AddRootedPath(IBardLocalPath.Wrap(e.FullPath), QuickTreeAction.Update, null);
            }
        }
    }

    /// <summary>
    /// Flushes the file system trees.
    /// </summary>
    private void FlushFileSystemTrees()
    {
        lock (this.syncLock)
        {
            foreach (SynchronizationSession tempBranch in
                    from tempRoot in this.GetItems().Values
                    where (tempRoot.TryRefreshRoot() && tempRoot.IsEnabled())
                    select tempRoot)
            {
                VisitBranch(tempBranch);
            }
        }

        Queue<Object> tempWatchers;

        Dictionary<Object, UsnJorunalReader.Exceptions.QuickFSTree> dumpedCachedTrees;

        lock (this.treesLock)
        {
            // The collections are swapped for fresh ones under the lock, so handlers keep
            // recording into new trees while the old ones are processed without a lock.
            tempWatchers = this.flushingQueue;
            dumpedCachedTrees = this.quickTreesForWatchers;

            this.flushingQueue = new Queue<Object>();

            this.quickTreesForWatchers = new Dictionary<Object, UsnJorunalReader.Exceptions.QuickFSTree>();

            foreach (Object watcher in dumpedCachedTrees.Keys)
            {
                // Each known watcher gets an empty tree right away so handlers never index a
                // missing key.
                this.quickTreesForWatchers.Add(watcher, new UsnJorunalReader.Exceptions.QuickFSTree());
            }
        }

        //there will be no changes to the local variable Dictionary<Object, QuickFSTrees> dumped

        List<SynchronizationSession> foundTempPrefixesWhiteList = new List<SynchronizationSession>();

        foreach (var irrelevantWatcher in tempWatchers)
        {
            IBardLocalPath tempPath;

            lock (this.watchingLock)
            {
                // A watcher removed after its error was queued has no branch left to rebuild.
                if (!this.filesListForWatchers.TryGetValue(irrelevantWatcher, out tempPath))
                    continue;
            }

            lock (this.syncLock)
            {
                IBardLocalPath tempPathClosure = tempPath;

                foreach (SynchronizationSession cachedTempPrefix in
                    from tempWatchedPrefix in this.GetItems().Values
                    where (tempWatchedPrefix.TryRefreshRoot() && tempWatchedPrefix.IsEnabled())
                    where ((tempWatchedPrefix.GetLocalPath() == tempPathClosure ||
                            tempPathClosure.IsAncestorOf(tempWatchedPrefix.GetLocalPath())))
                    select tempWatchedPrefix)
                {
                    foundTempPrefixesWhiteList.Add(cachedTempPrefix);
                }
            }
        }

        // Branches under an overflowed watcher get their cached trees rebuilt before the watcher
        // trees are turned into tasks.
        this.UpdateCachedTreesForBranches(foundTempPrefixesWhiteList);

        //dump the contents of the trees upon the trees' corresponding semaphores
        foreach (var watcherDumper in dumpedCachedTrees.Keys)
        {
            IBardLocalPath tempPath;

            lock (this.watchingLock)
            {
                // A watcher removed after the swap has no branch left to take its tree.
                if (!this.filesListForWatchers.TryGetValue(watcherDumper, out tempPath))
                    continue;
            }

            UsnJorunalReader.Exceptions.QuickFSTree tempTree = dumpedCachedTrees[watcherDumper];

            //don't add empty watcher updates
            if (tempTree.HasAtLeast(1))
            {
                lock (this.syncLock)
                {
                    foreach (SynchronizationSession cachedTempPrefix in
                        from tempWatchedPrefix in this.GetItems().Values
                        where (tempWatchedPrefix.TryRefreshRoot() && tempWatchedPrefix.IsEnabled())
                        where (tempWatchedPrefix.GetLocalPath() == tempPath || tempPath.IsAncestorOf(tempWatchedPrefix.GetLocalPath()))
                        select tempWatchedPrefix)
                    {
                        // The same tree object is given to every matching branch, so nested
                        // branches share one instance.
                        cachedTempPrefix.AddTask(this.processFactory.CreateTreeProcess(cachedTempPrefix.GetLocalPath(), tempTree, DateTime.Now, GuiProviderContext.InteractiveGui));
                    }
                }
            }
        }
    }
}
