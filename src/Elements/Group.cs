using System.Collections.Generic;
using System.ComponentModel;

using DrabeRen.Framework.Nodes;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;

namespace DrabeRen.Framework.Elements
{
    /// <summary>
    /// A named set of scene node IDs that also owns one shared parameter naming the group, and
    /// keeps a world bound box grown from its member nodes.
    /// </summary>
    public class Group : GroupBase
    {
        #region Properties
        [Browsable(false)]
        public WorldBoundBox GroupBoundBox
        {
            get { return bound_box; }
        }

        public override bool ShowCheckBox
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                // Keeps the shared parameter's value in step with the group name, so nodes tagged
                // with it show the new name.
                base.Name = value;
                if (group_parameter != null)
                {
                    group_parameter.Value = value;
                }
            }
        }
        #endregion


        #region Member
        private DrabeRen.Framework.ParameterSpace.SharedParameter group_parameter = null;
        private int s_id = -1;
        /// <summary>
        /// Starts inverted (min 1e9, max -1e9) so the first node's min/max replace both corners;
        /// until a node is added the box has min above max.
        /// </summary>
        private WorldBoundBox bound_box = new WorldBoundBox(new dvec3(1e9), new dvec3(-1e9));
        private string parent_name = string.Empty;
        #endregion

        internal Group()
        {
            CheckState = true;
        }

        #region Method
        /// <summary>
        /// The parameter name takes the form "parent:name", so it must be called again after a
        /// rename or reparent to keep the lookup keys consistent.
        /// </summary>
        internal void updateParameter()
        {
            if (group_parameter != null)
            {
                group_parameter.Name = Parent.Name + ":" + Name;
                group_parameter.Caption = Parent.Name;
            }
        }

        #region Shared Parameters
        /// <summary>
        /// Creates the parameter only once, then refreshes caption, value and read-only flag on
        /// every call, and caches its ID in s_id so it can be found again after a reload.
        /// </summary>
        void createSharedParameter()
        {

            if (group_parameter == null)
            {
                group_parameter = ParametersManager.instance.createSharedParameter(EditorGroups.GROUP_CATEGORY, EditorGroups.GROUP_CATEGORY + ":" + Parent.Name, true);
                group_parameter.RemoveEditor = false;
            }

            group_parameter.Caption = Parent.Name;
            group_parameter.Value = Name;
            group_parameter.ReadOnly = true;

            s_id = group_parameter.ID;
        }

        #endregion

        #endregion

        public Group(string name, string parent = "")
        {
            Name = name;
            parent_name = parent;
            CheckState = true;
        }

        [Browsable(false)]
        public GroupCategory Category { get; set; }

        #region Private method for adding nodes.
        private dvec3 get_world_bound_max(Node node)
        {
            return node.getWorldBoundBox().getMax();
        }
        private dvec3 get_world_bound_min(Node node)
        {
            return node.getWorldBoundBox().getMin();
        }
        private dvec3 get_world_bound_center(Node node)
        {
            return node.getWorldBoundSphere().getCenter();
        }
        /// <summary>
        /// Only objects and point nodes widen the bound; decals, particles, flares and geometry
        /// lines are skipped. Shrinking never happens, so removing a node leaves the box as large
        /// as before.
        /// </summary>
        private void expand_bound(Node node)
        {
            if (node != null
                && (node.isObject() == 1 || node.getType() == Node.TYPE.POINT)
                && ! (node.getType() == Node.TYPE.DECAL || node.getType() == Node.TYPE.PARTICLES || node.getType() == Node.TYPE.FLARE)
                && node.getType() != Node.TYPE.GEOM_LINE
                )
            {
                var min = bound_box.getMin();
                var max = bound_box.getMax();

                var ns_max = get_world_bound_max(node);
                var ns_min = get_world_bound_min(node);

                // A component-wise merge: for example, a box of (0,0,0)-(1,1,1) joined with a node
                // box of (-2,0,0)-(0,3,0) gives (-2,0,0)-(1,3,1).
                min = MathLib.min(min, ns_min);
                max = MathLib.max(max, ns_max);

                bound_box.set(min, max);
            }
        }
        

        #endregion


        public override bool addNode(int node_id)
        {
            if (base.addNode(node_id))
            {
                
                var r_node = Node.getNode(node_id); //:: render node
                // A node added to an unchecked group is disabled at once, so it matches the
                // group's hidden state.
                if (!CheckState)
                {
                    if (r_node.isEnabled() == 1) {
                        r_node.setEnabled(0);
                    }
                }
                //:: add the shared parameter
                add_shared_parameter(r_node);
                //:: expand bound.
                expand_bound(r_node);

                return true;
            }
            else
            {
                return false;
            }
        }

        #region Shared Parameter
        /// <summary>
        /// After a load only s_id is known, so the parameter object is resolved from the manager
        /// lazily by ID.
        /// </summary>
        private SharedParameter get_shared_parameter()
        {
            if (group_parameter == null)
            {
                group_parameter = ParametersManager.instance.getSharedParameter(s_id);
            }
            return group_parameter;
        }

        void add_shared_parameter(Node node)
        {
            group_parameter = get_shared_parameter();
            if (group_parameter == null) {
                createSharedParameter();
            }
            ParametersManager.instance.addSharedParameter(node, group_parameter);
        }

        void removeParameter(int id)
        {
            Node r_node = Node.getNode(id);
            group_parameter = get_shared_parameter();
            if (group_parameter != null) {
                ParametersManager.instance.removeSharedParameter(r_node, group_parameter);
            }
        }

        /// <summary>
        /// The group parameter is detached before the ID leaves the set. If the node's parameters
        /// node is external, every node in that hierarchy also leaves the group.
        /// </summary>
        public override void removeNode(int id)
        {
            removeParameter(id);
            base.removeNode(id);
            if (Node.isNode(id) == 1)
            {
                Node r_node = Node.getNode(id);
                Node pNode = ParametersManager.instance.getParametersNode(r_node);
                if (pNode != null)
                {
                    if(pNode.isExtern() == 1)
                    {
                        List<Node> nodes = new List<Node>();
                        pNode.getHierarchy(nodes);
                        foreach (var node in nodes)
                        {
                            base.removeNode(node.getID());
                        }
                    }
                }
            }
            
        }

        public override void Clear()
        {
            // Each member loses the group parameter and its editor node's back-reference to this
            // group before the set is emptied.
            foreach (var id in m_nodeIDs)
            {
                removeParameter(id);

                var en = ENode.GetENode(id);
                if (en != null)
                {
                    en.GroupElements.Remove(this);
                }
            }

            base.Clear();
        }
        #endregion

        #region Save & Load

        public override void saveWorld(Xml xml)
        {
            base.saveWorld(xml);

            //:: remove invalid nodes.
            List<int> node_ids = new List<int>();

            // IDs whose nodes no longer exist are left out of the saved list, but they stay in
            // m_nodeIDs.
            foreach (var id in m_nodeIDs)
            {
                if (Node.isNode(id) == 1)
                {
                    node_ids.Add(id);
                }
            }

            //:: add shared parameter.
            if (s_id == -1)
            {
                //:: try to obtain the shared parameter by parent (its caption) and name.
                SharedParameter param = ParametersManager.instance.getSharedParameter(Parent.Name + ":" + Name);
                if (param != null) s_id = param.ID;
            }


            // With no live nodes, neither "sid" nor the node list is written, so on load the group
            // comes back empty and without a parameter link.
            if (node_ids.Count > 0)
            {
                if(s_id!=-1)
                    xml.setIntArg("sid", s_id);
                xml.setIntArg("num_nodes", node_ids.Count);
                xml.setIntArrayArg("group_nodes", node_ids.ToArray(), node_ids.Count);
            }
        }

        public override void loadWorld(Xml xml)
        {
            base.loadWorld(xml);

            if (xml.isArg("sid") == 1)
            {
                s_id = xml.getIntArg("sid");
            }

            if (xml.isArg("num_nodes") == 1)
            {
                int num_nodes = xml.getIntArg("num_nodes");
                int[] node_ids = new int[num_nodes];
                xml.getIntArrayArg("group_nodes", node_ids, num_nodes);

                // Replaces the set outright, and duplicate IDs in the file collapse. Each live
                // node gets an editor node that points back to this group, and the bound is
                // rebuilt from it.
                m_nodeIDs = new HashSet<int>(node_ids);

                foreach (var id in m_nodeIDs)
                {
                    if (Node.isNode(id) == 1)
                    {
                        var r_node = Node.getNode(id); //:: render node
                        var en = ENode.Create(r_node); //:: editor node.
                        en.GroupElements.Add(this);    //:: mark the group.
                        //:: expand bound.
                        expand_bound(r_node);
                    }
                }
            }
        }
        #endregion

        [Browsable(true)]
        [Category("	主要")]
        [DisplayName("类型")]
        public override string TypeName
        {
            get { return "组"; }
        }
    }
}
