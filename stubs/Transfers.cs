// Stand-in for the client's transfer subsystem
// (IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement): upload and download tasks
// against the archive stand-in, transfer groups, and the upload recovery records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public enum LogEventType
    {
        Warning
    }

    public enum TransferEventIds
    {
        UserCancelledTransfer
    }

    public interface ITransferToken : IDisposable
    {
    }

    public interface ITransferTasksManager
    {
        ITransferToken GetUploadToken();
    }

    public interface ITransferTask
    {
        /// <summary>Runs the transfer; a failure marks the element failed and throws.</summary>
        void Run(ITransferToken token);
    }

    public interface ITransferTasksFactory
    {
        ITransferTask CreateUploadTask(IBardLocalPath localPath, IBardVisualRemotePath remotePath, ITransferGroup group);

        ITransferTask CreateDownloadTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, ITransferGroup group);
    }

    public interface ITransferLog
    {
        void Log(LogEventType type, TransferEventIds eventId, long value);
    }

    public interface ITransferGroupPreparingHandle
    {
        void ReleaseHandle();
    }

    /// <summary>The transfers of one synchronization run; obsolete once no handle is held.</summary>
    public interface ITransferGroup
    {
        Guid TransferGroupId { get; }

        ISourceConnection SourceConnection { get; set; }

        GuiProviderContext GuiContext { get; }

        ITransferLog Log { get; }

        event EventHandler GroupObsoleted;

        ITransferGroupPreparingHandle CreatePreparingHandle();

        void OnReportSSNActConfirmed();

        void CheckGroupObsoletion();
    }

    public interface IUploadTasksStatistics
    {
        Guid Id { get; }

        ITransferGroup CreateTransferGroup(ISourceConnection connection, GuiProviderContext guiContext);

        ITransferGroup CreateTransferGroup(Guid id, ISourceConnection connection, GuiProviderContext guiContext);

        ITransferGroup CreateFilesTransferGroup(long archiveId, ISourceConnection connection, GuiProviderContext guiContext);

        ITransferGroup CreateFilesTransferGroup(Guid id, long archiveId, ISourceConnection connection, GuiProviderContext guiContext);

        ITransferGroup FindFileTransferGroup(long archiveId, out ITransferGroupPreparingHandle preparingHandle);
    }

    public sealed class TransferLog : ITransferLog
    {
        private readonly List<TransferEventIds> entries = new List<TransferEventIds>();

        public void Log(LogEventType type, TransferEventIds eventId, long value)
        {
            lock (entries)
                entries.Add(eventId);
        }

        public IList<TransferEventIds> GetEntries()
        {
            lock (entries)
                return entries.ToList();
        }
    }

    public sealed class TransferGroup : ITransferGroup
    {
        private readonly object syncRoot = new object();
        private int handles;
        private bool obsolete;

        public TransferGroup(Guid id, long? archiveId, ISourceConnection connection, GuiProviderContext guiContext)
        {
            TransferGroupId = id;
            ArchiveId = archiveId;
            SourceConnection = connection;
            GuiContext = guiContext;
            Log = new TransferLog();
        }

        public Guid TransferGroupId { get; private set; }

        public long? ArchiveId { get; private set; }

        public ISourceConnection SourceConnection { get; set; }

        public GuiProviderContext GuiContext { get; private set; }

        public ITransferLog Log { get; private set; }

        public bool IsObsolete
        {
            get { lock (syncRoot) return obsolete; }
        }

        public event EventHandler GroupObsoleted;

        public ITransferGroupPreparingHandle CreatePreparingHandle()
        {
            lock (syncRoot)
                handles++;
            return new PreparingHandle(this);
        }

        public void OnReportSSNActConfirmed()
        {
        }

        public void CheckGroupObsoletion()
        {
            lock (syncRoot)
            {
                if (obsolete || handles > 0)
                    return;
                obsolete = true;
            }
            EventHandler handler = GroupObsoleted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private sealed class PreparingHandle : ITransferGroupPreparingHandle
        {
            private TransferGroup group;

            public PreparingHandle(TransferGroup group)
            {
                this.group = group;
            }

            public void ReleaseHandle()
            {
                if (group == null)
                    return;
                lock (group.syncRoot)
                    group.handles--;
                group = null;
            }
        }
    }

    /// <summary>Creates transfer groups and finds the open files group of an archive.</summary>
    public sealed class UploadTasksStatistics : IUploadTasksStatistics
    {
        private readonly List<TransferGroup> groups = new List<TransferGroup>();

        public UploadTasksStatistics()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public IList<TransferGroup> GetGroups()
        {
            lock (groups)
                return groups.ToList();
        }

        public ITransferGroup CreateTransferGroup(ISourceConnection connection, GuiProviderContext guiContext)
        {
            return Add(new TransferGroup(Guid.NewGuid(), null, connection, guiContext));
        }

        public ITransferGroup CreateTransferGroup(Guid id, ISourceConnection connection, GuiProviderContext guiContext)
        {
            return Find(id) ?? Add(new TransferGroup(id, null, connection, guiContext));
        }

        public ITransferGroup CreateFilesTransferGroup(long archiveId, ISourceConnection connection, GuiProviderContext guiContext)
        {
            return Add(new TransferGroup(Guid.NewGuid(), archiveId, connection, guiContext));
        }

        /// <summary>A group rebuilt with a saved id: the open group of that id, else a new one.</summary>
        public ITransferGroup CreateFilesTransferGroup(Guid id, long archiveId, ISourceConnection connection, GuiProviderContext guiContext)
        {
            return Find(id) ?? Add(new TransferGroup(id, archiveId, connection, guiContext));
        }

        public ITransferGroup FindFileTransferGroup(long archiveId, out ITransferGroupPreparingHandle preparingHandle)
        {
            TransferGroup found;
            lock (groups)
                found = groups.LastOrDefault(g => g.ArchiveId == archiveId && !g.IsObsolete);
            preparingHandle = found == null ? null : found.CreatePreparingHandle();
            return found;
        }

        private ITransferGroup Find(Guid id)
        {
            lock (groups)
                return groups.FirstOrDefault(g => g.TransferGroupId == id && !g.IsObsolete);
        }

        private ITransferGroup Add(TransferGroup group)
        {
            lock (groups)
                groups.Add(group);
            return group;
        }
    }

    public sealed class TransferTasksManager : ITransferTasksManager
    {
        public ITransferToken GetUploadToken()
        {
            return new TransferToken();
        }

        private sealed class TransferToken : ITransferToken
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Transfers between the local disk and the archive stand-in. A success records the element
    /// in the database; a failure marks it failed and throws. An upload keeps an upload recovery
    /// record with the crash-recovery manager while it runs.
    /// </summary>
    public sealed class TransferTasksFactory : ITransferTasksFactory
    {
        private readonly ISynchronizationDatabase database;
        private readonly ArchiveServer archive;
        private readonly ICrashRecoveryManager crashRecoveryManager;

        public TransferTasksFactory(ISynchronizationDatabase database, ArchiveServer archive, ICrashRecoveryManager crashRecoveryManager)
        {
            this.database = database;
            this.archive = archive;
            this.crashRecoveryManager = crashRecoveryManager;
        }

        public ITransferTask CreateUploadTask(IBardLocalPath localPath, IBardVisualRemotePath remotePath, ITransferGroup group)
        {
            return new TransferTask(() =>
            {
                ICrashRecoveryInfoHandle record = crashRecoveryManager.Register(new UploadTransferTaskRecoveryInfo(localPath, remotePath, TransferAction.Upload,
                    group == null ? Guid.Empty : group.TransferGroupId, group == null ? GuiProviderContext.InteractiveGui : group.GuiContext));
                try
                {
                    if (Directory.Exists(localPath.FullPath))
                    {
                        archive.CreateFolder(remotePath);
                        database.SaveElement(localPath, remotePath, true, archive.GetFolderId(remotePath), archive.GetRevision(remotePath));
                    }
                    else
                    {
                        database.SaveElement(localPath, remotePath, false, null, archive.PutFile(remotePath, File.ReadAllBytes(localPath.FullPath)));
                    }
                    UpdateParentRevision(remotePath);
                }
                finally
                {
                    record.Remove();
                }
            }, localPath, remotePath, database);
        }

        public ITransferTask CreateDownloadTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, ITransferGroup group)
        {
            return new TransferTask(() =>
            {
                using (IFileSystemHandle handle = archive.GetFileSystemHandle(remotePath))
                {
                    if (handle.GetElement() is IDirectory)
                    {
                        Directory.CreateDirectory(localPath.FullPath);
                        database.SaveElement(localPath, remotePath, true, archive.GetFolderId(remotePath), archive.GetRevision(remotePath));
                        return;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(localPath.FullPath));
                File.WriteAllBytes(localPath.FullPath, archive.ReadFile(remotePath));
                database.SaveElement(localPath, remotePath, false, null, archive.GetRevision(remotePath));
            }, localPath, remotePath, database);
        }

        private void UpdateParentRevision(IBardVisualRemotePath remotePath)
        {
            IBardVisualRemotePath parent = IBardVisualRemotePath.Wrap(remotePath.FullPath.Substring(0, remotePath.FullPath.LastIndexOf('/')));
            database.SetFolderRevision(archive.GetFolderId(parent), archive.GetRevision(parent));
        }

        private sealed class TransferTask : ITransferTask
        {
            private readonly Action transfer;
            private readonly IBardLocalPath localPath;
            private readonly IBardVisualRemotePath remotePath;
            private readonly ISynchronizationDatabase database;

            public TransferTask(Action transfer, IBardLocalPath localPath, IBardVisualRemotePath remotePath, ISynchronizationDatabase database)
            {
                this.transfer = transfer;
                this.localPath = localPath;
                this.remotePath = remotePath;
                this.database = database;
            }

            public void Run(ITransferToken token)
            {
                try
                {
                    transfer();
                }
                catch (Exception)
                {
                    database.MarkFailed(localPath, remotePath, Directory.Exists(localPath.FullPath));
                    throw;
                }
            }
        }
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore
{
    public enum TransferAction
    {
        Upload,
        Download
    }

    public interface ITransferTaskRecoveryInfo : ICrashRecoveryInfo
    {
        GuiProviderContext GuiContext { get; }
    }

    public interface IUploadTransferTaskRecoveryInfo : ITransferTaskRecoveryInfo
    {
        IBardLocalPath LocalPath { get; }

        IBardVisualRemotePath RemotePath { get; }

        TransferAction Action { get; }

        Guid TransferGroup { get; set; }
    }

    public interface ICommitConflictedTransferTaskRecoveryInfo : IUploadTransferTaskRecoveryInfo
    {
        IBardLocalPath TmpPath { get; }

        IBardLocalPath NewPath { get; }

        void RecoverFinally(ICrashRecoveryInfoHandle handle);
    }

    /// <summary>
    /// The record of a running upload; after a crash it is handed to the synchronization manager.
    /// </summary>
    [Serializable]
    public class UploadTransferTaskRecoveryInfo : IUploadTransferTaskRecoveryInfo, ISynchronizationProcessRecoveryInfo
    {
        [NonSerialized]
        private ISynchronizationManager manager;

        public UploadTransferTaskRecoveryInfo(IBardLocalPath localPath, IBardVisualRemotePath remotePath, TransferAction action, Guid transferGroup, GuiProviderContext guiContext)
        {
            LocalPath = localPath;
            RemotePath = remotePath;
            Action = action;
            TransferGroup = transferGroup;
            GuiContext = guiContext;
        }

        public IBardLocalPath LocalPath { get; private set; }

        public IBardVisualRemotePath RemotePath { get; private set; }

        public TransferAction Action { get; private set; }

        public Guid TransferGroup { get; set; }

        public GuiProviderContext GuiContext { get; private set; }

        public void Init(ISynchronizationManager manager)
        {
            this.manager = manager;
        }

        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle)
        {
            manager.TryRecover(this, handle);
            return BehaviourAfterRecovery.STOP_PROCCESSING;
        }
    }

    /// <summary>
    /// An upload whose commit met a conflict: the uploaded copy waits at TmpPath and is moved to
    /// NewPath when the commit is finished.
    /// </summary>
    [Serializable]
    public sealed class CommitConflictedTransferTaskRecoveryInfo : UploadTransferTaskRecoveryInfo, ICommitConflictedTransferTaskRecoveryInfo
    {
        public CommitConflictedTransferTaskRecoveryInfo(IBardLocalPath localPath, IBardVisualRemotePath remotePath, Guid transferGroup, GuiProviderContext guiContext, IBardLocalPath tmpPath, IBardLocalPath newPath)
            : base(localPath, remotePath, TransferAction.Upload, transferGroup, guiContext)
        {
            TmpPath = tmpPath;
            NewPath = newPath;
        }

        public IBardLocalPath TmpPath { get; private set; }

        public IBardLocalPath NewPath { get; private set; }

        public void RecoverFinally(ICrashRecoveryInfoHandle handle)
        {
            if (File.Exists(TmpPath.FullPath))
                File.Move(TmpPath.FullPath, NewPath.FullPath, true);
            handle.Remove();
        }
    }
}
