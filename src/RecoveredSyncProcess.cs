/*
 * Wraps a fixed list of synchronized elements as a sync process. On a transfer request, it hands
 * the whole list to the background manager together with the session resolved from this process's
 * local path. Its Start, Finish and SetTree hooks do nothing, and it produces no recovery info, so
 * its state is not saved for later restoration.
 */
using System.Collections.Generic;
using IBardCommon.Paths;
using Utils;
using JalvoMex.CrashRecovery;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

#region Private types

/// <summary>
/// Replays a fixed list of elements; the tree marks each element path with Update and is set once
/// in the constructor.
/// </summary>
internal sealed class RecoveredSyncProcess : SyncProcessBase<ISynchronizationProcessRecoveryInfo>
{
	/// <summary>
	/// These are the same elements the constructor put into the tree. StartNewTransferTask
	/// transfers them directly rather than walking the tree.
	/// </summary>
	private readonly IList<ISynchronizedElement> m_elements;

	public RecoveredSyncProcess(IBardLocalPath localPath, IList<ISynchronizedElement> elements, SyncOptions options, ItemResolver<SynchronizationSession> itemResolver, ICrashRecoveryManager crashRecoveryManager, SynchronizationProcessRecoveryInfoFactory recoveryInfoFactory, GuiProviderContext guiContext, SmartTraceHandle smartTraceHandle)
		: base(localPath, itemResolver, crashRecoveryManager, recoveryInfoFactory, guiContext, options, smartTraceHandle)
	{
		m_elements = elements;
		quickFSTree = new UsnJorunalReader.Exceptions.QuickFSTree();
		foreach (ISynchronizedElement element in elements)
		{
			// Each element's local path becomes a rooted Update entry. The third argument is
			// always null here.
			quickFSTree.AddRootedPath(element.LocalPath, QuickTreeAction.Update, null);
		}
	}

	public override void Start()
	{
	}

	protected void Finish()
	{
	}

	/// <summary>
	/// Returning null means this process supplies no recovery record of its own.
	/// </summary>
	protected override ISynchronizationProcessRecoveryInfo CreateRecoveryInfo()
	{
		return null;
	}

	/// <summary>
	/// Transfers all stored elements in one call and always reports NotCompleted.
	/// </summary>
	public override TransferResult StartNewTransferTask(ITransferToken transferToken)
	{
		bgManager.TransferElements(m_elements, sessions.Resolve(GetLocalPath()), transferToken, GetTransferGroup());
		// NotCompleted is returned even when TransferElements returns normally.
		return TransferResult.NotCompleted;
	}

	public override bool IsCancelled()
	{
		// The process reports itself as cancelled unconditionally.
		return true;
	}

	/// <summary>
	/// Calls are ignored, so the tree built in the constructor stays in place.
	/// </summary>
	public override void SetTree(IQuickFSTree tree)
	{
	}
}

#endregion
