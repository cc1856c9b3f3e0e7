/*
 * Defines two container elements that keep their children's parent link and check state in step
 * with their own. Category holds any elements in a set. GroupCategory holds Group objects, refuses
 * a second group whose name is already present, and calls updateParameter on its groups when it is
 * renamed. Adding a child writes the container's ID into the child's ParentID. Setting the
 * container's CheckState pushes the same value to every child.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace DrabeRen.Framework.Elements
{
    public class Category : Element
    {
        /// <summary>
        /// The members form a HashSet, so adding the same element twice keeps one copy. The set
        /// does not guarantee an enumeration order.
        /// </summary>
        protected HashSet<Element> m_elements = new HashSet<Element>();

        [Browsable(false)]
        public int ElementCount
        {
            get { return m_elements.Count; }
        }

        [Browsable(false)]
        public IEnumerable<Element> Elements { get { return m_elements; } }

        /// <summary>
        /// Returns null when the category is empty. With several members, which one comes first
        /// follows the set's enumeration order.
        /// </summary>
        public Element FirstOrDefault()
        {
            return m_elements.FirstOrDefault();
        }

        /// <summary>
        /// ParentID is written even when the set already held the element, so a repeated add still
        /// points the element at this category.
        /// </summary>
        public void AddElement(Element element)
        {
            m_elements.Add(element);

            element.ParentID = ID;
        }

        /// <summary>
        /// Only set membership changes here; the element keeps the ParentID it had.
        /// </summary>
        public void RemoveElement(Element element)
        {
            m_elements.Remove(element);
        }

        /// <summary>
        /// Reading returns only the category's own flag. Setting it cascades the same value to
        /// every member, so checking a category checks all of its contents.
        /// </summary>
        public override bool CheckState
        {
            get
            {
                return base.CheckState;
            }
            set
            {
                base.CheckState = value;

                foreach(Element element in m_elements)
                {
                    element.CheckState = value;
                }
            }
        }

        public virtual void Delete(List<Element> delete_elements)
        {

        }
    }

    /// <summary>
    /// A category of node groups in which names are unique: a group is refused when one of the same
    /// name is already inside.
    /// </summary>
    public class GroupCategory : GroupBase
    {
        /// <summary>
        /// Groups owned by this category. Each one also carries this category's ID as its ParentID
        /// and a back reference in Category.
        /// </summary>
        private HashSet<Group> node_groups = new HashSet<Group>();

        /// <summary>
        /// Leaves ParentID unset. EditorGroups.add_category assigns Name and ParentID right after
        /// creating a category this way.
        /// </summary>
        internal GroupCategory()
        {
            ShowCheckBox = true;
            CheckState = true;
        }

        public GroupCategory(string name)
        {
            Name = name;
            ParentID = RootID;
            ShowCheckBox = true;
            CheckState = true;
        }

        [Browsable(true)]
        [System.ComponentModel.Category("\t主要")]
        [DisplayName("类型")]
        public override string TypeName { get { return "组类型"; } }

        /// <summary>
        /// After the base rename, each member group is notified through updateParameter.
        /// </summary>
        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;

                foreach(Group group in node_groups)
                {
                    group.updateParameter();
                }
            }
        }

        [Browsable(false)]
        public int GroupCount { get { return node_groups.Count; } }

        [Browsable(false)]
        public IEnumerable<Group> NodeGroups { get { return node_groups; } }

        /// <summary>
        /// Matching is by name, not by object. Example: with a group named A already inside, adding
        /// another group named A does nothing, and that group's ParentID and Category stay as they
        /// were. An accepted group gets this category's ID and a back reference to it.
        /// </summary>
        public void AddGroup(Group group)
        {
            bool exist = false;
            foreach(Group g in node_groups)
            {
                if(g.Name == group.Name)
                {
                    exist = true;
                    break;
                }
            }

            if(!exist)
            {
                node_groups.Add(group);

                group.ParentID = ID;
                group.Category = this;

                ShowCheckBox = true;
            }
        }

        public void RemoveGroup(Group group)
        {
            node_groups.Remove(group);
        }

        /// <summary>
        /// Returns the first group with that exact name, or null if there is none.
        /// </summary>
        public Group GetGroupByName(string name)
        {
            foreach (Group g in node_groups)
            {
                if (g.Name == name)
                {
                    return g;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the base Category, this cascades to the groups in node_groups.
        /// </summary>
        public override bool CheckState
        {
            get
            {
                return base.CheckState;
            }
            set
            {
                base.CheckState = value;

                foreach(Group group in node_groups)
                {
                    group.CheckState = value;
                }
            }
        }
    }
}
