/*
 * Forms a chain of nodes, each linked to a parent, that hold synchronization sessions keyed by
 * local path, with one lock per node guarding its dictionary. Subclasses decide through
 * AcceptsItem which sessions a node keeps, and through OnItemAdded whether an add also travels up
 * to the parent. Removals and level changes are passed up the chain toward the root, each node
 * running its own hook on the way. Items a node rejects, or already holds, are offered to its
 * parent instead.
 */
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

internal abstract class SyncNodeBase
{
    private readonly ISynchronizationDatabase m_database;
    private readonly ICallbackRegistry m_callbackRegistry;
    private readonly SyncOptions m_options;
    private SyncNodeBase m_parent;
    private readonly Dictionary<IBardLocalPath, SynchronizationSession> m_items = new Dictionary<IBardLocalPath, SynchronizationSession>();
    protected object syncLock = new object();

    protected abstract bool AcceptsItem(SynchronizationSession item);

    /// <summary>
    /// Leaves database, callback registry and options null, unlike the checked constructor.
    /// </summary>
    protected SyncNodeBase()
    {
    }

    protected SyncNodeBase(ISynchronizationDatabase database, ICallbackRegistry callbackRegistry, SyncOptions options)
    {
        if (database == null)
            throw new ArgumentNullException("database");
        if (callbackRegistry == null)
            throw new ArgumentNullException("callbackRegistry");
        if (options == null)
            throw new ArgumentNullException("options");

        m_database = database;
        m_callbackRegistry = callbackRegistry;
        m_options = options;
    }

    public SyncNodeBase GetParent()
    {
        return m_parent;
    }

    public void SetParent(SyncNodeBase parent)
    {
        m_parent = parent;
    }

    /// <summary>
    /// The action runs while the lock is held, so it must not take a lock that another thread holds
    /// while waiting on this node.
    /// </summary>
    protected void ForEachItem(ItemAction action)
    {
        lock (syncLock)
        {
            foreach (SynchronizationSession item in m_items.Values)
                action(item);
        }
    }

    protected ISynchronizationDatabase GetDatabase()
    {
        return m_database;
    }

    /// <summary>
    /// Returns the live dictionary itself, and reads through it do not take syncLock.
    /// </summary>
    public IDictionary<IBardLocalPath, SynchronizationSession> GetItems()
    {
        return m_items;
    }

    public SyncOptions GetOptions()
    {
        return m_options;
    }

    protected ICallbackRegistry GetCallbackRegistry()
    {
        return m_callbackRegistry;
    }

    public virtual void OnLevelChanged(int level)
    {
    }

    /// <summary>
    /// Recurses to the root, calling OnLevelChanged on this node first and then on each ancestor in
    /// order.
    /// </summary>
    public void NotifyUp(int level)
    {
        OnLevelChanged(level);
        if (GetParent() != null)
            GetParent().NotifyUp(level);
    }

    /// <summary>
    /// The duplicate check and the add run under one lock, so of two concurrent adds of one path
    /// only the first is added here; the other goes to the parent.
    /// </summary>
    public void AddItem(SynchronizationSession item, bool flag)
    {
        bool added = false;
        if (AcceptsItem(item))
        {
            lock (syncLock)
            {
                // TryAdd returns false for a path already present and keeps the existing session.
                added = m_items.TryAdd(item.GetLocalPath(), item);
            }
        }
        if (added)
        {
            // With the base hook, which returns the default mode, the item is also added up the
            // chain; a subclass returning any other mode keeps it at this node only.
            ChangeMode mode = OnItemAdded(item.GetLocalPath(), flag);
            if (mode == default(ChangeMode) && GetParent() != null)
                GetParent().AddItem(item, flag);
        }
        else if (GetParent() != null)
        {
            GetParent().AddItem(item, flag);
        }
    }

    public void RemoveItem(IBardLocalPath path, ChangeMode mode)
    {
        bool removed = false;
        lock (syncLock)
        {
            if (m_items.ContainsKey(path))
            {
                m_items.Remove(path);
                removed = true;
            }
        }

        if (removed)
            OnItemRemoved(path);

        // Propagation does not depend on whether this node held the path, and the parent always
        // gets the default mode, so a default-mode removal reaches every ancestor.
        if (GetParent() != null && mode == default(ChangeMode))
            GetParent().RemoveItem(path, default(ChangeMode));
    }

    public virtual void OnReset()
    {
    }

    public virtual void OnRefreshed()
    {
    }

    public virtual void SyncNow(IBardLocalPath path, SyncNowMode mode, GuiProviderContext guiContext)
    {
    }

    public virtual bool IsEnabled()
    {
        return true;
    }

    protected virtual ChangeMode OnItemAdded(IBardLocalPath path, bool flag)
    {
        return default(ChangeMode);
    }

    protected virtual void OnItemRemoved(IBardLocalPath path)
    {
    }

    protected delegate void ItemAction(SynchronizationSession item);
}
