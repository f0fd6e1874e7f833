// Stand-in for the client's access to local sources and credentials
// (IBardCoreStructure.FunctionalSubsystems.WorkingCopies, CredentialsStore): connections over the
// local disk whose status check compares a file with its database element.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCommon.Paths.LocalPaths;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;

namespace IBardCoreStructure.FunctionalSubsystems.CredentialsStore
{
    public sealed class Credentials
    {
    }

    public interface ICredentialsStore
    {
        Credentials TryFindCredentials(int id);
    }

    public sealed class CredentialsStore : ICredentialsStore
    {
        private readonly Dictionary<int, Credentials> credentials = new Dictionary<int, Credentials>();

        public void Add(int id, Credentials value)
        {
            credentials[id] = value;
        }

        public Credentials TryFindCredentials(int id)
        {
            Credentials found;
            return credentials.TryGetValue(id, out found) ? found : null;
        }
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    public enum LocalElementStatus
    {
        Synchronized,
        New,
        Modified
    }

    /// <summary>What the local file system says of an element.</summary>
    public interface IFSInfo
    {
    }

    public interface ISourceElement
    {
        IBardLocalPath LocalPath { get; }
    }

    public interface ISourceConnection : IDisposable
    {
        bool IsDirectory(IBardLocalPath path);

        IEnumerable<ISourceElement> GetDirectories(IBardLocalPath path);

        IEnumerable<ISourceElement> GetFiles(IBardLocalPath path);

        LocalElementStatus GetStatus(IBardLocalPath path);
    }

    public interface ISourceAccessManager
    {
        ISourceConnection CreateConnection(IBardLocalPath path);

        ISourceConnection CreateConnection(IBardLocalPath path, Credentials credentials);
    }

    /// <summary>What the client knows of the local volumes; no shadow copies here.</summary>
    public interface IFileSystemInfoCache
    {
        bool IsVssSupported(MountedLocalPath path);
    }

    public sealed class FileSystemInfoCache : IFileSystemInfoCache
    {
        public bool IsVssSupported(MountedLocalPath path)
        {
            return false;
        }
    }

    public sealed class SourceAccessManager : ISourceAccessManager
    {
        private readonly ISynchronizationDatabase database;

        public SourceAccessManager(ISynchronizationDatabase database)
        {
            this.database = database;
        }

        public ISourceConnection CreateConnection(IBardLocalPath path)
        {
            return new SourceConnection(database);
        }

        public ISourceConnection CreateConnection(IBardLocalPath path, Credentials credentials)
        {
            return new SourceConnection(database);
        }
    }

    /// <summary>
    /// A file is Synchronized while its database element is not failed and records the size and
    /// write time it has now; a folder while it has an element.
    /// </summary>
    public sealed class SourceConnection : ISourceConnection
    {
        private readonly ISynchronizationDatabase database;

        public SourceConnection(ISynchronizationDatabase database)
        {
            this.database = database;
        }

        public bool IsDirectory(IBardLocalPath path)
        {
            return Directory.Exists(path.FullPath);
        }

        public IEnumerable<ISourceElement> GetDirectories(IBardLocalPath path)
        {
            return Directory.GetDirectories(path.FullPath).OrderBy(p => p, StringComparer.Ordinal).Select(p => (ISourceElement)new SourceElement(IBardLocalPath.Wrap(p))).ToList();
        }

        public IEnumerable<ISourceElement> GetFiles(IBardLocalPath path)
        {
            return Directory.GetFiles(path.FullPath).OrderBy(p => p, StringComparer.Ordinal).Select(p => (ISourceElement)new SourceElement(IBardLocalPath.Wrap(p))).ToList();
        }

        public LocalElementStatus GetStatus(IBardLocalPath path)
        {
            ISynchronizedElement found;
            if (!database.TryGetElementData(path, out found))
                return LocalElementStatus.New;
            SynchronizedElement element = (SynchronizedElement)found;
            if (element.Failed)
                return LocalElementStatus.Modified;
            if (element is ISynchronizedFolder)
                return LocalElementStatus.Synchronized;
            FileInfo info = new FileInfo(path.FullPath);
            return info.Exists && info.Length == element.Length && info.LastWriteTimeUtc == element.LastWriteTimeUtc
                ? LocalElementStatus.Synchronized
                : LocalElementStatus.Modified;
        }

        public void Dispose()
        {
        }

        private sealed class SourceElement : ISourceElement
        {
            public SourceElement(IBardLocalPath localPath)
            {
                LocalPath = localPath;
            }

            public IBardLocalPath LocalPath { get; private set; }
        }
    }
}
