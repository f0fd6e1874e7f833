/// <summary>
/// Holds a journal identifier and the next record position, read and written only through paired
/// getter and setter methods.
/// </summary>
internal sealed class UsnJournalState
{
    private long nextUSNRecord;

    private long journalID;

    public long GetNextRecord()
    {
        return this.nextUSNRecord;
    }

    internal void SetNextRecord(long value)
    {
        nextUSNRecord = value;
    }

    public long GetJournalId()
    {
        return this.journalID;
    }

    internal void SetJournalId(long value)
    {
        journalID = value;
    }
}
