using System;

using CymeVelCoreStructure.FunctionalSubsystems.CachedFileSystem;

namespace JalvoMex
{
    /// <summary>
    /// File revision.
    /// </summary>
    [Serializable]
    public class FileRevision : IFileRevision
    {
        /// <summary>
        /// Both values are nullable and have private setters only, so outside serialization they
        /// stay null unless set from within this class.
        /// </summary>
        private long? _fileId;
        private int? _revision;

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
