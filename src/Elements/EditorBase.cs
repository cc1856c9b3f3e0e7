using System.Collections.Generic;
using System.ComponentModel;
using DrabeRen.Framework.Nodes;
using DrabeRen.Framework.Projects;

namespace DrabeRen.Framework.Elements
{
    /// <summary>
    /// Base for an editor section. It owns a root element and a flat list of elements whose
    /// ParentID is usually the root's ID.
    /// </summary>
    public abstract class EditorBase 
    {
        private string _name;
        private EditorRootElement root = new EditorRootElement();
        protected List<Element> elements = new List<Element>();

        public EditorBase()
        {
            Visible = true;
        }

        /// <summary>
        /// name is the internal key returned by Name, while caption becomes the root element's
        /// display name returned by Caption.
        /// </summary>
        protected void set_root_name(string name, string caption)
        {
            _name = name;
            root.Name = caption;
        }

        public virtual void init() { }

        public virtual void script_init() { }

        public virtual void shutdown() { }

        public virtual void saveRoot(Xml xml)
        {
            root.saveWorld(xml);
        }

        public virtual void loadRoot(Xml xml)
        {
            root.loadWorld(xml);
        }

        public virtual void saveWorld(Xml xml)
        {

        }

        public virtual void loadWorld(Xml xml)
        {

        }

        public virtual void Refresh()
        {
        }

        public virtual bool isLoadAsync()
        {
            return true;
        }

        /// <summary>
        /// Change notices are sent only while the editor is visible; a hidden editor changes its
        /// list silently.
        /// </summary>
        protected void onElementChanged(IList<EditorManager.GroupElements> groups, EditorManager.State state)
        {
            if (Visible)
            {
                EditorManager.instance.ElementsChanged(groups, state);
            }
        }

        /// <summary>
        /// Every element is disposed before the list is cleared, and the root drops its children
        /// and is disposed too.
        /// </summary>
        public virtual void clear()
        {
            foreach (var element in elements)
            {
                element.Dispose();
            }
            elements.Clear();
            root.Reset();
        }

        public virtual void SetReadOnly(bool read_only)
        {
            foreach (var element in elements)
            {
                element.ReadOnly = read_only;
            }
        }

        public virtual IEnumerable<Element> GetAll()
        {
            return elements;
        }

        public virtual int Count
        {
            get { return elements.Count; }
        }

        protected int RootID
        {
            get { return root.ID; }
        }

        public Element Root
        {
            get { return root; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Caption
        {
            get { return root.Name; }
        }

        public bool Visible { get; set; }

        public static bool IsRootElementType(Element element)
        {
            if (element.GetType() == typeof(EditorRootElement)) return true;
            return false;
        }

        public virtual bool IsIsolateRoot()
        {
            return false;
        }

        public virtual bool IsElement(Element element)
        {
            return elements.Contains(element);
        }

        public virtual bool TryDelete(IEnumerable<Element> elements, ref string msg)
        {
            return true;
        }

        public virtual int DeleteElement(Element element, bool refresh = true, System.Action<Node[]> delete_func = null)
        {
            
            // The remove notice is sent before the element is disposed, so listeners can still
            // read it.
            if (refresh)
            {
                var groups = new List<EditorManager.GroupElements>() { new EditorManager.GroupElements(RootID, new List<Element>() { element }) };
                onElementChanged(groups, EditorManager.State.Remove);
            }

            elements.Remove(element);

            element.Dispose();

            return 1;
        }

        /// <summary>
        /// The parameter shadows the field, which is why this.elements is needed in the loop. The
        /// caller's sequence must not be the field itself, or the loop would modify the collection
        /// it is iterating.
        /// </summary>
        public virtual int DeleteElements(IEnumerable<Element> elements, bool refresh = true, System.Action<Node[]> delete_func = null)
        {
            if (refresh)
            {
                var groups = new List<EditorManager.GroupElements>() { new EditorManager.GroupElements(RootID, elements) };
                onElementChanged(groups, EditorManager.State.Remove);
            }

            foreach (var e in elements)
            {
                this.elements.Remove(e);
                e.Dispose();
            }

            return 1;
        }

        public virtual void Add(Element element)
        {
            element.ParentID = RootID;
            elements.Add(element);

            var groups = new List<EditorManager.GroupElements>() { new EditorManager.GroupElements(RootID, new List<Element>() { element }) };
            onElementChanged(groups, EditorManager.State.Add);
        }

        private class EditorRootElement : Element
        {
            [Browsable(false)]
            public override int ID
            {
                get { return base.ID; }
            }

            [Category("\t主要")]
            [DisplayName("名称")]
            [ReadOnly(true)]
            public override string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }

            [Browsable(true)]
            [Category("\t主要")]
            [DisplayName("类型")]
            public override string TypeName
            {
                get { return m_name + "管理器"; }
            }

            /// <summary>
            /// Checking or unchecking the root passes the state to every child, and group children
            /// in turn enable or disable their nodes.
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
                    foreach (var child in Children)
                    {
                        child.CheckState = value;
                    }
                }
            }

            public void Reset()
            {
                children.Clear();
                Dispose();
            }
        }
    }
}
