/*
 * Keeps an in-memory map from synchronization root to USN journal tracking data, loaded from the
 * database when the object is built and written through to the database on every add or update,
 * both under one lock. SynchronizeItems uses the saved positions: it reads one volume's journal
 * from the lowest saved position of the given branches, marks changed paths in each branch's quick
 * tree, queues a tree process for each branch with marks, and moves their saved positions forward.
 * Branches whose position can no longer be read from the journal are handed back through
 * updatedBranches and are not scanned.
 */
using IBardCoreStructure.DataElements;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.Impl;
using Utils;

internal sealed class UsnTrackingCoordinator
{
    #region  static

    /// <summary>
    /// True only when every bit of value is set in actions: actions 0x5 with value 0x4 gives 0x4 ==
    /// 0x4, true; with value 0x6 it gives 0x4 != 0x6, false. A value of zero always passes.
    /// </summary>
    internal static bool HasFlag(uint actions, JournalAccessRight value)
    {
        return ((actions & (uint) value) == (uint) value);
    }

    #endregion  static
    #region  instance

    /// <summary>
    /// Field ISynchronizationDatabase synchDatabase
    /// </summary>
    private readonly ISynchronizationDatabase synchDatabase;

    /// <summary>
    /// Field Dictionary<IBardVisualRemotePath, USNJournalTrackingData> pathToUSNData
    /// </summary>
    private readonly Dictionary<IBardVisualRemotePath, USNJournalTrackingData> pathToUSNData = 
        new Dictionary<IBardVisualRemotePath, USNJournalTrackingData>();

    /// <summary>
    /// Field ProcessFactory processFactory
    /// </summary>
    private readonly ProcessFactory processFactory;

    /// <summary>
    /// Field ILoggedUserContext loggedUser
    /// </summary>
    private readonly ILoggedUserContext loggedUser;

    /// <summary>
    /// Guards pathToUSNData and the database writes made with it; UpdateTrackingData takes it again
    /// from inside AddTrackingData, which works because lock is reentrant on the same thread.
    /// </summary>
    private readonly object syncObject = new object();

    /// <summary>
    /// Initializes a new instance of the <see cref="UsnTrackingCoordinator"/> class.
    /// </summary>
    public UsnTrackingCoordinator(ISynchronizationDatabase database, ProcessFactory processFactory, ILoggedUserContext logUser)
    {
        // The database is read at once by RebuildCache, so it must be present before anything else
        // is set.
        if (database == null)
        {
            throw new ArgumentNullException("database");
        }

        synchDatabase = database;
        this.processFactory = processFactory;
        loggedUser = logUser;
        RebuildCache();
    }

    private void RebuildCache()
    {
        // Dictionary.Add throws if two stored entries share a synchronization root.
        foreach (var trackingData in synchDatabase.GetAllUSNTrackingData())
        {
            pathToUSNData.Add(trackingData.SynchronizationRoot, trackingData);
        }
    }

    /// <summary>
    /// Gets the root from path without directory separators.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns></returns>
    public static string GetTrimmedPathRoot(string p)
    {
        char[] pathSeparators = new[] {Path.DirectorySeparatorChar};
        // For "C:\data" the root "C:\" is trimmed to "C:".
        return Path.GetPathRoot(p).Trim(pathSeparators);
    }

    /// <summary>
    /// Gets the path root.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns></returns>
    public static string GetPathRoot(string p)
    {
        return Path.GetPathRoot(p);
    }

    /// <summary>
    /// Removes the drive prefix from the path.
    /// </summary>
    /// <param name="p">The p.</param>
    /// <returns></returns>
    public static string StripDrivePrefix(string p)
    {
        // Drops the first two characters, so "C:\data" becomes "\data"; a string shorter than two
        // characters throws.
        return p.Substring(2);
    }

    /// <summary>
    /// Gets the USN tracking data.
    /// </summary>
    /// <param name="wspath">The wspath.</param>
    /// <returns></returns>
    public USNJournalTrackingData GetTrackingData(IBardVisualRemotePath wspath)
    {
        lock (syncObject)
        {
            // A root with no entry yields null rather than an exception.
            if (!pathToUSNData.ContainsKey(wspath))
            {
                return null;
            }

            return this.pathToUSNData[wspath];
        }
    }

    /// <summary>
    /// Sets the USN tracking data.
    /// </summary>
    /// <param name="trackingData">The tracking data.</param>
    public void AddTrackingData(USNJournalTrackingData trackingData)
    {
        lock (syncObject)
        {
            // A new root is cached and inserted into the database; a known root is routed to
            // UpdateTrackingData, which replaces the entry and updates the stored row.
            if (!pathToUSNData.ContainsKey(trackingData.SynchronizationRoot))
            {
                pathToUSNData.Add(trackingData.SynchronizationRoot, trackingData);
                using (var synchDBLock = this.synchDatabase.GetDatabaseWriteLock(true))
                {
                    this.synchDatabase.AddUSNTrackingData(trackingData, synchDBLock);
                }
            }
            else
            {
                UpdateTrackingData(trackingData);
            }
        }
    }

    /// <summary>
    /// Updates the USN tracking data.
    /// </summary>
    /// <param name="trackingData">The tracking data.</param>
    public void UpdateTrackingData(USNJournalTrackingData trackingData)
    {
        lock (syncObject)
        {
            this.pathToUSNData[trackingData.SynchronizationRoot] = trackingData;

            using (var synchDBLock = this.synchDatabase.GetDatabaseWriteLock(true))
            {
                this.synchDatabase.UpdateUSNTrackingData(trackingData, synchDBLock);
            }
        }
    }

    internal void SynchronizeItems<TBranch>(VolumeHandle volume, ICollection<TBranch> branches, ICollection<TBranch> updatedBranches)
        where TBranch : JournalSyncItem
    {
        // This first snapshot gives the journal's first USN and id for the staleness test, and its
        // next USN becomes the upper bound of the read.
        FileInfoSnapshot journalSnapshot = volume.QueryJournal();

        ICollection<InitialSyncProcess> disposables = new HashSet<InitialSyncProcess>();
        Dictionary<IBardLocalPath, TBranch> pathsToBranches = new Dictionary<IBardLocalPath, TBranch>();

        Dictionary<string, PathExclusionFilter.MetadataDirectoryTag> directories = new Dictionary<string, PathExclusionFilter.MetadataDirectoryTag>();

        // Starts at long.MaxValue so the first kept branch sets the minimum; the read begins at
        // the oldest position any kept branch still needs.
        long lowestUsn = long.MaxValue;
        long newestUSNRecord = journalSnapshot.GetNextUsn();

        ItemResolver<TBranch> cachedTreeUpdateAccessor = null;

        Action disposeLocks =
            delegate
            {
                foreach (var disposable in disposables)
                {
                    disposable.Dispose();
                }
            };

        // Moves every remaining branch into updatedBranches and empties both branch collections,
        // so the caller handles them as branches the journal could not serve.
        Action flushBranches =
            delegate
            {
                foreach (var branch in branches)
                {
                    updatedBranches.Add(branch);
                }

                branches.Clear();
                pathsToBranches.Clear();
            };

        // Writes the same journal position and id into every branch still in branches.
        Action<long, ulong> reportProgress =
            delegate(long nextRecord, ulong currentJournalID)
            {
                foreach (var branch in branches)
                {
                    branch.UpdateJournalPosition(nextRecord, currentJournalID);
                }
            };

        List<TBranch> processedBranches = new List<TBranch>();

        foreach (var branch in branches)
        {
            // A saved position below the journal's first USN means older records were dropped, and
            // a changed journal id means the journal itself differs; such branches go to
            // updatedBranches. Example: positions 200 and 500 with first USN 300 send the first
            // branch out and keep the second.
            if ((branch.GetTrackingData().NextUSNRecord < journalSnapshot.GetFirstUsn()) ||
                    (branch.GetTrackingData().JournalID != journalSnapshot.GetJournalId()))
            {
                updatedBranches.Add(branch);

                processedBranches.Add(branch);
            }
            else
            {
                // Keyed by the path without its drive prefix and tagged as directory or file by
                // what exists on disk now; the filter gets these as the paths whose records are
                // wanted.
                directories.Add(UsnTrackingCoordinator.StripDrivePrefix(branch.GetLocalPath().FullPath), (Directory.Exists(branch.GetLocalPath().FullPath) ? PathExclusionFilter.MetadataDirectoryTag.Directory : PathExclusionFilter.MetadataDirectoryTag.File));

                pathsToBranches.Add(branch.GetLocalPath(), branch);

                if (branch.GetTrackingData().NextUSNRecord < lowestUsn)
                {
                    lowestUsn = branch.GetTrackingData().NextUSNRecord;
                }
            }
        }

        // Removal waits until the loop ends because branches cannot change while it is being
        // enumerated.
        foreach (var processedBranch in processedBranches)
        {
            branches.Remove(processedBranch);
        }

        // With no branch left there is nothing to scan, and lowestUsn would still be
        // long.MaxValue.
        if (branches.Count == 0)
        {
            return;
        }

        // Reads from lowestUsn up to the snapshot's next USN, passes a one-entry exclusion set,
        // and asks only for the directory attribute and the create, delete, rename and data-change
        // reasons.
        PathExclusionFilter extractionArguments =
               new PathExclusionFilter(directories,
                                          new HashSet<string> { ("skype") },
                                          JournalAccessRight.FILE_ATTRIBUTE_DIRECTORY | JournalAccessRight.USN_REASON_RENAME_NEW_NAME |
                                          JournalAccessRight.USN_REASON_RENAME_OLD_NAME | JournalAccessRight.USN_REASON_FILE_DELETE |
                                          JournalAccessRight.USN_REASON_FILE_CREATE | JournalAccessRight.USN_REASON_DATA_TRUNCATION |
                                          JournalAccessRight.USN_REASON_DATA_EXTEND | JournalAccessRight.USN_REASON_DATA_OVERWRITE,
                                           null,
                                           lowestUsn,
                                           newestUSNRecord
                                          );

        // Resolves a record's path to the branch in pathsToBranches that covers it, so each record
        // lands in one branch's quick tree.
        cachedTreeUpdateAccessor = new ItemResolver<TBranch>(pathsToBranches);

        VolumeHandle.RecordCallback inserter = 
            delegate(NativeFileRecord x)
            {
                var tempTreeBranch = cachedTreeUpdateAccessor.Find(IBardLocalPath.Wrap(x.GetPathByParent()));

                // A record for a path that still exists is a change to keep; a missing path is
                // checked for delete or old-name reasons instead.
                if (Directory.Exists(x.GetPathByParent()) || File.Exists(x.GetPathByParent()))
                {
                    if (HasFlag(x.GetReason(), JournalAccessRight.FILE_ATTRIBUTE_DIRECTORY))
                    {
                        // The outer test already required the directory flag, which is also in
                        // this list, so every record for an existing directory is marked Update.
                        if (HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_DATA_EXTEND) ||
                            HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_DATA_OVERWRITE) ||
                            HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_DATA_TRUNCATION) ||
                            HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_FILE_CREATE) ||
                            HasFlag(x.GetReason(), JournalAccessRight.FILE_ATTRIBUTE_DIRECTORY) ||
                            HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_RENAME_NEW_NAME))
                        {
                            Logger.WriteText(this.loggedUser, "Synch mark modifed [dir] metadata: {0}, {1}", x.GetPathByParent(), x.GetReason());
                            tempTreeBranch.GetQuickTree().AddUnrootedPath(x.GetPathByReference(), QuickTreeAction.Update, null);
                        }
                    }
                    else
                    {
                        // A file that still exists is only logged and gets no mark here.
                        Logger.WriteText(this.loggedUser, "Synch mark modifed [file] metadata: {0}, {1}", x.GetPathByParent(), x.GetReason());
                    }
                }
                else
                {
                    if (HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_FILE_DELETE) ||
                        HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_RENAME_OLD_NAME))
                    {
                        tempTreeBranch.GetQuickTree().AddUnrootedPath(x.GetPathByReference(), QuickTreeAction.Remove, null);
                    }
                }

                // A new-name rename is marked whether or not the path exists, and also queues a
                // recovery process for that path on the branch.
                if (HasFlag(x.GetReason(), JournalAccessRight.USN_REASON_RENAME_NEW_NAME))
                {
                    tempTreeBranch.GetQuickTree().AddUnrootedPath(x.GetPathByReference(), QuickTreeAction.Update, null);
                    tempTreeBranch.AddTask(this.processFactory.CreateRecoveryProcess(IBardLocalPath.Wrap(x.GetPathByParent()), GuiProviderContext.InteractiveGui));
                }
            };

        try
        {
            volume.ReadRecords(inserter, extractionArguments);
            
            // Taken once after the read so every tree process from this pass carries the same
            // time.
            DateTime updateTime = DateTime.Now;
            journalSnapshot = volume.QueryJournal();

            //check if changes occured
            if (journalSnapshot.GetFirstUsn() > lowestUsn)
            {
                flushBranches();
                disposeLocks();

                return;
            }

            foreach (var updatedBranch in branches)
            {
                // Branches with nothing marked get no tree process.
                if (updatedBranch.GetQuickTree().HasAtLeast(1))
                {
                    updatedBranch.AddTask(this.processFactory.CreateTreeProcess(updatedBranch.GetLocalPath(), updatedBranch.GetQuickTree(), updateTime, GuiProviderContext.InteractiveGui));
                }
            }

            // Saves the bound captured before the read, not the current next USN, so records
            // written during the read are read again on the next pass.
            reportProgress(newestUSNRecord, journalSnapshot.GetJournalId());
        }
        catch(SynchronizationException)
        {
            // Both handlers release the disposables and rethrow with throw, which keeps the
            // original stack trace.
            disposeLocks();

            throw;
        }
        catch(Exception)
        {
            disposeLocks();

            throw;
        }
    }
    #endregion  instance
}
