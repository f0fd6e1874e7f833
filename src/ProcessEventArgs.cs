/*
 * Event arguments that carry a single synchronization task, stored by the constructor and returned
 * as is by GetProcess.
 */
using System;

internal sealed class ProcessEventArgs : EventArgs
{
    private ISynchronizationTask m_process;

    public ProcessEventArgs(ISynchronizationTask process)
    {
        SetProcess(process);
    }

    public ISynchronizationTask GetProcess()
    {
        return this.m_process;
    }

    private void SetProcess(ISynchronizationTask process)
    {
        this.m_process = process;
    }
}
