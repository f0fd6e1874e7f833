/*
 * Wraps four caller-supplied delegates that fetch a file-system handle, compute revision
 * differences, delete a file and compute a file hash for remote paths. Each internal method
 * forwards its arguments to the matching delegate, so all remote behaviour is decided by whoever
 * constructs the stub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;

namespace JalvoMex {
    public class RemoteActionsStub {
        private readonly Func<IBardVisualRemotePath, IFileSystemHandle> fileSystemHandleProvider;
        private readonly Func<IFileRevision[], IFileRevision[]> fileRevisionDifferenceProvider;
        private readonly Action<IBardVisualRemotePath, long> fileDeletionProvider;
        private readonly Func<IBardVisualRemotePath, string> fileHashProvider;

        /// <summary>
        /// No delegate is null-checked; a null delegate only fails when its method is called.
        /// </summary>
        public RemoteActionsStub(Func<IBardVisualRemotePath, IFileSystemHandle> fileSystemHandleProvider, Func<IFileRevision[], IFileRevision[]> fileRevisionDifferenceProvider, Action<IBardVisualRemotePath, long> fileDeletionProvider, Func<IBardVisualRemotePath, string> fileHashProvider) {
            this.fileSystemHandleProvider = fileSystemHandleProvider;
            this.fileRevisionDifferenceProvider = fileRevisionDifferenceProvider;
            this.fileDeletionProvider = fileDeletionProvider;
            this.fileHashProvider = fileHashProvider;
        }

        internal IFileSystemHandle GetFileSystemHandle(IBardVisualRemotePath remotePath) {
            return fileSystemHandleProvider(remotePath);
        }

        /// <summary>
        /// Only the cache's values are passed to the provider, and its keys are ignored. The result
        /// is keyed by FileId.Value. For example, if the cache holds ids 5 and 7 and the provider
        /// returns only id 7, the result has one entry. Duplicate ids in the result make
        /// ToDictionary throw.
        /// </summary>
        internal IDictionary<long, FileRevision> BuildRevisionDictionary(IDictionary<long, IFileRevision> fileId2AwaitedRevisionCache) {
            return fileRevisionDifferenceProvider(fileId2AwaitedRevisionCache.Values.ToArray()).ToDictionary(t => t.FileId.Value, t => new FileRevision(t.FileId, t.Revision));
        }

        internal void DeleteFile(IBardVisualRemotePath remotePath, long fileId) {
            fileDeletionProvider(remotePath, fileId);
        }

        internal string GetFileHash(IBardVisualRemotePath remotePath) {
            return fileHashProvider(remotePath);
        }
    }
}
