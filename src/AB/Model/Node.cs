using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LEGO.AB.Model
{
    /// <summary>
    /// A tree node holding a value and its ordered children. Enumerating a node gives its direct
    /// children; the tree sequences are lazy and follow the tree as it is when enumerated, so copy
    /// them before changing the tree in a loop.
    /// </summary>
    public class Node<T> : IEnumerable<Node<T>>
    {
        private readonly List<Node<T>> _children = new List<Node<T>>();
        private Node<T> _parent;

        public Node(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public bool IsRoot { get { return _parent == null; } }

        public IEnumerable<Node<T>> Children { get { return _children; } }

        /// <summary>
        /// Depth first, each node before its children.
        /// </summary>
        public IEnumerable<Node<T>> Descendants { get { return _children.SelectMany(c => c.SelfAndDescendants); } }

        public IEnumerable<Node<T>> SelfAndDescendants { get { return new[] { this }.Concat(Descendants); } }

        /// <summary>
        /// Every node of the tree this node belongs to, from its root.
        /// </summary>
        public IEnumerable<Node<T>> All
        {
            get
            {
                var root = this;
                while (root._parent != null)
                    root = root._parent;
                return root.SelfAndDescendants;
            }
        }

        public void Add(Node<T> child)
        {
            child.Disconnect();
            child._parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Detaches this node, with its subtree, from its parent.
        /// </summary>
        public void Disconnect()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public IEnumerator<Node<T>> GetEnumerator()
        {
            return _children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class NodeExtensions
    {
        public static IEnumerable<T> Values<T>(this IEnumerable<Node<T>> nodes)
        {
            return nodes.Select(n => n.Value);
        }
    }
}
