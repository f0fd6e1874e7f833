/*
 * A synchronization node that reports itself disabled and rejects every session offered to it.
 */
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCommon.Paths;
using Utils;

internal sealed class NullWatchFilter : SyncNodeBase
{
    public override bool IsEnabled()
    {
        return false;
    }

    protected override bool AcceptsItem(SynchronizationSession prefix)
    {
        return false;
    }
}
