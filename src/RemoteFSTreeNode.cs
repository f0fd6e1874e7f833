/*
 * Presents an element from an elements cache as a node in a file-system-style tree, named after
 * the element and pathed by its remote full path. Child nodes are looked up in the same cache on
 * first access and kept. Each child is built from the element the cache returns, so the tree is
 * never read from a remote source here.
 */
using System;
using System.Collections.Generic;
using JalvoMex.PassiveObservers;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement.DataElements;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

internal sealed class RemoteFSTreeNode : QuickFSTreeBase
{
    private readonly ISynchronizedElement m_element;
    private readonly IBardVisualRemotePath m_remotePath;
    private IEnumerable<IQuickFSTree> m_children;
    private readonly IElementsCache m_cache;
    private object m_extra;

    /// <summary>
    /// Looks the element up in the cache and throws ArgumentException when the cache has no entry
    /// for the path.
    /// </summary>
    public RemoteFSTreeNode(IBardVisualRemotePath remotePath, IElementsCache cache)
    {
        m_remotePath = remotePath;
        m_cache = cache;
        if (!cache.TryGetElementData(remotePath, out m_element))
            throw new ArgumentException("The remote element is not present in the elements cache.");
    }

    /// <summary>
    /// Skips the cache lookup and trusts the supplied element; child creation uses this form.
    /// </summary>
    public RemoteFSTreeNode(IBardVisualRemotePath remotePath, ISynchronizedElement element, IElementsCache cache)
    {
        m_cache = cache;
        m_element = element;
        m_remotePath = remotePath;
    }

    public override string Name
    {
        // The stored element must also be an IRemoteElement, or this cast throws
        // InvalidCastException.
        get { return ((IRemoteElement)m_element).Name; }
    }

    public override object Extra
    {
        get { return m_extra; }
        set { m_extra = value; }
    }

    public override IEnumerable<IQuickFSTree> Children
    {
        // Children are built once and cached, so every enumeration sees the same child nodes.
        get { return m_children ?? (m_children = new List<IQuickFSTree>(EnumerateChildren())); }
    }

    /// <summary>
    /// rootDir is ignored; the result is always the remote path's own full path.
    /// </summary>
    public override string GetFullPath(string rootDir = null)
    {
        return ((IBardPath)m_remotePath).FullPath;
    }

    /// <summary>
    /// Deferred iterator: the cache is queried only when Children first copies it into a list.
    /// </summary>
    private IEnumerable<IQuickFSTree> EnumerateChildren()
    {
        IEnumerable<ISynchronizedElement> childElements = m_cache.TryGetChildElements(m_remotePath);
        foreach (ISynchronizedElement element in childElements)
            yield return new RemoteFSTreeNode(((IRemoteElement)element).RemotePath, element, m_cache);
    }
}
