using System;

/// <summary>
/// Carries the session whose root a node captured or released.
/// </summary>
internal sealed class RootEventArgs : EventArgs
{
    private readonly SynchronizationSession session;

    public RootEventArgs(SynchronizationSession session)
    {
        this.session = session;
    }

    public SynchronizationSession GetSession()
    {
        return session;
    }
}
