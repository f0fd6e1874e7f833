/// <summary>
/// Read-only wrapper over a UsnJournalData value, where each getter returns one of its fields under
/// its own accessor name. LocalSyncManager reads GetAllocationSize and GetFileIndex as the
/// journal's next USN and journal id.
/// </summary>
internal sealed class FileInfoSnapshot
{
    private UsnJournalData journalData;

    internal FileInfoSnapshot(UsnJournalData data)
    {
        journalData = data;
    }

    public long GetCreationTime()
    {
        return journalData.AllocationDelta;
    }

    public long GetLastAccessTime()
    {
        return journalData.FirstUsn;
    }

    public long GetLastWriteTime()
    {
        return journalData.LowestValidUsn;
    }

    public long GetChangeTime()
    {
        return journalData.MaximumSize;
    }

    public long GetAllocationSize()
    {
        return journalData.NextUsn;
    }

    public long GetEndOfFile()
    {
        return journalData.MaxUsn;
    }

    public ulong GetFileIndex()
    {
        return journalData.JournalId;
    }
}
