/*
 * Presents a SynchronizationSession through the ISynchronizationContext interface. Every interface
 * member forwards straight to the wrapped session, with arguments and results unchanged. The
 * adapter holds no state of its own beyond that session.
 */
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

#region Private types

internal class SyncRootAdapter : ISynchronizationContext
{
	private readonly SynchronizationSession m_repository;

	/// <summary>
	/// The session is stored without a check. A null session surfaces as a NullReferenceException
	/// at the first forwarded call.
	/// </summary>
	public SyncRootAdapter(SynchronizationSession session)
	{
		m_repository = session;
	}

	/// <summary>
	/// Gives callers the concrete session back when they need more than the interface offers.
	/// </summary>
	public SynchronizationSession GetInnerElement()
	{
		return m_repository;
	}

	#region ISynchronizationContext forwarding

	public IBardLocalPath GetLocalPath()
	{
		return m_repository.GetLocalPath();
	}

	/// <summary>
	/// Writes go through to the session, so every holder of that session sees the new path.
	/// </summary>
	public void SetLocalPath(IBardLocalPath value)
	{
		m_repository.SetLocalPath(value);
	}

	public ISynchronizationRoot GetSynchronizationRoot()
	{
		return m_repository.GetSynchronizationRoot();
	}

	public IFileFilter GetFileFilter()
	{
		return m_repository.GetFileFilter();
	}

	public IElementsCache GetElementsCache()
	{
		return m_repository.GetElementsCache();
	}

	public bool IsEnabled()
	{
		return m_repository.IsEnabled();
	}

	public void SetEnabled(bool value)
	{
		m_repository.SetEnabled(value);
	}

	public IQuickFSTree GetTree()
	{
		return m_repository.GetTree();
	}

	/// <summary>
	/// The adapter returns the session's own lock object. Locking through the adapter and locking
	/// through the session therefore use the same monitor.
	/// </summary>
	public object GetLockObject()
	{
		return m_repository.GetLockObject();
	}

	public SynchronizationType GetSynchronizationType()
	{
		return m_repository.GetSynchronizationType();
	}

	public void AddTask(ISynchronizationTask task)
	{
		m_repository.AddTask(task);
	}

	public void RemoveTask(ISynchronizationTask task)
	{
		m_repository.RemoveTask(task);
	}

	public bool TryRefreshRoot()
	{
		return m_repository.TryRefreshRoot();
	}

	/// <summary>
	/// The useCache flag is passed through untouched, and the session decides what it means.
	/// </summary>
	public bool TryRefresh(bool useCache)
	{
		return m_repository.TryRefresh(useCache);
	}

	public HashSet<QuickTreeAction> GetActionSet(IBardLocalPath path)
	{
		return m_repository.GetActionSet(path);
	}

	#endregion
}

#endregion
