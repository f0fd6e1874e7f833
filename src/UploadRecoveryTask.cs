/// <summary>
/// Recovers an interrupted upload from saved recovery info. The constructor registers the local
/// path in its own quick tree. For a commit-conflict recovery it also registers the temporary and
/// new paths, when they are present, under the matching actions. StartNewTransferTask then either
/// finishes the conflict recovery through the recovery info and its handle, or uploads the local
/// file again through the background manager, and reports Completed in both cases.
/// CreateRecoveryInfo stamps the current transfer group id, or Guid.Empty when there is no group,
/// onto the stored recovery info before returning it.
/// </summary>
internal sealed class UploadRecoveryTask : SyncProcessBase<IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.IUploadTransferTaskRecoveryInfo>
{
    private readonly IBardCommon.Paths.IBardLocalPath tempPath;
    private readonly IBardCommon.Paths.IBardLocalPath newPath;
    private readonly IBardCommon.Paths.IBardLocalPath localPath;
    private readonly IBardCommon.Paths.IBardVisualRemotePath remotePath;



    public UploadRecoveryTask(IBardCommon.Paths.IBardLocalPath sourcePath, IBardCommon.Paths.IBardVisualRemotePath targetPath, IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.IUploadTransferTaskRecoveryInfo uploadRecoveryInfo, IBardCoreStructure.CrashRecovery.ICrashRecoveryInfoHandle crashRecoveryHandle, ItemResolver<SynchronizationSession> itemResolver, IBardCoreStructure.CrashRecovery.ICrashRecoveryManager crashRecoveryManager, JalvoMex.CrashRecovery.SynchronizationProcessRecoveryInfoFactory recoveryInfoFactory, IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.IUploadTasksStatistics uploadStatistics, IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.ISynchronizationDatabase database, SyncOptions options, Utils.SmartTraceHandle traceHandle) : base(itemResolver, uploadRecoveryInfo, crashRecoveryHandle, crashRecoveryManager, recoveryInfoFactory, uploadStatistics, GuiContextExtensions.GetGuiContext(uploadRecoveryInfo), options, traceHandle)
    {
        remotePath = targetPath;
        localPath = sourcePath;

        quickFSTree = new UsnJorunalReader.Exceptions.QuickFSTree();
        // The file's own path is added under UploadRecovery, while the conflict paths below use
        // CommitConflict.
        quickFSTree.AddRootedPath(GetLocalPath(), IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.UploadRecovery, null);

        // Only commit-conflict recovery info carries the temporary and new paths, so for a plain
        // upload both fields stay null.
        IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.ICommitConflictedTransferTaskRecoveryInfo conflictedInfo = uploadRecoveryInfo as IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.ICommitConflictedTransferTaskRecoveryInfo;

        if (conflictedInfo != null)
        {
            tempPath = conflictedInfo.TmpPath;

            // Each path is added only when it is set, so a conflict recovery may register zero,
            // one or two extra paths.
            if (tempPath != null)
            {
                quickFSTree.AddRootedPath(tempPath, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.CommitConflict, null);
            }

            newPath = conflictedInfo.NewPath;

            if (newPath != null)
            {
                quickFSTree.AddRootedPath(newPath, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.CommitConflict, null);
            }
        }
    }

    public override void Start()
    {
    }

    protected override IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.IUploadTransferTaskRecoveryInfo CreateRecoveryInfo()
    {
        if (GetTransferGroup() == null)
        {
            // A missing transfer group is written as Guid.Empty instead of keeping whatever value
            // was stored before.
            recoveryInfo.TransferGroup = System.Guid.Empty;
        }
        else
        {
            recoveryInfo.TransferGroup = GetTransferGroup().TransferGroupId;
        }

        // The cast relies on the base class's recoveryInfo still holding the upload recovery info
        // passed to the constructor.
        return (IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.IUploadTransferTaskRecoveryInfo)recoveryInfo;
    }

    public override TransferResult StartNewTransferTask(IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.ITransferToken token)
    {
        // A conflict recovery is completed by the recovery info itself using this task's handle,
        // and no upload is started.
        if (recoveryInfo is IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.ICommitConflictedTransferTaskRecoveryInfo)
        {
            IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.ICommitConflictedTransferTaskRecoveryInfo conflictedInfo = (IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore.ICommitConflictedTransferTaskRecoveryInfo)recoveryInfo;
            conflictedInfo.RecoverFinally(recoveryInfoHandle);
        }
        else
        {
            // The session is resolved from localPath at the time of the call, and the current
            // transfer group is passed along with the token.
            bgManager.UploadFile(localPath, remotePath, sessions.Resolve(localPath), token, GetTransferGroup());
        }

        return TransferResult.Completed;
    }

    public override bool IsCancelled()
    {
        return true;
    }

    public override bool IsRelatedTo(ISynchronizationTask task)
    {
        UploadRecoveryTask other = task as UploadRecoveryTask;

        // A task of any other type is never related to this one.
        if (other == null)
        {
            return false;
        }

        // Two upload recovery tasks are related when their local paths compare equal with ==.
        return other.GetLocalPath() == this.GetLocalPath();
    }

    public override void SetTree(IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree tree)
    {
    }
}
