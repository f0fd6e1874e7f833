using System;
using System.Collections.Generic;

using JalvoMex.ObserversCommon;

using IBardCommon.Paths;

using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

using Utils;

namespace JalvoMex.CrashRecovery
{
    /// <summary>
    /// Two way update crash recovery information.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.BACKGROUND_SYNCHRONIZATION)]
    internal sealed class TwoWayUpdateChangesTreeCrashRecoveryInfo : AbstractSynchronizationProcessRecoveryInfo, IRevisionRecoveryInfo
    {
        /// <summary>
        /// Unlike the one-way record, no argument here is checked for null, so the getters can
        /// return null.
        /// </summary>
        private readonly IQuickFSTree _fsTree;
        private readonly DateTime _synchronizationTime;
        private readonly IBardLocalPath _localPath;
        private readonly Guid _transferGroupGuid;
        private readonly IDictionary<long, FileRevision> _revisions;

        /// <summary>
        /// The comparer is cached per type on first use. Equality is by root path only, so the
        /// transfer group, time and revisions are ignored.
        /// </summary>
        private static Utils.EqualityHelper<TwoWayUpdateChangesTreeCrashRecoveryInfo>.EqualityHelperComparer<TwoWayUpdateChangesTreeCrashRecoveryInfo> _EqualsObj;

        /// <summary>
        /// Creates two-way update crash recovery information.
        /// </summary>
        /// <param name="fsTree">The file system information about the file where synchronization is running.</param>
        /// <param name="localPath">The path to be synchronized.</param>
        /// <param name="transferGroupGuid">The transfer group id. <see cref="AbstractSynchronizationProcessRecoveryInfo" /></param>
        /// <param name="synchronizationTime">The time when synchronization was performed.</param>
        /// <param name="revisions">The <see cref="FileRevision" /> objects.</param>
        /// <param name="guiProviderContext">The context used to obtain GUI Providers</param>
        public TwoWayUpdateChangesTreeCrashRecoveryInfo(
            IQuickFSTree fsTree, IBardLocalPath localPath, Guid transferGroupGuid, DateTime synchronizationTime, IDictionary<long, FileRevision> revisions, GuiProviderContext guiProviderContext)
            : base(guiProviderContext)
        {
            _fsTree = fsTree;
            _localPath = localPath;
            _transferGroupGuid = transferGroupGuid;
            _synchronizationTime = synchronizationTime;
            // The revisions dictionary is stored by reference, keyed by a long file identifier.
            // Later changes made by the caller show through GetRevisions.
            _revisions = revisions;
        }

        /// <summary>
        /// Returns the file system information for the file where synchronization is running.
        /// </summary>
        /// <returns>The file system is returned.</returns>
        public IQuickFSTree GetRecoveryTree()
        {
            return _fsTree;
        }

        /// <summary>
        /// Returns the synchronization time.
        /// </summary>
        /// <returns>The synchronization time.</returns>
        public DateTime GetRecoveryTime()
        {
            return _synchronizationTime;
        }

        /// <summary>
        /// Returns the local file system path that needs to be synchronized.
        /// </summary>
        /// <returns>The local file system path.</returns>
        public IBardLocalPath GetRootPath()
        {
            return _localPath;
        }

        /// <summary>
        /// Returns the transfer group id for the synchronization process.
        /// </summary>
        /// <returns>The transfer group id.</returns>
        public Guid GetTransferGroupGuid()
        {
            return _transferGroupGuid;
        }

        /// <summary>
        /// Returns the file revisions for two-way update.
        /// </summary>
        /// <returns>A dictionary of <see cref="FileRevision" /> object.</returns>
        public IDictionary<long, FileRevision> GetRevisions()
        {
            return _revisions;
        }

        /// <inheritdoc />
        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle)
        {
            Manager.TryRecover(this, handle);
            // Recovery is left to the manager. Processing always stops after this record.
            return BehaviourAfterRecovery.STOP_PROCCESSING;
        }

        /// <inheritdoc />
        public override bool Equals(Object obj)
        {
            return Utils.EqualityHelper<TwoWayUpdateChangesTreeCrashRecoveryInfo>.Equals(
                this, obj, _EqualsObj ?? (_EqualsObj = delegate(TwoWayUpdateChangesTreeCrashRecoveryInfo self, TwoWayUpdateChangesTreeCrashRecoveryInfo other)
                {
                    // Two records for the same root path compare as equal even when their
                    // revisions differ.
                    return self.GetRootPath() == other.GetRootPath();
                }));
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash is taken from _localPath, which is the same path that Equals compares, so
            // equal records share a hash. The helper is typed with the other record class, but
            // only the path is passed in.
            return Utils.EqualityHelper<SynchronizationProcessRecoveryInfo>.GetHashCode(_localPath);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The format receives the group first and the path second, the same order as the
            // process record's description.
            return String.Format(Lang.twoWayUpdateDesc, _transferGroupGuid, _localPath);
        }
    }
}
