using System;

/// <summary>Access to the volume was denied.</summary>
internal sealed class w : SynchronizationException
{
    public w(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The volume was not found.</summary>
internal sealed class ef : SynchronizationException
{
    public ef(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Any other system error.</summary>
internal sealed class n : SynchronizationException
{
    public n(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Invalid function: the volume has no change journal.</summary>
internal sealed class dq : SynchronizationException
{
    public dq(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The change journal is being deleted.</summary>
internal sealed class co : SynchronizationException
{
    public co(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>The change journal is not active.</summary>
internal sealed class k : SynchronizationException
{
    public k(int errorCode, string operation) : base(errorCode, operation) { }
}

/// <summary>Reading the change journal failed.</summary>
internal sealed class an : SynchronizationException
{
    public an(int errorCode, string operation) : base(errorCode, operation) { }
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
