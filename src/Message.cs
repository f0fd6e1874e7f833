using System;

/// <summary>
/// Levels of the messages dispatched through ICallbackRegistry; Information is the lowest.
/// </summary>
internal enum LogLevel
{
    Information = 0,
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

    public LogLevel GetLevel()
    {
        return level;
    }
}

/// <summary>
/// Message for a failure caught while the journal of a volume was processed.
/// </summary>
internal sealed class JournalFailure : FailedProcessBase
{
    public JournalFailure(Exception failure) : base(LogLevel.Error, failure, failure.Message)
    {
    }
}
