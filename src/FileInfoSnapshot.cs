/// <summary>
/// Read-only accessor over a UsnJournalData captured at construction, with each getter returning
/// one of its fields. LocalSyncManager reads the next USN and journal id from it to store a
/// tracking position.
/// </summary>
internal sealed class FileInfoSnapshot
{
    private UsnJournalData journalData;

    internal FileInfoSnapshot(UsnJournalData data)
    {
        journalData = data;
    }

    public long GetAllocationDelta()
    {
        return journalData.AllocationDelta;
    }

    public long GetFirstUsn()
    {
        return journalData.FirstUsn;
    }

    public long GetLowestValidUsn()
    {
        return journalData.LowestValidUsn;
    }

    public long GetMaximumSize()
    {
        return journalData.MaximumSize;
    }

    public long GetNextUsn()
    {
        return journalData.NextUsn;
    }

    public long GetMaxUsn()
    {
        return journalData.MaxUsn;
    }

    public ulong GetJournalId()
    {
        return journalData.JournalId;
    }
}
