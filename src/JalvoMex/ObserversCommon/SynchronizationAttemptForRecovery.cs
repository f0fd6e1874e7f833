using System;

using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

namespace JalvoMex.ObserversCommon
{
    /// <summary>
    /// A information class, holding a transfer group identifier and a local file path.
    /// </summary>
    [Serializable]
    internal sealed class SynchronizationAttemptForRecovery : ISynchronizationAttemptRequestForRecovery
    {
        #region Fields

        /// <summary>
        /// The transfer group.
        /// </summary>
        private readonly Guid _transferGroupGuid;

        /// <summary>
        /// The local path.
        /// </summary>
        private readonly IBardLocalPath _localPath;
        #endregion Fields

        #region Constructors (1)

        /// <summary>Creates a synchronization attempt request.</summary>
        /// <param name="transferGroupGuid">The transfer group identifier.</param>
        /// <param name="localPath">The local path.</param>
        public SynchronizationAttemptForRecovery(Guid transferGroupGuid, IBardLocalPath localPath)
        {
            // The path is required, but an empty Guid is accepted for the transfer group.
            if (localPath == null)
            {
                throw new ArgumentNullException(Lang.parametersCannotBeNull);
            }

            _transferGroupGuid = transferGroupGuid;
            // This record has no Equals override. A HashSet of these requests compares them by
            // reference, so two requests with the same path and group are both kept.
            _localPath = localPath;
        }
        #endregion Constructors

        #region Properties (2)

        /// <summary>Returns the local path.</summary>
        /// <value>The local path.</value>
        public IBardLocalPath LocalPath
        {
            get { return _localPath; }
        }

        /// <summary>Returns the transfer group identifier.</summary>
        /// <value>The transfer group identifier.</value>
        public Guid TransferGroupGuid
        {
            get { return _transferGroupGuid; }
        }
        #endregion Properties
    }
}
