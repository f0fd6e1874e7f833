/// <summary>
/// What a node did with an added item; None (the default) means the change was not consumed here.
/// </summary>
internal enum ChangeMode
{
    None = 0,
    Watched,
    Moved,
    Removed
}

internal enum TransferResult
{
    NotCompleted = 0,
    Completed = 1
}
