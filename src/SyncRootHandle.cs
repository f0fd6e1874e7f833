using System;
using System.Collections.Generic;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;

/// <summary>
/// A node that watches roots by itself; it tells the manager through events when a branch needs a
/// full resync, when it gives a root back and when it takes one over.
/// </summary>
internal abstract class SyncRootHandle : SyncNodeBase
{
    public event EventHandler<LocalPathChangedEventArgs> LocalPathChanged;
    public event EventHandler<RootEventArgs> RootReleased;
    public event EventHandler<RootEventArgs> RootCaptured;

    protected SyncRootHandle(ISynchronizationDatabase database, ICallbackRegistry callbackRegistry, SyncOptions options)
        : base(database, callbackRegistry, options)
    {
    }

    /// <summary>
    /// The item's branch is resynchronized in full.
    /// </summary>
    protected void ResyncBranch(JournalSyncItem item)
    {
        EventHandler<LocalPathChangedEventArgs> handler = LocalPathChanged;
        if (handler != null)
            handler(this, new LocalPathChangedEventArgs(item.GetLocalPath()));
    }

    /// <summary>
    /// The session's root goes back to the node that holds every root.
    /// </summary>
    protected void ReleaseRoot(SynchronizationSession session)
    {
        EventHandler<RootEventArgs> handler = RootReleased;
        if (handler != null)
            handler(this, new RootEventArgs(session));
    }

    /// <summary>
    /// Refreshes the branch's root, filter and elements from the database.
    /// </summary>
    protected void VisitBranch(SynchronizationSession session)
    {
        session.TryRefresh(true);
    }

    protected void VisitBranches(IEnumerable<SynchronizationSession> sessions)
    {
        foreach (SynchronizationSession session in sessions)
            VisitBranch(session);
    }

    /// <summary>
    /// The trees of these branches are rebuilt by a full resync.
    /// </summary>
    protected void UpdateCachedTreesForBranches(IEnumerable<SynchronizationSession> sessions)
    {
        EventHandler<LocalPathChangedEventArgs> handler = LocalPathChanged;
        foreach (SynchronizationSession session in sessions)
        {
            if (handler != null)
                handler(this, new LocalPathChangedEventArgs(session.GetLocalPath()));
        }
    }

    /// <summary>
    /// A moved watcher now covers these branches: this node takes them over.
    /// </summary>
    protected void CaptureBranches(IEnumerable<SynchronizationSession> sessions)
    {
        EventHandler<RootEventArgs> handler = RootCaptured;
        foreach (SynchronizationSession session in sessions)
        {
            if (handler != null)
                handler(this, new RootEventArgs(session));
        }
    }
}
