/*
 * Holds the state for one synchronized local path: its database root, file filter, cached remote
 * elements, last update time, enabled flag and the tasks running on it. Tasks enter through
 * AddTask, which passes them the session's QuickFSTree, starts and keeps them only if no running
 * task claims to be related and their tree is non-empty, and disposes them otherwise. RemoveTask
 * drops them again. TryRefresh first calls TryRefreshRoot to find the root and filter, then loads
 * the element cache below the root's remote path. Both refresh methods run under m_syncLock, so
 * refreshes do not interleave. lockObject guards the task list and is exposed through
 * GetLockObject.
 */
using System;
using System.Collections.Generic;
using JalvoMex;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using UsnJorunalReader.Exceptions;
using Utils;

internal sealed class SynchronizationSession : ISynchronizationContext
{
    private IBardLocalPath m_synchronizedPath;
    private readonly SmartTraceSource m_smartloggger;
    /// <summary>
    /// Counts AdvanceRotation calls and resets to 0 each time that method returns true.
    /// </summary>
    private int m_rotationCounter;
    [NonSerialized]
    protected readonly ISynchronizationDatabase database;
    [NonSerialized]
    private readonly ILoggedUserContext m_loggedUserContext;
    private ISynchronizationRoot m_parentSynchronizationRoot;
    private IFileFilter m_parentFilter;
    private IElementsCache m_subRootChildrenCache;
    private DateTime m_lastRootUpdateTime;
    private bool m_isEnabled;
    private SynchronizationType m_synchronizationType;
    /// <summary>
    /// Returned as-is by GetProcesses, so callers see the live list, not a copy.
    /// </summary>
    private readonly List<ISynchronizationTask> synchronizedPathTasks = new List<ISynchronizationTask>();
    private readonly object lockObject = new object();
    private readonly object m_syncLock = new object();
    private readonly IQuickFSTree m_quickFSTree = new QuickFSTree();
    protected readonly Guid sessionId = Guid.NewGuid();

    internal SynchronizationSession(ISynchronizationDatabase database, IBardLocalPath synchronizedPath, SynchronizationType synchronizationType, ILoggedUserContext loggedUserContext)
    {
        if (database == null)
            throw new ArgumentNullException("database");
        this.m_loggedUserContext = loggedUserContext;
        // A new session starts disabled; a caller has to call SetEnabled(true) to turn it on.
        this.SetEnabled(false);
        this.database = database;
        this.m_synchronizedPath = synchronizedPath;
        this.SetSynchronizationType(synchronizationType);
        this.m_smartloggger = Logger.GetTraceSource(SynchronizationConstants.SmartTraceName, loggedUserContext);
        // The context is started and then disposed at once; it only marks that the session was
        // created.
        using (SmartTraceHandle context = this.m_smartloggger.CreateTraceContext(this, this.sessionId, "ctor", null))
            context.StartContext();
    }

    public IBardLocalPath GetLocalPath()
    {
        return this.m_synchronizedPath;
    }

    public void SetLocalPath(IBardLocalPath value)
    {
        this.m_synchronizedPath = value;
    }

    public ISynchronizationRoot GetSynchronizationRoot()
    {
        return this.m_parentSynchronizationRoot;
    }

    private void SetSynchronizationRoot(ISynchronizationRoot value)
    {
        this.m_parentSynchronizationRoot = value;
    }

    public IFileFilter GetFileFilter()
    {
        return this.m_parentFilter;
    }

    private void SetFileFilter(IFileFilter value)
    {
        this.m_parentFilter = value;
    }

    public IElementsCache GetElementsCache()
    {
        return this.m_subRootChildrenCache;
    }

    private void SetElementsCache(IElementsCache value)
    {
        this.m_subRootChildrenCache = value;
    }

    public DateTime ReadTimestamp()
    {
        return this.m_lastRootUpdateTime;
    }

    public void SetTimestamp(DateTime value)
    {
        this.m_lastRootUpdateTime = value;
    }

    public bool IsEnabled()
    {
        return this.m_isEnabled;
    }

    public void SetEnabled(bool value)
    {
        this.m_isEnabled = value;
    }

    public SynchronizationType GetSynchronizationType()
    {
        return this.m_synchronizationType;
    }

    private void SetSynchronizationType(SynchronizationType value)
    {
        this.m_synchronizationType = value;
    }

    public object GetLockObject()
    {
        return this.lockObject;
    }

    public ICollection<ISynchronizationTask> GetProcesses()
    {
        lock (this.lockObject)
        {
            // Only the field read happens under the lock. A caller that iterates the returned list
            // while other threads add or remove tasks must hold GetLockObject() itself, as
            // GetActionSet does.
            return this.synchronizedPathTasks;
        }
    }

    public IQuickFSTree GetTree()
    {
        return this.m_quickFSTree;
    }

    public bool AdvanceRotation()
    {
        lock (this.synchronizedPathTasks)
        {
            // If ActivelyRotChange were 3, calls one to three would return false and the fourth
            // would return true and reset the count, giving true once every four calls.
            this.m_rotationCounter = this.m_rotationCounter + 1;
            if (this.m_rotationCounter <= SynchronizationConstants.ActivelyRotChange)
                return false;
            this.m_rotationCounter = 0;
            return true;
        }
    }

    public void AddTask(ISynchronizationTask sourceTask)
    {
        using (SmartTraceHandle smartTraceHandle = this.m_smartloggger.CreateTraceContext(this, this.sessionId, "AddSourceTask", null))
        {
            lock (this.lockObject)
            {
                // The session tree is offered first and then each running task's tree in list
                // order. A task whose SetTree keeps the last tree it received ends up with the
                // tree of the last task in the list.
                sourceTask.SetTree(this.m_quickFSTree);
                this.synchronizedPathTasks.ForEach(task => sourceTask.SetTree(task.GetTree()));
                // The new task is queued only when no running task reports being related to it.
                bool needsToBeQueued = this.synchronizedPathTasks.Find(task => task.IsRelatedTo(sourceTask)) == null;
                bool could_be_used = sourceTask.GetTree().HasAtLeast(1);
                smartTraceHandle.TraceVerbose("Try adding to queue:needsToBeQueued={0}, usefulExceptions={1}", needsToBeQueued, could_be_used);
                if (needsToBeQueued && could_be_used)
                {
                    // The task is started while lockObject is still held, before it becomes
                    // visible in the list.
                    sourceTask.Start();
                    this.synchronizedPathTasks.Add(sourceTask);
                }
                else
                    sourceTask.Dispose();
            }
        }
    }

    public void RemoveTask(ISynchronizationTask sourceTask)
    {
        lock (this.lockObject)
        {
            this.synchronizedPathTasks.Remove(sourceTask);
        }
    }

    public bool TryRefreshRoot()
    {
        lock (this.m_syncLock)
        {
            try
            {
                // A missing root gives false, whether the lookup returns null or throws
                // ElementNotFoundException; any other exception is traced and also gives false.
                this.SetSynchronizationRoot(this.database.FindParentRootNode(this.GetLocalPath()));
                if (this.GetSynchronizationRoot() == null)
                    return false;
                // A FilterID of 0 selects the default filter. Any other value casts the database
                // to IProfilesDatabase, and if that cast fails the general catch traces it and
                // returns false.
                this.SetFileFilter(this.GetSynchronizationRoot().FilterID == 0L ? this.database.GetDefaultFilter() : ((IProfilesDatabase)this.database).GetFilter(this.GetSynchronizationRoot()));
                return true;
            }
            catch (ElementNotFoundException)
            {
                return false;
            }
            catch (Exception ex)
            {
                this.m_smartloggger.TraceException(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The cache is loaded only after TryRefreshRoot has found a root. If useCache is false, the
    /// database is asked to bypass its cache.
    /// </summary>
    public bool TryRefresh(bool useCache = true)
    {
        // m_syncLock is also taken inside TryRefreshRoot. Monitor locks are reentrant, so taking
        // it twice on the same thread is fine.
        lock (this.m_syncLock)
        {
            try
            {
                if (!this.TryRefreshRoot())
                    return false;
                // Reached only after TryRefreshRoot returned true, so the root is non-null here.
                this.SetElementsCache(this.database.GetAllElementBelowCached(this.GetSynchronizationRoot().TargetRemotePath, !useCache));
                return true;
            }
            catch (Exception ex)
            {
                this.m_smartloggger.TraceException(ex);
                return false;
            }
        }
    }

    public HashSet<QuickTreeAction> GetActionSet(IBardLocalPath path)
    {
        HashSet<QuickTreeAction> quickTreeActionSet = new HashSet<QuickTreeAction>();
        lock (this.lockObject)
        {
            foreach (ISynchronizationTask current in this.GetProcesses())
            {
                // Only Unbinded tasks whose tree contains the path add their QuickAction, and
                // duplicate actions collapse in the set.
                if (current.GetState() == RecoveryState.Unbinded && current.GetTree().Find(path) != null)
                    quickTreeActionSet.Add(current.GetTree().Find(path).QuickAction);
            }
        }
        // The set is empty when the path matches no Unbinded task's tree.
        return quickTreeActionSet;
    }
}
