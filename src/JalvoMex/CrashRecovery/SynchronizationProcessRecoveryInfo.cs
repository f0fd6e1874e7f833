/*
 * Records a background synchronization interrupted by a crash, keeping the local path and transfer
 * group id so the recovery cycle can pass this object to Manager.TryRecover. Equality and hashing
 * use only the path, so two records for the same path with different group ids count as equal. The
 * constructor fills both fields through the public setters, which can also replace them later.
 */
using System;

using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;

using Utils;

namespace JalvoMex.CrashRecovery
{
    /// <summary>
    /// Recovery information for a background synchronization process.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.BACKGROUND_SYNCHRONIZATION)]
    internal sealed class SynchronizationProcessRecoveryInfo : AbstractSynchronizationProcessRecoveryInfo, IPathRecoveryInfo
    {
        /// <summary>
        /// Set by the constructor, and later through SetLocalPath and SetTransferGroupGuid.
        /// </summary>
        private IBardLocalPath _localPath;
        /// <summary>
        /// Returned by GetElementId and shown by ToString; equality and hashing ignore it.
        /// </summary>
        private Guid _transferGroupGuid;

        public SynchronizationProcessRecoveryInfo(IBardLocalPath localPath, Guid transferGroupGuid, IBardCoreStructure.HighLevelLogic.GUI.GuiProviderContext guiContext)
            : base(guiContext)
        {
            // Going through the setters keeps construction and later updates on the same
            // assignment path.
            SetLocalPath(localPath);
            SetTransferGroupGuid(transferGroupGuid);
        }

        /// <summary>
        /// Built on the first Equals call and then reused by every instance; as a static field it
        /// is not part of the serialized state.
        /// </summary>
        private static Utils.EqualityHelper<SynchronizationProcessRecoveryInfo>.EqualityHelperComparer<SynchronizationProcessRecoveryInfo>
            _EqualsObj;

        /// <inheritdoc />
        public IBardLocalPath GetElementPath()
        {
            return _localPath;
        }

        /// <summary>
        /// Sets the local path.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        public void SetLocalPath(IBardLocalPath localPath)
        {
            _localPath = localPath;
        }

        /// <inheritdoc />
        public Guid GetElementId()
        {
            return _transferGroupGuid;
        }

        /// <summary>
        /// Sets the transfer group identifier.
        /// </summary>
        /// <param name="transferGroupGuid">The transfer group identifier.</param>
        public void SetTransferGroupGuid(Guid transferGroupGuid)
        {
            _transferGroupGuid = transferGroupGuid;
        }

        /// <inheritdoc />
        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle handle)
        {
            Manager.TryRecover(this, handle);
            // STOP_PROCCESSING is returned whatever TryRecover does.
            return BehaviourAfterRecovery.STOP_PROCCESSING;
        }

        /// <inheritdoc />
        public override bool Equals(Object obj)
        {
            // The first call stores the delegate in _EqualsObj, and later calls reuse it instead
            // of creating a new one.
            return Utils.EqualityHelper<SynchronizationProcessRecoveryInfo>.Equals
                (this, obj, _EqualsObj ?? (_EqualsObj = delegate(SynchronizationProcessRecoveryInfo self, SynchronizationProcessRecoveryInfo other)
                {
                    return self.GetElementPath() == other.GetElementPath();
                }));
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the path alone, matching Equals, so records that compare equal get the same
            // hash.
            return Utils.EqualityHelper<SynchronizationProcessRecoveryInfo>.GetHashCode(GetElementPath());
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The group id fills the first format slot and the path fills the second.
            return String.Format(Lang.descFormat, _transferGroupGuid, _localPath);
        }
    }
}
