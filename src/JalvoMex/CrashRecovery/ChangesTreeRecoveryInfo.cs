using System;
using System.Collections.Generic;

using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace JalvoMex.CrashRecovery
{
    /// <summary>
    /// Recovery information for oneway update.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.BACKGROUND_SYNCHRONIZATION)]
    internal sealed class ChangesTreeRecoveryInfo : AbstractSynchronizationProcessRecoveryInfo, ISynchronizationSnapshot
    {
        /// <summary>
        /// File system information about the file where synchronization is running.
        /// </summary>
        private readonly IQuickFSTree _fsTree;
        /// <summary>
        /// The requests for crash recovery on remote file systems.
        /// </summary>
        private readonly ICollection<ISynchronizationAttemptRequestForRecovery> _requests;
        /// <summary>
        /// The time when synchronization was performed.
        /// </summary>
        private readonly DateTime _synchronizationTime;

        /// <summary>
        /// Creates recovery info for a oneway update.
        /// </summary>
        /// <param name="fsTree">The file system information about the file where synchronization is running.</param>
        /// <param name="requests">The requests for crash recovery on remote file systems.</param>
        /// <param name="synchronizationTime">The time when synchronization was performed.</param>
        /// <param name="guiProviderContext">The context used to obtain GUI Providers</param>
        public ChangesTreeRecoveryInfo(
            IQuickFSTree fsTree, ICollection<ISynchronizationAttemptRequestForRecovery> requests, DateTime synchronizationTime, GuiProviderContext guiProviderContext)
            : base(guiProviderContext)
        {
            // A null tree or request set is rejected here, so the getters below never return null.
            // The synchronization time is a value type and is not checked.
            if (fsTree == null)
            {
                throw new ArgumentNullException(Lang.localNameCannotBeNull);
            }

            // An empty request collection is accepted. Only null is refused.
            if (requests == null)
            {
                throw new ArgumentNullException(Lang.parametersCannotBeNull);
            }

            _fsTree = fsTree;
            // The collection is stored by reference, so a caller that later changes it also
            // changes what this record holds and what gets serialized.
            _requests = requests;
            _synchronizationTime = synchronizationTime;
        }

        /// <summary>
        /// Returns the file system information about the file where synchronization is running.
        /// </summary>
        /// <returns>The file system information about the file where synchronization is running.</returns>
        public IQuickFSTree GetFileTree()
        {
            return _fsTree;
        }

        /// <summary>
        /// Returns the requests for crash recovery on remote file systems.
        /// </summary>
        /// <returns>The requests for crash recovery on remote file systems.</returns>
        public ICollection<ISynchronizationAttemptRequestForRecovery> GetAttemptRequests()
        {
            return _requests;
        }

        /// <summary>
        /// Returns the time when the synchronization was performed.
        /// </summary>
        /// <returns>The time when the synchronization was performed.</returns>
        public DateTime GetTimestamp()
        {
            return _synchronizationTime;
        }

        /// <inheritdoc />
        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle)
        {
            // The manager resumes the run. STOP_PROCCESSING is returned whatever TryRecover does,
            // so no further handling of this record follows it.
            Manager.TryRecover(this, handle);
            return BehaviourAfterRecovery.STOP_PROCCESSING;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The description does not include the path or the group, so two one-way records print
            // the same text.
            return Lang.oneWayUpdateDesc;
        }
    }
}
