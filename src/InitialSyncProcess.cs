/*
 * Runs one background synchronization pass for a source item's file tree and keeps the base
 * class's crash-recovery record in step with it. One constructor rebuilds the process from a saved
 * snapshot, taking the tree and start moment from it; the other builds a new process from explicit
 * values. Every later decision depends on the session's synchronization type. Continuous sessions
 * hand the tree to the continuous uploader and merge incoming trees. One-time sessions upload
 * once, and a successful upload makes IsCancelled true. Through the base's IsIncomplete and
 * IsReadyToComplete, that stops further passes and lets the process complete when its group
 * becomes obsolete.
 */
using System;
using System.Diagnostics;
using JalvoMex.CrashRecovery;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Utils;

/// <summary>
/// Данный класс обеспечивает синхронизацию одного элемента источника в фоне.
/// Будет создаваться в главном потоке, вызываться - из любого; в зависимости от того, как был создан - восстановленным, или нет -
/// будет вести себя несколько по разному
/// </summary>
internal sealed class InitialSyncProcess : SyncProcessBase<ISynchronizationSnapshot>
{
	#region Приватные поля
	/// <summary>
	/// Start moment of the synchronization; it is written into every recovery snapshot and, for
	/// continuous sessions, passed to CheckTree.
	/// </summary>
	private readonly DateTime _beginTimeMoment;
	/// <summary>
	/// Set only after UploadTree returns normally; read by IsCancelled for one-time sessions.
	/// </summary>
	private bool m_SynchronizationPerformed;
	#endregion

	#region Конструкторы
	/// <summary>
	/// Создаёт процесс, восстановленный после сбоя.
	/// </summary>
	public InitialSyncProcess(ISynchronizationSnapshot sourceSynchronizationProcessRecoveryInfo,
		ICrashRecoveryInfoHandle recoveryInfoHandle, SyncOptions settingsProvider,
		ISynchronizationDatabase synchronizationDatabase,
		IUploadTasksStatistics uploadedTasksStatistics,
		ICrashRecoveryManager crashRecoveryManager,
		SynchronizationProcessRecoveryInfoFactory synchronizationProcessRecoveryInfoFactory,
		ItemResolver<SynchronizationSession> itemResolver, SmartTraceHandle smartTraceHandle)
		: base(itemResolver, sourceSynchronizationProcessRecoveryInfo, recoveryInfoHandle, crashRecoveryManager, synchronizationProcessRecoveryInfoFactory,
		uploadedTasksStatistics, ((ISynchronizationProcessRecoveryInfo)sourceSynchronizationProcessRecoveryInfo).GuiContext,
		settingsProvider, smartTraceHandle)
	{
		if (settingsProvider == null)
			throw new ArgumentNullException("settingsProvider");
		if (synchronizationDatabase == null)
			throw new ArgumentNullException("synchronizationDatabase");

		// A recovered process resumes with the tree and start moment stored in the snapshot rather
		// than fresh values.
		quickFSTree = sourceSynchronizationProcessRecoveryInfo.GetFileTree();
		_beginTimeMoment = sourceSynchronizationProcessRecoveryInfo.GetTimestamp();

		smartTraceHandle.TraceEvent(TraceEventType.Verbose, @"Создается процесс синхронизации элемента источника {0}", quickFSTree.GetStringDescription());
	}

	/// <summary>
	/// Создаёт новый процесс.
	/// </summary>
	public InitialSyncProcess(IBardLocalPath sourceItem, IQuickFSTree QuickSyncTree, DateTime beginTimeMoment, SyncOptions settingsProvider,
		ISynchronizationDatabase synchronizationDatabase,
		ICrashRecoveryManager crashRecoveryManager,
		SynchronizationProcessRecoveryInfoFactory synchronizationProcessRecoveryInfoFactory,
		ItemResolver<SynchronizationSession> itemResolver,
		GuiProviderContext guiProviderContext, SmartTraceHandle smartTraceHandle)
		: base(sourceItem, itemResolver, crashRecoveryManager, synchronizationProcessRecoveryInfoFactory, guiProviderContext,
		settingsProvider, smartTraceHandle)
	{
		if (settingsProvider == null)
			throw new ArgumentNullException("settingsProvider");
		if (synchronizationDatabase == null)
			throw new ArgumentNullException("synchronizationDatabase");

		quickFSTree = QuickSyncTree;
		_beginTimeMoment = beginTimeMoment;

		smartTraceHandle.TraceEvent(TraceEventType.Verbose, @"Создается процесс синхронизации элемента источника {0}", quickFSTree.GetStringDescription());
	}
	#endregion

	#region Методы основные для таких классов
	protected override ISynchronizationSnapshot CreateRecoveryInfo()
	{
		// An unbound process records Guid.Empty, and the base recovery constructor restores such a
		// snapshot in the Unbinded state.
		Guid transferGroupId = GetTransferGroup() == null ? Guid.Empty : GetTransferGroup().TransferGroupId;
		return recoveryInfoFactory.CreateChangesTreeRecoveryInfo(GetLocalPath(), transferGroupId, quickFSTree, _beginTimeMoment, GetGuiContext());
	}

	public override TransferResult StartNewTransferTask(ITransferToken token)
	{
		SynchronizationSession session = sessions.Resolve(GetLocalPath());
		if (session.GetSynchronizationType() == SynchronizationType.Continuous)
		{
			// Continuous uploads always report NotCompleted, so the base CreateTransfer never
			// reports such a pass as Completed.
			bgManager.UploadContinuousTree(session, GetLocalPath().GetRoot(), quickFSTree, GetTransferGroup(), token);
			return TransferResult.NotCompleted;
		}

		try
		{
			bgManager.UploadTree(session, GetLocalPath().GetRoot(), quickFSTree, GetTransferGroup(), token);
			// The flag is set only when UploadTree returns normally; any exception is traced and
			// leaves it false and the result NotCompleted.
			m_SynchronizationPerformed = true;
			return TransferResult.Completed;
		}
		catch (Exception exception)
		{
			traceSource.TraceException(exception);
			return TransferResult.NotCompleted;
		}
	}

	public override bool IsCancelled()
	{
		SynchronizationSession session = bgManager.GetSessions().Resolve(GetLocalPath());
		if (session.GetSynchronizationType() == SynchronizationType.OneTime)
		{
			// For a one-time session, cancelled means already uploaded. IsIncomplete then becomes
			// false, so later CreateTransfer passes return Completed without uploading again.
			return m_SynchronizationPerformed;
		}

		// Continuous sessions count as cancelled only when the background manager reports the tree
		// state as Cancelled for this root, group and start moment.
		return SyncOptions.TreeState.Cancelled == bgManager.CheckTree(session, GetLocalPath().GetRoot(), quickFSTree,
			GetTransferGroup().SourceConnection, GetTransferGroup().GuiContext, _beginTimeMoment);
	}

	public override void SetTree(IQuickFSTree tree)
	{
		SynchronizationSession session = bgManager.GetSessions().Resolve(GetLocalPath());
		// Only continuous sessions accept a new tree; for one-time sessions the call does nothing.
		if (session.GetSynchronizationType() == SynchronizationType.Continuous)
		{
			// Passes the incoming tree together with the process's current tree to the manager's
			// merge.
			bgManager.MergeTree(tree, GetTree());
		}
	}
	#endregion
}
