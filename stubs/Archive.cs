// Stand-in for the archive server and the client's cached view of it
// (IBardCoreStructure.FunctionalSubsystems.CachedFileSystem): the archive is a folder on disk,
// with an id per folder and a revision per file and folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;

namespace IBardCoreStructure.FunctionalSubsystems
{
    public enum RefreshPriority
    {
        Normal,
        LocalOrRemote
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.Exceptions
{
    public sealed class FileSystemElementNotFoundException : Exception
    {
        public FileSystemElementNotFoundException(string path) : base(path)
        {
        }
    }
}

namespace IBardCoreStructure.RemoteCommunication.Exceptions
{
    public sealed class RemoteException : Exception
    {
        public RemoteException(string message) : base(message)
        {
        }
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface IFileRevision
    {
        long? FileId { get; }

        int? Revision { get; }
    }

    public interface IFileSystemElement
    {
        string Name { get; }

        int? Revision { get; }
    }

    public interface IFile : IFileSystemElement
    {
        bool IsDamaged { get; }
    }

    public interface IDirectory : IFileSystemElement
    {
        IEnumerable<IFile> Files { get; }

        IEnumerable<IDirectory> Subdirectories { get; }
    }

    public interface IFileSystemHandle : IDisposable
    {
        IFileSystemElement GetElement();

        IDirectory GetContents(RefreshPriority priority);
    }

    /// <summary>
    /// The archive: paths like "/docs/a.txt" under a folder on disk. A write raises the revision
    /// of the file and of its folder; creating or deleting an element raises its folder's.
    /// </summary>
    public sealed class ArchiveServer
    {
        private readonly string storage;
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, int> revisions = new Dictionary<string, int>();
        private readonly Dictionary<string, long> folderIds = new Dictionary<string, long>();
        private long nextFolderId = 1;

        public ArchiveServer(string storageFolder)
        {
            storage = Path.GetFullPath(storageFolder);
            Directory.CreateDirectory(storage);
        }

        public string GetStoragePath(IBardVisualRemotePath remotePath)
        {
            return Path.Combine(new[] { storage }.Concat(remotePath.Split()).ToArray());
        }

        public int GetRevision(IBardVisualRemotePath remotePath)
        {
            lock (syncRoot)
            {
                int revision;
                return revisions.TryGetValue(remotePath.FullPath, out revision) ? revision : 1;
            }
        }

        public long GetFolderId(IBardVisualRemotePath remotePath)
        {
            lock (syncRoot)
            {
                long id;
                if (!folderIds.TryGetValue(remotePath.FullPath, out id))
                    folderIds.Add(remotePath.FullPath, id = nextFolderId++);
                return id;
            }
        }

        /// <summary>Writes a file as any client of the server would; returns its new revision.</summary>
        public int PutFile(IBardVisualRemotePath remotePath, byte[] content)
        {
            lock (syncRoot)
            {
                string target = GetStoragePath(remotePath);
                bool isNew = !File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, content);
                if (isNew)
                    revisions.Remove(remotePath.FullPath);
                else
                    Bump(remotePath);
                BumpParent(remotePath);
                return GetRevision(remotePath);
            }
        }

        public void CreateFolder(IBardVisualRemotePath remotePath)
        {
            lock (syncRoot)
            {
                string target = GetStoragePath(remotePath);
                if (Directory.Exists(target))
                    return;
                Directory.CreateDirectory(target);
                BumpParent(remotePath);
            }
        }

        public byte[] ReadFile(IBardVisualRemotePath remotePath)
        {
            string source = GetStoragePath(remotePath);
            if (!File.Exists(source))
                throw new FileSystemElementNotFoundException(remotePath.FullPath);
            return File.ReadAllBytes(source);
        }

        /// <summary>Deletes a file or folder; the id is the caller's element id and is not checked.</summary>
        public void Delete(IBardVisualRemotePath remotePath, long id)
        {
            lock (syncRoot)
            {
                string target = GetStoragePath(remotePath);
                if (File.Exists(target))
                    File.Delete(target);
                else if (Directory.Exists(target))
                    Directory.Delete(target, true);
                else
                    throw new FileSystemElementNotFoundException(remotePath.FullPath);
                revisions.Remove(remotePath.FullPath);
                BumpParent(remotePath);
            }
        }

        public string GetHash(IBardVisualRemotePath remotePath)
        {
            return Convert.ToHexString(SHA256.HashData(ReadFile(remotePath)));
        }

        public IFileSystemHandle GetFileSystemHandle(IBardVisualRemotePath remotePath)
        {
            return new Handle(this, remotePath);
        }

        /// <summary>
        /// For each awaited folder revision: the current one where it changed, null where the
        /// folder is gone; unchanged folders are left out.
        /// </summary>
        public IFileRevision[] GetRevisionDifferences(IFileRevision[] awaited)
        {
            List<IFileRevision> changed = new List<IFileRevision>();
            lock (syncRoot)
            {
                foreach (IFileRevision revision in awaited)
                {
                    string path = folderIds.Where(p => p.Value == revision.FileId).Select(p => p.Key).FirstOrDefault();
                    if (path == null || !Directory.Exists(GetStoragePath(IBardVisualRemotePath.Wrap(path))))
                        changed.Add(new FolderRevision(revision.FileId, null));
                    else if (GetRevision(IBardVisualRemotePath.Wrap(path)) != revision.Revision)
                        changed.Add(new FolderRevision(revision.FileId, GetRevision(IBardVisualRemotePath.Wrap(path))));
                }
            }
            return changed.ToArray();
        }

        private void Bump(IBardVisualRemotePath remotePath)
        {
            revisions[remotePath.FullPath] = GetRevision(remotePath) + 1;
        }

        private void BumpParent(IBardVisualRemotePath remotePath)
        {
            string parent = remotePath.FullPath.Substring(0, remotePath.FullPath.LastIndexOf('/'));
            Bump(IBardVisualRemotePath.Wrap(parent));
        }

        private sealed class FolderRevision : IFileRevision
        {
            public FolderRevision(long? fileId, int? revision)
            {
                FileId = fileId;
                Revision = revision;
            }

            public long? FileId { get; private set; }

            public int? Revision { get; private set; }
        }

        private class FileElement : IFile
        {
            protected readonly ArchiveServer server;
            protected readonly IBardVisualRemotePath path;

            public FileElement(ArchiveServer server, IBardVisualRemotePath path)
            {
                this.server = server;
                this.path = path;
            }

            public string Name { get { return path.GetFileName(); } }

            public int? Revision { get { return server.GetRevision(path); } }

            public bool IsDamaged { get { return false; } }
        }

        private sealed class DirectoryElement : FileElement, IDirectory
        {
            public DirectoryElement(ArchiveServer server, IBardVisualRemotePath path) : base(server, path)
            {
            }

            public IEnumerable<IFile> Files
            {
                get { return Directory.GetFiles(server.GetStoragePath(path)).OrderBy(f => f, StringComparer.Ordinal).Select(f => (IFile)new FileElement(server, path.Combine(Path.GetFileName(f)))).ToList(); }
            }

            public IEnumerable<IDirectory> Subdirectories
            {
                get { return Directory.GetDirectories(server.GetStoragePath(path)).OrderBy(f => f, StringComparer.Ordinal).Select(f => (IDirectory)new DirectoryElement(server, path.Combine(Path.GetFileName(f)))).ToList(); }
            }
        }

        private sealed class Handle : IFileSystemHandle
        {
            private readonly ArchiveServer server;
            private readonly IBardVisualRemotePath path;

            public Handle(ArchiveServer server, IBardVisualRemotePath path)
            {
                this.server = server;
                this.path = path;
            }

            public IFileSystemElement GetElement()
            {
                string target = server.GetStoragePath(path);
                if (Directory.Exists(target))
                    return new DirectoryElement(server, path);
                if (File.Exists(target))
                    return new FileElement(server, path);
                throw new FileSystemElementNotFoundException(path.FullPath);
            }

            public IDirectory GetContents(RefreshPriority priority)
            {
                IDirectory directory = GetElement() as IDirectory;
                if (directory == null)
                    throw new FileSystemElementNotFoundException(path.FullPath);
                return directory;
            }

            public void Dispose()
            {
            }
        }
    }
}
