/*
 * Holds either a result value or the reason a search stopped. HasValue tells which, and GetValue
 * gives default(T) for a reason-only result.
 */
#region Private types

internal sealed class OperationResult<T>
{
	private readonly T value;
	private readonly bool hasValue;
	private readonly SearchContinuation abortReason;

	public OperationResult(T result)
	{
		value = result;
		// Results that carry a value still report Abort as their reason.
		abortReason = SearchContinuation.Abort;
		hasValue = true;
	}

	public OperationResult(SearchContinuation reason)
	{
		abortReason = reason;
		hasValue = false;
	}

	public bool HasValue()
	{
		return hasValue;
	}

	public T GetValue()
	{
		return value;
	}

	public SearchContinuation GetAbortReason()
	{
		return abortReason;
	}
}

#endregion
