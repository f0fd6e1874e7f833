/*
 * Tests of the tree and resolver classes on their own, without a manager. They cover marking and
 * finding paths in a QuickFSTree and the order of breadth-first walks, including walks paired with
 * a second tree. They also check how the old serialized tree format yields its action, how source
 * and remote tree nodes list children and wrap listing failures, and how ItemResolver picks the
 * nearest root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using JalvoMex;
using UsnJorunalReader.Exceptions;
using Xunit;

public class TreeRuleTests
{
    /// <summary>
    /// Building paths from this separator keeps the tests valid on any platform.
    /// </summary>
    private static readonly char S = Path.DirectorySeparatorChar;

    [Fact]
    public void RootedPathsAreMarkedOnTheirLastNodeAndFoundAgainWithTheirFullPath()
    {
        IBardLocalPath file = IBardLocalPath.Wrap(S + Path.Combine("data", "sub", "f.txt"));
        QuickFSTree tree = new QuickFSTree();
        tree.AddRootedPath(file, QuickTreeAction.Update);
        tree.AddUnrootedPath(S + Path.Combine("data", "other"), QuickTreeAction.Remove);
        // Three paths are added, but IncludedAmount is expected to be 2, so the mark on the temp
        // drive root is not counted.
        tree.AddRootedPath(IBardLocalPath.Wrap(Path.GetPathRoot(Path.GetTempPath())), QuickTreeAction.Delete);

        IQuickFSTree found = tree.Find(file);
        Assert.Equal(QuickTreeAction.Update, found.QuickAction);
        // GetFullPath puts the given prefix before the stored path.
        Assert.Equal("C:" + file.FullPath, found.GetFullPath("C:"));
        // The parent exists as a node but carries NoAction, since only the last node of a path is
        // marked.
        Assert.Equal(QuickTreeAction.NoAction, tree.Find(file.GetParent()).QuickAction);
        Assert.Equal(QuickTreeAction.Remove, tree.Find(IBardLocalPath.Wrap(S + Path.Combine("data", "other"))).QuickAction);
        // Find returns null for a path that was never added.
        Assert.Null(tree.Find(IBardLocalPath.Wrap(S + "missing")));
        Assert.Equal(2, tree.IncludedAmount);
        Assert.True(tree.HasAtLeast(2));
        Assert.False(tree.HasAtLeast(3));
    }

    [Fact]
    public void WalksGoLevelByLevelStopAtFalseAndPairMissingSubtreesWithNull()
    {
        QuickFSTree tree = new QuickFSTree();
        tree.AddUnrootedPath(S + "a" + S + "b" + S + "c", QuickTreeAction.Update);
        tree.AddUnrootedPath(S + "d", QuickTreeAction.Update);
        List<string> order = new List<string>();
        // The walk goes level by level, starting at the unnamed root. Returning false at "d" ends
        // the whole walk before the second level, so "b" and "c" are never visited.
        tree.BreadthFirstSearch(t => { order.Add(t.Name); return t.Name != "d"; });
        Assert.Equal(new[] { "", "a", "d" }, order);

        QuickFSTree other = new QuickFSTree();
        other.AddUnrootedPath(S + "a", QuickTreeAction.NoAction);
        Dictionary<string, bool> paired = new Dictionary<string, bool>();
        // The paired walk pairs each node of tree with the node at the same path in other, or with
        // null when other lacks it. Here only "a" is present in both.
        tree.BreadthFirstSearch(other, (t, o) => { paired[t.GetFullPath()] = o != null; return true; });
        Assert.True(paired[S + "a"]);
        Assert.False(paired[S + "a" + S + "b"]);
        Assert.False(paired[S + "d"]);

        SynchronizationDatabase database = new SynchronizationDatabase();
        database.SaveElement(IBardLocalPath.Wrap(S + "a"), IBardVisualRemotePath.Wrap("/a"), true, 1, 1);
        database.SaveElement(IBardLocalPath.Wrap(S + Path.Combine("a", "b")), IBardVisualRemotePath.Wrap("/a/b"), true, 2, 1);
        // The node is built from the database entries below "/a", and its only child is the "/a/b"
        // element. Extra keeps whatever value is set on a child.
        RemoteFSTreeNode known = new RemoteFSTreeNode(IBardVisualRemotePath.Wrap("/a"), database.GetAllElementBelowCached(IBardVisualRemotePath.Wrap("/a"), false));
        known.Children.Single().Extra = "seen";
        Assert.Equal("seen", known.Children.Single().Extra);
    }

    [Fact]
    public void TheOldTreeFormatReadsItsActionFromTheFlagWhenNoActionIsStored()
    {
        // Builds an old-format SerializationInfo with the "rM" and "rN" entries that are always
        // needed, lets fill add "rQ" and "rP", and reads back the action.
        Func<Action<SerializationInfo>, QuickTreeAction> read = fill =>
        {
            SerializationInfo info = new SerializationInfo(typeof(QuickFSTree), new FormatterConverter());
            info.AddValue("rM", "n");
            info.AddValue("rN", new List<QuickFSTree>());
            fill(info);
            return new QuickFSTree(info, new StreamingContext()).QuickAction;
        };
        // "rQ" set to true with no "rP" gives NoAction, while false or a missing "rQ" gives
        // Update.
        Assert.Equal(QuickTreeAction.NoAction, read(i => i.AddValue("rQ", true)));
        Assert.Equal(QuickTreeAction.Update, read(i => i.AddValue("rQ", false)));
        Assert.Equal(QuickTreeAction.Update, read(i => { }));
        // A stored "rP" wins over "rQ".
        Assert.Equal(QuickTreeAction.Delete, read(i => { i.AddValue("rQ", true); i.AddValue("rP", (int)QuickTreeAction.Delete); }));
    }

    [Fact]
    public void ASourceTreeListsFoldersBeforeFilesAndWrapsFailuresWhileListing()
    {
        // A unique folder name keeps parallel runs apart, and the finally block deletes the
        // folder.
        string folder = Path.Combine(Path.GetTempPath(), "jalvomex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "z-dir"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        try
        {
            var node = new FileSystemTreeNode(new SourceConnection(new SynchronizationDatabase()), IBardLocalPath.Wrap(folder));
            List<string> names = new List<string>();
            node.PlainSearch(t => { names.Add(t.Name); return true; });
            // The folder is listed first even though "z-dir" sorts after "a.txt".
            Assert.Equal(new[] { "z-dir", "a.txt" }, names);
            // HasAtLeast(1) is false for this source node even though it has two children.
            Assert.False(node.HasAtLeast(1));

            // The stub's first callback throws. PlainSearch must wrap that IOException in an
            // IterationException.
            var broken = new RemoteDirectoryTreeNode(new RemoteActionsStub(p => throw new IOException("offline"), null, null, null), IBardVisualRemotePath.Wrap("/x"));
            Assert.IsType<IOException>(Assert.Throws<IterationException>(() => broken.PlainSearch(t => true)).InnerException);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void APathBelongsToItsNearestRoot()
    {
        IBardLocalPath outer = IBardLocalPath.Wrap(S + "data");
        IBardLocalPath inner = IBardLocalPath.Wrap(S + Path.Combine("data", "inner"));
        ItemResolver<string> resolver = new ItemResolver<string>();
        resolver.Modify(roots => { roots.Add(outer, "outer"); roots.Add(inner, "inner"); });
        // "inner" lies inside "outer", and paths below it resolve to the inner root. Other paths,
        // and the outer root itself, resolve to "outer".
        Assert.Equal("inner", resolver.Find(inner.Combine("f.txt")));
        Assert.Equal("outer", resolver.Find(outer.Combine("f.txt")));
        Assert.Equal("outer", resolver.Find(outer));
        // "data2" shares a prefix with "data" but is not below it. Find returns null for it, and
        // Resolve throws ElementNotFoundException.
        Assert.Null(resolver.Find(IBardLocalPath.Wrap(S + "data2")));
        Assert.Throws<ElementNotFoundException>(() => resolver.Resolve(IBardLocalPath.Wrap(S + "data2")));
    }
}
