namespace DrabeRen.Framework.Nodes
{
    using System.ComponentModel;
    using System.Collections.Generic;
    using DrabeRen.Framework.Elements;
    using static DrabeRen.Framework.Elements.EditorAssembly;

    /// <summary>
    /// Encapsulates <see cref="Node"/> struct, since sometimes we need a reference to an object
    /// to track node changes, we may want no garbage collection causes some problems.
    /// </summary>
    public class ENode
    {
        #region===Private Fields===
        private static Dictionary<int, ENode> m_enodes = new Dictionary<int, ENode>();
        #endregion

        public ENode(Node node)
        {
            Node = node;
        }

        #region===Public Static methods===
        /// <summary>
        /// Create a new instance and return it
        /// </summary>
        public static ENode Create(Node node)
        {
            // Wrappers are keyed by node id, so one node always maps to one wrapper until cleared
            // or disposed.
            int id = node.getID();
            if (!m_enodes.ContainsKey(id))
            {
                m_enodes.Add(id, new ENode(node));
            }
            return m_enodes[id];
        }

        /// <summary>
        /// Return the ENode instance with given id.
        /// </summary>
        public static ENode GetENode(int id)
        {
            if (m_enodes.ContainsKey(id)) return m_enodes[id];
            else return null;
        }

        /// <summary>
        /// Clear all the instances when the World is shuting down.
        /// </summary>
        public static void Clear()
        {
            m_enodes.Clear();
        }
        #endregion

        /// <summary>
        /// Destroy the node and its childs from the cache
        /// </summary>
        public void Dispose()
        {
            // Removes this node and, recursively, its children from the cache; a child without a
            // wrapper is skipped.
            m_enodes.Remove(Node.getID());
            for (int i = 0; i < Node.getNumChildren(); ++i)
            {
                ENode child = GetENode(Node.getChild(i).getID());
                if (child != null) child.Dispose();
            }
        }

        #region===Public properties===
        /// <summary>
        /// Accept any <see cref="Node"/> object
        /// </summary>
        [Browsable(false)]
        public Node Node { get; private set; }

        /// <summary>
        /// Stores the <see cref="Element"/> that linked to the node
        /// </summary>
        [Browsable(false)]
        public List<Element> LinkElements { get; private set; } = new List<Element>();

        /// <summary>
        /// Stores the linked <see cref="GroupBase"/> objects.
        /// </summary>
        [Browsable(false)]
        public List<GroupBase> GroupElements { get; private set; } = new List<GroupBase>();

        /// <summary>
        /// Stores the <see cref="ElementAssembly"/> object linked to the node
        /// </summary>
        [Browsable(false)]
        public ElementAssembly Assembly { get; private set; } = null;
        #endregion

        /// <summary>
        /// Swaps node, linked elements and groups between the two wrappers and swaps their cache
        /// entries, so each id maps to the wrapper now holding that node.
        /// </summary>
        public bool Copy(ENode source)
        {
            Node node = source.Node;
            source.Node = Node;
            Node = node;

            List<Element> elements = source.LinkElements;
            source.LinkElements = LinkElements;
            LinkElements = elements;

            List<GroupBase> groups = source.GroupElements;
            source.GroupElements = GroupElements;
            GroupElements = groups;

            // Throws if the node id is not cached.
            ENode mynode = m_enodes[Node.getID()];
            m_enodes[Node.getID()] = this;
            m_enodes[source.Node.getID()] = source;
            return true;
        }
    }
}
