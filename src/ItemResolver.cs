using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;

/// <summary>
/// Maps root paths to their items; a path belongs to the item of its nearest registered root.
/// Modify publishes a changed copy, so a lookup never waits for GetSyncRoot(), which a whole
/// pass holds while it takes a session's lock.
/// </summary>
internal sealed class ItemResolver<T> where T : class
{
    private volatile Dictionary<IBardLocalPath, T> items;
    private readonly object syncRoot = new object();

    public ItemResolver() : this(new Dictionary<IBardLocalPath, T>())
    {
    }

    public ItemResolver(Dictionary<IBardLocalPath, T> items)
    {
        this.items = items;
    }

    public object GetSyncRoot()
    {
        return syncRoot;
    }

    /// <summary>
    /// The item whose root is the path or its nearest ancestor, else null.
    /// </summary>
    public T Find(IBardLocalPath path)
    {
        Dictionary<IBardLocalPath, T> published = items;
        for (IBardLocalPath current = path; current != null; current = current.GetParent())
        {
            T item;
            if (published.TryGetValue(current, out item))
                return item;
        }
        return null;
    }

    /// <summary>
    /// As Find, but a path that no root owns throws ElementNotFoundException.
    /// </summary>
    public T Resolve(IBardLocalPath path)
    {
        T item = Find(path);
        if (item == null)
            throw new ElementNotFoundException(path.FullPath);
        return item;
    }

    public void Modify(Action<Dictionary<IBardLocalPath, T>> action)
    {
        lock (syncRoot)
        {
            Dictionary<IBardLocalPath, T> copy = new Dictionary<IBardLocalPath, T>(items, items.Comparer);
            action(copy);
            items = copy;
        }
    }
}
