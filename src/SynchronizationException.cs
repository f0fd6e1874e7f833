using System;

/// <summary>
/// Builds its message from an operation, an error code and details, using a looked-up format
/// string.
/// </summary>
internal class SynchronizationException : Exception
{
    private static string FormatMessage(int errorCode, string details, string operation)
    {
        return string.Format(StringLookup.vw(-1047981625), (object)operation, (object)errorCode, (object)details);
    }
}
