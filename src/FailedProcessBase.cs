/*
 * A log Message that also keeps the exception behind a failure, returned unchanged by GetFailure.
 */
using System;

#region Private types

internal abstract class FailedProcessBase : Message
{
	private readonly Exception m_failure;

	protected FailedProcessBase(LogLevel level, Exception failure, string text) : base(level, text)
	{
		m_failure = failure;
	}

	public Exception GetFailure()
	{
		return m_failure;
	}
}

#endregion
