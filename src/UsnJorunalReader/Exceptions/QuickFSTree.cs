/*
 * An in-memory tree of named path components, each node carrying an action value and an optional
 * extra object. Paths are added by splitting them into components and walking or creating one
 * child per component, and GetChild, Find and the path-adding methods all look up children through
 * a name-keyed dictionary kept beside the ordered child list. Traversal runs breadth-first from a
 * node, alone or paired by name with a second tree, and counting, checks and text output are built
 * on that walk. The tree round-trips through ISerializable, and after restore the dictionary and
 * parent links are rebuilt from the child lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.IO;

namespace UsnJorunalReader.Exceptions
{
    [Serializable]
    internal sealed class QuickFSTree :
        global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree,
        ISerializable
    {
        /// <summary>
        /// Holds children in insertion order; PlainSearch and both breadth-first walks visit them
        /// in this order.
        /// </summary>
        List<QuickFSTree> childNodes = new List<QuickFSTree>();
        string nodeName = string.Empty;
        /// <summary>
        /// The action is kept as a raw int so it can be written and read back without the enum
        /// type.
        /// </summary>
        int actionValue;
        /// <summary>
        /// The child index and parent link are not serialized; OnDeserialized rebuilds both from
        /// childNodes after the graph is restored.
        /// </summary>
        [NonSerialized]
        readonly Dictionary<string, QuickFSTree> childIndex = new Dictionary<string, QuickFSTree>();
        [NonSerialized]
        QuickFSTree parentNode;
        /// <summary>
        /// Written out in GetObjectData along with the node, so whatever is stored here goes
        /// through the same serializer.
        /// </summary>
        object extraData;

        public QuickFSTree() { }

        /// <summary>
        /// Sets the parent link but does not add this node to the parent's childNodes or index;
        /// AddChild does both.
        /// </summary>
        public QuickFSTree(
            string fileSystemName,
            QuickFSTree parent,
            IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction quickAction = IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.NoAction,
            object extra = null)
        {
            nodeName = fileSystemName;
            actionValue = (int)quickAction;
            parentNode = parent;
            extraData = extra;
        }

        /// <summary>
        /// Entries are matched by name and any unknown name is ignored. Field initializers still
        /// run here, so childIndex exists but stays empty until OnDeserialized fills it.
        /// </summary>
        public QuickFSTree(
            SerializationInfo info,
            StreamingContext ctxt)
        {
            bool actionFound = false;
            bool legacyNoAction = false;
            foreach (SerializationEntry item in info)
            {
                switch (item.Name)
                {
                    case "rM":
                        nodeName = (string)item.Value;
                        break;
                    case "rN":
                        childNodes = (List<QuickFSTree>)item.Value;
                        break;
                    case "rO":
                        extraData = item.Value;
                        break;
                    case "rP":
                        actionValue = (int)item.Value;
                        actionFound = true;
                        break;
                    case "rQ":
                        legacyNoAction = (bool)item.Value;
                        break;
                    default: break;
                }
            }
            // Data without the "rP" entry falls back on the "rQ" flag: true gives action value 0,
            // false or missing gives 1.
            if (!actionFound)
                actionValue = legacyNoAction ? 0 : 1;
        }

        public string Name { get { return nodeName; } }
        public void SetName(string name) { nodeName = name; }

        public global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction QuickAction
        {
            get
            {
                // Enum.ToObject does not check that the number is defined, so any stored int comes
                // back as a QuickTreeAction.
                return (global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction)Enum.ToObject(
                    typeof(global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction),
                    actionValue);
            }
            set { actionValue = (int)value; }
        }

        /// <summary>
        /// Returns the live list, not a copy, so adding a child while enumerating this result
        /// throws.
        /// </summary>
        public IEnumerable<QuickFSTree> GetChildren()
        {
            return childNodes;
        }
        
        /// <summary>
        /// The walk starts at this node, so it counts itself as well. For a root with NoAction and
        /// two children of which one has an action, the result is 1.
        /// </summary>
        public int IncludedAmount
        {
            get
            {
                int amount = 0;
                BreadthFirstSearch(t =>
                {
                    if (t.QuickAction != IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.NoAction)
                    {
                        amount++;
                    }
                    return true;
                });
                return amount;
            }
        }
        
        public object Extra
        {
            get { return extraData; }
            set { extraData = value; }
        }
        
        /// <summary>
        /// Visits only the direct children and stops at the first child for which the action
        /// returns false.
        /// </summary>
        public void PlainSearch(
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.BreakableQuickTreeSearchAction action)
        {
            foreach (QuickFSTree child in childNodes)
            {
                if (!action(child))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each node is visited before its children are queued, so nodes come level by level. A
        /// false return stops the whole walk at once, and no further queued nodes are visited.
        /// </summary>
        public void BreadthFirstSearch(
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.BreakableQuickTreeSearchAction action)
        {
            Queue<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree> queue = new Queue<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>();
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!action(current))
                {
                    return;
                }

                current.PlainSearch(t =>
                {
                    queue.Enqueue(t);
                    return true;
                });
            }
        }
        
        /// <summary>
        /// Pairs each node with the same-named child of its counterpart in other. Once a
        /// counterpart is missing, that node and all of its descendants are paired with null, and
        /// the action must accept null as its second argument.
        /// </summary>
        public void BreadthFirstSearch(
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree other,
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.BreakableDoubleQuickTreeSearchAction action)
        {
            Queue<KeyValuePair<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>> queue = new Queue<KeyValuePair<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>>();
            queue.Enqueue(new KeyValuePair<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>(this, other));
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                var current = item.Key;
                if (!action(current, item.Value))
                {
                    return;
                }

                current.PlainSearch(t =>
                {
                    if (item.Value != null && item.Value.GetChild(t.Name) != null)
                    {
                        queue.Enqueue(new KeyValuePair<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>(t, item.Value.GetChild(t.Name)));
                    }
                    else
                    {
                        queue.Enqueue(new KeyValuePair<global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree>(t, null));
                    }
                    return true;
                });
            }
        }

        public global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree AddDefaultChild(string name)
        {
            return AddChild(name, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.NoAction, null);
        }

        /// <summary>
        /// A name already present makes childIndex.Add throw, since the index allows one node per
        /// name; AddPathElements avoids this by calling GetChild first.
        /// </summary>
        public global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree AddChild(
            string name,
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction action,
            object extra = null)
        {
            var t = new QuickFSTree(name, this, action, extra);
            childNodes.Add(t);
            childIndex.Add(name, t);
            return t;
        }

        /// <summary>
        /// Lookup uses the dictionary's default comparer, so names match exactly and
        /// case-sensitively.
        /// </summary>
        public global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree GetChild(string name)
        {
            if (this.childIndex.ContainsKey(name))
            {
                return this.childIndex[name];
            }
            return null;
        }
        /// <summary>
        /// Walks or creates one node per component starting at index start, then sets the action only
        /// on the last node; intermediate nodes that are newly created get NoAction. Null extra
        /// leaves any existing Extra untouched.
        /// </summary>
        private void AddPathElements(string[] pathComponents, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction action, int start, object extra)
        {
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree node = this;
            for (int i = start; i < pathComponents.Length; i++)
            {
                string component = pathComponents[i];
                global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree child = node.GetChild(component);
                if (child == null)
                {
                    node = node.AddChild(component, IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.NoAction, null);
                }
                else
                {
                    node = child;
                }
            }
            // If the array has no components at or after start, the loop does nothing and the
            // action is set on this node itself.
            node.QuickAction = action;

            if (extra != null)
            {
                node.Extra = extra;
            }
        }

        /// <summary>
        /// A path ending in the separator is ignored. Otherwise the first split part is skipped: on
        /// Windows, "x\a\b" becomes ["x", "a", "b"] and only a, then b, are walked or created; "\a"
        /// adds a under this node. A path with no separator, such as "a", sets the action on this
        /// node.
        /// </summary>
        public void AddUnrootedPath(string path, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction action, object extra = null)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return;
            }
            string[] parts = path.Split(Path.DirectorySeparatorChar);
            AddPathElements(
                parts,
                action,
                1,
                extra);
        }
        /// <summary>
        /// Unlike AddUnrootedPath, every element from PathElements is used, starting at index 0.
        /// </summary>
        public void AddRootedPath(global::IBardCommon.Paths.IBardLocalPath path, global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction action, object extra = null)
        {
            if (path.FullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return;
            }
            string[] pathElements = path.PathElements;
            AddPathElements(
                pathElements,
                action,
                0,
                extra);
        }

        /// <summary>
        /// Stops the walk as soon as the count reaches minimum. With a minimum of zero or less, it
        /// returns true after checking only this node.
        /// </summary>
        public bool HasAtLeast(int minimum)
        {
            int count = 0;
            this.BreadthFirstSearch(t =>
            {
                if (t.QuickAction != IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.QuickTreeAction.NoAction)
                {
                    count++;
                }
                if (count >= minimum)
                {
                    return false;
                }
                return true;
            });
            return count >= minimum;
        }

        /// <summary>
        /// Walks up to the root, then appends names on the way back, so the order is root-first.
        /// Unnamed nodes add no separator: a root named "" with children a and b gives root +
        /// "\a\b".
        /// </summary>
        public string GetFullPath(string root = null)
        {
            var s = new StringBuilder();
            if (root != null)
            {
                s.Append(root);
            }
            // Recursion depth equals the node's depth in the tree, since each level calls rec once
            // for its parent.
            Action<QuickFSTree> rec = null;
            rec = t =>
            {
                if (t.parentNode != null)
                {
                    rec(t.parentNode);
                }
                if (t.Name != String.Empty)
                {
                    s.Append(Path.DirectorySeparatorChar);
                    s.Append(t.Name);
                }
            };
            rec(this);
            return s.ToString();
        }

        /// <summary>
        /// Writes four entries, never the "rQ" flag, so data written here always takes the "rP"
        /// branch when read back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("rM", this.nodeName);
            info.AddValue("rN", childNodes);
            info.AddValue("rP", actionValue);
            info.AddValue("rO", extraData);
        }

        /// <summary>
        /// Runs once per node after the graph is restored and relinks only the direct children, so
        /// every node's parent link and index are rebuilt. The root keeps a null parent. If two
        /// children share a name, the first stays in the index and the rest are reachable only
        /// through childNodes.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            foreach (QuickFSTree item in childNodes)
            {
                item.parentNode = this;
                if (!childIndex.ContainsKey(item.Name))
                    childIndex.Add(item.Name, item);
            }
        }

        /// <summary>
        /// Matches each part returned by path.Split() against the child index in turn and returns
        /// null at the first missing one; an empty array returns this node.
        /// </summary>
        public global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree Find(global::IBardCommon.Paths.IBardPath path)
        {
            string[] parts = path.Split();
            global::IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement.IQuickFSTree node = this;
            for (int i = 0; i < parts.Length; i++)
            {
                var child = node.GetChild(parts[i]);
                if (child != null)
                {
                    node = child;
                }
                else
                {
                    return null;
                }
            }
            return node;
        }

        /// <summary>
        /// Writes one line per node in breadth-first order: its full path with no root prefix, then
        /// the action name in parentheses, ending with "\n".
        /// </summary>
        public string GetStringDescription()
        {
            StringBuilder builder = new StringBuilder();
            BreadthFirstSearch(t =>
            {
                builder.AppendFormat("{0} ({1})\n",
                    t.GetFullPath(null),
                    t.QuickAction);
                return true;
            });
            return builder.ToString();
        }
    }
}
