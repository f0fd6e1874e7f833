using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JalvoMex;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using UsnJorunalReader.Exceptions;
using Utils;

/// <summary>
/// The background synchronization manager's engine: builds the trees of what changed, turns them
/// into transfers, and runs the work and resolving queues.
/// </summary>
internal sealed class SyncOptions
{
    private readonly ISynchronizationDatabase database;
    private readonly ITransferTasksManager tasksManager;
    private readonly ITransferTasksFactory tasksFactory;
    private readonly ItemResolver<SynchronizationSession> sessions;
    private readonly ProcessFactory processFactory;
    private readonly RemoteActionsStub remoteActions;
    private readonly ILoggedUserContext userContext;
    private readonly SmartTraceSource traceSource;
    private readonly WorkQueue workQueue;
    private readonly WorkQueue resolvingQueue;

    public SyncOptions(ISynchronizationDatabase database, ITransferTasksManager tasksManager, ITransferTasksFactory tasksFactory,
        ISynchronizationDatabaseHandlesManager handlesManager, ItemResolver<SynchronizationSession> sessions, IUploadTasksStatistics statistics,
        ICallbackRegistry callbackRegistry, ProcessFactory processFactory, RemoteActionsStub remoteActions, ILoggedUserContext userContext,
        IStreamDecoratorProviderFactory decoratorFactory)
    {
        this.database = database;
        this.tasksManager = tasksManager;
        this.tasksFactory = tasksFactory;
        this.sessions = sessions;
        this.processFactory = processFactory;
        this.remoteActions = remoteActions;
        this.userContext = userContext;
        traceSource = Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, userContext);
        workQueue = new WorkQueue(traceSource);
        resolvingQueue = new WorkQueue(traceSource);
    }

    /// <summary>
    /// What CheckTree found: Cancelled when nothing of the tree is left to transfer.
    /// </summary>
    public enum TreeState
    {
        Cancelled,
        Incomplete
    }

    public event EventHandler<ProcessEventArgs> ProcessCreated;

    public ILoggedUserContext GetUserContext()
    {
        return userContext;
    }

    public ProcessFactory GetProcessFactory()
    {
        return processFactory;
    }

    public ItemResolver<SynchronizationSession> GetSessions()
    {
        return sessions;
    }

    #region recovery records
    /// <summary>
    /// The path and the transfer group id of a recovery record of any of the four kinds.
    /// </summary>
    public static void GetPathInformation(ICrashRecoveryInfo info, out IBardLocalPath path, out Guid transferGroupId)
    {
        IPathRecoveryInfo pathInfo = info as IPathRecoveryInfo;
        if (pathInfo != null)
        {
            path = pathInfo.GetElementPath();
            transferGroupId = pathInfo.GetElementId();
            return;
        }
        ISynchronizationSnapshot snapshot = info as ISynchronizationSnapshot;
        if (snapshot != null)
        {
            IEnumerator<ISynchronizationAttemptRequestForRecovery> requests = snapshot.GetAttemptRequests().GetEnumerator();
            requests.MoveNext();
            path = requests.Current.LocalPath;
            transferGroupId = requests.Current.TransferGroupGuid;
            return;
        }
        IRevisionRecoveryInfo revisionInfo = info as IRevisionRecoveryInfo;
        if (revisionInfo != null)
        {
            path = revisionInfo.GetRootPath();
            transferGroupId = revisionInfo.GetTransferGroupGuid();
            return;
        }
        IUploadTransferTaskRecoveryInfo uploadInfo = (IUploadTransferTaskRecoveryInfo)info;
        path = uploadInfo.LocalPath;
        transferGroupId = uploadInfo.TransferGroup;
    }
    #endregion

    #region queues
    public void AddProcess(ISynchronizationTask task)
    {
        EventHandler<ProcessEventArgs> handler = ProcessCreated;
        if (handler != null)
            handler(this, new ProcessEventArgs(task));
    }

    public void Enqueue(Action action)
    {
        workQueue.Add(action);
    }

    public void RunOnResolvingQueue(Action action)
    {
        resolvingQueue.Add(action);
    }

    public void StartQueuesProcessing()
    {
        workQueue.Start();
        resolvingQueue.Start();
    }

    /// <summary>
    /// What is queued is still done; then the worker threads end.
    /// </summary>
    public void Stop()
    {
        resolvingQueue.Stop();
        workQueue.Stop();
    }
    #endregion

    #region trees
    /// <summary>
    /// Marks Update for each element of the source tree that is not synchronized, and Remove for
    /// each database element below the path whose local file is gone.
    /// </summary>
    public IQuickFSTree BuildSyncTree(SynchronizationSession session, IBardLocalPath path, IQuickFSTree tree, IQuickFSTree sourceTree, ISourceConnection connection, GuiProviderContext guiContext)
    {
        tree = BuildUpdateTree(session, path, tree, sourceTree, connection, guiContext);
        foreach (ISynchronizedElement element in database.GetAllElementBelow(GetRemotePath(session, path)))
        {
            if (!File.Exists(element.LocalPath.FullPath) && !Directory.Exists(element.LocalPath.FullPath))
                tree.AddRootedPath(element.LocalPath, QuickTreeAction.Remove, null);
        }
        return tree;
    }

    /// <summary>
    /// Marks Update for each element of the source tree that is not synchronized.
    /// </summary>
    public IQuickFSTree BuildUpdateTree(SynchronizationSession session, IBardLocalPath path, IQuickFSTree tree, IQuickFSTree sourceTree, ISourceConnection connection, GuiProviderContext guiContext)
    {
        IQuickFSTree result = tree ?? new QuickFSTree();
        sourceTree.BreadthFirstSearch(node =>
        {
            IBardLocalPath nodePath = IBardLocalPath.Wrap(node.GetFullPath(null));
            if (connection.GetStatus(nodePath) != LocalElementStatus.Synchronized)
                result.AddRootedPath(nodePath, QuickTreeAction.Update, null);
            return true;
        });
        return result;
    }

    /// <summary>
    /// Merges the marks of the new tree into the current one.
    /// </summary>
    public void MergeTree(IQuickFSTree newTree, IQuickFSTree currentTree)
    {
        newTree.BreadthFirstSearch(node =>
        {
            if (node.QuickAction != QuickTreeAction.NoAction)
                currentTree.AddUnrootedPath(node.GetFullPath(null), node.QuickAction, null);
            return true;
        });
    }

    /// <summary>
    /// Cancelled when no marked path of the tree, unchanged since beginTime, is still left to
    /// transfer.
    /// </summary>
    public TreeState CheckTree(SynchronizationSession session, IBardLocalPath root, IQuickFSTree tree, ISourceConnection connection, GuiProviderContext guiContext, DateTime beginTime)
    {
        bool pending = false;
        tree.BreadthFirstSearch(node =>
        {
            if (node.QuickAction == QuickTreeAction.NoAction || node.QuickAction == QuickTreeAction.IndirectCancellationRoot)
                return true;
            IBardLocalPath path = IBardLocalPath.Wrap(node.GetFullPath(root.FullPath));
            if (IsIgnored(session, path))
                return true;
            ISynchronizedElement element;
            if (!Exists(path))
                pending = database.TryGetElementData(path, out element);
            else if (File.Exists(path.FullPath) && File.GetLastWriteTime(path.FullPath) > beginTime)
                return true;
            else
                pending = connection.GetStatus(path) != LocalElementStatus.Synchronized;
            return !pending;
        });
        return pending ? TreeState.Incomplete : TreeState.Cancelled;
    }
    #endregion

    #region local to archive
    /// <summary>
    /// The remote folder of the path, and its database element, exist afterwards.
    /// </summary>
    public void EnsureRemoteFolder(IBardLocalPath path, ITransferGroup group)
    {
        SynchronizationSession session = sessions.Resolve(path);
        IBardLocalPath folder = Directory.Exists(path.FullPath) ? path : path.GetParent();
        List<IBardLocalPath> missing = new List<IBardLocalPath>();
        for (IBardLocalPath current = folder; current != null && (current == session.GetLocalPath() || session.GetLocalPath().IsAncestorOf(current)); current = current.GetParent())
        {
            ISynchronizedElement element;
            if (!database.TryGetElementData(current, out element))
                missing.Insert(0, current);
        }
        using (ITransferToken token = tasksManager.GetUploadToken())
        {
            foreach (IBardLocalPath current in missing)
                tasksFactory.CreateUploadTask(current, GetRemotePath(session, current), group).Run(token);
        }
    }

    /// <summary>
    /// Applies a one-way tree: uploads what is not synchronized, creates marked folders, deletes
    /// from the archive what is gone locally. Ignored paths are skipped; a failed transfer throws
    /// after the rest is done.
    /// </summary>
    public void UploadTree(SynchronizationSession session, IBardLocalPath root, IQuickFSTree tree, ITransferGroup group, ITransferToken token)
    {
        ApplyLocalTree(session, root, tree, group, token, false);
    }

    /// <summary>
    /// As UploadTree, for a continuous session whose process lives on between passes: what was
    /// applied is unmarked.
    /// </summary>
    public void UploadContinuousTree(SynchronizationSession session, IBardLocalPath root, IQuickFSTree tree, ITransferGroup group, ITransferToken token)
    {
        ApplyLocalTree(session, root, tree, group, token, true);
    }

    /// <summary>
    /// Uploads the one file again.
    /// </summary>
    public void UploadFile(IBardLocalPath localPath, IBardVisualRemotePath remotePath, SynchronizationSession session, ITransferToken token, ITransferGroup group)
    {
        tasksFactory.CreateUploadTask(localPath, remotePath, group).Run(token);
    }

    /// <summary>
    /// Uploads each element's local file to its remote path.
    /// </summary>
    public void TransferElements(IList<ISynchronizedElement> elements, SynchronizationSession session, ITransferToken token, ITransferGroup group)
    {
        List<Exception> failures = new List<Exception>();
        foreach (ISynchronizedElement element in elements)
            Transfer(failures, () => tasksFactory.CreateUploadTask(element.LocalPath, ((IRemoteElement)element).RemotePath, group).Run(token));
        ThrowIfFailed(failures);
    }

    private void ApplyLocalTree(SynchronizationSession session, IBardLocalPath root, IQuickFSTree tree, ITransferGroup group, ITransferToken token, bool unmarkApplied)
    {
        List<Exception> failures = new List<Exception>();
        tree.BreadthFirstSearch(node =>
        {
            QuickTreeAction action = node.QuickAction;
            if (action == QuickTreeAction.NoAction || action == QuickTreeAction.IndirectCancellationRoot)
                return true;
            IBardLocalPath path = IBardLocalPath.Wrap(node.GetFullPath(root.FullPath));
            if (IsIgnored(session, path))
                return true;
            int failed = failures.Count;
            if (action == QuickTreeAction.Remove || action == QuickTreeAction.Delete || !Exists(path))
                Transfer(failures, () => DeleteFromArchive(path));
            else
                UploadPath(session, path, group, token, failures);
            if (unmarkApplied && failures.Count == failed)
                node.QuickAction = QuickTreeAction.NoAction;
            return true;
        });
        ThrowIfFailed(failures);
    }

    /// <summary>
    /// A file is uploaded unless synchronized; a folder is created and its content uploaded.
    /// </summary>
    private void UploadPath(SynchronizationSession session, IBardLocalPath path, ITransferGroup group, ITransferToken token, List<Exception> failures)
    {
        if (IsIgnored(session, path))
            return;
        if (group.SourceConnection.GetStatus(path) != LocalElementStatus.Synchronized)
            Transfer(failures, () => tasksFactory.CreateUploadTask(path, GetRemotePath(session, path), group).Run(token));
        if (!Directory.Exists(path.FullPath))
            return;
        foreach (string child in Directory.GetFileSystemEntries(path.FullPath))
            UploadPath(session, IBardLocalPath.Wrap(child), group, token, failures);
    }

    private void DeleteFromArchive(IBardLocalPath path)
    {
        ISynchronizedElement element;
        if (!database.TryGetElementData(path, out element))
            return;
        ISynchronizedFolder folder = element as ISynchronizedFolder;
        try
        {
            remoteActions.DeleteFile(((IRemoteElement)element).RemotePath, folder != null && folder.DatabaseId.HasValue ? folder.DatabaseId.Value : 0L);
        }
        catch (FileSystemElementNotFoundException)
        {
        }
        database.DeleteElements(path);
    }
    #endregion

    #region archive to local
    /// <summary>
    /// Working copy: Push and Update download the remote file or folder into the local path,
    /// Delete deletes the local file or folder. A locally modified file is not overwritten.
    /// </summary>
    public void ApplyTree(IQuickFSTree tree, IBardLocalPath root, SynchronizationSession session, ITransferGroup group, ITransferToken token, IDictionary<long, FileRevision> revisions)
    {
        List<Exception> failures = new List<Exception>();
        tree.BreadthFirstSearch(node =>
        {
            IBardLocalPath path = IBardLocalPath.Wrap(node.GetFullPath(root.FullPath));
            if (node.QuickAction == QuickTreeAction.Delete)
                Transfer(failures, () => DeleteLocally(path));
            else if (node.QuickAction == QuickTreeAction.Push || node.QuickAction == QuickTreeAction.Update)
                Download(session, GetRemotePath(session, path), path, group, token, failures);
            return true;
        });
        ThrowIfFailed(failures);
    }

    /// <summary>
    /// Stores each folder's new revision.
    /// </summary>
    public void CommitRevisions(IDictionary<long, FileRevision> revisions)
    {
        foreach (FileRevision revision in revisions.Values)
        {
            if (revision.FileId.HasValue && revision.Revision.HasValue)
                database.SetFolderRevision(revision.FileId.Value, revision.Revision.Value);
        }
    }

    /// <summary>
    /// Two-way: a file new or newer in the archive is downloaded unless its local copy changed;
    /// what the database knows but the archive no longer holds is deleted locally.
    /// </summary>
    public void SynchronizeRemoteTree(RemoteFSTreeNode knownTree, IBardLocalPath path, SynchronizationSession session, ITransferGroup group, ITransferToken token)
    {
        List<Exception> failures = new List<Exception>();
        IBardVisualRemotePath remoteRoot = session.GetSynchronizationRoot().TargetRemotePath;
        Download(session, GetRemotePath(session, path), path, group, token, failures);
        knownTree.BreadthFirstSearch(node =>
        {
            IBardVisualRemotePath remotePath = IBardVisualRemotePath.Wrap(node.GetFullPath(null));
            if (Exists(remotePath))
                return true;
            Transfer(failures, () => DeleteLocally(PathUtils.TransformDescendants(session.GetLocalPath(), remoteRoot, remotePath)));
            return true;
        });
        ThrowIfFailed(failures);
    }

    /// <summary>
    /// Downloads a remote file, or walks a remote folder and downloads what is new or newer
    /// there; a local copy that is not synchronized is kept.
    /// </summary>
    private void Download(SynchronizationSession session, IBardVisualRemotePath remotePath, IBardLocalPath localPath, ITransferGroup group, ITransferToken token, List<Exception> failures)
    {
        new RemoteDirectoryTreeNode(remoteActions, remotePath).BreadthFirstSearch(node =>
        {
            IBardVisualRemotePath nodeRemotePath = IBardVisualRemotePath.Wrap(node.GetFullPath(null));
            IBardLocalPath nodeLocalPath = PathUtils.TransformDescendants(localPath, remotePath, nodeRemotePath);
            Transfer(failures, () =>
            {
                IFileSystemElement remote;
                using (IFileSystemHandle handle = remoteActions.GetFileSystemHandle(nodeRemotePath))
                    remote = handle.GetElement();
                ISynchronizedElement known;
                bool isKnown = database.TryGetElementData(nodeLocalPath, out known);
                bool changedRemotely = !isKnown || (!(remote is IDirectory) && known.Revision != remote.Revision);
                bool keptLocally = Exists(nodeLocalPath) && group.SourceConnection.GetStatus(nodeLocalPath) != LocalElementStatus.Synchronized;
                if (changedRemotely && !keptLocally)
                    tasksFactory.CreateDownloadTask(nodeRemotePath, nodeLocalPath, group).Run(token);
            });
            return true;
        });
    }

    private void DeleteLocally(IBardLocalPath path)
    {
        if (File.Exists(path.FullPath))
            File.Delete(path.FullPath);
        else if (Directory.Exists(path.FullPath))
            Directory.Delete(path.FullPath, true);
        database.DeleteElements(path);
    }
    #endregion

    #region helpers
    private static IBardVisualRemotePath GetRemotePath(SynchronizationSession session, IBardLocalPath path)
    {
        return PathUtils.TransformDescendants(session.GetSynchronizationRoot().TargetRemotePath, session.GetLocalPath(), path);
    }

    /// <summary>
    /// A path that the session's tree marks IndirectCancellationRoot, or that lies below one.
    /// </summary>
    private static bool IsIgnored(SynchronizationSession session, IBardLocalPath path)
    {
        for (IBardLocalPath current = path; current != null; current = current.GetParent())
        {
            IQuickFSTree node = session.GetTree().Find(current);
            if (node != null && node.QuickAction == QuickTreeAction.IndirectCancellationRoot)
                return true;
        }
        return false;
    }

    private static bool Exists(IBardLocalPath path)
    {
        return File.Exists(path.FullPath) || Directory.Exists(path.FullPath);
    }

    private bool Exists(IBardVisualRemotePath path)
    {
        try
        {
            using (IFileSystemHandle handle = remoteActions.GetFileSystemHandle(path))
                handle.GetElement();
            return true;
        }
        catch (FileSystemElementNotFoundException)
        {
            return false;
        }
    }

    private void Transfer(List<Exception> failures, Action transfer)
    {
        try
        {
            transfer();
        }
        catch (Exception e)
        {
            traceSource.TraceException(e);
            failures.Add(e);
        }
    }

    private static void ThrowIfFailed(List<Exception> failures)
    {
        if (failures.Count > 0)
            throw new AggregateException(failures);
    }

    /// <summary>
    /// Actions run one after another on a worker thread; one that throws is traced and the queue
    /// goes on.
    /// </summary>
    private sealed class WorkQueue
    {
        private readonly SmartTraceSource traceSource;
        private BlockingCollection<Action> actions = new BlockingCollection<Action>();
        private Thread worker;

        public WorkQueue(SmartTraceSource traceSource)
        {
            this.traceSource = traceSource;
        }

        /// <summary>
        /// A stopped queue takes no more work: the action is traced and dropped.
        /// </summary>
        public void Add(Action action)
        {
            try
            {
                actions.Add(action);
            }
            catch (InvalidOperationException e)
            {
                traceSource.TraceException(e);
            }
        }

        public void Start()
        {
            if (actions.IsAddingCompleted)
                actions = new BlockingCollection<Action>();
            BlockingCollection<Action> queue = actions;
            worker = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        traceSource.TraceException(e);
                    }
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public void Stop()
        {
            actions.CompleteAdding();
            if (worker != null && worker != Thread.CurrentThread)
                worker.Join();
        }
    }
    #endregion
}
