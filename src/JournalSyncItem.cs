/// <summary>
/// Pairs a synchronization session with the shared UsnTrackingCoordinator and a USN tracking
/// record, so the journal position reached for that session can be stored. SetTrackingData must be
/// called before UpdateJournalPosition, because that method writes the new next USN and journal id
/// into the record and then hands the record to the coordinator.
/// </summary>
internal class JournalSyncItem : SyncRootAdapter
{
    protected UsnTrackingCoordinator coordinator;
    private readonly IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree quickTree = new UsnJorunalReader.Exceptions.QuickFSTree();
    private IBardCoreStructure.DataElements.USNJournalTrackingData trackingData;

    public JournalSyncItem(SynchronizationSession session, UsnTrackingCoordinator coordinator) : base(session)
    {
        if (coordinator == null)
        {
            throw new System.ArgumentNullException(StringLookup.Get(-1047982838));
        }

        this.coordinator = coordinator;
    }

    public IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree GetQuickTree()
    {
        return quickTree;
    }

    public IBardCoreStructure.DataElements.USNJournalTrackingData GetTrackingData()
    {
        return trackingData;
    }

    public void SetTrackingData(IBardCoreStructure.DataElements.USNJournalTrackingData data)
    {
        trackingData = data;
    }

    public virtual void UpdateJournalPosition(long nextUsn, ulong journalId)
    {
        GetTrackingData().NextUSNRecord = nextUsn;
        GetTrackingData().JournalID = journalId;
        coordinator.UpdateTrackingData(GetTrackingData());
    }
}
