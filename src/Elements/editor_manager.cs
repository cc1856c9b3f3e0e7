/*
 * EditorManager is a single shared instance that holds an ordered list of editors and passes
 * lifecycle calls (init, script_init, shutdown, saveWorld, loadWorld, clear) and delete requests
 * on to them. It raises OnElementChanged with batches of elements so listeners can rebuild or
 * update an element tree. EditorNode links engine nodes to elements and works out which elements
 * count as checked or stay in view during isolation. EditorView3D keeps views grouped into
 * categories, together with the sets of hidden nodes, isolated nodes and hidden elements that
 * belong to the current view. Switching views saves those sets into the outgoing view and restores
 * them from the incoming one, and its ViewModeChanged event calls back into EditorManager to reset
 * the tree or isolate it again. Editor visibility is kept between sessions through Configs keys of
 * the form draberen_editor_{Name}.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using DrabeRen.Framework.Common;
using DrabeRen.Common.Apps;

using static DrabeRen.Framework.Elements.EditorManager;

namespace DrabeRen.Framework.Elements
{
    public class EditorManager
    {
        /// <summary>
        /// Pairs a group id with a batch of elements for OnElementChanged; EditorManager always
        /// sends a single group with id -1, while EditorView3D.addView sends its own RootID.
        /// </summary>
        public struct GroupElements
        {
            private int group_id;
            private IEnumerable<Element> elements;

            public GroupElements(int group, IEnumerable<Element> eles)
            {
                group_id = group;
                elements = eles;
            }

            public int GroupID { get { return group_id; } }
            public IEnumerable<Element> GElements { get { return elements; } }
        }

        /// <summary>
        /// Tells OnElementChanged listeners how to apply a batch: Reset comes from full rebuilds
        /// and isolation, Update from check-state changes, and Add from EditorView3D.addView.
        /// </summary>
        public enum State
        {
            Reset,
            Add,
            Remove,
            Update
        }

        /// <summary>
        /// Raised by element_reset, SetCheckedTreeNodes, SetIsolateTreeNodes and ElementsChanged;
        /// each of them skips the call when there are no subscribers.
        /// </summary>
        public event Action<IList<GroupElements>, State> OnElementChanged;
        public event Action OnElementResetEvent;
        public event Action OnElementDeleteEvent;

        /// <summary>
        /// Order matters: getAllElements lists editors in this order, and deleteElement and
        /// TryDelete hand the work to the first editor in this order that claims an element.
        /// </summary>
        List<EditorBase> editors = new List<EditorBase>();

        /// <summary>
        /// Building this instance reads the Instance fields of the four built-in editors, so those
        /// singletons exist before the manager does.
        /// </summary>
        public static readonly EditorManager instance = new EditorManager();

        private EditorManager()
        {
            editors.Add(EditorNode.Instance);
            editors.Add(EditorView3D.Instance);
            editors.Add(EditorAssembly.Instance);
            editors.Add(EditorGroups.instance);

            // Lets view switches in EditorView3D rebuild the tree: leaving isolate mode resets it,
            // and restoring an isolate view isolates it again.
            EditorView3D.Instance.ViewModeChanged += Views_ViewModeChanged;
        }

        /// <summary>
        /// is_reset is true when reset_viewMode_state leaves isolate mode, and false when
        /// restore_state brings in a view whose mode is ISOLATE.
        /// </summary>
        void Views_ViewModeChanged(bool is_reset)
        {
            if(is_reset)
            {
                resetElement();
            }
            else
            {
                SetIsolateTreeNodes(EditorView3D.Instance.IsolatedNodes);
            }
        }

        /// <summary>
        /// Reloads EditorNode before collecting elements so listeners get the refreshed set; the
        /// collection is still built when there is no listener, but only sent when there is one.
        /// </summary>
        void element_reset()
        {
            EditorNode.Instance.reload();
            IEnumerable<Element> elements = getAllElements();

            if(OnElementChanged != null)
            {
                List<GroupElements> groups = new List<GroupElements>() { new GroupElements(-1, elements) };
                OnElementChanged(groups, State.Reset);
            }
        }

        /// <summary>
        /// Each visible editor with elements adds its root followed by its elements; hidden or
        /// empty editors add nothing, so the result can be empty.
        /// </summary>
        public IEnumerable<Element> getAllElements()
        {
            List<Element> elements = new List<Element>();
            foreach(EditorBase editor in editors)
            {
                if(editor.Visible && editor.Count > 0)
                {
                    elements.Add(editor.Root);
                    elements.AddRange(editor.GetAll());
                }
            }
            return elements;
        }

        /// <summary>
        /// Root ids are gathered from every editor, visible or not, so checked elements under
        /// hidden editors are still reported; the result goes out as a single Update batch.
        /// </summary>
        public void SetCheckedTreeNodes(IEnumerable<int> checked_nodes)
        {
            HashSet<int> root_ids = new HashSet<int>();
            List<Element> checked_elements = new List<Element>();
            foreach(EditorBase editor in editors)
            {
                root_ids.Add(editor.Root.ID);
            }
            checked_elements.AddRange(EditorNode.Instance.GetCheckElements(checked_nodes, root_ids));
            
            ElementsChanged(new List<GroupElements>() { new GroupElements(-1, checked_elements) }, State.Update);
        }
        
        /// <summary>
        /// Only visible, non-empty editors take part. Editors whose IsIsolateRoot is true
        /// (EditorView3D is one) keep their whole tree in the list. The elements linked to the
        /// isolated nodes are added with their ancestor chains, and the result is sent as a Reset.
        /// </summary>
        public void SetIsolateTreeNodes(IEnumerable<int> isolate_nodes)
        {
            HashSet<int> root_ids = new HashSet<int>();
            List<Element> isolate_elements = new List<Element>();
            foreach(EditorBase editor in editors)
            {
                if(editor.Visible && editor.Count > 0)
                {
                    root_ids.Add(editor.Root.ID);
                    if(editor.IsIsolateRoot())
                    {
                        isolate_elements.Add(editor.Root);
                        isolate_elements.AddRange(editor.GetAll());
                    }
                }
            }
            isolate_elements.AddRange(EditorNode.Instance.GetIsoHiddenElements(isolate_nodes, root_ids));
            
            ElementsChanged(new List<GroupElements>() { new GroupElements(-1, isolate_elements) }, State.Reset);
        }

        /// <summary>
        /// Linear search that returns the first editor with a matching name; loadWorld depends on
        /// the null result to skip editor entries it does not recognise.
        /// </summary>
        public EditorBase getByName(string name)
        {
            foreach (var p in editors)
            {
                if (p.Name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// A null editor is ignored; added editors come after the four built-in ones, so they are
        /// reached last.
        /// </summary>
        public void add(EditorBase editor)
        {
            if (editor != null)
            {
                editors.Add(editor);
            }
        }

        /// <summary>
        /// Removes by position in the editor list, which puts the four built-in editors at indices
        /// 0 to 3; List.RemoveAt throws for an index out of range.
        /// </summary>
        public void remove(int index)
        {
            editors.RemoveAt(index);
        }

        /// <summary>
        /// Only the first editor that claims the element deletes it, and the delete event fires
        /// only when it did delete it.
        /// </summary>
        public int deleteElement(Element element)
        {
            int result = 0;
            foreach(EditorBase editor in editors)
            {
                if (editor.IsElement(element))
                {
                    result = editor.DeleteElement(element);
                    break;
                }
            }
            // result stays 0 when no editor claims the element or when that editor refuses;
            // EditorView3D, for example, returns 0 for the current view.
            if(result != 0 && OnElementDeleteEvent != null)
            {
                OnElementDeleteEvent();
            }
            return result;
        }

        /// <summary>
        /// Only elements[0] decides which editor is asked, and the whole array goes to that editor.
        /// An empty array returns true, and an array no editor claims returns false with msg left
        /// unchanged.
        /// </summary>
        public bool TryDelete(Element[] elements, ref string msg)
        {
            if (elements.Length == 0) return true;

            foreach(EditorBase editor in editors)
            {
                if(editor.IsElement(elements[0]))
                {
                    return editor.TryDelete(elements, ref msg);
                }
            }

            return false;
        }
        
        /// <summary>
        /// Unlike deleteElement there is no break, so every editor that claims elements[0] deletes
        /// the array and result holds the last editor's return. An empty array returns 1.
        /// </summary>
        public int deleteElements(Element[] elements, Action<Node[]> delete_func)
        {
            if (elements.Length == 0) return 1;

            int result = 0;
            foreach (EditorBase editor in editors)
            {
                if (editor.IsElement(elements[0]))
                {
                    result = editor.DeleteElements(elements, true, delete_func);
                }
            }
            // The delete event depends on elements[0].hasRender(), not on result, so it can fire
            // even when nothing was removed.
            if (elements[0].hasRender() && OnElementDeleteEvent != null)
            {
                OnElementDeleteEvent();
            }
            return result;
        }

        /// <summary>
        /// Each editor except the one passed in gets the full collection with refresh false; the
        /// method always returns 1.
        /// </summary>
        public int deleteAllRelatedElement(IEnumerable<Element> elements, EditorBase except)
        {
            foreach (EditorBase editor in editors)
            {
                if (except == null || editor != except)
                    editor.DeleteElements(elements, false);
            }
            return 1;
        }

        /// <summary>
        /// Splits the collection by editor using IsElement, so an element claimed by several
        /// editors is handed to each of them. Editors with no matches are never called, because
        /// their list is only created on the first match.
        /// </summary>
        public int deleteDifferentTypesElement(IEnumerable<Element> elements, bool refresh)
        {
            foreach (EditorBase editor in editors)
            {
                List<Element> editor_elements = null;
                foreach (Element element in elements)
                {
                    if (editor.IsElement(element))
                    {
                        if (editor_elements == null) editor_elements = new List<Element>();
                        editor_elements.Add(element);
                    }
                }
                if (editor_elements != null && editor_elements.Count != 0)
                {
                    editor.DeleteElements(editor_elements, refresh);
                }         
            }
            return 1;
        }

        public int Count
        {
            get { return editors.Count; }
        }

        public EditorBase get(int index)
        {
            return editors[index];
        }
        
        /// <summary>
        /// Config can only switch a visible editor off, and a missing key counts as 1, which keeps
        /// it visible; an editor that is already hidden stays hidden. script_init runs for every
        /// editor whatever its visibility.
        /// </summary>
        public void script_init()
        {
            foreach (EditorBase editor in editors)
            {
                if (editor.Visible)
                {
                    editor.Visible = (int)Configs.Get(String.Format("draberen_editor_{0}", editor.Name), 1) == 1;
                }
                editor.script_init();
            }
        }

        internal void ElementsChanged(IList<GroupElements> groups, State state)
        {
            if(OnElementChanged != null)
            {
                OnElementChanged(groups, state);
            }
        }

        /// <summary>
        /// updateHiddenNodes first removes ids whose nodes the engine has enabled again. The tree
        /// is then isolated again in isolate mode, or fully reset otherwise.
        /// </summary>
        public void ElementChanged()
        {
            EditorView3D.Instance.updateHiddenNodes();
            if (EditorView3D.Instance.viewMode == View3D.ViewMode.ISOLATE)
            {
                SetIsolateTreeNodes(EditorView3D.Instance.IsolatedNodes);
            }
            else
            {
                element_reset();
            }
        }

        /// <summary>
        /// Disables the nodes and records them as hidden in EditorView3D, then sends the same ids
        /// to the tree as an Update of checked elements.
        /// </summary>
        public void hideNodesPicked(IEnumerable<int> nodes)
        {
            EditorView3D.Instance.setEnableNodes(nodes, false);
            SetCheckedTreeNodes(nodes);
        }

        /// <summary>
        /// resetHiddenNodes sends its own checked-tree update, so this method only needs to redraw.
        /// </summary>
        public void resetHide()
        {
            EditorView3D.Instance.resetHiddenNodes();
            OSRender.RenderFrame();
        }

        /// <summary>
        /// Each picked node is expanded to itself plus all its descendants, children first. A node
        /// A with children B and C gives [B, C, A]. Ids repeat when both a parent and its child are
        /// picked; setIsolateNodes collapses them into a set.
        /// </summary>
        public void isolateNodesPicked(IEnumerable<Node> nodes)
        {
            List<int> isos = new List<int>();
            
            foreach(Node node in nodes)
            {
                get_hierarchy(node, isos);
            }
            isolate_nodes(isos);
            OSRender.RenderFrame();
        }

        /// <summary>
        /// Ids for which Node.isNode is not 1 are dropped before isolating.
        /// </summary>
        public void isolateNodesPicked(IEnumerable<int> nodes)
        {
            List<Node> ns = new List<Node>();
            foreach(int id in nodes)
            {
                if(Node.isNode(id)==1)
                {
                    ns.Add(Node.getNode(id));
                }
            }
            isolateNodesPicked(ns);
        }

        public void isolateNodesPicked(Node node)
        {
            List<int> isos = new List<int>();
            get_hierarchy(node, isos);
            isolate_nodes(isos);
        }

        /// <summary>
        /// Listeners hear the reset first; then the isolated set is cleared and the mode goes back
        /// to VIEW, so the following element_reset rebuilds a full tree rather than an isolated
        /// one.
        /// </summary>
        public void resetElement()
        {
            if(OnElementResetEvent != null)
            {
                OnElementResetEvent();
            }
            EditorView3D.Instance.isolateStatusReset();
            element_reset();
            OSRender.RenderFrame();
        }

        /// <summary>
        /// Post-order recursion whose depth equals the height of the subtree; descendants are added
        /// before the node itself.
        /// </summary>
        void get_hierarchy(Node node, List<int> list)
        {
            for(int i=0; i<node.getNumChildren(); ++i)
            {
                get_hierarchy(node.getChild(i), list);
            }
            list.Add(node.getID());
        }

        /// <summary>
        /// The view state is set first so the mode is already ISOLATE when the tree is rebuilt.
        /// </summary>
        void isolate_nodes(IEnumerable<int> nodes)
        {
            EditorView3D.Instance.setIsolateNodes(nodes);
            SetIsolateTreeNodes(nodes);
            OSRender.RenderFrame();
        }

        /// <summary>
        /// Each editor's init runs before its visibility is read from config, and script_init runs
        /// after; the key format matches the one written in shutdown.
        /// </summary>
        public void init()
        {
            foreach (EditorBase editor in editors)
            {
                editor.init();

                if(editor.Visible)
                {
                    editor.Visible = (int)Configs.Get(String.Format("draberen_editor_{0}", editor.Name), 1) == 1;
                }
                editor.script_init();
            }
        }

        /// <summary>
        /// Every editor writes its setting, 1 when visible and 0 when hidden, so the next init
        /// starts it the same way.
        /// </summary>
        public void shutdown()
        {
            foreach(EditorBase editor in editors)
            {
                Configs.Set(String.Format("draberen_editor_{0}", editor.Name), editor.Visible ? 1 : 0);
                editor.shutdown();
            }
        }

        /// <summary>
        /// Each editor writes an editor element carrying a name argument, a visible argument and
        /// two children, root and editor, which loadWorld reads back in the same layout.
        /// </summary>
        public void saveWorld(Xml xml)
        {
            foreach(EditorBase editor in editors)
            {
                Xml editor_child = xml.addChild("editor", string.Format("name=\"{0}\"", editor.Name));
                editor_child.setIntArg("visible", editor.Visible ? 1 : 0);

                editor.saveRoot(editor_child.addChild("root", ""));
                editor.saveWorld(editor_child.addChild("editor", ""));
            }
        }

        /// <summary>
        /// Only editors whose isLoadAsync equals async are loaded, so a call with false and a call
        /// with true together cover every matched editor. Entries with unknown names are skipped.
        /// Each matched editor is made visible here, and the saved visible argument is not read.
        /// </summary>
        public void loadWorld(Xml xml, bool async)
        {
            for(int i=0; i<xml.getNumChildren(); ++i)
            {
                Xml child = xml.getChild(i);
                if(child.getName() == "editor")
                {
                    EditorBase editor = getByName(child.getArg("name"));

                    if (editor != null && editor.isLoadAsync() == async)
                    {
                        editor.Visible = true;

                        for (int j = 0; j < child.getNumChildren(); j++)
                        {
                            Xml editor_child = child.getChild(j);
                            if (editor_child.getName() == "root")
                                editor.loadRoot(editor_child);
                            else if (editor_child.getName() == "editor")
                                editor.loadWorld(editor_child);
                        }
                    }
                }
            }
        }

        public void clear()
        {
            foreach (EditorBase editor in editors)
            {
                editor.clear();
            }
        }
    }


    /// <summary>
    /// Editor for elements linked to engine nodes. ElementNodeIDs maps the id argument of each node
    /// entry read in loadWorld to its node id, and clear empties it.
    /// </summary>
    public class EditorNode : EditorBase
    {
        public static readonly EditorNode Instance = new EditorNode();
        public Dictionary<int, int> ElementNodeIDs { get; } = new Dictionary<int, int>();
        public event Action EditorNodeReloadEvent;

        EditorNode()
        {
            set_root_name("elements", "节点管理");
        }

        /// <summary>
        /// Does nothing while World reports not loaded; otherwise it only raises
        /// EditorNodeReloadEvent for whoever rebuilds the node elements.
        /// </summary>
        internal void reload()
        {
            if (World.get().isLoaded() == 0) return;

            if (EditorNodeReloadEvent != null)
            {
                EditorNodeReloadEvent();
            }
        }

        /// <summary>
        /// Walks up through Parent before adding, so the set receives the chain from the top down;
        /// for E with parent P and grandparent R it adds R, P, E. Ancestors shared by several
        /// elements are stored only once.
        /// </summary>
        void loop_element(Element element, HashSet<Element> set)
        {
            Element par = element.Parent;
            if (par != null)
            {
                loop_element(par, set);
            }
            if (!set.Contains(element)) set.Add(element);
        }

        public void addNode(Action add_func)
        {
            add_func();
        }

        public override void clear()
        {
            base.clear();
            ElementNodeIDs.Clear();
        }

        /// <summary>
        /// Visible is set false here, after EditorManager.loadWorld set it true, so this editor
        /// ends up hidden after a load.
        /// </summary>
        public override void loadWorld(Xml xml)
        {
            Visible = false;
            if (xml.getNumChildren() > 0)
            {
                for (int i = 0; i < xml.getNumChildren(); ++i)
                {
                    Xml child = xml.getChild(i);
                    if (child.getName() != "node")
                    {
                        Log.error("EditorNode.loadWorld wrong xml name {0}. xml name should be node.\n", child.getName());
                    }
                    else
                    {
                        // node_id is read first, with nid as the fallback; entries whose node does
                        // not exist are skipped along with their parameters.
                        int node = -1;
                        if (child.isArg("node_id") == 1)
                            node = child.getIntArg("node_id");
                        else
                            node = child.getIntArg("nid");
                        if (Node.isNode(node) == 1)
                        {
                            // Dictionary.Add throws when the same id argument appears twice.
                            if (child.isArg("id") == 1)
                                ElementNodeIDs.Add(child.getIntArg("id"), node);
                            Node n = Node.getNode(node);
                            if (child.isChild("parameters") == 1)
                            {
                                Xml child_para = child.getChild("parameters");
                                Framework.ParameterSpace.Parameters para = Framework.ParameterSpace.ParametersManager.instance.createParameters(n, null);
                                para.loadWorld(child_para);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Node ids with no ENode are skipped, and elements are kept only when their RootID is in
        /// the passed set; the HashSet removes elements linked from several nodes.
        /// </summary>
        public Element[] GetCheckElements(IEnumerable<int> nodes, HashSet<int> visible_groups)
        {
            HashSet<Element> elements = new HashSet<Element>();
            foreach(int node in nodes)
            {
                Framework.Nodes.ENode e_node = Framework.Nodes.ENode.GetENode(node);
                if(e_node != null)
                {
                    foreach (Element ele in e_node.LinkElements)
                    {
                        if(visible_groups.Contains(ele.RootID))
                        {
                            elements.Add(ele);
                        }
                    }
                }
            }

            return elements.ToArray();
        }

        /// <summary>
        /// Same filtering as GetCheckElements, but each kept element also brings its ancestor
        /// chain, so the tree can still reach it during isolation.
        /// </summary>
        public Element[] GetIsoHiddenElements(IEnumerable<int> nodes, HashSet<int> visible_groups)
        {
            HashSet<Element> set = new HashSet<Element>();
            foreach(int node in nodes)
            {
                Framework.Nodes.ENode e_node = Framework.Nodes.ENode.GetENode(node);
                if(e_node != null)
                {
                    foreach(Element ele in e_node.LinkElements)
                    {
                        if (visible_groups.Contains(ele.RootID))
                        {
                            loop_element(ele, set);
                        }
                    }
                }
            }
            return set.ToArray();
        }

        /// <summary>
        /// Returns false as soon as a linked element or group is unchecked and not of self_type; it
        /// returns true when every unchecked one is of self_type or none is unchecked.
        /// </summary>
        public bool relevanceOfcheckState(int id, Type self_type)
        {
            Framework.Nodes.ENode e_node = Framework.Nodes.ENode.Create(Node.getNode(id));
            foreach (Element element in e_node.LinkElements)
            {
                if (!element.CheckState && element.GetType() != self_type)
                    return false;
            }

            foreach (GroupBase gp in e_node.GroupElements)
            {
                if(!gp.CheckState && gp.GetType() != self_type)
                {
                    return false;
                }
            }
            return true;
        }
    }


    /// <summary>
    /// Editor for 3D views. Its elements list holds both categories and views, and the hidden and
    /// isolated sets describe only the current view until save_state copies them into it.
    /// </summary>
    public class EditorView3D : EditorBase
    {
        public static readonly EditorView3D Instance = new EditorView3D();
        const string DefaultName = "三维";

        public delegate void ViewChangedEvent(View3D from, View3D to);
        public delegate void ViewEvent(View3D sender);

        /// <summary>
        /// hidden_nodes, isolated_nodes and hidden_elements hold ids for the current view;
        /// save_state and restore_state swap them with each view's stored copy.
        /// </summary>
        HashSet<int> hidden_nodes = new HashSet<int>();
        HashSet<int> isolated_nodes = new HashSet<int>();
        HashSet<int> hidden_elements = new HashSet<int>();
        View3D current;
        View3D.ViewMode mode = View3D.ViewMode.VIEW;
        HashSet<View3DCategory> view_category = new HashSet<View3DCategory>();

        public event ViewChangedEvent ViewChanged;
        public event ViewChangedEvent ViewChangedBegin;
        public event ViewChangedEvent ViewChangedEnd;
        public event ViewEvent ViewSaveBegin;
        public event ViewEvent ViewSaveEnd;
        public event ViewEvent ViewRestoreBegin;
        public event ViewEvent ViewRestoreEnd;
        public event Action<bool> ViewModeChanged;
        public event Action<IEnumerable<int>> ViewIsolateEvent;

        EditorView3D()
        {
            set_root_name("views", "3D视图");

            // After a project loads with no current view, a perspective view is added in the
            // default category and becomes current through addView.
            DrabeRen.Framework.Projects.ProjectManager.Instance.ProjectLoad += delegate (Projects.Project project, Xml xml)
            {
                if(CurrentView == null)
                    addView(View3D.ViewType.Perspective, "", "默认视图");                
            };
        }
        
        /// <summary>
        /// Copies the live mode and the three id sets into the view; a null view, such as the
        /// outgoing one on the first switch, is ignored.
        /// </summary>
        void save_state(View3D view)
        {
            if (view == null)
                return;

            if(ViewSaveBegin != null)
            {
                ViewSaveBegin(view);
            }

            view.viewMode = this.mode;
            view.saveState(hidden_nodes, isolated_nodes, hidden_elements);

            if(ViewSaveEnd != null)
            {
                ViewSaveEnd(view);
            }
        }

        void restore_state(View3D view)
        {
            if(view == null)
                return;
            
            if (ViewRestoreBegin != null)
            {
                ViewRestoreBegin(view);
            }


            // Before loading the incoming state, every element hidden by the outgoing view is
            // checked again and every node it hid is enabled, so nothing stays hidden by mistake.
            HashSet<int> prev_hidden_elements = new HashSet<int>(hidden_elements);
            set_elements_enabled(true);
            set_nodes_enabled(1);
            mode = view.viewMode;
            
            view.restoreState(ref hidden_nodes, ref isolated_nodes, ref hidden_elements);

            // When the incoming view stores no hidden elements, the previous ones carry over:
            // previous {5, 7} and incoming {} leave {5, 7}, and both are unchecked again below.
            if (hidden_elements.Count == 0 && prev_hidden_elements.Count > 0) hidden_elements.UnionWith(prev_hidden_elements);

            set_elements_enabled(false);
            set_nodes_enabled(0);

            // In isolate mode this tells EditorManager to rebuild the isolated tree from the
            // restored isolated_nodes.
            if (mode == View3D.ViewMode.ISOLATE)
                ViewModeChanged?.Invoke(false);

            if (ViewRestoreEnd != null)
            {
                ViewRestoreEnd(view);
            }
        }
        
        /// <summary>
        /// Takes the engine's int flag, 1 or 0; ids that no longer name a node are skipped.
        /// </summary>
        void set_nodes_enabled(int enable)
        {
            foreach(int id in hidden_nodes)
            {
                if(Node.isNode(id) == 1)
                {
                    Node node = Node.getNode(id);
                    node.setEnabled( enable );
                }
            }
        }

        void set_elements_enabled(bool enable)
        {
            foreach(int id in hidden_elements)
            {
                if(Element.IsElement(id))
                {
                    Element element = Element.GetElement(id);
                    element.SetChecked(enable);
                }
            }
        }

        /// <summary>
        /// Only changes current and raises ViewChanged, without saving or restoring any state;
        /// setView and loadWorld add those steps around it.
        /// </summary>
        void set_view(View3D view)
        {
            View3D prev = current;
            current = view;
            ViewChanged?.Invoke(prev, view);
        }

        /// <summary>
        /// In VIEW mode, or for an isolated node, the node is switched directly. For a non-isolated
        /// node in isolate mode the node itself is left alone, and only the isolated nodes found
        /// below it are switched.
        /// </summary>
        void enable_node(Node node, bool value)
        {
            int id = node.getID();
            if(mode == View3D.ViewMode.VIEW || 
                (mode == View3D.ViewMode.ISOLATE && isolated_nodes.Contains(id)))
            {
                node.setEnabled(value ? 1 : 0);
            }
            else
            {
                if(isolated_nodes.Contains(id))
                {
                    node.setEnabled(value ? 1 : 0);
                }
                else
                {
                    check_isolated_node(node, value);
                }
            }
        }

        /// <summary>
        /// On each branch the search stops at the first isolated node, which is switched; deeper
        /// nodes under it are not visited.
        /// </summary>
        void check_isolated_node(Node node, bool value)
        {
            for(int i=0; i<node.getNumChildren(); ++i)
            {
                Node child = node.getChild(i);
                int id = child.getID();
                if (isolated_nodes.Contains(id))
                    child.setEnabled(value ? 1 : 0);
                else
                    check_isolated_node(child, value);
            }
        }

        /// <summary>
        /// Fires ViewModeChanged(true) only when both views exist and the switch goes from an
        /// isolate view to a non-isolate one; current.viewMode was just written by save_state.
        /// </summary>
        void reset_viewMode_state(View3D current, View3D view)
        {
            if (current != null && view != null)
            {
                if (current.viewMode == View3D.ViewMode.ISOLATE && view.viewMode != View3D.ViewMode.ISOLATE)
                {
                    ViewModeChanged?.Invoke(true);
                }
            }
        }

        /// <summary>
        /// An empty or null name maps to DefaultName. A missing category is created under RootID
        /// and registered in both elements and view_category, so looking one up can add it.
        /// </summary>
        View3DCategory get_view_category(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                name = DefaultName;
            }
            foreach (View3DCategory c in view_category)
            {
                if (c.Name == name)
                {
                    return c;
                }
            }

            View3DCategory category = new View3DCategory(name);
            category.ParentID = RootID;
            elements.Add(category);
            view_category.Add(category);
            return category;
        }

        public IEnumerable<int> HiddenNodes { get { return hidden_nodes; } }
        public int HiddenNodesCount { get { return hidden_nodes.Count; } }

        public IEnumerable<int> IsolatedNodes { get { return isolated_nodes; } }
        public int IsolatedNodesCount { get { return isolated_nodes.Count; } }
        public bool IsIsolateNode(int id)
        {
            return isolated_nodes.Contains(id);
        }

        public IEnumerable<int> HiddenElements { get { return hidden_elements; } }
        public int HiddenElementsCount { get { return hidden_elements.Count; } }

        public View3D CurrentView { get { return current; } }

        /// <summary>
        /// The index counts categories as well as views, and it equals elements.Count when current
        /// is not in the list, for example when it is null.
        /// </summary>
        public int CurrentViewIndex
        {
            get
            {
                int index = 0;
                while (index < elements.Count)
                {
                    if (elements[index] == current)
                    {
                        break;
                    }
                    ++index;
                }
                return index;
            }
        }

        public View3D.ViewMode viewMode { get { return mode; } }
       
        public override bool IsIsolateRoot() { return true; }

        public IEnumerable<Element> GetAllCategory()
        {
            return view_category;
        }

        public View3DCategory GetCategoryByName(string name)
        {
            foreach(View3DCategory category in view_category)
            {
                if(category.Name == name)
                {
                    return category;
                }
            }
            return null;
        }

        /// <summary>
        /// Order: begin event, save the outgoing state, possibly fire the reset of isolate mode,
        /// restore the incoming state, switch current (which raises ViewChanged), end event,
        /// redraw. Passing null saves the old view and leaves no current view.
        /// </summary>
        public void setView(View3D view)
        {
            if (current == view) return;
            if (ViewChangedBegin != null)
            {
                ViewChangedBegin(current, view);
            }

            save_state(current);
           
            reset_viewMode_state(current, view);

            if (view != null)
            {
                restore_state(view);
            }
            
            View3D prev = current;
            set_view(view);
                        
            if (ViewChangedEnd != null)
            {
                ViewChangedEnd(prev, view);
            }

            OSRender.RenderFrame();
        }

        /// <summary>
        /// Picks the first View3D in elements order, skipping categories; with no view at all it
        /// does nothing.
        /// </summary>
        public void setViewDefault()
        {
            View3D view = null;
            foreach(Element element in elements)
            {
                if(element is View3D)
                {
                    view = element as View3D;
                    break;
                }
            }
            if (view == null)
                return;
            setView(view);
        }

        /// <summary>
        /// A matching id that belongs to a category rather than a view does nothing.
        /// </summary>
        public void setViewByID(int id)
        {
            foreach (Element element in elements)
            {
                if (element.ID == id)
                {
                    View3D view = element as View3D;
                    if (view == null) return;
                    setView(view);
                    return;
                }
            }
        }

        public View3D getViewByID(int id)
        {
            foreach (Element element in elements)
            {
                if (element.ID == id)
                {
                    return element as View3D;
                }
            }
            return null;
        }

        /// <summary>
        /// The index counts categories too; an index past the end, or one that lands on a category,
        /// gives null.
        /// </summary>
        public View3D getView(int index)
        {
            if (elements.Count <= index) return null;
            return elements[index] as View3D;
        }

        /// <summary>
        /// When no name is given, the default name uses elements.Count after the view is added. In
        /// an empty editor the new category and then the view make that count 2.
        /// </summary>
        public void addView(View3D.ViewType type, string category = "", 
            string name = "", View3D input_view=null, bool is_copy=false, bool only_shadow_copy=false)
        {
            View3DCategory g=get_view_category(category);

            View3D view = new View3D(type);
            g.AddElement(view);
            elements.Add(view);
            view.Name = string.IsNullOrEmpty(name) ? String.Format("视图{0}", elements.Count) : name;

            // A copy takes a snapshot of the live state and does not become current; any other
            // view becomes current through setView, which saves the old view first.
            if(is_copy)
            {
                view.viewMode = this.mode;
                view.saveState(hidden_nodes, isolated_nodes, hidden_elements);
            }
            
            if((is_copy || only_shadow_copy) && input_view!=null)
            {
                view.ShadowCopy(input_view);
            }
            if(!is_copy)
            {
                setView(view);
            }

            // The Add batch always includes the category, even when that category already existed.
            List<GroupElements> groups = new List<GroupElements>()
            {
                new GroupElements(RootID, new List<Element>(){g, view})
            };
            onElementChanged(groups, State.Add);
        }
        
        /// <summary>
        /// index is applied after the view is removed, and it counts categories as well as views.
        /// </summary>
        public void moveView(View3D view, int index)
        {
            elements.Remove(view);
            elements.Insert(index, view);
        }

        public int getViewIndex(View3D view)
        {
            return elements.IndexOf(view);
        }

        public override bool isLoadAsync() { return false; }

        /// <summary>
        /// A view marked current is set through set_view and then restore_state, without saving any
        /// earlier state; views with no parent are attached to the category they were read under.
        /// </summary>
        public override void loadWorld(Xml xml)
        {
            Action<Xml, View3DCategory> add_view = delegate(Xml view_xml, View3DCategory category)
            {
                View3D view = new View3D();
                view.loadWorld(view_xml);

                if (view.ParentID == -1) view.ParentID = category.ID;
                if (view_xml.isArg("current") == 1 && view_xml.getBoolArg("current") == 1)
                {
                    set_view(view);
                    restore_state(view);
                }

                elements.Add(view);
                category.AddElement(view);
            };

            for (int i=0; i<xml.getNumChildren(); ++i)
            {
                Xml child = xml.getChild(i);
                if (child.getName()=="category")
                {
                    View3DCategory g = get_view_category(child.getArg("name"));
                    g.loadWorld(child);
                    for(int j=0; j<child.getNumChildren(); ++j)
                    {
                        Xml view_xml = child.getChild(j);
                        if(view_xml.getName()!="view")
                        {
                            continue;
                        }
                        add_view(view_xml, g);
                    }
                }
                else if(child.getName()=="view")
                {
                    // Views saved outside any category go into the default category.
                    View3DCategory g = get_view_category("");
                    add_view(child, g);
                }
            }

            // With no current view, every editor node that is disabled is recorded as hidden, so
            // the hidden set matches the scene.
            if(current == null)
            {
                Editor editor = Editor.get();
                for(int i=0; i<editor.getNumNodes(); ++i)
                {
                    Node node = editor.getNode(i);
                    if(node.isEnabled() == 0)
                    {
                        hidden_nodes.Add(node.getID());
                    }
                }
            }
        }

        public override void saveWorld(Xml xml)
        {
            // The live state is stored into the current view first, so the saved copy of that view
            // matches what is on screen.
            if(current != null)
            {
                current.viewMode = this.mode;
                current.saveState(hidden_nodes, isolated_nodes, hidden_elements);
            }

            foreach(View3DCategory category in view_category)
            {
                Xml child = xml.addChild("category", "");
                category.saveWorld(child);
                foreach(Element ele in category.Elements)
                {
                    View3D view = ele as View3D;
                    // Every element of a category is treated as a view here, and only the current
                    // one gets the current argument that loadWorld looks for.
                    Xml e = child.addChild("view", "");
                    view.saveWorld(e);
                    if (current != null && current == view)
                    {
                        e.setBoolArg("current", 1);
                    }
                }
            }
        }
        
        public override void clear()
        {
            // This editor's own state is cleared before base.clear.
            current = null;
            hidden_nodes.Clear();
            isolated_nodes.Clear();
            hidden_elements.Clear();
            view_category.Clear();
            base.clear();
        }

        /// <summary>
        /// Clears FPSOptimizer and raises ViewIsolateEvent with the incoming ids before replacing
        /// the set; the ids are copied, so later changes to the caller's collection have no effect.
        /// Nodes are not enabled or disabled here.
        /// </summary>
        public void setIsolateNodes(IEnumerable<int> nodes)
        {
            Framework.Optimization.FPSOptimizer.Instance.Clear();
            ViewIsolateEvent?.Invoke(nodes);
            isolated_nodes = new HashSet<int>(nodes);
            mode = View3D.ViewMode.ISOLATE;
        }

        /// <summary>
        /// Updates hidden_nodes and the engine flag directly, whatever the view mode, unlike
        /// enableNode; missing nodes and nodes whose checkPtr fails are still recorded but not
        /// switched.
        /// </summary>
        public void setEnableNodes(IEnumerable<int> nodes, bool enabled)
        {
            if (enabled)
            {
                foreach (int node in nodes)
                {
                    if (hidden_nodes.Contains(node))
                        hidden_nodes.Remove(node);
                    Node n = Node.getNode(node);
                    if (n !=null && n.checkPtr())
                        n.setEnabled(Convert.ToInt32(enabled));
                }
            }
            else
            {
                foreach (int node in nodes)
                {
                    if (!hidden_nodes.Contains(node))
                        hidden_nodes.Add(node);
                    Node n = Node.getNode(node);
                    if (n !=null && n.checkPtr())
                        n.setEnabled(Convert.ToInt32(enabled));
                }
            }
            OSRender.RenderFrame();
        }

        /// <summary>
        /// Only records whether the id is hidden; the element's check state is not changed here.
        /// </summary>
        public void enableElement(Element e, bool value)
        {
            int id = e.ID;
            if (value)
            {
                if (hidden_elements.Contains(id))
                    hidden_elements.Remove(id);
            }
            else
            {
                if (!hidden_elements.Contains(id))
                    hidden_elements.Add(id);
            }
        }

        /// <summary>
        /// Answers from the tracked sets, not from the engine: a hidden node is off, and in isolate
        /// mode so is any node outside the isolated set.
        /// </summary>
        public bool isNodeEnabled(Node node)
        {
            int id = node.getID();
            if (hidden_nodes.Contains(id))
                return false;

            if (mode == View3D.ViewMode.ISOLATE)
            {
                if (!isolated_nodes.Contains(id))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Records the choice in hidden_nodes, then lets enable_node apply it in a way that
        /// respects isolate mode.
        /// </summary>
        public void enableNode(Node node, bool value)
        {
            if(node == null) return;
            int id = node.getID();
            

            if (value)
            {
                if (hidden_nodes.Contains(id))
                    hidden_nodes.Remove(id);
            }
            else
            {
                if (!hidden_nodes.Contains(id))
                    hidden_nodes.Add(id);
            }
            enable_node(node, value);
        }

        /// <summary>
        /// In isolate mode, hidden nodes outside the isolated set stay hidden. Ids whose node is
        /// gone are dropped. With hidden {1, 2, 9}, isolated {1} and node 9 gone, 1 is enabled, 9
        /// is removed and 2 stays hidden.
        /// </summary>
        public void resetHiddenNodes()
        {
            List<int> list = new List<int>();
            foreach (int id in hidden_nodes)
            {
                Node node = Node.getNode(id);
                if(node != null)
                {
                    if((mode == View3D.ViewMode.ISOLATE && isolated_nodes.Contains(id)) ||
                        mode == View3D.ViewMode.VIEW)
                    {
                        node.setEnabled(1);
                        list.Add(id);
                    }
                }
                else
                {
                    list.Add(id);
                }
            }
            hidden_nodes.ExceptWith(list);
            // What is passed on is the set of nodes still hidden after the reset.
            EditorManager.instance.SetCheckedTreeNodes(new HashSet<int>(hidden_nodes));
        }

        /// <summary>
        /// Drops hidden ids whose nodes the engine reports enabled again; ids of nodes no longer in
        /// the editor stay in the set.
        /// </summary>
        public void updateHiddenNodes()
        {
            if (hidden_nodes.Count == 0) return;
            for(int i=0; i<Editor.get().getNumNodes(); ++i)
            {
                Node n = Editor.get().getNode(i);
                int id = n.getID();
                if (hidden_nodes.Contains(id) && n.isEnabledSelf() == 1)
                {
                    hidden_nodes.Remove(id);
                }
            }
        }

        /// <summary>
        /// Leaves hidden nodes untouched and does not re-enable any node; it only clears the
        /// isolated set and the mode.
        /// </summary>
        public void isolateStatusReset()
        {
            isolated_nodes.Clear();
            mode = View3D.ViewMode.VIEW;
        }

        /// <summary>
        /// The current view is refused with 0; any other element goes through DeleteElements, and
        /// delete_func is not passed on.
        /// </summary>
        public override int DeleteElement(Element element, bool refresh=true, Action<Node[]> delete_func=null)
        {
            if (element == current)
            {
                return 0;
            }

            return DeleteElements(new List<Element>() { element }, refresh);
        }

        /// <summary>
        /// Fails on the first element that is the current view and sets msg; otherwise the base
        /// class decides.
        /// </summary>
        public override bool TryDelete(IEnumerable<Element> elements, ref string msg)
        {
            foreach(Element element in elements)
            {
                if(element == current)
                {
                    msg = "不能删除当前视图!";
                    return false;
                }
            }
            
            return base.TryDelete(elements, ref msg);
        }

        /// <summary>
        /// The current view is never removed. A category is removed once it has no views left, so a
        /// category that still holds the current view survives. Returns 0 when nothing was
        /// collected.
        /// </summary>
        public override int DeleteElements(IEnumerable<Element> elements, bool refresh=true, Action<Node[]> delete_func=null)
        {
            Action<View3DCategory, Element, List<Element>> remove_view = delegate(View3DCategory category, Element view, List<Element> list)
            {
                if (view != current)
                {
                    list.Add(view);
                    category.RemoveElement(view);
                }

                // Checked after each view, so a category joins the list when its last view leaves
                // it.
                if (category.ElementCount == 0)
                {
                    list.Add(category);
                    view_category.Remove(category);
                }
            };

            List<Element> list = new List<Element>();
            foreach (Element element in elements)
            {
                if (element is View3DCategory)
                {
                    View3DCategory category = element as View3DCategory;

                    if (category.ElementCount == 0)
                    {
                        // An empty category is passed with current as its view, so remove_view adds
                        // no view and only removes the category itself.
                        remove_view(category, current, list);
                        continue;
                    }

                    // Iterates over a copy, because remove_view removes views from the category
                    // while the loop runs.
                    List<Element> views = new List<Element>(category.Elements);
                    foreach (Element view in views)
                    {
                        remove_view(category, view, list);
                    }
                }
                else if (element is View3D)
                {
                    View3DCategory category = element.Parent as View3DCategory;
                    remove_view(category, element, list);
                }
            }
            
            if (list.Count == 0)
                return 0;
            return base.DeleteElements(list, refresh);
        }
    }
}
