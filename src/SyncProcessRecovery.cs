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

/// <summary>
/// Replays a revision tree after a crash and then commits the client revisions stored with it.
/// </summary>
internal sealed class SyncProcessRecovery : SyncProcessBase<IRevisionRecoveryInfo>
{
	private readonly DateTime m_currentnessMoment;
	private readonly IDictionary<long, FileRevision> m_clientRevisions;
	private bool m_hasAnyAppliableChanges;

	public SyncProcessRecovery(IBardLocalPath _, SyncOptions __, IQuickFSTree ___, DateTime ____, IDictionary<long, FileRevision> _____, ItemResolver<SynchronizationSession> ______, ICrashRecoveryManager _______, SynchronizationProcessRecoveryInfoFactory ________, GuiProviderContext _________, SmartTraceHandle __________) : base(_, ______, _______, ________, _________, __, __________)
	{
		quickFSTree = ___;
		m_currentnessMoment = ____;
		m_clientRevisions = _____;
		__________.TraceEvent(System.Diagnostics.TraceEventType.Verbose, "RecoveryInfo: CM", new object[]{quickFSTree.GetStringDescription()});
	}

	/// <summary>
	/// Restores the tree, recovery time and revisions from saved recovery info instead of receiving
	/// them directly.
	/// </summary>
	public SyncProcessRecovery(ItemResolver<SynchronizationSession> _, IRevisionRecoveryInfo __, ICrashRecoveryInfoHandle ___, ICrashRecoveryManager ____, SynchronizationProcessRecoveryInfoFactory _____, IUploadTasksStatistics ______, SyncOptions _______, GuiProviderContext ________, SmartTraceHandle _________) : base(_, __, ___, ____, _____, ______, ________, _______, _________)
	{
		quickFSTree = __.GetRecoveryTree();
		m_currentnessMoment = __.GetRecoveryTime();
		m_clientRevisions = __.GetRevisions();
		_________.TraceEvent(System.Diagnostics.TraceEventType.Verbose, "RecoveryInfo: CM", new object[]{quickFSTree.GetStringDescription()});
	}

	protected override IRevisionRecoveryInfo CreateRecoveryInfo()
	{
		SynchronizationProcessRecoveryInfoFactory _ = recoveryInfoFactory;
		IBardLocalPath j4 = GetLocalPath();
		Guid __;
		if (GetTransferGroup() != null)
		{
			__ = GetTransferGroup().TransferGroupId;
		}
		else
		{
			// Guid.Empty stands for "no transfer group" in the saved recovery info.
			__ = Guid.Empty;
		}
		return _.CreateTwoWayUpdateRecoveryInfo(j4, __, quickFSTree, m_currentnessMoment, m_clientRevisions, GetGuiContext());
	}

	#region ISynchronizationTask implementation

	public override TransferResult _StartNewTransferTask(ITransferToken transferToken)
	{
		TransferResult result;
		SynchronizationSession s = syncDatabase.Resolve(GetLocalPath());
		try
		{
			// The flag is set only after ApplyTree returns, so a throwing apply leaves IsCancelled
			// false.
			bgManager.ApplyTree(quickFSTree, GetLocalPath().GetRoot(), s, GetTransferGroup(), transferToken, m_clientRevisions);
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

	public override bool IsCancelled()
	{
		return m_hasAnyAppliableChanges;
	}

	/// <summary>
	/// Related only to another recovery process in state Unbinded or BindedNewlyRecovered whose every
	/// revision key also exists here with an equal revision, so an empty other set always counts as
	/// related.
	/// </summary>
	public override bool IsRelatedTo(ISynchronizationTask _)
	{
		using (SmartTraceHandle smartTraceHandle = traceSource.CreateTraceContext((object) this, contextId, StringLookup.Get(-1047982396), (string) null, new object[0]))
		{
			SyncProcessRecovery _2 = _ as SyncProcessRecovery;
			if (_2 == null)
			{
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982376), new object[0]);
				return false;
			}
			if (_2.GetState() != RecoveryState.Unbinded && _2.GetState() != RecoveryState.BindedNewlyRecovered)
			{
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982351), new object[0]);
				return false;
			}
			foreach (KeyValuePair<long, FileRevision> _5 in _2.m_clientRevisions)
			{
				if (m_clientRevisions.ContainsKey(_5.Key))
				{
					int? ownRevision = m_clientRevisions[_5.Key].Revision;
					int? otherRevision = _5.Value.Revision;
					// Two null revisions compare equal under lifted nullable equality.
					if (ownRevision == otherRevision)
					{
						continue;
					}
				}
				smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982455), new object[]{_5.Key});
				return false;
			}
			smartTraceHandle.TraceVerbose(StringLookup.Get(-1047982422), new object[0]);
			return true;
		}
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Ignores the given tree, so the tree from the constructor is kept.
	/// </summary>
	public override void SetTree(IQuickFSTree _)
	{
	}

	#endregion
}

#endregion
