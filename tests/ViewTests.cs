/*
 * Checks how the editor's 3D views keep hidden nodes, isolation and render settings, and how
 * hiding, isolating and deleting reach nodes and the element tree. NewProject creates a project,
 * overwrites its world file with the given node XML and optionally its .proj, reopens it so both
 * are loaded from disk, runs the test body, and always removes the project at the end. Most tests
 * save and reopen midway to show state persists through the .proj. The tests share singletons
 * (ProjectManager.Instance, EditorView3D.Instance, EditorManager.instance, Console.get()), so
 * every handler they add is removed again and global settings they change are set back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    /// <summary>A new project whose world holds the given nodes, opened.</summary>
    internal static class NewProject
    {
        /// <summary>
        /// Box("a", 0) gives bounds "0 0 0 1 1 1" and Box("b", 2) gives "2 0 0 3 1 1", so boxes
        /// built at different x values do not overlap.
        /// </summary>
        public static string Box(string name, int x) => $"<node type=\"10\" name=\"{name}\"><bounds>{x} 0 0 {x + 1} 1 1</bounds></node>";

        // Makes and opens the project (with the .proj given), runs the test, closes and deletes it.
        public static void Run(string id, string nodes, Action test, string proj = null)
        {
            Boot.Up();
            // Creation is asserted outside the try, so Done only runs for a project that was
            // actually made.
            Assert.True(ProjectManager.Instance.CreateProject(id, id));
            try
            {
                Boot.Frames(2);
                // Replaces the created world with one holding just the given nodes; the reopen
                // below is what loads it.
                File.WriteAllText(Boot.Storage + id + "/" + id + ".world", "<world version=\"1\">" + nodes + "</world>");
                // Without a .proj argument, the file written at creation is kept.
                if (proj != null) File.WriteAllText(Boot.Storage + id + "/" + id + ".proj", proj);
                Reopen(id);
                test();
            }
            finally
            {
                // Runs in finally, so a failing assertion still removes the project instead of
                // leaving it behind for the next run with the same id.
                HandMadeProject.Done(id);
            }
        }

        /// <summary>
        /// Closing first makes the open reread the world and .proj from disk, so state checked
        /// afterwards must have come from the saved files.
        /// </summary>
        public static void Reopen(string id)
        {
            ProjectManager.Instance.Close();
            Assert.True(Boot.Open(id));
            Assert.Equal(id, ProjectManager.Instance.CurrentID);
        }

        public static Node N(string name) => HandMadeProject.N(name);

        public static int Id(string name) => N(name).getID();
    }

    public class ViewTests
    {
        static EditorView3D Views => EditorView3D.Instance;

        // Each view keeps its hidden nodes and render settings; switching saves the outgoing
        // view and restores the incoming one (the end event names both), and views and categories
        // come back from the .proj.
        [Fact]
        public void ViewsKeepHiddenNodesAndRenderSettingsThroughSwitchesAndAReopenedProject()
        {
            NewProject.Run("t3-views", NewProject.Box("a", 0) + NewProject.Box("b", 2), () =>
            {
                Node a = NewProject.N("a"), b = NewProject.N("b");
                // A newly made project starts with one view, whose name is checked next.
                View3D first = Views.CurrentView;
                Assert.Equal("默认视图", first.Name);
                EditorManager.instance.hideNodesPicked(new[] { a.getID() });
                Render.get().setBackgroundColor(new vec4(1, 0, 0, 1));

                // addView switches to the new view, so CurrentView below is the new one.
                Views.addView(View3D.ViewType.Orthogonal, "plans", "plan");
                int plan = Views.CurrentView.ID;
                // Node a, hidden in the first view, is shown again here, so hidden nodes are kept
                // per view.
                Assert.Equal(1, a.isEnabled());
                EditorManager.instance.hideNodesPicked(new[] { b.getID() });
                Console.get().setInt("render_force_no_shadows", 1);
                Render.get().setBackgroundColor(new vec4(0, 0, 1, 1));

                View3D from = null, to = null;
                EditorView3D.ViewChangedEvent ended = (f, t) => { from = f; to = t; };
                Views.ViewChangedEnd += ended;
                try { Views.setView(first); }
                finally { Views.ViewChangedEnd -= ended; }
                // The end event names the outgoing plan view, then the incoming first view.
                Assert.Equal(new[] { plan, first.ID }, new[] { from.ID, to.ID });
                // Back in the first view: a hidden, b shown and shadows 0, that view's own
                // settings, not those last set in plan.
                Assert.Equal(new[] { 0, 1, 0 }, new[] { a.isEnabled(), b.isEnabled(), Console.get().getInt("render_force_no_shadows") });
                // Red, the first view's background.
                Assert.Equal(1f, Render.get().getBackgroundColor().x);

                ProjectManager.Instance.Save();
                NewProject.Reopen("t3-views");
                a = NewProject.N("a"); b = NewProject.N("b");
                Assert.Equal("默认视图", Views.CurrentView.Name);
                // Sorted so the check does not depend on the order categories are stored.
                Assert.Equal(new[] { "plans", "三维" }, Views.GetAllCategory().Select(c => c.Name).OrderBy(n => n));
                Assert.Equal(new[] { 0, 1 }, new[] { a.isEnabled(), b.isEnabled() });

                // The plan ID taken before saving still finds the view after the reopen.
                Views.setViewByID(plan);
                Assert.Equal("plans:plan", Views.CurrentView.Parent.Name + ":" + Views.CurrentView.Name);
                Assert.Equal(View3D.ViewType.Orthogonal, Views.CurrentView.viewType);
                // Plan's own state comes back from the .proj: a shown, b hidden, shadows 1, with a
                // blue background below.
                Assert.Equal(new[] { 1, 0, 1 }, new[] { a.isEnabled(), b.isEnabled(), Console.get().getInt("render_force_no_shadows") });
                Assert.Equal(1f, Render.get().getBackgroundColor().z);
                // Console settings are global, so the shadow flag is set back for later tests.
                Console.get().setInt("render_force_no_shadows", 0);
            });
        }

        // The current view is not deleted, alone or with its category; a category goes with its
        // last view; the delete event tells of a deleted view only.
        [Fact]
        public void TheCurrentViewStaysAndACategoryGoesWithItsLastView()
        {
            NewProject.Run("t3-viewdel", NewProject.Box("a", 0), () =>
            {
                var em = EditorManager.instance;
                int deleted = 0;
                // Counts delete events; removed again before the count is last read.
                Action told = () => deleted++;
                em.OnElementDeleteEvent += told;
                View3D first = Views.CurrentView;
                Views.addView(View3D.ViewType.Perspective, "c", "v1");
                View3D v1 = Views.CurrentView;
                Views.addView(View3D.ViewType.Perspective, "c", "v2");
                // v2 is now current, which is what blocks the deletes below.
                View3D v2 = Views.CurrentView;
                string msg = null;
                // The pair contains the current view, so the whole request is refused and msg is
                // set to the refusal text.
                Assert.False(em.TryDelete(new Element[] { v1, v2 }, ref msg));
                Assert.Equal("不能删除当前视图!", msg);
                // Deleting the current view directly removes nothing and returns 0.
                Assert.Equal(0, em.deleteElement(v2));

                View3DCategory c = Views.GetCategoryByName("c");
                // The category holds the current view, so it stays, but its other view v1 is
                // removed, leaving only v2.
                em.deleteElements(new Element[] { c }, null);
                Assert.Same(c, Views.GetCategoryByName("c"));
                Assert.Equal(new Element[] { v2 }, c.Elements);
                Assert.Null(Views.getViewByID(v1.ID));

                Views.setView(first);
                // Once v2 is not current the check passes; the zero count after it shows that
                // neither TryDelete nor the category delete above fired the event.
                Assert.True(em.TryDelete(new Element[] { v2 }, ref msg));
                Assert.Equal(0, deleted);
                // Removes one element and fires the event once; c then disappears with its last
                // view.
                Assert.Equal(1, em.deleteElement(v2));
                em.OnElementDeleteEvent -= told;
                Assert.Equal(1, deleted);
                Assert.Null(Views.GetCategoryByName("c"));
                // Moves the first view to index 0, where getView(0) finds it.
                Views.moveView(first, 0);
                Assert.Same(first, Views.getView(0));
            });
        }

        // A view keeps its isolation: leaving it ends the isolation, coming back (or reopening
        // the project) brings it back, and a copy takes it along without being switched to.
        [Fact]
        public void AViewKeepsItsIsolation()
        {
            NewProject.Run("t3-viewiso", NewProject.Box("a", 0) + NewProject.Box("b", 4), () =>
            {
                var em = EditorManager.instance;
                int a = NewProject.Id("a"), resets = 0;
                View3D first = Views.CurrentView;
                em.isolateNodesPicked(new[] { a });
                Action reset = () => resets++;
                em.OnElementResetEvent += reset;
                // Adding a view ends the current isolation and sends exactly one Reset, counted
                // here; the new view starts in plain VIEW mode with nothing isolated.
                try { Views.addView(View3D.ViewType.Perspective, "", "plain"); }
                finally { em.OnElementResetEvent -= reset; }
                Assert.Equal(1, resets);
                Assert.Equal(View3D.ViewMode.VIEW, Views.viewMode);
                Assert.Equal(0, Views.IsolatedNodesCount);

                // Returning to the first view restores its isolation of a.
                Views.setView(first);
                Assert.Equal(View3D.ViewMode.ISOLATE, Views.viewMode);
                Assert.Equal(new[] { a }, Views.IsolatedNodes);
                // With these arguments a copy of first is made but first stays current; the copy's
                // isolation is checked after the reopen.
                Views.addView(View3D.ViewType.Perspective, "", "copy", first, true);
                Assert.Same(first, Views.CurrentView);

                ProjectManager.Instance.Save();
                NewProject.Reopen("t3-viewiso");
                Assert.Equal("默认视图", Views.CurrentView.Name);
                // After reopening, the current first view is isolated again, while plain has
                // nothing isolated and copy isolates a.
                Assert.Equal(View3D.ViewMode.ISOLATE, Views.viewMode);
                Views.setView(Views.GetAll().OfType<View3D>().First(v => v.Name == "plain"));
                Assert.Equal(0, Views.IsolatedNodesCount);
                Views.setView(Views.GetAll().OfType<View3D>().First(v => v.Name == "copy"));
                Assert.Equal(new[] { a }, Views.IsolatedNodes);
            });
        }

        // A scene with an assembly whose element the .proj links to its node.
        const string AsmWorld = "<node type=\"0\" id=\"93001\" name=\"asm\"><node type=\"10\" name=\"p\"/></node><node type=\"10\" name=\"loose\"/>";
        /// <summary>
        /// The nid matches AsmWorld's node id 93001, which is how GetAssemblyByLinkNodeID(93001)
        /// finds this assembly.
        /// </summary>
        const string AsmProj = "<Project version=\"1.0\"><elements><editor name=\"assemblies\"><root id=\"93100\"/><editor>" +
            "<assembly name=\"asm\" nid=\"93001\"><file>/worlds/asm.world</file></assembly></editor></editor></elements></Project>";

        // Hiding disables the picked nodes and tells the tree (Update) which elements are
        // hidden; isolating sends the isolated tree (Reset), and resetElement ends it.
        [Fact]
        public void HideAndIsolateSwitchNodesAndTellTheElementTree()
        {
            NewProject.Run("t3-hide", AsmWorld, () =>
            {
                var em = EditorManager.instance;
                var asm = EditorAssembly.Instance.GetAssemblyByLinkNodeID(93001);
                Node root = Node.getNode(93001), loose = NewProject.N("loose");
                var state = EditorManager.State.Add;
                var told = new Element[0];
                // Keeps only the last notification: its state and all elements of its groups,
                // flattened.
                Action<IList<EditorManager.GroupElements>, EditorManager.State> tell = (g, st) => { state = st; told = g.SelectMany(x => x.GElements).ToArray(); };
                em.OnElementChanged += tell;
                try
                {
                    em.hideNodesPicked(new[] { 93001 });
                    // Hiding the assembly's node also disables its child p, unchecks the element
                    // and sends Update naming only asm.
                    Assert.Equal(new[] { 0, 0 }, new[] { root.isEnabled(), NewProject.N("p").isEnabled() });
                    Assert.False(asm.CheckState);
                    Assert.Equal(EditorManager.State.Update, state);
                    Assert.Equal(new Element[] { asm }, told);
                    em.resetHide();
                    Assert.Equal(1, root.isEnabled());
                    // The notification after resetHide lists no elements.
                    Assert.Empty(told);

                    em.isolateNodesPicked(new[] { 93001 });
                    Assert.Equal(View3D.ViewMode.ISOLATE, Views.viewMode);
                    // In isolation the view reports loose, which is outside the isolated subtree,
                    // as not enabled.
                    Assert.False(Views.isNodeEnabled(loose));
                    Assert.Equal(EditorManager.State.Reset, state);
                    // The Reset must include at least asm and the current view.
                    Assert.Subset(new HashSet<Element>(told), new HashSet<Element> { asm, Views.CurrentView });
                    // Set away from Reset so the next check proves resetElement sent its own
                    // Reset, not a leftover.
                    state = EditorManager.State.Add;
                    em.resetElement();
                    Assert.Equal(View3D.ViewMode.VIEW, Views.viewMode);
                    Assert.True(Views.isNodeEnabled(loose));
                    Assert.Equal(EditorManager.State.Reset, state);
                    Assert.Contains(EditorAssembly.Instance.Root, told);
                }
                finally { em.OnElementChanged -= tell; }
            }, AsmProj);
        }

        // In isolation resetHide shows only the isolated nodes, and unchecking an element switches
        // only its isolated nodes; nodes shown from elsewhere leave the hidden set.
        [Fact]
        public void IsolationLimitsWhatHideResetAndElementChecksSwitch()
        {
            NewProject.Run("t3-isohide", AsmWorld, () =>
            {
                var em = EditorManager.instance;
                var asm = EditorAssembly.Instance.GetAssemblyByLinkNodeID(93001);
                Node root = Node.getNode(93001), p = NewProject.N("p"), loose = NewProject.N("loose");
                em.hideNodesPicked(new[] { p.getID(), loose.getID() });
                em.isolateNodesPicked(new[] { p.getID() });
                // With p isolated, resetHide shows only p; loose stays hidden and becomes the only
                // hidden node.
                em.resetHide();
                Assert.Equal(new[] { 1, 0 }, new[] { p.isEnabled(), loose.isEnabled() });
                Assert.Equal(new[] { loose.getID() }, Views.HiddenNodes);

                asm.CheckState = false;
                // Unchecking the assembly switches off only its isolated node p; its root stays
                // enabled.
                Assert.Equal(new[] { 1, 0 }, new[] { root.isEnabled(), p.isEnabled() });
                asm.CheckState = true;
                Assert.Equal(1, p.isEnabled());

                em.resetElement();
                // Ending isolation does not show loose; a later resetHide does.
                Assert.Equal(0, loose.isEnabled());
                em.resetHide();
                Assert.Equal(1, loose.isEnabled());
                em.hideNodesPicked(new[] { loose.getID() });
                // Enabling the node directly and then calling ElementChanged removes it from the
                // view's hidden set, leaving the set empty.
                loose.setEnabled(1);
                em.ElementChanged();
                Assert.Equal(0, Views.HiddenNodesCount);
            }, AsmProj);
        }
    }
}
