/*
 * Wraps a Win32 error code as an exception whose message combines the operation name, the code and
 * the system text for that code.
 */
using System;

internal class SynchronizationException : Exception
{
    public SynchronizationException(int errorCode, string operation)
        : base(FormatMessage(errorCode, new System.ComponentModel.Win32Exception(errorCode).Message, operation))
    {
    }

    private static string FormatMessage(int errorCode, string details, string operation)
    {
        return string.Format(StringLookup.Get(-1047981625), operation, errorCode, details);
    }
}
