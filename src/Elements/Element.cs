/*
 * Base for scene items that register themselves by integer ID in one static table, so any element
 * can be looked up by ID and parent links are stored as IDs. Construction or loadWorld calls
 * set_id to claim an ID, the ParentID setter keeps each parent's children list in step, and
 * Dispose removes both the registry entry and the child link. Render state comes from an optional
 * engine node, and saveWorld and loadWorld write and read the shared attributes on an Xml record
 * that subclasses extend.
 */
using System;
using System.Collections.Generic;


using DrabeRen.Common.Apps;
using DrabeRen.Common.Helpers;

using System.ComponentModel;

namespace DrabeRen.Framework.Elements
{
    public abstract class Element : IDisposable
    {
		/// <summary>
		/// Chooses what copy transfers; in this base class only ALL and ID have an effect, and both
		/// swap IDs.
		/// </summary>
		public enum ECopyType
		{
			ALL,
			MATERIAL,
			TRANSFORM,
			ID,
			PARAMETER
		}
		protected int m_id = -1;
		protected int m_parent_id = -1;
		protected bool m_showCheckButton = false;
		protected bool m_checked = true;
		protected bool m_expanded = false;
		protected string m_name = string.Empty;
		protected bool m_readonly = false;

		/// <summary>
		/// Filled and emptied by each child's ParentID setter and by Dispose; Children exposes this
		/// same list.
		/// </summary>
		protected List<Element> children = new List<Element>();//Children Element list

		private static object obj_lock = new object();
		/// <summary>
		/// Registry of live elements keyed by ID, shared by all instances; GetElement, IsElement,
		/// set_id, reset_id and Dispose use it under obj_lock.
		/// </summary>
		private static Dictionary<int, Element> ids = new Dictionary<int, Element>();
		private static Random random = new Random();
		/// <summary>
		/// Starts true so Dispose does nothing until set_id has registered the element.
		/// </summary>
		private bool m_disposed = true;
		public static Element GetElement(int id)
		{
			lock (obj_lock)
			{
				if (ids.ContainsKey(id)) {
					return ids[id];
				}
				return null;
			}
		}

		public static bool IsElement(int id)
		{
			lock (obj_lock)
			{
				return ids.ContainsKey(id);
			}
		}

		/// <summary>
		/// Draws random non-negative values until one is not in ids; set_id calls it with obj_lock
		/// held, keeping the check and the later Add together.
		/// </summary>
		private void create_id()
		{
			do {
				m_id = random.Next();
			}
			while (ids.ContainsKey(m_id));
		}

		/// <summary>
		/// The old entry is removed first, so re-keying an element, for example from loadWorld,
		/// frees its previous ID and may take it again. A requested id is kept only if it is
		/// positive and unused: set_id(0), or set_id(42) while 42 belongs to another element, falls
		/// back to a random ID.
		/// </summary>
		private void set_id(int id)
		{
			lock (obj_lock)
			{
				if (ids.ContainsKey(m_id)) {
					ids.Remove(m_id);
				}
				if (id > 0 && !ids.ContainsKey(id)) {
					m_id = id;
				}
				else {
					create_id();
				}

				ids.Add(m_id, this);
				m_disposed = false;
			}
		}

		/// <summary>
		/// 用于撤消删除系统的情况
		/// </summary>
		protected void reset_id()
		{
			// Re-registers under the unchanged m_id but does not touch the parent's children list,
			// from which Dispose removed this element; assigning ParentID again puts it back.
			lock (obj_lock)
			{
				if (!ids.ContainsKey(m_id)) {
					ids.Add(m_id, this);
					m_disposed = false;
				}
			}
		}

		protected Element( int id )
		{
			set_id( id );
		}

		/// <summary>
		/// The base ID getter returns m_id, still -1 here, so set_id draws a random ID.
		/// </summary>
		protected  Element()
		{
			set_id( ID );
		}

		~Element()
		{
			Dispose();
		}

		/// <summary>
		/// Unregistering happens only while the engine is initialized and the app is not done;
		/// otherwise nothing changes and m_disposed stays false, so a later call tries again.
		/// </summary>
		public virtual void Dispose()
		{
			if (m_disposed)
				return;

			if (Engine.isInitialized() && App.get() != null && !(App.get().isDone() == 1)) {
				if (m_id != -1) {
					lock (obj_lock)
					{
						if (ids.ContainsKey(m_id)) {
							ids.Remove(m_id);

							if (Parent != null) {
								Parent.children.Remove(this);
							}

						}
					}
				}
				m_disposed = true;
			}
		}

		// 唯一标识id
		[Browsable(false)]
		public virtual int ID
		{
			get {
				return this.m_id;
			}
		}
		// 根标识id
		[Browsable( false )]
		public int RootID {
			get {
				Element parent = this.Parent;
				if (parent == null)
					return ID;

				while (parent.Parent != null) {
					parent = parent.Parent;
				}
				return parent.ID;
			}
		}

		/// <summary>
		/// 父级
		/// </summary>
		[Browsable( false )]
		public Element Parent {
			get {
				if (ParentID == -1)
					return null;

				return GetElement(ParentID);
			}
		}

		/// <summary>
		/// 子级列表
		/// </summary>
		[Browsable( false )]
		public IEnumerable<Element> Children {
			get {
				return children;
			}
		}

		[Browsable( false )]
		public virtual int ParentID {
			get {
				return m_parent_id;
			}
			// Detaches from the old parent's list, then attaches to the new parent if it is
			// registered. Assigning the same parent again removes and re-adds, moving this element
			// to the end of the list without duplicating it; -1 or an unknown ID leaves it
			// attached to nothing.
			set {
				if (m_parent_id != -1) {
					Element old_parent = GetElement(m_parent_id);
					if (old_parent != null)
						old_parent.children.Remove(this);
				}
				this.m_parent_id = value;
				Element new_parent = GetElement(value);
				if (new_parent != null)
					new_parent.children.Add(this);
			}
		}
		[Category( "\t主要" ), DisplayName( "名称" )]
		public virtual string Name {
			get {
				return m_name;
			}
			// ReadOnly blocks changes here, but loadWorld writes m_name directly.
			set {
				if (!m_readonly)
					m_name = value;
			}
		}
		[Browsable( false )]
		public virtual bool Expand {
			get {
				return m_expanded;
			}
			set {
				m_expanded = value;
			}
		}
		[Browsable( false )]
		public virtual bool ReadOnly {
			get {
				return m_readonly;
			}
			set {
				m_readonly = value;
			}
		}
		[Browsable( false )]
		public virtual bool CheckState {
			// With a live render node the 3D view's node state is what counts and m_checked is
			// only a cache; without one m_checked is returned.
			get => hasRender() ? EditorView3D.Instance.isNodeEnabled(RenderNode) : m_checked;
			set {
				//基类只实现无对应3D对象的Element对象的显隐，通常是对应节点存在的任何Element对象应覆盖该属性，并实现规定的显隐功能
				//比如地形系统中的地形对象，就应该从css中读到对应的Region值来得到nodeID，并通过setNodeMode控制节点开关从而实现地形
				if (hasRender())
					EditorView3D.Instance.enableNode(RenderNode, value);//可看做是对应3D video Node的Enable属性
				else
					EditorView3D.Instance.enableElement(this, value);

				m_checked = value;

				OSRender.RenderFrame();
			}
		}

        /// <summary>
        /// Changes only the cached flag, with no call into the 3D view and no redraw.
        /// </summary>
        internal void SetChecked(bool value)
        {
			m_checked = value;
		}

        [Browsable( false )]
		public virtual bool ShowCheckBox {
			get {
				return m_showCheckButton;
			}
			protected set {
				m_showCheckButton = value;
			}
		}
		[Browsable( false )]
		public virtual string TypeName { get; protected set; } //转换为Category的时候可用，使用type来设置和分类
		// 对应的渲染节点
		[Browsable( false )]
		public virtual Node RenderNode { get; protected set; }

		public bool hasRender()
		{
			return RenderNode != null && RenderNode.checkPtr();
		}

		public void GetAllChildrenNodes(List<int> list)
		{
			if (hasRender()) {
				get_children_nodes(RenderNode, list);
			}
		}

		/// <summary>
		/// Depth-first and post-order, so children's IDs go in before their parent's: for node A
		/// with leaf children B and C, the list gets B, C, A.
		/// </summary>
		private void get_children_nodes(Node node, List<int> list)
		{
			for (int i = 0; i < node.getNumChildren(); ++i) {
				get_children_nodes(node.getChild(i), list);
			}
			list.Add(node.getID());
		}

		/// <summary>
		/// Writes short keys and leaves out default values. "ro" is written as 0 only for editable
		/// items. loadWorld treats a missing "ro" (with no long-form "read_only") as read-only, so the
		/// two must stay paired.
		/// </summary>
		public virtual void saveWorld(Xml xml)
		{
			if (xml == null)
				return;
			xml.setIntArg("id", ID);
			if (!string.IsNullOrEmpty(m_name))
				xml.setArg("name", m_name);
			if (ParentID != -1)
				xml.setIntArg("pid", ParentID);
			if (RenderNode != null)
				xml.setIntArg("nid", RenderNode.getID());
			if (m_expanded)
				xml.setBoolArg("expand", 1);
			if (!m_checked)
				xml.setBoolArg("check", 0);
			if (!m_readonly) {
				xml.setBoolArg("ro", 0);
			}
		}

		/// <summary>
		/// Long-form keys are read first and short keys afterwards, so when both are present the
		/// short one wins; ParentID goes through its setter each time, updating the children lists.
		/// </summary>
		public virtual void loadWorld(Xml xml)
		{
			if (xml == null)
				return;
			if ( xml.isArg( "id" ) == 1 ) {
				// set_id substitutes a random ID if the stored one is already in use, so records
				// that point here by pid would not find this element.
				set_id( xml.getIntArg( "id" ) );
			}
			if (xml.isArg("name") == 1)
				m_name = xml.getArg("name");
			if (xml.isArg("parent_id") == 1)
				ParentID = xml.getIntArg("parent_id");
			if (xml.isArg("node_id") == 1) {
				int nid = xml.getIntArg("node_id");
				// A missing node sets RenderNode to null instead of keeping the previous one.
				RenderNode = Node.isNode(nid) == 1 ? Node.getNode(nid) : null;
			}
			if (xml.isArg("expanded") == 1)
				m_expanded = xml.getBoolArg("expanded") == 1;
			if (xml.isArg("check_state") == 1)
				m_checked = xml.getBoolArg("check_state") == 1;
			if (xml.isArg("read_only") == 1)
				m_readonly = xml.getBoolArg("read_only") == 1;

			//以下部分为简化保存部分
			if (xml.isArg("pid") == 1)
				ParentID = xml.getIntArg("pid");
			if (xml.isArg("nid") == 1) {
				int nid = xml.getIntArg("nid");
				RenderNode = Node.isNode(nid) == 1 ? Node.getNode(nid) : null;
			}
			if (xml.isArg("expand") == 1)
				m_expanded = xml.getBoolArg("expand") == 1;
			if (xml.isArg("check") == 1)
				m_checked = xml.getBoolArg("check") == 1;
			if (xml.isArg("ro") == 1)
				m_readonly = xml.getBoolArg("ro") == 1;
			else if (xml.isArg("read_only") == 0)
				m_readonly = true;
		}

		/// <summary>
		/// 赋值元素属性
		/// </summary>
		/// <param name="source">另外一个元素</param>
		/// <param name="types">复制属性的类型</param>
		/// <returns>复制是否成功</returns>
		public virtual bool copy(Element source, ECopyType[] types)
		{
			// Each ALL or ID entry swaps the IDs of the two elements and points their registry
			// entries at the new owners. With this at 5 and source at 9, afterwards this is 9 and
			// source is 5; listing ID twice swaps them back. Other types are skipped, and the
			// result is always true.
			foreach (ECopyType type in types) {
				switch (type) {
				case ECopyType.ALL:
				case ECopyType.ID: {
					int source_id = source.ID;
					int own_id = ID;
					source.m_id = -1;
					m_id        = source_id;
					source.m_id = own_id;
					ids[source_id] = this;
					ids[own_id]    = source;
				}
					break;
				default:
					break;
				}
			}
			return true;
		}
	}
}
