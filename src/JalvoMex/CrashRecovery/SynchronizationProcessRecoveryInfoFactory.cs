using System;
using System.Collections.Generic;

using JalvoMex.ObserversCommon;

using IBardCommon.Paths;

using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace JalvoMex.CrashRecovery
{
    /// <summary>
    /// Creates recovery information for background synchronization.
    /// </summary>
    /// <seealso cref="SynchronizationProcessRecoveryInfo" />
    /// <seealso cref="ChangesTreeRecoveryInfo" />
    public class SynchronizationProcessRecoveryInfoFactory : ICrashRecoveryFactory
    {
        /// <summary>
        /// The manager stays null until the SynchronizationManager setter is called. Initialize
        /// passes it on as is, so it has to be set before recovery records are initialized.
        /// </summary>
        private ISynchronizationManager _synchManager;

        /// <summary>
        /// Gets the synchronization manager.
        /// </summary>
        private ISynchronizationManager SYNCH_MANAGER
        {
            get { return _synchManager; }
        }

        /// <inheritdoc />
        public ISynchronizationManager SynchronizationManager
        {
            set { _synchManager = value; }
        }

        /// <summary>
        /// Creates a recovery info instance.
        /// </summary>
        /// <returns>
        /// The recovery info for background synchronization process.
        /// </returns>
        /// <param name='localPath'>
        /// Local path to synchronize.
        /// </param>
        /// <param name='transferGroupGuid'>
        /// Transfer group identifier.
        /// </param>
        /// <param name="guiProgProvider">The Gui Provider used with this recovery info.</param>
        internal IPathRecoveryInfo CreateProcessRecoveryInfo(IBardLocalPath localPath, Guid transferGroupGuid, GuiProviderContext guiProgProvider)
        {
            return new SynchronizationProcessRecoveryInfo(localPath, transferGroupGuid, guiProgProvider);
        }

        /// <summary>
        /// Creates a recovery info instance for a one way update cycle.
        /// </summary>
        /// <returns>
        /// The recovery info for background synchronization process.
        /// </returns>
        /// <param name="localPath">
        /// Local path to synchronize.
        /// </param>
        /// <param name="transferGroupGuid">
        /// Transfer group identifier.
        /// </param>
        /// <param name="quickFSTree">
        /// The current file system information of the \a localPath.
        /// </param>
        /// <param name="synchronizationTime">
        /// The time when the synchronization was performed.
        /// </param>
        /// <param name="info">The Gui Provider used with this recovery info.</param>
        internal ISynchronizationSnapshot CreateChangesTreeRecoveryInfo(
            IBardLocalPath localPath, Guid transferGroupGuid, IQuickFSTree quickFSTree, DateTime synchronizationTime, GuiProviderContext info)
        {
            // The constructor here throws ArgumentNullException when localPath is null, so a null
            // path fails before any record is built.
            var request = new SynchronizationAttemptForRecovery(transferGroupGuid, localPath);
            // A single-element HashSet is built. Duplicates among requests depend on the request's
            // own equality, which is reference equality here.
            var s = new HashSet<ISynchronizationAttemptRequestForRecovery> { request };
            return new ChangesTreeRecoveryInfo(quickFSTree, s, synchronizationTime, info);
        }

        /// <summary>
        /// Creates a recovery info instance for 2-way update cycle.
        /// </summary>
        /// <returns>
        /// The recovery info for background synchronization process.
        /// </returns>
        /// <param name="localPath">
        /// Local path to synchronize.
        /// </param>
        /// <param name="transferGroupGuid">
        /// Transfer group identifier.
        /// </param>
        /// <param name="quickFSTree">
        /// The current file system information of the \a localPath.
        /// </param>
        /// <param name="synchronizationTime">
        /// The time when the synchronization was performed.
        /// </param>
        /// <param name='fileRevisions'>
        /// File revisions obtained after the synchronization.
        /// </param>
        /// <param name="info">The Gui Provider used with this recovery info.</param>
        internal IRevisionRecoveryInfo CreateTwoWayUpdateRecoveryInfo(
            IBardLocalPath localPath, Guid transferGroupGuid, IQuickFSTree quickFSTree, DateTime synchronizationTime,
            IDictionary<long, FileRevision> fileRevisions, GuiProviderContext info)
        {
            return new TwoWayUpdateChangesTreeCrashRecoveryInfo(quickFSTree, localPath, transferGroupGuid, synchronizationTime, fileRevisions, info);
        }

        /// <inheritdoc />
        public bool CanHandleType(Type t)
        {
            // The check accepts any type that implements ISynchronizationProcessRecoveryInfo, so
            // all three record types pass, along with any other type that implements it.
            return typeof(ISynchronizationProcessRecoveryInfo).IsAssignableFrom(t);
        }

        /// <inheritdoc />
        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            // Initialize must only receive records that CanHandleType accepted. Any other record
            // ends in the generic exception below instead of being skipped.
            var synchCRI = crashRecoveryInfo as ISynchronizationProcessRecoveryInfo;

            if (synchCRI != null)
            {
                // This hands the factory's manager to the record, so records rebuilt after a crash
                // can reach it in Recover.
                synchCRI.Init(SYNCH_MANAGER);
            }
            else
            {
                throw new Exception(Lang.cannotHandleCrashRecovery);
            }
        }
    }
}
