using System.Collections.Generic;
using System.Linq;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    public class GroupTests
    {
        static EditorGroups Groups => EditorGroups.instance;
        static readonly string Abc = NewProject.Box("a", 0) + NewProject.Box("b", 4) + NewProject.Box("c", 9);
        static SharedParameter Tag(string key) => ParametersManager.instance.getSharedParameter(key);
        /// <summary>
        /// 1 for an enabled (shown) node, 0 for a hidden one.
        /// </summary>
        static int[] On(params int[] ids) => ids.Select(i => Node.getNode(i).isEnabled()).ToArray();
        static int[] Sorted(IEnumerable<int> ids) => ids.OrderBy(i => i).ToArray();
        static int[] Ids(params string[] names) => names.Select(NewProject.Id).ToArray();

        // A group holds its nodes, spans their bounds, tags them with its shared parameter,
        // hides them when unchecked, and comes back from the saved project.
        [Fact]
        public void AGroupHoldsTagsAndHidesItsNodesAndComesBackFromTheProject()
        {
            NewProject.Run("t3-groups", Abc, () =>
            {
                int[] ab = Ids("a", "b");
                int c = NewProject.Id("c");
                // The nodes get parameters first so the group can tag them with its shared
                // parameter.
                foreach (int id in ab) ParametersManager.instance.createParameters(Node.getNode(id));
                GroupCategory floors = Groups.AddCategory("floors");
                Group g = Groups.AddGroup("f1", ab, floors.ID);
                Assert.Same(floors, g.Parent);
                Assert.Equal(ab, Sorted(g.nodeList));
                // a and b together span x from 0 to 5.
                Assert.Equal(new[] { 0.0, 5.0 }, new[] { g.GroupBoundBox.getMin().x, g.GroupBoundBox.getMax().x });
                // A group's shared parameter is keyed "category:group".
                Assert.Equal(ab, Sorted(Tag("floors:f1").Nodes));
                g.CheckState = false;
                // Unchecking hides only the group's nodes; c stays shown.
                Assert.Equal(new[] { 0, 0, 1 }, On(ab[0], ab[1], c));

                ProjectManager.Instance.Save();
                NewProject.Reopen("t3-groups");
                g = Groups.GetGroupCategoryByName("floors").GetGroupByName("f1");
                Assert.Equal(ab, Sorted(g.nodeList));
                // The unchecked state is saved with the project.
                Assert.False(g.CheckState);
                Assert.Equal(5.0, g.GroupBoundBox.getMax().x);
                Assert.Equal(ab, Sorted(Tag("floors:f1").Nodes));
                g.CheckState = true;
                Assert.Equal(new[] { 1, 1 }, On(ab));
            });
        }

        // A name is taken once per category (the root counts as one): adding it again gives the
        // same group with the nodes joined; moves keep the group; root groups are saved too.
        [Fact]
        public void AGroupNameAddedAgainInItsPlaceGivesTheSameGroup()
        {
            NewProject.Run("t3-groupnames", Abc, () =>
            {
                int a = NewProject.Id("a"), b = NewProject.Id("b");
                GroupCategory x = Groups.AddCategory("x"), y = Groups.AddCategory("y");
                Assert.Same(x, Groups.AddCategory("x"));
                Group g = Groups.AddGroup("g", a, x.ID);
                Assert.Same(g, Groups.AddGroup("g", b, x.ID));
                Assert.Equal(new[] { a, b }, Sorted(g.nodeList));
                // Without a category the group goes to the root. The same name under x is a
                // different group.
                Group loose = Groups.AddGroup("g", a);
                Assert.NotSame(g, loose);
                Assert.Same(loose, Groups.AddGroup("g", b));
                Assert.Equal(Groups.GetRootID(), loose.ParentID);

                Groups.MoveGroup(g, y.ID);
                Assert.Same(y, g.Category);
                Assert.Equal(new[] { 0, 1 }, new[] { x.GroupCount, y.GroupCount });
                Groups.MoveGroup(g);
                Assert.Equal(Groups.GetRootID(), g.ParentID);
                Assert.Equal(0, y.GroupCount);

                Groups.AddGroup("empty", new int[0]);
                ProjectManager.Instance.Save();
                NewProject.Reopen("t3-groupnames");
                // The root can hold two groups named g: the one moved in and the one added there.
                // The name rule holds only when adding.
                Assert.Equal(new[] { "empty0", "g2", "g2" }, Groups.GroupElements.OfType<Group>()
                    .Where(e => e.ParentID == Groups.GetRootID()).Select(e => e.Name + e.nodeList.Count).OrderBy(n => n));
            });
        }

        // Selecting by node gives every node of its groups; without include_hide hidden nodes are
        // left out; a node added to an unchecked group is hidden at once.
        [Fact]
        public void SelectingAGroupGivesItsNodesAndUncheckedGroupsHideNewNodes()
        {
            NewProject.Run("t3-groupsel", Abc, () =>
            {
                int a = NewProject.Id("a"), b = NewProject.Id("b"), c = NewProject.Id("c");
                GroupCategory cat = Groups.AddCategory("sel");
                Group g1 = Groups.AddGroup("g1", new[] { a, b }, cat.ID), g2 = Groups.AddGroup("g2", c, cat.ID);
                // Selecting by b gives every node of g1, its group.
                Assert.Equal(new[] { a, b }, Sorted(Groups.SetGroupSelected(new[] { b })));
                Node.getNode(b).setEnabled(0);
                // false leaves out hidden nodes, and b was just hidden.
                Assert.Equal(new[] { a }, Groups.SetGroupSelected(g1, false));
                Assert.Equal(new[] { a, b, c }, Sorted(Groups.SetGroupCategorySelected(cat, true)));
                // Across all groups under the root, the hidden b is again left out.
                Assert.Equal(new[] { a, c }, Sorted(Groups.SetGroupRootSelected(false)));

                g2.CheckState = false;
                // a is already in g1. Joining the unchecked g2 hides it at once.
                Groups.AddGroupNodes(g2.ID, new[] { a });
                Assert.Equal(new[] { 0 }, On(a));
                Assert.Equal(new[] { a, c }, Sorted(g2.nodeList));
            });
        }

        // Deleting shows the group's nodes again and takes its tag off them; a category goes
        // with its groups, and one left without groups goes too.
        [Fact]
        public void DeletedGroupsShowAndUntagTheirNodesAndEmptyCategoriesGo()
        {
            NewProject.Run("t3-groupdel", Abc, () =>
            {
                int a = NewProject.Id("a"), b = NewProject.Id("b");
                foreach (int id in new[] { a, b }) ParametersManager.instance.createParameters(Node.getNode(id));
                GroupCategory c1 = Groups.AddCategory("c1"), c2 = Groups.AddCategory("c2");
                Group g1 = Groups.AddGroup("g1", a, c1.ID), g2 = Groups.AddGroup("g2", b, c2.ID);
                // The unchecked category hides a and the unchecked g2 hides b.
                c1.CheckState = false;
                g2.CheckState = false;
                Assert.Equal(new[] { 0, 0 }, On(a, b));

                EditorManager.instance.deleteElements(new Element[] { c1 }, null);
                // Deleting c1 shows a again. b stays hidden because g2 is still unchecked.
                Assert.Equal(new[] { 1, 0 }, On(a, b));
                Assert.Null(Groups.GetGroupCategoryByName("c1"));
                Assert.Null(Groups.GetGroupByID(g1.ID));
                Assert.Null(Tag("c1:g1"));
                Assert.NotNull(Tag("c2:g2"));

                EditorManager.instance.deleteElements(new Element[] { g2 }, null);
                Assert.Equal(new[] { 1 }, On(b));
                Assert.Null(Tag("c2:g2"));
                // c2, left without groups, was removed as well, so nothing remains.
                Assert.Empty(Groups.GroupElements);
            });
        }
    }
}
