/*
 * Presents a remote directory as a tree node whose children are read live through a file-system
 * handle from the remote actions stub. Every enumeration of Children opens a fresh handle and
 * yields subdirectories first, then files. Each child is wrapped in a new node for the combined
 * path that shares the same stub and Extra value.
 */
using System.Collections.Generic;
using JalvoMex;
using JalvoMex.PassiveObservers;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

internal sealed class RemoteDirectoryTreeNode : QuickFSTreeBase
{
    private readonly IBardVisualRemotePath m_remotePath;
    private readonly RemoteActionsStub m_remoteActions;
    private object m_extra;

    public RemoteDirectoryTreeNode(RemoteActionsStub remoteActions, IBardVisualRemotePath remotePath, object extra = null)
    {
        m_remoteActions = remoteActions;
        m_remotePath = remotePath;
        Extra = extra;
    }

    public sealed override object Extra
    {
        get { return m_extra; }
        set { m_extra = value; }
    }

    public override string Name
    {
        get { return ((IBardPath)m_remotePath).GetFileName(); }
    }

    public override IEnumerable<IQuickFSTree> Children
    {
        get { return EnumerateChildren(); }
    }

    private IEnumerable<IQuickFSTree> EnumerateChildren()
    {
        // The handle stays open until the enumeration finishes or its enumerator is disposed.
        using (IFileSystemHandle handle = m_remoteActions.GetFileSystemHandle(m_remotePath))
        {
            // A path that is not a directory, such as a file, yields no children.
            if (!(handle.GetElement() is IDirectory))
                yield break;

            IDirectory directory = handle.GetContents(RefreshPriority.Normal);

            foreach (IDirectory subdirectory in directory.Subdirectories)
                yield return CreateChild(subdirectory);

            foreach (IFile file in directory.Files)
                yield return CreateChild(file);
        }
    }

    private IQuickFSTree CreateChild(IFileSystemElement element)
    {
        return new RemoteDirectoryTreeNode(m_remoteActions, m_remotePath.Combine(element.Name), Extra);
    }

    /// <summary>
    /// basePath is ignored; the full remote path is returned.
    /// </summary>
    public override string GetFullPath(string basePath = null)
    {
        return ((IBardPath)m_remotePath).FullPath;
    }
}
