// Stand-in for the client's local database (IBardCoreStructure.FunctionalSubsystems.LocalDBManagement):
// an in-memory database of roots, synchronized elements, failed elements, change-journal
// positions, deferred synchronizations and filters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IBardCommon.Paths;
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements
{
    /// <summary>The database's elements below one archive folder, as read at one moment.</summary>
    public interface IElementsCache
    {
        bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element);

        bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element);

        IEnumerable<ISynchronizedElement> TryGetChildElements(IBardVisualRemotePath remotePath);
    }

    public interface IFileFilter
    {
    }

    public interface IRemoteElement
    {
        string Name { get; }

        IBardVisualRemotePath RemotePath { get; }
    }
}

namespace IBardCoreStructure.DataElements
{
    /// <summary>How far the change journal of a root's volume has been read.</summary>
    public sealed class USNJournalTrackingData
    {
        public USNJournalTrackingData(IBardVisualRemotePath synchronizationRoot, ulong journalId, long nextUsnRecord)
        {
            SynchronizationRoot = synchronizationRoot;
            JournalID = journalId;
            NextUSNRecord = nextUsnRecord;
        }

        public IBardVisualRemotePath SynchronizationRoot { get; private set; }

        public ulong JournalID { get; set; }

        public long NextUSNRecord { get; set; }
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public sealed class ElementNotFoundException : Exception
    {
        public ElementNotFoundException(string path) : base(path)
        {
        }
    }

    public interface ISynchronizationRoot
    {
        IBardLocalPath LocalPath { get; }

        IBardVisualRemotePath TargetRemotePath { get; }

        bool TwoWaySync { get; }

        int? CredentialsId { get; }

        long? DatabaseID { get; }

        bool ForceHashsum { get; }

        long FilterID { get; }
    }

    public interface ISynchronizedElement
    {
        IBardLocalPath LocalPath { get; }

        int? Revision { get; }
    }

    public interface ISynchronizedFile : ISynchronizedElement
    {
        string Name { get; }
    }

    public interface ISynchronizedFolder : ISynchronizedElement
    {
        string Name { get; }

        long? DatabaseId { get; }
    }

    public interface IDatabaseLock : IDisposable
    {
    }

    public sealed class DeferredSynchronizationData
    {
        public DeferredSynchronizationData(IBardVisualRemotePath remotePath)
        {
            RemotePath = remotePath;
        }

        public IBardVisualRemotePath RemotePath { get; private set; }
    }

    public interface ISynchronizationDatabase
    {
        ISynchronizationRoot FindParentRootNode(IBardLocalPath path);

        ICollection<ISynchronizationRoot> GetRootElements();

        IFileFilter GetDefaultFilter();

        IElementsCache GetAllElementBelowCached(IBardVisualRemotePath remotePath, bool bypassCache);

        ICollection<ISynchronizedElement> GetAllElementBelow(IBardVisualRemotePath remotePath);

        ICollection<ISynchronizedElement> GetAllFailedElements();

        ICollection<ISynchronizedFile> GetAllFilesData(IBardLocalPath folder);

        ICollection<ISynchronizedFolder> GetAllFoldersData(IBardLocalPath folder);

        bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element);

        bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element);

        /// <summary>Records a file or folder as synchronized with the archive.</summary>
        void SaveElement(IBardLocalPath localPath, IBardVisualRemotePath remotePath, bool isFolder, long? databaseId, int? revision);

        /// <summary>Marks a path as failed (an element is made for it where none exists).</summary>
        void MarkFailed(IBardLocalPath localPath, IBardVisualRemotePath remotePath, bool isFolder);

        /// <summary>Removes the element of the path and every element below it.</summary>
        void DeleteElements(IBardLocalPath localPath);

        /// <summary>Stores a new revision for the folder with that id.</summary>
        void SetFolderRevision(long databaseId, int revision);

        ICollection<DeferredSynchronizationData> GetAllDeferredSynchronizations();

        void DeleteDeferredSynchronization(DeferredSynchronizationData data, IDatabaseLock databaseLock);

        IDatabaseLock GetDatabaseWriteLock(bool wait);

        ICollection<USNJournalTrackingData> GetAllUSNTrackingData();

        void AddUSNTrackingData(USNJournalTrackingData data, IDatabaseLock databaseLock);

        void UpdateUSNTrackingData(USNJournalTrackingData data, IDatabaseLock databaseLock);
    }

    public interface IProfilesDatabase
    {
        IFileFilter GetFilter(ISynchronizationRoot root);
    }

    public sealed class SynchronizationRoot : ISynchronizationRoot
    {
        public IBardLocalPath LocalPath { get; set; }

        public IBardVisualRemotePath TargetRemotePath { get; set; }

        public bool TwoWaySync { get; set; }

        public int? CredentialsId { get; set; }

        public long? DatabaseID { get; set; }

        public bool ForceHashsum { get; set; }

        public long FilterID { get; set; }
    }

    /// <summary>
    /// A synchronized file or folder: its paths, archive revision, folder id, failed flag, and the
    /// size and write time the local file had when it was last synchronized.
    /// </summary>
    public class SynchronizedElement : ISynchronizedElement, IRemoteElement
    {
        public IBardLocalPath LocalPath { get; set; }

        public IBardVisualRemotePath RemotePath { get; set; }

        public string Name { get { return LocalPath.GetFileName(); } }

        public int? Revision { get; set; }

        public long? DatabaseId { get; set; }

        public bool Failed { get; set; }

        public long Length { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }
    }

    public sealed class SynchronizedFile : SynchronizedElement, ISynchronizedFile
    {
    }

    public sealed class SynchronizedFolder : SynchronizedElement, ISynchronizedFolder
    {
    }

    public sealed class FileFilter : IFileFilter
    {
        public FileFilter(long id)
        {
            Id = id;
        }

        public long Id { get; private set; }
    }

    /// <summary>The in-memory database.</summary>
    public sealed class SynchronizationDatabase : ISynchronizationDatabase, IProfilesDatabase
    {
        private readonly object syncRoot = new object();
        private readonly List<SynchronizationRoot> roots = new List<SynchronizationRoot>();
        private readonly Dictionary<IBardLocalPath, SynchronizedElement> elements = new Dictionary<IBardLocalPath, SynchronizedElement>();
        private readonly List<DeferredSynchronizationData> deferred = new List<DeferredSynchronizationData>();
        private readonly List<USNJournalTrackingData> tracking = new List<USNJournalTrackingData>();
        private readonly FileFilter defaultFilter = new FileFilter(0);
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        public SynchronizationRoot AddRoot(IBardLocalPath localPath, IBardVisualRemotePath remotePath, bool twoWay, long? databaseId)
        {
            SynchronizationRoot root = new SynchronizationRoot { LocalPath = localPath, TargetRemotePath = remotePath, TwoWaySync = twoWay, DatabaseID = databaseId };
            lock (syncRoot)
                roots.Add(root);
            return root;
        }

        public void AddDeferredSynchronization(DeferredSynchronizationData data)
        {
            lock (syncRoot)
                deferred.Add(data);
        }

        public ISynchronizationRoot FindParentRootNode(IBardLocalPath path)
        {
            lock (syncRoot)
                return roots.Where(r => r.LocalPath == path || r.LocalPath.IsAncestorOf(path)).OrderByDescending(r => r.LocalPath.FullPath.Length).FirstOrDefault();
        }

        public ICollection<ISynchronizationRoot> GetRootElements()
        {
            lock (syncRoot)
                return roots.Cast<ISynchronizationRoot>().ToList();
        }

        public IFileFilter GetDefaultFilter()
        {
            return defaultFilter;
        }

        /// <summary>The profile's filter of the root's filter id.</summary>
        public IFileFilter GetFilter(ISynchronizationRoot root)
        {
            return new FileFilter(root.FilterID);
        }

        public IElementsCache GetAllElementBelowCached(IBardVisualRemotePath remotePath, bool bypassCache)
        {
            return new ElementsCache(GetAllElementBelow(remotePath).Cast<SynchronizedElement>().ToList());
        }

        public ICollection<ISynchronizedElement> GetAllElementBelow(IBardVisualRemotePath remotePath)
        {
            string prefix = remotePath.FullPath.TrimEnd('/') + "/";
            lock (syncRoot)
                return elements.Values.Where(e => e.RemotePath.Equals(remotePath) || e.RemotePath.FullPath.StartsWith(prefix, StringComparison.Ordinal)).Cast<ISynchronizedElement>().ToList();
        }

        public ICollection<ISynchronizedElement> GetAllFailedElements()
        {
            lock (syncRoot)
                return elements.Values.Where(e => e.Failed).Cast<ISynchronizedElement>().ToList();
        }

        public ICollection<ISynchronizedFile> GetAllFilesData(IBardLocalPath folder)
        {
            lock (syncRoot)
                return elements.Values.OfType<SynchronizedFile>().Where(e => folder == e.LocalPath.GetParent()).Cast<ISynchronizedFile>().ToList();
        }

        public ICollection<ISynchronizedFolder> GetAllFoldersData(IBardLocalPath folder)
        {
            lock (syncRoot)
                return elements.Values.OfType<SynchronizedFolder>().Where(e => folder == e.LocalPath.GetParent()).Cast<ISynchronizedFolder>().ToList();
        }

        public bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element)
        {
            lock (syncRoot)
                element = elements.Values.FirstOrDefault(e => e.RemotePath.Equals(remotePath));
            return element != null;
        }

        public bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element)
        {
            SynchronizedElement found;
            lock (syncRoot)
                elements.TryGetValue(localPath, out found);
            element = found;
            return found != null;
        }

        public void SaveElement(IBardLocalPath localPath, IBardVisualRemotePath remotePath, bool isFolder, long? databaseId, int? revision)
        {
            SynchronizedElement element = isFolder ? (SynchronizedElement)new SynchronizedFolder() : new SynchronizedFile();
            element.LocalPath = localPath;
            element.RemotePath = remotePath;
            element.DatabaseId = databaseId;
            element.Revision = revision;
            if (!isFolder)
            {
                FileInfo info = new FileInfo(localPath.FullPath);
                element.Length = info.Length;
                element.LastWriteTimeUtc = info.LastWriteTimeUtc;
            }
            lock (syncRoot)
                elements[localPath] = element;
        }

        public void MarkFailed(IBardLocalPath localPath, IBardVisualRemotePath remotePath, bool isFolder)
        {
            lock (syncRoot)
            {
                SynchronizedElement element;
                if (!elements.TryGetValue(localPath, out element))
                {
                    element = isFolder ? (SynchronizedElement)new SynchronizedFolder() : new SynchronizedFile();
                    element.LocalPath = localPath;
                    element.RemotePath = remotePath;
                    elements.Add(localPath, element);
                }
                element.Failed = true;
            }
        }

        public void DeleteElements(IBardLocalPath localPath)
        {
            lock (syncRoot)
            {
                foreach (IBardLocalPath path in elements.Keys.Where(p => p == localPath || localPath.IsAncestorOf(p)).ToList())
                    elements.Remove(path);
            }
        }

        public void SetFolderRevision(long databaseId, int revision)
        {
            lock (syncRoot)
            {
                foreach (SynchronizedFolder folder in elements.Values.OfType<SynchronizedFolder>().Where(f => f.DatabaseId == databaseId))
                    folder.Revision = revision;
            }
        }

        public ICollection<DeferredSynchronizationData> GetAllDeferredSynchronizations()
        {
            lock (syncRoot)
                return deferred.ToList();
        }

        public void DeleteDeferredSynchronization(DeferredSynchronizationData data, IDatabaseLock databaseLock)
        {
            lock (syncRoot)
                deferred.Remove(data);
        }

        public IDatabaseLock GetDatabaseWriteLock(bool wait)
        {
            if (!writeLock.Wait(wait ? Timeout.Infinite : 0))
                return null;
            return new WriteLock(writeLock);
        }

        public ICollection<USNJournalTrackingData> GetAllUSNTrackingData()
        {
            lock (syncRoot)
                return tracking.ToList();
        }

        public void AddUSNTrackingData(USNJournalTrackingData data, IDatabaseLock databaseLock)
        {
            lock (syncRoot)
                tracking.Add(data);
        }

        public void UpdateUSNTrackingData(USNJournalTrackingData data, IDatabaseLock databaseLock)
        {
            lock (syncRoot)
            {
                tracking.RemoveAll(t => t.SynchronizationRoot.Equals(data.SynchronizationRoot));
                tracking.Add(data);
            }
        }

        private sealed class WriteLock : IDatabaseLock
        {
            private SemaphoreSlim semaphore;

            public WriteLock(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                if (semaphore != null)
                    semaphore.Release();
                semaphore = null;
            }
        }

        private sealed class ElementsCache : IElementsCache
        {
            private readonly List<SynchronizedElement> snapshot;

            public ElementsCache(List<SynchronizedElement> snapshot)
            {
                this.snapshot = snapshot;
            }

            public bool TryGetElementData(IBardVisualRemotePath remotePath, out ISynchronizedElement element)
            {
                element = snapshot.FirstOrDefault(e => e.RemotePath.Equals(remotePath));
                return element != null;
            }

            public bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element)
            {
                element = snapshot.FirstOrDefault(e => e.LocalPath == localPath);
                return element != null;
            }

            public IEnumerable<ISynchronizedElement> TryGetChildElements(IBardVisualRemotePath remotePath)
            {
                string prefix = remotePath.FullPath.TrimEnd('/') + "/";
                return snapshot.Where(e => e.RemotePath.FullPath.StartsWith(prefix, StringComparison.Ordinal) && e.RemotePath.FullPath.IndexOf('/', prefix.Length) < 0).Cast<ISynchronizedElement>().ToList();
            }
        }
    }
}
