using System;

using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;

namespace JalvoMex
{
    /// <summary>
    /// File revision.
    /// </summary>
    [Serializable]
    public class FileRevision : IFileRevision
    {
        /// <summary>
        /// Both values are nullable and have private setters only; the constructor sets them.
        /// </summary>
        private long? _fileId;
        private int? _revision;

        public FileRevision(long? fileId, int? revision)
        {
            FileId = fileId;
            Revision = revision;
        }

        /// <inheritdoc />
        public long? FileId
        {
            get { return _fileId; }
            private set { _fileId = value; }
        }

        /// <inheritdoc />
        public int? Revision
        {
            get { return _revision; }
            private set { _revision = value; }
        }
    }
}
