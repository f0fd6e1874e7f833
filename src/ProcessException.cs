/*
 * An exception that carries the Message it concerns, read back by GetProcess. The second
 * constructor also wraps an inner exception.
 */
using System;

#region Private types

internal sealed class ProcessException : Exception
{
	private readonly Message m_process;

	public ProcessException(Message process, string message) : base(message)
	{
		m_process = process;
	}

	public ProcessException(Message process, string message, Exception innerException) : base(message, innerException)
	{
		m_process = process;
	}

	public Message GetProcess()
	{
		return m_process;
	}
}

#endregion
