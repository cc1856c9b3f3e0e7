/*
 * Keeps one editor-wide list of node-ID groups and the categories that organise them, and turns
 * these into node selections and world XML. Every Group and GroupCategory sits in the flat
 * inherited elements list. A group's ParentID is either RootID, meaning uncategorised, or its
 * category's ID, and a categorised group is also held in that category's set, so adding, moving
 * and deleting must update both. Lookups scan the flat list linearly. Selection methods return
 * node ID lists, optionally limited to existing, enabled nodes. Saving nests groups under their
 * category, and loading rebuilds both the list and the category sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrabeRen.Framework.Elements
{
    public class EditorGroups : EditorBase
    {
        /// <summary>
        /// This is the single shared instance; because the constructor is private, every caller
        /// works on this one list.
        /// </summary>
        public static readonly EditorGroups instance = new EditorGroups();
        public static readonly string GROUP_CATEGORY = "组参数";

        private EditorGroups()
        {
            set_root_name("groups", "组");
        }

        /// <summary>
        /// Exposes the whole flat list, categories as well as groups.
        /// </summary>
        public IEnumerable<Element> GroupElements
        {
            get { return elements; }
        }

        /// <summary>
        /// Counts the top-level entries plus the groups inside each category. Example: one category
        /// holding two groups, plus one uncategorised group, gives 1 + 2 + 1 = 4. Categorised
        /// groups are not counted twice because their ParentID is their category's ID, not RootID.
        /// </summary>
        public int GetNumElements()
        {
            int count = 0;
            foreach (Element element in elements)
            {
                if (element.ParentID != RootID) continue;
                count++;

                if (element is GroupCategory) count += (element as GroupCategory).GroupCount;
            }

            return count;
        }

        /// <summary>
        /// Returns category names in list order.
        /// </summary>
        public List<string> GetCategories()
        {
            List<string> categories = new List<string>();
            foreach (Element element in elements)
            {
                if (element is GroupCategory) categories.Add(element.Name);
            }
            return categories;
        }

        /// <summary>
        /// Returns the first category with that name, or null.
        /// </summary>
        public GroupCategory GetGroupCategoryByName(string name)
        {
            foreach (Element element in elements)
            {
                if (element is GroupCategory && element.Name == name) return element as GroupCategory;
            }
            return null;
        }

        public GroupCategory GetGroupCategoryByID(int id)
        {
            foreach (Element element in elements)
            {
                if (element is GroupCategory && element.ID == id) return element as GroupCategory;
            }

            return null;
        }

        /// <summary>
        /// ParentID is not checked, so a categorised group with that name can be returned. The
        /// first match in list order wins.
        /// </summary>
        public Group GetGroupNoCategory(string name)
        {
            foreach (Element element in elements)
            {
                if (element is GroupCategory) continue;
                if (element.Name == name && element is Group)
                {
                    return element as Group;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the ID belongs to a category or to no element.
        /// </summary>
        public Group GetGroupByID(int id)
        {
            foreach (Element element in elements)
            {
                if (element is GroupCategory) continue;
                if (element.ID == id && element is Group)
                {
                    return element as Group;
                }
            }

            return null;
        }

        /// <summary>
        /// Reuses an existing category of the same name, so loading a category twice yields one
        /// object. A new category is placed at the root.
        /// </summary>
        private GroupCategory add_category(string name)
        {
            GroupCategory category = null;
            foreach (Element element in elements)
            {
                if (element is GroupCategory && element.Name == name)
                {
                    category = element as GroupCategory;
                    break;
                }
            }

            if (category == null)
            {
                category = new GroupCategory();
                category.Name = name;
                category.ParentID = RootID;

                elements.Add(category);
            }

            return category;
        }

        /// <summary>
        /// parent is a category ID, or -1 for the root. An ID that matches no category also falls
        /// through to the root search, so the group ends up uncategorised. An existing group of the
        /// same name in the chosen place is reused, and the new nodes are appended to it. Otherwise
        /// a new group is added to the flat list and, when a category was found, to that category
        /// as well.
        /// </summary>
        private Group add_group(int parent, string name, IEnumerable<int> nodes = null, int node = -1)
        { 
            GroupCategory category = null;
            if (parent != -1)
            {
                foreach (Element element in elements)
                {
                    if (element is GroupCategory && element.ID == parent)
                    {
                        category = element as GroupCategory;
                        break;
                    }
                }
            }

            Group group = null;
            if (category != null)
            {
                foreach (Group g in category.NodeGroups)
                {
                    if (g.Name == name)
                    {
                        group = g;
                        break;
                    }
                }
            }
            else
            {
                foreach (Element element in elements)
                {
                    if (element is Group && element.ParentID == RootID && element.Name == name)
                    {
                        group = element as Group;
                        break;
                    }
                }
            }

            if (group == null)
            {
                group = new Group();
                group.Name = name;

                elements.Add(group);

                if (category != null)
                {
                    // This cannot be refused for a name clash, since the loop above found no group
                    // of this name in the category. AddGroup also sets the group's ParentID and
                    // Category.
                    category.AddGroup(group);
                }
                else group.ParentID = RootID;
            }

            // nodes and node may both be supplied, and both are appended.
            if(nodes != null) group.addNodes(nodes);
            if (node != -1) group.addNode(node);

            return group;
        }

        public GroupCategory AddCategory(string name)
        {
            return add_category(name);
        }

        public Group AddGroup(string name, IEnumerable<int> node_ids, int parent = -1)
        {
            return add_group(parent, name, node_ids);
        }

        public Group AddGroup(string name, int node_id, int parent = -1)
        {
            return add_group(parent, name, null, node_id);
        }

        /// <summary>
        /// Moving to the root (dest_id -1) only acts when the group is currently in a category.
        /// Moving to a category needs the destination to exist; otherwise nothing changes. The
        /// group leaves its old category before GroupCategory.AddGroup sets the new ParentID, and
        /// it stays in the flat list throughout.
        /// </summary>
        public void MoveGroup(Group group, int dest_id = -1)
        {
            GroupCategory src = GetGroupCategoryByID(group.ParentID);

            if (dest_id == -1)
            {
                if (src != null)
                {
                    src.RemoveGroup(group);
                    group.ParentID = RootID;
                }
            }
            else
            {
                GroupCategory dest = GetGroupCategoryByID(dest_id);
                if (dest != null)
                {
                    if (src != null)
                    {
                        src.RemoveGroup(group);
                    }

                    dest.AddGroup(group);
                }
            }
        }

        /// <summary>
        /// Only the first group with that ID receives the nodes. An unknown ID is ignored.
        /// </summary>
        public void AddGroupNodes(int group_id, IEnumerable<int> nodes)
        {
            foreach (Element element in elements)
            {
                if (element is Group && element.ID == group_id)
                {
                    (element as Group).addNodes(nodes);
                    break;
                }
            }
        }

        /// <summary>
        /// For each node ID, takes the first not-yet-taken group that contains it, so each group
        /// contributes at most once. The result joins the taken groups' full node lists. Example:
        /// nodes {5, 7}, groups A {5, 7} then B {7}. ID 5 takes A, then 7 takes B because A is
        /// gone, giving 5, 7, 7.
        /// </summary>
        public IEnumerable<int> SetGroupSelected(IEnumerable<int> nodes)
        {
            List<int> selected = new List<int>();
            List<Group> groups = new List<Group>();

            // This is a working copy, so taken groups can be removed without altering the editor's
            // list.
            List<Element> _elements = new List<Element>(elements);

            foreach (int id in nodes)
            {
                foreach (Element element in _elements)
                {
                    if (element is GroupCategory) continue;
                    Group group = element as Group;
                    if (group.nodeList.Contains(id))
                    {
                        groups.Add(group);
                        _elements.Remove(group);
                        break;
                    }
                }
            }

            foreach (Group group in groups)
            {
                selected.AddRange(group.nodeList);
            }

            return selected;
        }

        public IEnumerable<int> SetGroupSelected(Group group, bool include_hide)
        {
            List<int> selected = new List<int>();

            set_group_selected(group, selected, include_hide);
             
            return selected;
        }

        public IEnumerable<int> SetGroupCategorySelected(GroupCategory category, bool include_hide)
        {
            List<int> selected = new List<int>();

            foreach (Group g in category.NodeGroups)
            {
                set_group_selected(g, selected, include_hide);
            }

            return selected;
        }

        /// <summary>
        /// Walks every group in the flat list, categorised ones included, since only categories are
        /// skipped.
        /// </summary>
        public IEnumerable<int> SetGroupRootSelected(bool include_hide)
        {
            List<int> selected = new List<int>();
            foreach (Element element in elements)
            {
                if (element is GroupCategory) continue;

                set_group_selected(element as Group, selected, include_hide);
            }

            return selected;
        }

        /// <summary>
        /// With include_hide, every stored ID is added. Otherwise only IDs that still name a node
        /// whose node is enabled are added, in stored order. Results append to the caller's list,
        /// so an ID held by several groups appears several times.
        /// </summary>
        private void set_group_selected(Group group, List<int> selected, bool include_hide)
        {
            if (include_hide) selected.AddRange(group.nodeList);
            else
            {
                foreach (int id in group.nodeList)
                {
                    if ((Node.isNode(id) == 1) && (Node.getNode(id).isEnabled() == 1))
                    {
                        selected.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the whole flat list under the root ID with the Reset state.
        /// </summary>
        public void Refresh()
        {
            var list = new List<EditorManager.GroupElements>() { new EditorManager.GroupElements(RootID, elements) };
            onElementChanged(list, EditorManager.State.Reset);
        }

        public int GetRootID()
        {
            return RootID;
        }

        /// <summary>
        /// The elements are appended as given and marked checked. Their ParentID and the category
        /// sets are left untouched.
        /// </summary>
        public void add(IList<Element> groups)
        {
            foreach (Element element in groups)
            {
                element.CheckState = true;
            }

            elements.AddRange(groups);
        }

        /// <summary>
        /// Expands the request before the base deletion runs. A deleted category brings all of its
        /// groups, each cleared first. A deleted group is detached from its category and cleared.
        /// Unchecked elements are checked again before removal.
        /// </summary>
        public override int DeleteElements(IEnumerable<Element> elements, bool refresh = true, Action<Node[]> delete_func = null)
        {
            List<Element> list = new List<Element>();
            foreach (Element element in elements)
            {
                // 删除组/选择分类
                list.Add(element);
                if (!element.CheckState) element.CheckState = true;

                if (element is GroupCategory)
                {
                    // 清空分类下组
                    foreach (Group group in (element as GroupCategory).NodeGroups)
                    {
                        group.Clear();
                    }

                    list.AddRange((element as GroupCategory).NodeGroups);
                }
                else if (element is Group)
                {
                    GroupCategory category = GetGroupCategoryByID(element.ParentID);
                    if (category != null)
                    {
                        category.RemoveGroup(element as Group);
                    }

                    Group group = element as Group;
                    group.Clear();
                }
            }

            // 删除空组分类
            foreach (Element element in this.elements)
            {
                if (element is GroupCategory)
                {
                    GroupCategory category = element as GroupCategory;
                    // This scan uses the editor's own list rather than the parameter of the same
                    // name. It also catches categories emptied by the group removals above.
                    // Example: deleting the only group of category C drops C's GroupCount to 0, so
                    // C is deleted as well.
                    if (category.GroupCount == 0)
                    {
                        list.Add(category);
                    }
                }
            }

            return base.DeleteElements(list, refresh);
        }

        /// <summary>
        /// Categorised groups are written only inside their category element. The root-level branch
        /// requires ParentID == RootID, so no group is written twice.
        /// </summary>
        public override void saveWorld(Xml xml)
        {
            foreach (Element element in elements)
            {
                if (element is GroupCategory)
                {
                    Xml child = xml.addChild("category");

                    (element as GroupCategory).saveWorld(child);

                    foreach (Group group in (element as GroupCategory).NodeGroups)
                    {
                        group.saveWorld(child.addChild("group"));
                    }
                }
                else if (element is Group && element.ParentID == RootID)
                {
                    (element as Group).saveWorld(xml.addChild("group"));
                }
            }
        }

        /// <summary>
        /// Mirrors saveWorld. A category element is matched through its name argument, which reuses
        /// an existing category of that name. Each root-level group element becomes a new Group at
        /// the root. Children with other tag names are ignored.
        /// </summary>
        public override void loadWorld(Xml xml)
        {
            for (int i = 0; i < xml.getNumChildren(); i++)
            {
                Xml child = xml.getChild(i);

                string name = child.getName();
                if (name == "category")
                {
                    GroupCategory category = add_category(child.getArg("name"));
                    category.loadWorld(child);

                    load_world(child, category);
                }
                else if (name == "group")
                {
                    Group group = new Group();
                    group.ParentID = RootID;
                    group.loadWorld(child);

                    elements.Add(group);
                }
            }
        }

        /// <summary>
        /// Every child of the category element is read as a group, whatever its tag name. Each
        /// group joins the flat list even if AddGroup skips it because its name is already in the
        /// category.
        /// </summary>
        private void load_world(Xml xml, GroupCategory category)
        {
            for (int j = 0; j < xml.getNumChildren(); j++)
            {
                Xml group = xml.getChild(j);
                Group node_group = new Group();
                node_group.loadWorld(group);
                category.AddGroup(node_group);

                elements.Add(node_group);
            }
        }
    }
}
