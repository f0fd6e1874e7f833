/*
 * Acts as a top-level sync node that accepts every session. On level 0 or 1, it queues a recovery
 * process for each root in the database. SyncNow finds the sessions whose path equals or contains
 * the requested path and runs SyncWithCredentials for each one. SyncWithCredentials looks up the
 * root's credentials, opens a source connection and builds a tree. It then queues a tree process
 * on the session. For Archive roots it also runs ProcessFailedElements, which gathers failed
 * elements into an update tree and gives failed folders their own recovery processes.
 */
using System;
using IBardCommon.Paths;
using Utils;
using IBardCoreStructure.FunctionalSubsystems.CredentialsStore;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

#region Private types

internal sealed class SynchronizationProcess : SyncNodeBase
{
	#region Data fields

	private readonly ProcessFactory m_processFactory;
	private readonly ItemResolver<SynchronizationSession> m_itemResolver;
	private readonly SmartTraceSource m_smartTraceSource;
	private readonly ISourceAccessManager m_sourceAccessManager;
	private readonly ICredentialsStore m_credentialsStore;
	/// <summary>
	/// Generated once per instance and passed as the context id to every trace context this
	/// instance creates, so its traces can be grouped.
	/// </summary>
	private readonly Guid m_ulidForLogging = Guid.NewGuid();

	#endregion

	public SynchronizationProcess(ISynchronizationDatabase database, ICallbackRegistry callbackRegistry, SyncOptions options, ProcessFactory processFactory, ItemResolver<SynchronizationSession> itemResolver, ISourceAccessManager sourceAccessManager, ICredentialsStore credentialsStore, ILoggedUserContext loggedUserContext)
		: base(database, callbackRegistry, options)
	{
		m_processFactory = processFactory;
		m_itemResolver = itemResolver;
		m_sourceAccessManager = sourceAccessManager;
		m_credentialsStore = credentialsStore;
		m_smartTraceSource = Logger.GetTraceSource(JalvoMex.SynchronizationConstants.SmartTraceName, loggedUserContext);
		// The handle is disposed right after StartContext, so the context covers only
		// construction.
		using (SmartTraceHandle smartTraceHandle = m_smartTraceSource.CreateTraceContext(this, m_ulidForLogging, StringLookup.Get(-1047986038), null))
		{
			smartTraceHandle.StartContext();
		}
	}

	#region Overrides

	protected override bool AcceptsItem(SynchronizationSession session)
	{
		return true;
	}

	public override void OnLevelChanged(int level)
	{
		// Only levels 0 and 1 queue recovery processes, and other levels do nothing. The processes
		// are added to the options, not to a session, and always use the interactive GUI context.
		if (level == 0 || level == 1)
		{
			foreach (ISynchronizationRoot root in GetDatabase().GetRootElements())
			{
				GetOptions().AddProcess(m_processFactory.CreateRecoveryProcess(root.LocalPath, GuiProviderContext.InteractiveGui));
			}
		}
	}

	public override void SyncNow(IBardLocalPath localPath, SyncNowMode mode, GuiProviderContext guiContext)
	{
		using (SmartTraceHandle smartTraceHandle = m_smartTraceSource.CreateTraceContext(this, m_ulidForLogging, StringLookup.Get(-1047986026), StringLookup.Get(-1047986005), localPath))
		{
			ForEachItem(session =>
			{
				// A session matches when its path equals localPath by == or is an ancestor of it.
				// SyncWithCredentials receives localPath, not the session's path, so nested
				// matching sessions each trigger a sync of that same path.
				if (localPath == session.GetLocalPath() || session.GetLocalPath().IsAncestorOf(localPath))
				{
					SyncWithCredentials(localPath, smartTraceHandle, guiContext);
				}
			});
		}
	}

	#endregion

	#region Public methods

	/// <summary>
	/// The token is accepted and ignored.
	/// </summary>
	public void HandleTransferToken(ITransferToken transferToken)
	{
	}

	public void ProcessFailedElements(IBardLocalPath localPath, SmartTraceHandle smartTraceHandle, GuiProviderContext guiContext)
	{
		smartTraceHandle.TraceInformation(StringLookup.Get(-1047985995), localPath);
		SynchronizationSession session = m_itemResolver.Resolve(localPath);
		IQuickFSTree tree = new UsnJorunalReader.Exceptions.QuickFSTree();
		// Failed folders get their own recovery process on their own session. A failed file is
		// added to the update tree only if its session's path equals localPath, or if its own path
		// equals localPath. All other failed elements are skipped.
		foreach (ISynchronizedElement element in GetDatabase().GetAllFailedElements())
		{
			SynchronizationSession elementSession = m_itemResolver.Resolve(element.LocalPath);
			if (element is ISynchronizedFolder)
			{
				elementSession.AddTask(m_processFactory.CreateRecoveryProcess(element.LocalPath, guiContext));
				smartTraceHandle.TraceInformation(StringLookup.Get(-1047986079), localPath);
			}
			else if (elementSession.GetLocalPath() == localPath)
			{
				tree.AddRootedPath(element.LocalPath, QuickTreeAction.Update, null);
			}
			else if (element.LocalPath == localPath)
			{
				tree.AddRootedPath(element.LocalPath, QuickTreeAction.Update, null);
			}
		}
		// A tree process is queued only when at least one path was added. With no matching failed
		// files, nothing is queued on the session.
		if (tree.HasAtLeast(1))
		{
			// The process is queued on the session resolved for localPath, with the current local
			// time as the tree moment.
			session.AddTask(m_processFactory.CreateTreeProcess(localPath, tree, DateTime.Now, guiContext));
		}
	}

	public void SyncWithCredentials(IBardLocalPath localPath, SmartTraceHandle smartTraceHandle, GuiProviderContext guiContext)
	{
		SynchronizationSession session = m_itemResolver.Resolve(localPath);
		Credentials credentials = null;
		int? credentialsId = session.GetSynchronizationRoot().CredentialsId;
		// Without a credentials id on the root, the connection is created with null credentials.
		if (credentialsId.HasValue)
		{
			credentials = m_credentialsStore.TryFindCredentials(session.GetSynchronizationRoot().CredentialsId.Value);
		}
		// The connection is disposed at the end of this block, so here it serves only tree
		// building.
		using (ISourceConnection connection = m_sourceAccessManager.CreateConnection(localPath, credentials))
		{
			// An Archive root builds a full sync tree and then also retries failed elements; other
			// types build only an update tree.
			if (session.GetSynchronizationType() == SynchronizationType.Archive)
			{
				IQuickFSTree tree = GetOptions().BuildSyncTree(session, localPath, null, new FileSystemTreeNode(connection, localPath, null), connection, guiContext);
				session.AddTask(m_processFactory.CreateTreeProcess(localPath, tree, DateTime.Now, guiContext));
				// This runs after the full sync tree is queued, so the failed-element tree process
				// lands on the session after it.
				ProcessFailedElements(localPath, smartTraceHandle, guiContext);
			}
			else
			{
				IQuickFSTree tree = GetOptions().BuildUpdateTree(session, localPath, null, new FileSystemTreeNode(connection, localPath, null), connection, guiContext);
				session.AddTask(m_processFactory.CreateTreeProcess(localPath, tree, DateTime.Now, guiContext));
			}
		}
	}

	#endregion
}

#endregion
