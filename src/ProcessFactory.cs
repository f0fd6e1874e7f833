/*
 * Builds the synchronization tasks (recovery, initial tree sync, upload recovery, revision sync)
 * and sessions, handing each one the collaborators this factory holds. Each Create method opens a
 * trace context with a new Guid and the name "ctor" for the type being built, passes it to that
 * constructor, and disposes the handle as soon as the constructor returns. Most task kinds come in
 * pairs: one method starts fresh from a local path and GUI context, the other rebuilds the task
 * from persisted recovery info and its crash-recovery handle. Options and the
 * SynchronizationProcess are replaceable through SetOptions and SetRecoveryContext, and only
 * objects created after such a call receive the new values.
 */
using System;
using System.Collections.Generic;
using JalvoMex;
using JalvoMex.CrashRecovery;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.TransferTasksRestore;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Utils;

internal sealed class ProcessFactory
{
    private readonly SynchronizationProcessRecoveryInfoFactory processRecoveryInfoFactory;
    private readonly ICrashRecoveryManager m_crashRecoveryManager;
    /// <summary>
    /// Not readonly because SetOptions swaps it; processes already built keep the reference they
    /// were constructed with.
    /// </summary>
    private SyncOptions m_options;
    private readonly ItemResolver<SynchronizationSession> m_synchronizedPathsCache;
    private readonly IUploadTasksStatistics m_uploadTasksStatistics;
    private readonly ISynchronizationDatabase m_synchronizedDatabase;
    /// <summary>
    /// Stays null until SetRecoveryContext is called; both RecoveryProcess factory methods pass
    /// whatever it holds at the moment of the call.
    /// </summary>
    private SynchronizationProcess m_synchronizationProcess;
    private readonly SmartTraceSource m_traceSource;
    private readonly ILoggedUserContext loggedUserContext;

    public ProcessFactory(SynchronizationProcessRecoveryInfoFactory processRecoveryInfoFactory, ICrashRecoveryManager crashRecoveryManager, SyncOptions options, IUploadTasksStatistics uploadTasksStatistics, ISynchronizationDatabase synchronizedDatabase, ItemResolver<SynchronizationSession> synchronizedPathsCache, ILoggedUserContext loggedUserContext)
    {
        this.processRecoveryInfoFactory = processRecoveryInfoFactory;
        this.m_crashRecoveryManager = crashRecoveryManager;
        this.m_options = options;
        this.m_synchronizedPathsCache = synchronizedPathsCache;
        this.m_uploadTasksStatistics = uploadTasksStatistics;
        this.m_synchronizedDatabase = synchronizedDatabase;
        this.loggedUserContext = loggedUserContext;
        this.m_traceSource = Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, loggedUserContext);
    }

    public void SetOptions(SyncOptions options)
    {
        this.m_options = options;
    }

    public void SetRecoveryContext(SynchronizationProcess synchronizationProcess)
    {
        this.m_synchronizationProcess = synchronizationProcess;
    }

    public RecoveryProcess CreateRecoveryProcess(IBardLocalPath path, GuiProviderContext guiContext)
    {
        RecoveryProcess process;
        // The handle only lives for the constructor call and is disposed before the process is
        // returned.
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(RecoveryProcess), Guid.NewGuid(), "ctor", null))
        {
            process = new RecoveryProcess(path, this.m_options, this.processRecoveryInfoFactory, this.m_crashRecoveryManager, this.m_synchronizedPathsCache, this.m_synchronizationProcess, guiContext, context);
        }
        return process;
    }

    public RecoveryProcess CreateRecoveryProcessFromInfo(IPathRecoveryInfo recoveryInfo, ICrashRecoveryInfoHandle crashRecoveryInfoHandle)
    {
        RecoveryProcess process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(RecoveryProcess), Guid.NewGuid(), "ctor", null))
        {
            // The GUI context is read by casting the recovery info to
            // ISynchronizationProcessRecoveryInfo; an info object that does not implement it makes
            // the cast throw InvalidCastException before any process exists.
            process = new RecoveryProcess(recoveryInfo, crashRecoveryInfoHandle, this.m_synchronizationProcess, this.m_options, this.processRecoveryInfoFactory, this.m_crashRecoveryManager, this.m_uploadTasksStatistics, this.m_synchronizedPathsCache, ((ISynchronizationProcessRecoveryInfo)recoveryInfo).GuiContext, context);
        }
        return process;
    }

    public InitialSyncProcess CreateTreeProcess(IBardLocalPath path, IQuickFSTree quickFSTree, DateTime lastRootUpdateTime, GuiProviderContext guiContext)
    {
        InitialSyncProcess process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(InitialSyncProcess), Guid.NewGuid(), "ctor", null))
        {
            // Fresh tree sync: the caller supplies the quick tree and the root's last update time,
            // and the GUI context is passed through unchanged.
            process = new InitialSyncProcess(path, quickFSTree, lastRootUpdateTime, this.m_options, this.m_synchronizedDatabase, this.m_crashRecoveryManager, this.processRecoveryInfoFactory, this.m_synchronizedPathsCache, guiContext, context);
        }
        return process;
    }

    public InitialSyncProcess CreateRecoveryTreeProcess(ISynchronizationSnapshot recoveryInfo, ICrashRecoveryInfoHandle crashRecoveryInfoHandle)
    {
        InitialSyncProcess process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(InitialSyncProcess), Guid.NewGuid(), "ctor", null))
        {
            // The recovery variant takes no GUI context and, unlike CreateTreeProcess, also
            // receives the upload statistics.
            process = new InitialSyncProcess(recoveryInfo, crashRecoveryInfoHandle, this.m_options, this.m_synchronizedDatabase, this.m_uploadTasksStatistics, this.m_crashRecoveryManager, this.processRecoveryInfoFactory, this.m_synchronizedPathsCache, context);
        }
        return process;
    }

    public UploadRecoveryTask CreateUploadRecovery(IBardLocalPath localSynchronizedSelectionPath, IBardVisualRemotePath parentPath, IUploadTransferTaskRecoveryInfo recoveryInfo, ICrashRecoveryInfoHandle crashRecoveryInfoHandle, IBardLocalPath finalLocalPath)
    {
        UploadRecoveryTask process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(UploadRecoveryTask), Guid.NewGuid(), "ctor", null))
        {
            // The upload recovery receives both the selection path and the final local path, along
            // with the same shared caches, database and options as the tree processes.
            process = new UploadRecoveryTask(localSynchronizedSelectionPath, parentPath, recoveryInfo, crashRecoveryInfoHandle, this.m_synchronizedPathsCache, this.m_crashRecoveryManager, this.processRecoveryInfoFactory, this.m_uploadTasksStatistics, this.m_synchronizedDatabase, this.m_options, context);
        }
        return process;
    }

    public RecoveredSyncProcess CreateSyncedElementsProcess(IBardLocalPath renameSource, IList<ISynchronizedElement> subElements, GuiProviderContext guiContext)
    {
        RecoveredSyncProcess process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(RecoveredSyncProcess), Guid.NewGuid(), "ctor", null))
        {
            process = new RecoveredSyncProcess(renameSource, subElements, this.m_options, this.m_synchronizedPathsCache, this.m_crashRecoveryManager, this.processRecoveryInfoFactory, guiContext, context);
        }
        return process;
    }

    public SyncProcessRecovery CreateRevisionProcess(IBardLocalPath subPath, IQuickFSTree quickFSTree, DateTime lastRootUpdateTime, IDictionary<long, FileRevision> downloadFilters, GuiProviderContext guiContext)
    {
        SyncProcessRecovery process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(SyncProcessRecovery), Guid.NewGuid(), "ctor", null))
        {
            // downloadFilters maps long keys to file revisions and is passed through as given.
            process = new SyncProcessRecovery(subPath, m_options, quickFSTree, lastRootUpdateTime, downloadFilters, m_synchronizedPathsCache, m_crashRecoveryManager, processRecoveryInfoFactory, guiContext, context);
        }
        return process;
    }

    public SyncProcessRecovery CreateRevisionRecoveryProcess(IRevisionRecoveryInfo recoveryInfo, ICrashRecoveryInfoHandle crashRecoveryInfoHandle)
    {
        SyncProcessRecovery process;
        using (SmartTraceHandle context = this.m_traceSource.CreateTraceContext(typeof(SyncProcessRecovery), Guid.NewGuid(), "ctor", null))
        {
            // As in CreateRecoveryProcessFromInfo, the GUI context comes from casting the revision
            // info to ISynchronizationProcessRecoveryInfo.
            process = new SyncProcessRecovery(m_synchronizedPathsCache, recoveryInfo, crashRecoveryInfoHandle, m_crashRecoveryManager, processRecoveryInfoFactory, m_uploadTasksStatistics, m_options, ((ISynchronizationProcessRecoveryInfo)recoveryInfo).GuiContext, context);
        }
        return process;
    }

    public SynchronizationSession CreateSession(IBardLocalPath path, SynchronizationType synchronizationType)
    {
        // Sessions are created without a trace context and take the user context from the current
        // options, so they follow the latest SetOptions call.
        return new SynchronizationSession(this.m_synchronizedDatabase, path, synchronizationType, this.m_options.GetUserContext());
    }
}
