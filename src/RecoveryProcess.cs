/*
 * A synchronization task that re-synchronizes one local path. Both constructors give it its own
 * QuickFSTree holding a single rooted Recovery entry for the path, and then trace that tree's
 * description. When started, it makes sure the remote folder exists, marks itself BindedPending,
 * and asks the shared SynchronizationProcess to sync the path. If that throws, it logs the error
 * and offers a new RecoveryProcess for the same path to the path's session. Either way it ends in
 * the Completed state.
 */
using System;
using System.Diagnostics;
using JalvoMex.CrashRecovery;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using UsnJorunalReader.Exceptions;
using Utils;

internal sealed class RecoveryProcess : SyncProcessBase<IPathRecoveryInfo>
{
    private readonly SynchronizationProcess synchronizationProcess;

    public RecoveryProcess(IBardLocalPath path, SyncOptions settings, SynchronizationProcessRecoveryInfoFactory processRecoveryInfoFactory, ICrashRecoveryManager crashRecoveryManager, ItemResolver<SynchronizationSession> synchronizedPathsCache, SynchronizationProcess synchronizationProcess, GuiProviderContext guiContext, SmartTraceHandle context)
        : base(path, synchronizedPathsCache, crashRecoveryManager, processRecoveryInfoFactory, guiContext, settings, context)
    {
        if (settings == null)
            throw new ArgumentNullException(StringLookup.Get(-1047982838));
        this.synchronizationProcess = synchronizationProcess;
        // SetTree is empty, so the SetTree calls made by SynchronizationSession.AddTask leave this
        // tree in place, and AddTask's HasAtLeast check runs against this tree.
        this.quickFSTree = new QuickFSTree();
        this.quickFSTree.AddRootedPath(path, QuickTreeAction.Recovery, null);
        context.TraceEvent(TraceEventType.Verbose, StringLookup.Get(-1047982825), this.quickFSTree.GetStringDescription());
    }

    public RecoveryProcess(IPathRecoveryInfo recoveryInfo, ICrashRecoveryInfoHandle crashRecoveryInfoHandle, SynchronizationProcess synchronizationProcess, SyncOptions settings, SynchronizationProcessRecoveryInfoFactory processRecoveryInfoFactory, ICrashRecoveryManager crashRecoveryManager, IUploadTasksStatistics uploadTasksStatistics, ItemResolver<SynchronizationSession> synchronizedPathsCache, GuiProviderContext guiContext, SmartTraceHandle context)
        : base(synchronizedPathsCache, recoveryInfo, crashRecoveryInfoHandle, crashRecoveryManager, processRecoveryInfoFactory, uploadTasksStatistics, guiContext, settings, context)
    {
        if (settings == null)
            throw new ArgumentNullException(StringLookup.Get(-1047982838));
        if (uploadTasksStatistics == null)
            throw new ArgumentNullException(StringLookup.Get(-1047984551));
        this.synchronizationProcess = synchronizationProcess;
        this.quickFSTree = new QuickFSTree();
        // When restored, the path comes from the recovery info through the base class, not from a
        // constructor argument.
        this.quickFSTree.AddRootedPath(this.GetLocalPath(), QuickTreeAction.Recovery, null);
        context.TraceEvent(TraceEventType.Verbose, StringLookup.Get(-1047982825), this.quickFSTree.GetStringDescription());
    }

    protected override IPathRecoveryInfo CreateRecoveryInfo()
    {
        // Guid.Empty is used as the group id when no transfer group is attached.
        return this.recoveryInfoFactory.CreateProcessRecoveryInfo(this.GetLocalPath(), this.GetTransferGroup() != null ? this.GetTransferGroup().TransferGroupId : Guid.Empty, this.GetGuiContext());
    }

    public override TransferResult StartNewTransferTask(ITransferToken token)
    {
        this.bgManager.EnsureRemoteFolder(this.GetLocalPath(), this.GetTransferGroup());
        // BindedPending is outside the two states IsRelatedTo accepts, so while this call runs the
        // task no longer blocks related RecoveryProcess instances from being queued.
        this.SetState(RecoveryState.BindedPending);
        using (SmartTraceHandle context = this.traceSource.CreateTraceContext(this, this.contextId, StringLookup.Get(-1047983571), null))
        {
            try
            {
                this.synchronizationProcess.SyncWithCredentials(this.GetLocalPath(), context, this.GetTransferGroup().GuiContext);
            }
            catch (Exception ex)
            {
                context.TraceException(ex);
                SynchronizationSession session = this.sessions.Resolve(this.GetLocalPath());
                // The retry goes through AddTask, so it is disposed rather than queued when a
                // related task already sits in the session; this task itself is BindedPending and
                // does not count.
                session.AddTask(this.bgManager.GetProcessFactory().CreateRecoveryProcess(this.GetLocalPath(), this.GetGuiContext()));
            }
        }
        // Reached on success and after a queued retry alike, so the caller always gets
        // TransferResult.Completed.
        this.SetState(RecoveryState.Completed);
        return TransferResult.Completed;
    }

    public override bool IsRelatedTo(ISynchronizationTask task)
    {
        RecoveryProcess other = task as RecoveryProcess;
        if (other == null)
            return false;
        // Example: an Unbinded task for a folder is related to a new RecoveryProcess for that
        // folder or any folder below it, but not to one for its parent, because the check only
        // looks from this path downward.
        return (this.GetState() == RecoveryState.Unbinded || this.GetState() == RecoveryState.BindedNewlyRecovered)
            && (other.GetLocalPath().Equals(this.GetLocalPath()) || this.GetLocalPath().IsAncestorOf(other.GetLocalPath()));
    }

    public override bool IsReadyToComplete()
    {
        return true;
    }

    public override bool IsIncomplete()
    {
        return true;
    }

    /// <summary>
    /// Ignores the tree it is given, so the tree built in the constructor stays in use.
    /// </summary>
    public override void SetTree(IQuickFSTree tree)
    {
    }
}
