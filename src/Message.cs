using System;

/// <summary>
/// Levels of the messages dispatched through ICallbackRegistry; nh is the lowest.
/// </summary>
internal enum LogLevel
{
    nh = 0,
    Error = 1
}

/// <summary>
/// A message dispatched through ICallbackRegistry: a level and a text.
/// </summary>
internal class Message
{
    private readonly LogLevel level;
    private readonly string text;

    public Message(LogLevel level, string text)
    {
        this.level = level;
        this.text = text;
    }

    public string GetText()
    {
        return text;
    }

    public LogLevel sg()
    {
        return level;
    }
}

/// <summary>
/// Message for a failure caught while the journal of a volume was processed.
/// </summary>
internal sealed class d : FailedProcessBase
{
    public d(Exception failure) : base(LogLevel.Error, failure, failure.Message)
    {
    }
}
