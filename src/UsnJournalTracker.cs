using IBardCoreStructure.DataElements;

internal sealed class UsnJournalTracker : JournalSyncItem
{
    /// <summary>
    /// Records the journal id and USN against the sync root's remote target path.
    /// </summary>
    public override void UpdateJournalPosition(long usn, ulong journalId)
    {
        USNJournalTrackingData trackingData = new USNJournalTrackingData(GetSynchronizationRoot().TargetRemotePath, journalId, usn);
        remoteService.hp(trackingData);
    }
}
