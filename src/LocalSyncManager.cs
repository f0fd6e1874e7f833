/// <summary>
/// Tracks local synchronization roots through the change journal of the volume each root lives on.
/// A volume is opened once per path root and cached in a dictionary shared by item addition, sync
/// runs and the acceptance check. OnItemAdded and SyncNow both run their journal work inside
/// RunAndUpdatePositions. That method reports any escaping exception through the callback registry
/// and then, in every case, stores the current journal position for items collected as pending or
/// failed. RunForVolume runs inside it and turns journal errors into collected items, and it tries
/// to create the journal when the journal is not active.
/// </summary>
internal sealed class LocalSyncManager : SyncRootHandle
{
    /// <summary>
    /// Keyed by Path.GetPathRoot of the local path, for example "C:\", while the handle itself is
    /// opened on the trimmed form of that root.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, VolumeHandle> volumes = new System.Collections.Generic.Dictionary<string, VolumeHandle>();
    private readonly UsnTrackingCoordinator trackingCoordinator;
    private readonly Utils.ILoggedUserContext userContext;
    private readonly Utils.SmartTraceSource traceSource;
    private readonly IBardCoreStructure.FunctionalSubsystems.WorkingCopies.IFileSystemInfoCache fileSystemInfoCache;
    /// <summary>
    /// The same id is passed to every CreateTraceContext call, so the constructor trace and the
    /// SyncNow traces share one context id.
    /// </summary>
    private readonly System.Guid contextId = System.Guid.NewGuid();

    public LocalSyncManager(IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.ISynchronizationDatabase database, ICallbackRegistry callbackRegistry, SyncOptions options, IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement.ITransferTasksManager transferTasksManager, ProcessFactory processFactory, Utils.ILoggedUserContext loggedUserContext, IBardCoreStructure.FunctionalSubsystems.WorkingCopies.IFileSystemInfoCache fileSystemCache) : base(database, callbackRegistry, options)
    {
        fileSystemInfoCache = fileSystemCache;
        if (transferTasksManager == null)
        {
            throw new System.ArgumentNullException(StringLookup.Get(-1047982027));
        }

        userContext = loggedUserContext;
        traceSource = Utils.Logger.GetTraceSource(JalvoMex.SynchronizationConstants.SmartTraceName, userContext);
        trackingCoordinator = new UsnTrackingCoordinator(database, processFactory, userContext);
        // The context is started and disposed straight away, so it covers only the construction.
        using (Utils.SmartTraceHandle traceHandle = traceSource.CreateTraceContext(this, contextId, StringLookup.Get(-1047986038), null))
        {
            traceHandle.StartContext();
        }
    }

    protected override ChangeMode OnItemAdded(IBardCommon.Paths.IBardLocalPath path, bool force)
    {
        // Read with the indexer and no presence check, so the session must already be in the item
        // map for this path.
        SynchronizationSession session = this.GetItems()[path];

        // If the root cannot be refreshed, the item is still reported as watched, but it stays
        // disabled and gets no journal setup.
        if (!session.TryRefreshRoot())
        {
            return ChangeMode.Watched;
        }

        string root = System.IO.Path.GetPathRoot(path.FullPath);
        VolumeHandle volume = null;

        if (!volumes.ContainsKey(root))
        {
            try
            {
                // When opening the volume fails with SynchronizationException, the root is
                // released and the session is left disabled.
                volume = new VolumeHandle(UsnTrackingCoordinator.GetTrimmedPathRoot(root));
            }
            catch (SynchronizationException exception)
            {
                traceSource.TraceException(exception);
                ReleaseRoot(session);
                return ChangeMode.Watched;
            }

            volumes.Add(root, volume);
        }
        // Read back from the map so that a volume opened on an earlier call for the same root is
        // reused.
        volume = volumes[root];

        UsnJournalTracker rootItem = new UsnJournalTracker(session, trackingCoordinator);
        // pendingItems starts empty and gains the root item only when its position must be
        // written. seedItems is the batch that RunForVolume adds to pendingItems if the journal
        // query fails.
        System.Collections.Generic.HashSet<UsnJournalTracker> pendingItems = new System.Collections.Generic.HashSet<UsnJournalTracker>();
        System.Collections.Generic.HashSet<UsnJournalTracker> seedItems = new System.Collections.Generic.HashSet<UsnJournalTracker>()
        {
            rootItem
        };

        this.RunAndUpdatePositions<UsnJournalTracker>(delegate
        {
            this.RunForVolume(delegate
            {
                volume = volumes[root];
                // Querying first confirms that the journal can be read before any position is
                // stored for this root.
                volume.QueryJournal();

                // No stored tracking data means this root has never recorded a position, so it is
                // queued for UpdateJournalPositions to write the current next USN.
                if (trackingCoordinator.GetTrackingData(session.GetSynchronizationRoot().TargetRemotePath) == null)
                {
                    pendingItems.Add(rootItem);
                }
            }, seedItems, pendingItems, volume);
        }, pendingItems);

        // Also reached when the journal work failed, because RunAndUpdatePositions dispatches the
        // exception instead of rethrowing it.
        session.SetEnabled(true);
        return ChangeMode.Watched;
    }

    protected override void OnItemRemoved(IBardCommon.Paths.IBardLocalPath path)
    {
    }

    private bool TryCreateJournal(VolumeHandle volume)
    {
        bool result;

        try
        {
            // The arguments are passed to VolumeHandle.CreateJournal as given. A failure of either
            // kind is traced and reported as false, and the only caller ignores the result.
            volume.CreateJournal(100, 1);
            return true;
        }
        catch (SynchronizationException exception)
        {
            traceSource.TraceException(exception);
            return false;
        }
        catch (System.Exception exception)
        {
            traceSource.TraceException(exception);
            result = false;
        }

        return result;
    }

    private void UpdateJournalPositions<T>(System.Collections.Generic.IEnumerable<T> items) where T : JournalSyncItem
    {
        foreach (T item in items)
        {
            // ResyncBranch runs before each item's position is read and sits outside the try, so
            // an exception from it ends the loop and propagates.
            ResyncBranch(item);
            try
            {
                string root = System.IO.Path.GetPathRoot(item.GetLocalPath().FullPath);
                // Items on a root with no cached volume are skipped and keep their stored
                // position.
                if (this.volumes.ContainsKey(root))
                {
                    FileInfoSnapshot journalData = this.volumes[root].QueryJournal();
                    item.UpdateJournalPosition(journalData.GetNextUsn(), journalData.GetJournalId());
                }
            }
            catch (System.Exception exception)
            {
                this.traceSource.TraceException(exception);
                // A failure while reading the journal or storing the position releases that item's
                // session root instead of propagating, so the remaining items are still processed.
                this.ReleaseRoot(item.GetInnerElement());
            }
        }
    }

    private void RunForVolume<T>(System.Action action, System.Collections.Generic.IEnumerable<T> items, System.Collections.Generic.ICollection<T> failedItems, VolumeHandle volume) where T : JournalSyncItem
    {
        // Adds every item of the batch, not only the one that failed, so the whole batch gets its
        // position rewritten afterwards.
        System.Action collectItems = delegate
        {
            foreach (T item in items)
            {
                failedItems.Add(item);
            }
        };
        try
        {
            action();
        }
        catch (JournalNotActiveException exception)
        {
            traceSource.TraceException(exception);
            // An inactive journal is created before the batch is collected, so the position update
            // that follows reads from the new journal.
            TryCreateJournal(volume);
            collectItems();
        }
        catch (SynchronizationException exception)
        {
            traceSource.TraceException(exception);
            collectItems();
        }
        catch (System.Exception)
        {
            // Unexpected exceptions still collect the batch before rethrowing, so
            // RunAndUpdatePositions can report the error and update those items.
            collectItems();
            throw;
        }
    }

    private void RunAndUpdatePositions<T>(System.Action action, System.Collections.Generic.ICollection<T> items) where T : JournalSyncItem
    {
        try
        {
            action();
        }
        catch (System.Exception exception)
        {
            // The exception is reported as a JournalFailure message rather than rethrown, and the
            // finally block runs afterwards.
            GetCallbackRegistry().Dispatch(new JournalFailure(exception));
        }
        finally
        {
            // Also runs on success, so items added during the action always get their journal
            // position stored.
            this.UpdateJournalPositions<T>(items);
        }
    }

    public override void SyncNow(IBardCommon.Paths.IBardLocalPath path, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.SyncNowMode mode, IBardCoreStructure.HighLevelLogic.GUI.GuiProviderContext context)
    {
        using (Utils.SmartTraceHandle traceHandle = this.traceSource.CreateTraceContext(this, contextId, StringLookup.Get(-1047986026), StringLookup.Get(-1047986005), path))
        {
            // Gathers sessions that have no stored tracking data, plus whole root batches whose
            // journal work failed in RunForVolume, so all of them get a fresh position at the end.
            System.Collections.Generic.HashSet<JournalSyncItem> failedItems = new System.Collections.Generic.HashSet<JournalSyncItem>();

            this.RunAndUpdatePositions<JournalSyncItem>(delegate
            {
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<JournalSyncItem>> itemsByRoot = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<JournalSyncItem>>();
                System.Action<JournalSyncItem> group = delegate (JournalSyncItem syncItem)
                {
                    string itemRoot = System.IO.Path.GetPathRoot(syncItem.GetLocalPath().FullPath);
                    if (!itemsByRoot.ContainsKey(itemRoot))
                    {
                        itemsByRoot.Add(itemRoot, new System.Collections.Generic.List<JournalSyncItem>());
                    }
                    itemsByRoot[itemRoot].Add(syncItem);
                };
                // Only the scan over sessions holds syncLock; the journal queries and
                // synchronization for each root run after the lock is released.
                lock (this.syncLock)
                {
                    foreach (SynchronizationSession session in this.GetItems().Values)
                    {
                        // Disabled sessions are only traced and take no part in this run, not even
                        // in the position update.
                        if (!session.IsEnabled())
                        {
                            traceHandle.TraceInformation(StringLookup.Get(-1047981968), session.GetLocalPath(), session.IsEnabled());
                            continue;
                        }

                        JournalSyncItem item = new JournalSyncItem(session, this.trackingCoordinator);
                        IBardCoreStructure.DataElements.USNJournalTrackingData trackingData = this.trackingCoordinator.GetTrackingData(session.GetSynchronizationRoot().TargetRemotePath);

                        // Without tracking data the item has no position to synchronize from, so
                        // it goes straight to failedItems to be given the current one.
                        if (trackingData == null)
                        {
                            failedItems.Add(item);

                            continue;
                        }

                        item.SetTrackingData(trackingData);
                        group(item);
                    }
                }

                foreach (string root in itemsByRoot.Keys)
                {
                    // Every grouped root is expected to have an open volume. A missing one throws
                    // outside RunForVolume, which skips the remaining roots and is reported by
                    // RunAndUpdatePositions.
                    if (!this.volumes.ContainsKey(root))
                    {
                        throw new System.Exception(StringLookup.Get(-1047982062) + root);
                    }

                    VolumeHandle volume = this.volumes[root];
                    System.Collections.Generic.ICollection<JournalSyncItem> items = itemsByRoot[root];

                    this.RunForVolume(delegate
                    {
                        volume.QueryJournal();
                        this.trackingCoordinator.SynchronizeItems<JournalSyncItem>(volume, items, failedItems);
                    }, items, failedItems, volume);
                }
            }, failedItems);
        }
    }

    protected override bool AcceptsItem(SynchronizationSession session)
    {
        // Volumes are keyed by the untrimmed root; mounted paths fall back to the cache check.
        if (this.volumes.ContainsKey(UsnTrackingCoordinator.GetPathRoot(session.GetLocalPath().FullPath)))
        {
            return true;
        }

        // Any path that is neither on an opened volume nor a MountedLocalPath is refused.
        IBardCommon.Paths.LocalPaths.MountedLocalPath mountedPath = session.GetLocalPath() as IBardCommon.Paths.LocalPaths.MountedLocalPath;

        if (mountedPath != null)
        {
            return this.fileSystemInfoCache.IsVssSupported(mountedPath);
        }

        return false;
    }
}
