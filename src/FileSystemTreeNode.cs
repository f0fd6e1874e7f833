/*
 * Presents a file or directory reached through a source connection as a node in a quick
 * file-system tree. On first access to Children, the node stores the deferred sequence from
 * lazyGetChildren. For a directory, that sequence yields subdirectories before files, each as a
 * new node sharing this connection and Extra value; a non-directory yields nothing. Because the
 * stored sequence is deferred, each enumeration queries the connection again.
 */
using JalvoMex.PassiveObservers;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using System.Collections.Generic;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;


internal sealed class FileSystemTreeNode : QuickFSTreeBase
{
	public FileSystemTreeNode (ISourceConnection connection, IBardLocalPath path, object aExtra=null)
	{
		this.path = path;
		this.connection = connection;
		this.Extra = aExtra;
	}

	public sealed override object Extra{ 
		get{ 
			return extra;
		} 
		set{ 
			extra = value;
		} 
	}

	public override string Name { get{ return path.GetFileName ();} }

	public override IEnumerable<IQuickFSTree> Children
	{
		get{
        			if (children == null) {
           				children = lazyGetChildren ();
       			}

			return children;
		}
	}

	private IEnumerable<IQuickFSTree> lazyGetChildren ()
	{
		if (connection.IsDirectory (path)) {
			foreach (var subdir in connection.GetDirectories (path)) {
				yield return new FileSystemTreeNode (connection, subdir.LocalPath, Extra);
			}
		

			foreach (var file in connection.GetFiles (path)) {
				yield return new FileSystemTreeNode (connection, file.LocalPath, Extra);
			}
		}
	}

	public override string GetFullPath(string parent=null)
	{
		return path.FullPath;
	}

	private readonly IBardLocalPath path;
	private readonly ISourceConnection connection;
	private IEnumerable<IQuickFSTree> children;
	private object extra;
}
