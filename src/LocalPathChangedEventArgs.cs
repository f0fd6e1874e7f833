using System;
using CymeVelCommon.Paths;


/// <summary>
/// The path can only be set from inside this class, so outside handlers can read it but not change
/// it.
/// </summary>
internal sealed class LocalPathChangedEventArgs : EventArgs
{
	public CymeVelLocalPath GetLocalPath()
	{
	    return localPath;
	}

	private void SetLocalPath(CymeVelLocalPath aValue)
	{
	    localPath = aValue;
	}

	private CymeVelLocalPath localPath;
}
