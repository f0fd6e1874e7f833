/// <summary>
/// Counts the bytes and the records a journal read returned; both start at zero.
/// </summary>
internal sealed class UsnJournalState
{
    private long bytesRead;

    private long recordCount;

    public long GetBytesRead()
    {
        return this.bytesRead;
    }

    internal void SetBytesRead(long value)
    {
        bytesRead = value;
    }

    public long GetRecordCount()
    {
        return this.recordCount;
    }

    internal void SetRecordCount(long value)
    {
        recordCount = value;
    }
}
