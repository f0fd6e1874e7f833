/*
 * Applies a file-system change tree together with a set of client file revisions as one sync
 * process. The first constructor takes the tree, moment and revisions directly. The second
 * restores them from a saved revision recovery record. CreateRecoveryInfo packs the same three
 * values, plus the transfer group id, into a two-way update record, which is the form the second
 * constructor reads back. A transfer applies the tree, then commits the revisions. IsRelatedTo
 * compares revision sets to decide whether another recovery process describes the same work.
 */
using System;
using System.Collections.Generic;
using Utils;
using JalvoMex;
using IBardCommon.Paths;
using JalvoMex.CrashRecovery;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

#region Private types

internal sealed class SyncProcessRecovery : SyncProcessBase<IRevisionRecoveryInfo>
{
	/// <summary>
	/// The moment the tree represents. It is saved into and restored from the recovery record.
	/// </summary>
	private readonly DateTime m_currentnessMoment;
	/// <summary>
	/// Revisions are keyed by a long id. They are passed to ApplyTree, committed afterwards, and
	/// compared key by key in IsRelatedTo.
	/// </summary>
	private readonly IDictionary<long, FileRevision> m_clientRevisions;
	/// <summary>
	/// Set only after ApplyTree returns without throwing, and never reset. IsCancelled returns it.
	/// </summary>
	private bool m_hasAnyAppliableChanges;

	public SyncProcessRecovery(IBardLocalPath localPath, SyncOptions options, IQuickFSTree tree, DateTime currentnessMoment, IDictionary<long, FileRevision> clientRevisions, ItemResolver<SynchronizationSession> itemResolver, ICrashRecoveryManager crashRecoveryManager, SynchronizationProcessRecoveryInfoFactory recoveryInfoFactory, GuiProviderContext guiContext, SmartTraceHandle smartTraceHandle) : base(localPath, itemResolver, crashRecoveryManager, recoveryInfoFactory, guiContext, options, smartTraceHandle)
	{
		quickFSTree = tree;
		m_currentnessMoment = currentnessMoment;
		m_clientRevisions = clientRevisions;
		smartTraceHandle.TraceEvent(System.Diagnostics.TraceEventType.Verbose, "RecoveryInfo: CM", quickFSTree.GetStringDescription());
	}

	/// <summary>
	/// The restoring constructor reads tree, time and revisions in the same roles
	/// CreateRecoveryInfo writes them, so a saved process resumes with identical inputs.
	/// </summary>
	public SyncProcessRecovery(ItemResolver<SynchronizationSession> itemResolver, IRevisionRecoveryInfo recoveryInfo, ICrashRecoveryInfoHandle recoveryInfoHandle, ICrashRecoveryManager crashRecoveryManager, SynchronizationProcessRecoveryInfoFactory recoveryInfoFactory, IUploadTasksStatistics uploadTasksStatistics, SyncOptions options, GuiProviderContext guiContext, SmartTraceHandle smartTraceHandle) : base(itemResolver, recoveryInfo, recoveryInfoHandle, crashRecoveryManager, recoveryInfoFactory, uploadTasksStatistics, guiContext, options, smartTraceHandle)
	{
		quickFSTree = recoveryInfo.GetRecoveryTree();
		m_currentnessMoment = recoveryInfo.GetRecoveryTime();
		m_clientRevisions = recoveryInfo.GetRevisions();
		smartTraceHandle.TraceEvent(System.Diagnostics.TraceEventType.Verbose, "RecoveryInfo: CM", quickFSTree.GetStringDescription());
	}

	protected override IRevisionRecoveryInfo CreateRecoveryInfo()
	{
		Guid transferGroupId;
		// With no transfer group, Guid.Empty is stored as the group id.
		if (GetTransferGroup() != null)
		{
			transferGroupId = GetTransferGroup().TransferGroupId;
		}
		else
		{
			transferGroupId = Guid.Empty;
		}
		return recoveryInfoFactory.CreateTwoWayUpdateRecoveryInfo(GetLocalPath(), transferGroupId, quickFSTree, m_currentnessMoment, m_clientRevisions, GetGuiContext());
	}

	#region ISynchronizationTask implementation

	public override TransferResult StartNewTransferTask(ITransferToken transferToken)
	{
		TransferResult result;
		SynchronizationSession session = sessions.Resolve(GetLocalPath());
		// An exception from either ApplyTree or CommitRevisions is caught and reported as
		// NotCompleted instead of propagating.
		try
		{
			bgManager.ApplyTree(quickFSTree, GetLocalPath().GetRoot(), session, GetTransferGroup(), transferToken, m_clientRevisions);
			m_hasAnyAppliableChanges = true;
			// If committing throws after the tree was applied, the flag stays true while the
			// result is NotCompleted.
			bgManager.CommitRevisions(m_clientRevisions);
			result = TransferResult.Completed;
		}
		catch (System.Exception)
		{
			result = TransferResult.NotCompleted;
		}
		return result;
	}

	/// <summary>
	/// Returns true once the tree has been applied, including the case where committing revisions
	/// later failed.
	/// </summary>
	public override bool IsCancelled()
	{
		return m_hasAnyAppliableChanges;
	}

	/// <summary>
	/// Related only to another recovery process in state Unbinded or BindedNewlyRecovered whose every
	/// revision key also exists here with an equal revision, so an empty other set always counts as
	/// related.
	/// </summary>
	public override bool IsRelatedTo(ISynchronizationTask task)
	{
		using (SmartTraceHandle smartTraceHandle = traceSource.CreateTraceContext(this, contextId, StringLookup.Get(-1047982396), null))
		{
			SyncProcessRecovery other = task as SyncProcessRecovery;
			if (other == null)
			{
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982376));
				return false;
			}
			// Only an Unbinded or BindedNewlyRecovered process can be related. Any other state
			// ends the check with false.
			if (other.GetState() != RecoveryState.Unbinded && other.GetState() != RecoveryState.BindedNewlyRecovered)
			{
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982351));
				return false;
			}
			// The check runs one way: every key of the other process must exist here with an equal
			// Revision, and extra keys here are ignored. For example, other {1:r3} against own
			// {1:r3, 2:r5} is related, while other {1:r4} or {7:r3} is not. Revision is int?, so
			// two nulls compare equal.
			foreach (KeyValuePair<long, FileRevision> revision in other.m_clientRevisions)
			{
				if (m_clientRevisions.ContainsKey(revision.Key))
				{
					int? ownRevision = m_clientRevisions[revision.Key].Revision;
					int? otherRevision = revision.Value.Revision;
					if (ownRevision == otherRevision)
					{
						continue;
					}
				}
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982455), revision.Key);
				return false;
			}
			smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982422));
			return true;
		}
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Calls are ignored. The tree comes only from a constructor.
	/// </summary>
	public override void SetTree(IQuickFSTree tree)
	{
	}

	#endregion
}

#endregion
