using System;

/// <summary>Access to the volume was denied.</summary>
internal sealed class VolumeAccessDeniedException : SynchronizationException
{
    public VolumeAccessDeniedException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The volume was not found.</summary>
internal sealed class VolumeNotFoundException : SynchronizationException
{
    public VolumeNotFoundException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Any other system error.</summary>
internal sealed class SystemErrorException : SynchronizationException
{
    public SystemErrorException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Invalid function: the volume has no change journal.</summary>
internal sealed class JournalUnsupportedException : SynchronizationException
{
    public JournalUnsupportedException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The change journal is being deleted.</summary>
internal sealed class JournalDeletingException : SynchronizationException
{
    public JournalDeletingException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The change journal is not active.</summary>
internal sealed class JournalNotActiveException : SynchronizationException
{
    public JournalNotActiveException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Reading the change journal failed.</summary>
internal sealed class JournalReadException : SynchronizationException
{
    public JournalReadException(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>A journal record's path could not be resolved.</summary>
internal sealed class PathResolutionException : Exception
{
}

/// <summary>Enumerating the children of a tree node failed.</summary>
internal sealed class IterationException : Exception
{
    public IterationException(Exception inner) : base(inner.Message, inner) { }
}
