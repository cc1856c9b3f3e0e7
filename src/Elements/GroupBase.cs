using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.ComponentModel;
using DrabeRen.Common.Utility;
using DrabeRen.Framework.Nodes;

namespace DrabeRen.Framework.Elements
{
    /// <summary>
    /// Base for elements that hold a set of node IDs; the set ignores duplicates.
    /// </summary>
    public class GroupBase : Element
    {
        #region Properties
        [Browsable(false)]
        public HashSet<int> nodeList
        {
            get { return m_nodeIDs; }
        }

        //:: set enbale/disable here!
        public override bool CheckState
        {
            get
            {
                return base.CheckState;
            }
            set
            {
                base.CheckState = value;
                foreach (var id in nodeList)
                {
                    if (Node.isNode(id) == 1)
                    {
                        var r_node = Node.getNode(id);
                        EditorView3D.Instance.enableNode(r_node, value);
                    }
                }
            }
        }
        #endregion

        #region Member
        protected HashSet<int> m_nodeIDs = new HashSet<int>();

        #endregion

        #region Method

        public virtual bool addNode(int node_id)
        {
            // Returns false for an ID already present, so overrides can do their per-node work
            // only once.
            if (m_nodeIDs.Contains(node_id)) return false;
            else
            {
                m_nodeIDs.Add(node_id);
                return true;
            }
        }

        public virtual void addNodes(IEnumerable<int> ids)
        {
            foreach (var id in ids)
            {
                addNode(id);
            }
        }

        public virtual void removeNode(int id)
        {
            m_nodeIDs.Remove(id);
        }

        public virtual bool isNode(int id)
        {
            return m_nodeIDs.Contains(id);
        }

        public virtual void Clear()
        {
            m_nodeIDs.Clear();
        }
        #endregion
    }
}
