/*
 * Records each reported journal position by handing the coordinator tracking data built from the
 * root's target remote path, the journal id and the USN.
 */
using IBardCoreStructure.DataElements;

internal sealed class UsnJournalTracker : JournalSyncItem
{
    public UsnJournalTracker(SynchronizationSession session, UsnTrackingCoordinator coordinator) : base(session, coordinator)
    {
    }

    public override void UpdateJournalPosition(long usn, ulong journalId)
    {
        USNJournalTrackingData trackingData = new USNJournalTrackingData(GetSynchronizationRoot().TargetRemotePath, journalId, usn);
        coordinator.AddTrackingData(trackingData);
    }
}
