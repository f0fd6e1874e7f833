/*
 * Event arguments that carry one local path, set in the constructor and read through GetLocalPath.
 */
using System;
using IBardCommon.Paths;


internal sealed class LocalPathChangedEventArgs : EventArgs
{
	public LocalPathChangedEventArgs(IBardLocalPath aValue)
	{
	    SetLocalPath(aValue);
	}

	public IBardLocalPath GetLocalPath()
	{
	    return localPath;
	}

	private void SetLocalPath(IBardLocalPath aValue)
	{
	    localPath = aValue;
	}

	private IBardLocalPath localPath;
}
