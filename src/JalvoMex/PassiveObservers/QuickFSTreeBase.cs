/*
 * Abstract base for a tree of named nodes. All traversal is built on the Children enumeration.
 * PlainSearch walks one level of children. BreadthFirstSearch uses it to queue nodes level by
 * level, optionally pairing each node by name with a node of a second tree. IncludedAmount,
 * HasAtLeast and Find are built on these walks. Lookup and mutation members throw
 * NotSupportedException unless a subclass overrides them, and QuickAction defaults to NoAction.
 */
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;

namespace JalvoMex.PassiveObservers {
    public abstract class QuickFSTreeBase : IQuickFSTree {
        public abstract IEnumerable<IQuickFSTree> Children { get; }

        /// <summary>
        /// Counts this node and every descendant whose QuickAction is not NoAction; the callback
        /// always returns true, so the whole tree is walked.
        /// </summary>
        public int IncludedAmount {
            get {
                int amount = 0;
                BreadthFirstSearch(t => {
                    if(t.QuickAction != QuickTreeAction.NoAction)
                        amount++;
                    return true;
                });
                return amount;
            }
        }

        /// <summary>
        /// Stops the walk as soon as the count reaches the minimum. With minimum 2 and actions on
        /// the first and third visited nodes, the walk ends after the third node. A minimum of 0 or
        /// less ends the walk after the root and yields true.
        /// </summary>
        public bool HasAtLeast(int minimumIncludedChildren) {
            int amount = 0;
            BreadthFirstSearch(t => {
                if(t.QuickAction != QuickTreeAction.NoAction)
                    amount++;
                if(amount >= minimumIncludedChildren)
                    return false;
                return true;
            });
            return amount >= minimumIncludedChildren;
        }

        /// <summary>
        /// Only exceptions from getting or advancing the enumerator become IterationException; an
        /// exception thrown by the callback propagates unchanged.
        /// </summary>
        public void PlainSearch(BreakableQuickTreeSearchAction callback) {
            IEnumerator<IQuickFSTree> enumerator;
            try {
                enumerator = Children.GetEnumerator();
            } catch(Exception e) {
                throw new IterationException(e);
            }
            while(true) {
                bool hasNext;
                try {
                    hasNext = enumerator.MoveNext();
                } catch(Exception e) {
                    throw new IterationException(e);
                }
                if(!hasNext || !callback(enumerator.Current))
                    return;
            } // /while
        }

        /// <summary>
        /// A node's children are queued only after the callback returns true for it, so returning
        /// false ends the whole traversal rather than pruning one branch.
        /// </summary>
        public void BreadthFirstSearch(BreakableQuickTreeSearchAction callback) {
            Queue<IQuickFSTree> queue = new Queue<IQuickFSTree>();
            queue.Enqueue(this);
            while(queue.Count != 0) {
                IQuickFSTree fsTree = queue.Dequeue();
                if(!callback(fsTree))
                    return;
                fsTree.PlainSearch(t => {
                    queue.Enqueue(t);
                    return true;
                });
            } // /while
        }

        /// <summary>
        /// The shape of this tree drives the walk; nodes that exist only in anotherTree are never
        /// visited. Once a node has no same-named counterpart, it and all its descendants are
        /// paired with null.
        /// </summary>
        public void BreadthFirstSearch(IQuickFSTree anotherTree, BreakableDoubleQuickTreeSearchAction callback) {
            Queue<KeyValuePair<IQuickFSTree, IQuickFSTree>> queue = new Queue<KeyValuePair<IQuickFSTree, IQuickFSTree>>();
            queue.Enqueue(new KeyValuePair<IQuickFSTree, IQuickFSTree>(this, anotherTree));
            while(queue.Count != 0) {
                KeyValuePair<IQuickFSTree, IQuickFSTree> pair = queue.Dequeue();
                IQuickFSTree o1 = pair.Key;
                IQuickFSTree o2 = pair.Value;
                if(!callback(o1, o2))
                    return;
                o1.PlainSearch(t => {
                    if(o2 == null) {
                        queue.Enqueue(new KeyValuePair<IQuickFSTree, IQuickFSTree>(t, null));
                        return true;
                    }
                    if(o2.GetChild(t.Name) == null) {
                        queue.Enqueue(new KeyValuePair<IQuickFSTree, IQuickFSTree>(t, null));
                        return true;
                    }
                    queue.Enqueue(new KeyValuePair<IQuickFSTree, IQuickFSTree>(t, o2.GetChild(t.Name)));
                    return true;
                });
            } // /while
        }

        /// <summary>
        /// Returns null at the first path segment with no matching child, and returns this node
        /// when the path splits into no segments. Because the base GetChild throws, a subclass that
        /// does not override it throws here for any non-empty path.
        /// </summary>
        public IQuickFSTree Find(IBardPath path) {
            string[] dirs = path.Split();
            IQuickFSTree cur = this;
            for(int i = 0; i < dirs.Length; i++) {
                IQuickFSTree next = cur.GetChild(dirs[i]);
                if(next != null)
                    cur = next;
                else
                    return null;
            } // /for
            return cur;
        }

        public abstract string Name { get; }

        /// <summary>
        /// The base value is NoAction, so nodes of subclasses that do not override this add nothing
        /// to IncludedAmount or HasAtLeast.
        /// </summary>
        public virtual QuickTreeAction QuickAction {
            get { return QuickTreeAction.NoAction; }
            set { throw new NotSupportedException(); }
        }

        public abstract object Extra { get; set; }

        public virtual IQuickFSTree GetChild(string name) {
            throw new NotSupportedException();
        }

        public virtual IQuickFSTree AddChild(string name, QuickTreeAction action = QuickTreeAction.NoAction, object extra = null) {
            throw new NotSupportedException();
        }

        public virtual void AddUnrootedPath(string path, QuickTreeAction action, object extra = null) {
            throw new NotSupportedException();
        }

        public virtual void AddRootedPath(IBardLocalPath path, QuickTreeAction action, object extra = null) {
            throw new NotSupportedException();
        }

        public abstract string GetFullPath(string rootDir = null);
        
        public string GetStringDescription() {
            return "";
        }
    }
}
