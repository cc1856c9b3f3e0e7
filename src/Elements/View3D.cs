/*
 * Keeps one saved 3D view: camera matrices and bounds in ViewData, renderer settings in
 * ViewEnvironment, a clip section box, and the sets of hidden nodes, isolated nodes and hidden
 * elements handed over by a caller. save_view copies the renderer's current state into these
 * fields and raises ViewSave; restore_view pushes them back, raises ViewRestore and redraws.
 * saveState and restoreState wrap those two and add copies of the ID sets and the clip box.
 * saveWorld and loadWorld write and read all of it on an Xml record before passing the record to
 * the base Element.
 */
using System;

using DrabeRen.Common.Apps;

using System.Collections.Generic;
using System.ComponentModel;
using DrabeRen.Framework.Common;

namespace DrabeRen.Framework.Elements
{
	public class View3D : Element
	{
		public enum ViewType
		{
			[Description( "透视" )]
			Perspective,
			[Description( "正交" )]
			Orthogonal
		}

		public enum ViewMode
		{
			VIEW,
			ISOLATE
		}

		public delegate void ViewEvent(View3D sender);
		/// <summary>
		/// Static, so a handler sees saves and restores of every view and tells them apart by the
		/// sender.
		/// </summary>
		public static event ViewEvent ViewSave;
		public static event ViewEvent ViewRestore;

		private bool m_clip = false;
		private bool m_hide_clipNode = false;
		/// <summary>
		/// Mirror of OSRender.RTR, captured by save_view and applied by restore_view.
		/// </summary>
		private bool m_rtr = false;
		private string m_post_material = "";
		/// <summary>
		/// Its bounds are captured from the clip system by saveState and zeroed when Clip is turned
		/// off.
		/// </summary>
		private SectionBox _sectionbox = new SectionBox();

		HashSet<int> m_hidden_nodes   = new HashSet<int>();
		HashSet<int> m_isolated_nodes = new HashSet<int>();
		HashSet<int> m_hidden_elements   = new HashSet<int>();

		public class ViewEnvironment
		{
			public vec4 m_bg_color;
			public vec4 m_ambient_color;
			public bool m_env_sunny;
			public float m_daytime;
			public bool m_shadows;
		}
		ViewEnvironment m_environment = new ViewEnvironment();

		public class ViewData
		{
			public mat4 projection;
			public dmat4 imodelview;
			public dvec3 rotation_pivot;
			public float fov;
			public float left;
			public float right;
			public float bottom;
			public float top;
			public float orpho_width;
			public float orpho_height;
		}
		ViewData m_view_data = new ViewData();

		// 透视投影
		float pers_zfar;
		float pers_znear;

		private ViewType m_type;

		/// <summary>
		/// Defaults are symmetric bounds of plus and minus 60 with a half-size of 60, a fov of 60,
		/// and perspective near and far planes of 0.1 and 10000. The stored projection is
		/// orthographic, built from those bounds, whatever the type. Background and ambient colours
		/// are taken from the renderer here, so a new view starts with the current ones.
		/// </summary>
		private void create(ViewType type)
		{
			m_view_data.left = -60;
			m_view_data.right = 60;
			m_view_data.bottom = -60;
			m_view_data.top = 60;
			m_view_data.orpho_width = 60;
			m_view_data.orpho_height = 60;
			m_view_data.fov = 60;
			m_type        = type;
			m_clip        = false;
			pers_zfar     = 10000;
			pers_znear    = 0.1f;
			m_view_data.imodelview = new dmat4(MathLib.translate(0f, 0f, 30f) * MathLib.rotateX(30) * MathLib.rotateZ(90));
			m_view_data.projection = MathLib.ortho(m_view_data.left, m_view_data.right, m_view_data.bottom, m_view_data.top, .000001f, 100000f);
			m_environment.m_env_sunny	= true;
			m_environment.m_shadows		= true;
			m_environment.m_daytime		= 15;
			m_environment.m_ambient_color = Render.get().getAmbientColor();
			m_environment.m_bg_color	= Render.get().getBackgroundColor();
		}

		// 当前视图的模型矩阵
		[Browsable( false )]
		public dmat4 IModelView {
			get {
				return CurrentData.imodelview;
			}
			set {
				CurrentData.imodelview = value;
			}
		}

		[Browsable( false )]
		public mat4 Projection {
			get {
				return CurrentData.projection;
			}
			set {
				CurrentData.projection = value;
			}
		}

		[Browsable( false )]
		public string PostMaterial {
			get => m_post_material;
			// Applied to the renderer at once; restore_view goes through this setter, which is how
			// a saved view's post materials come back.
			set {
				m_post_material = value;
				Render.get().setPostMaterials(m_post_material);
			}
		}

		[Browsable( false )]
		public ViewMode viewMode { get; set; }
		[Category( "视图设置" ), DisplayName( "远裁剪面" )]
		public float ZFar {
			get {
				return pers_zfar;
			}
			// Stored only in perspective mode; in orthogonal mode the value is dropped, yet
			// restore_view still runs.
			set {
				if (m_type == ViewType.Perspective) {
					pers_zfar = value;
				}
				restore_view();
			}
		}
		[Category( "视图设置" ), DisplayName( "近裁剪面" )]
		public float ZNear {
			get {
				return pers_znear;
			}
			set {
				if (m_type == ViewType.Perspective) {
					pers_znear = value;
				}
				restore_view();
			}
		}
		[Category( "视图设置" ), DisplayName( "视图类型" )]
		[TypeConverter( typeof( DrabeRen.Common.Helpers.EnumConverter ) )]
		public ViewType viewType {
			get {
				return m_type;
			}
			// Saves the renderer state into this view before switching and restores it afterwards;
			// assigning the current type does nothing.
			set {
				if (m_type != value) {
					save_view();
					m_type = value;
					restore_view();
				}
			}
		}
		[Category( "视图设置" ), DisplayName( "剖面框" )]
		public bool Clip {
			get {
				return m_clip;
			}
			// Turning clipping on rebuilds the section from the stored box and applies the hide
			// flag. Turning it off resets the box to zero with an identity transform and clears
			// the hide flag, so a later re-enable starts from an empty box until saveState
			// captures the clip system's box again.
			set {
				m_clip = value;
				Common.Clip.instance.setEnabled(m_clip);
				if (m_clip) {
					Common.Clip.instance.reforgeSection(_sectionbox.Min, _sectionbox.Max, _sectionbox.transform);
					Common.Clip.instance.setPlaneVisibled(!m_hide_clipNode);
				}
				else {
					var zero = vec3.ZERO;
					_sectionbox.Min = zero;
					_sectionbox.Max = zero;
					_sectionbox.transform.setIdentity();
					m_hide_clipNode = false;
				}
			}
		}
		[Category( "视图设置" ), DisplayName( "隐藏剖面框" )]
		public bool HideClipNode {
			get {
				return m_hide_clipNode;
			}
			set {
				// Ignored while clipping is off, so the flag cannot be set ahead of enabling Clip.
				if (!m_clip)
					return;
				m_hide_clipNode = value;
				Common.Clip.instance.setPlaneVisibled(!m_hide_clipNode);
			}
		}
		[Category( "视图设置" ), DisplayName( "视角高度" )]
		public float viewHeight {
			// Perspective views report top, which is 60 after create; the setter does nothing in
			// perspective mode.
			get {
				if (m_type == ViewType.Orthogonal) {
					return m_view_data.orpho_height;
				}
				else
					return m_view_data.top;
			}
			set {
				// Keeps the vertical bounds symmetric: a value of 40 gives top 40, bottom -40 and
				// orpho_height 40.
				if (m_type == ViewType.Orthogonal) {
					m_view_data.top    = value;
					m_view_data.bottom = -value;
					m_view_data.orpho_height        = value;
					restore_view();
				}
			}
		}
		[Category( "视图设置" ), DisplayName( "视角宽度" )]
		public float viewWidth {
			get {
				if (m_type == ViewType.Orthogonal) {
					return m_view_data.orpho_width;
				}
				else
					return m_view_data.right;
			}
			set {
				if (m_type == ViewType.Orthogonal) {
					m_view_data.right = value;
					m_view_data.left  = -value;
					m_view_data.orpho_width = value;
					restore_view();
				}
			}
		}

		[Browsable( false )]
		public View3D.ViewData CurrentData {
			// Returns the stored instance itself, so changes made through it alter this view
			// directly.
			get {
				return m_view_data;
			}
		}

		[Browsable( false )]
		public View3D.ViewEnvironment Environment {
			get {
				return m_environment;
			}
		}

		internal View3D()
		{
			create(ViewType.Perspective);
		}

		public View3D(ViewType type)
		{
			create(type);
		}

		public bool checkState(HashSet<int> hidden_nodes, HashSet<int> isolated_nodes)
		{
			// Compares contents only, ignoring order; hidden elements are not part of the test.
			return hidden_nodes.SetEquals(m_hidden_nodes) && isolated_nodes.SetEquals(m_isolated_nodes);
		}

		public void ShadowCopy(View3D src)
		{
			// Copies the camera matrices, pivot, bounds and clip flags, while type, mode,
			// environment, post material and ID sets stay as they were. m_clip is set without
			// going through the Clip setter, so the clip system is not touched.
			m_clip = src.Clip;
			m_view_data.imodelview		= src.m_view_data.imodelview;
			m_view_data.projection		= src.m_view_data.projection;
			m_view_data.rotation_pivot	= src.m_view_data.rotation_pivot;
			m_view_data.top				= src.CurrentData.top;
			m_view_data.bottom			= src.CurrentData.bottom;
			m_view_data.right			= src.CurrentData.right;
			m_view_data.left			= src.CurrentData.left;
			m_hide_clipNode				= src.m_hide_clipNode;
			m_rtr						= src.m_rtr;
		}

		private void save_view()
		{
			m_rtr					= OSRender.RTR;
			m_post_material			= Render.get().getPostMaterials();
			// Shadows count as on when the console variable that forces them off is 0;
			// restore_view writes the inverse back.
			m_environment.m_shadows = Console.get().getInt("render_force_no_shadows") == 0;
			m_environment.m_bg_color		= Render.get().getBackgroundColor();
			m_environment.m_ambient_color	= Render.get().getAmbientColor();
			if (ViewSave != null)
				ViewSave(this);
		}
		/// <summary>
		/// ViewRestore handlers run after RTR, post materials and shadows are applied but before
		/// the colours, so the saved background and ambient colours replace any that a handler
		/// sets.
		/// </summary>
		internal void restore_view()
		{
			OSRender.RTR			= m_rtr;
			PostMaterial			= m_post_material;
			Console.get().setInt("render_force_no_shadows", m_environment.m_shadows ? 0 : 1);

			if (ViewRestore != null)
				ViewRestore(this);

			Render.get().setBackgroundColor(m_environment.m_bg_color);
			Render.get().setAmbientColor(m_environment.m_ambient_color);

			OSRender.RenderFrame();
		}

		public void saveState(HashSet<int> hidden_nodes, HashSet<int> isolated_nodes, HashSet<int> hidden_els)
		{
			// Copies are stored so the caller can keep changing its own sets.
			m_hidden_nodes   = new HashSet<int>(hidden_nodes);
			m_isolated_nodes = new HashSet<int>(isolated_nodes);
			m_hidden_elements= new HashSet<int>(hidden_els);
			// The box is captured only while clipping is on; otherwise the stored box is left as
			// it was.
			if (m_clip) {
				_sectionbox.Min = Common.Clip.instance.getMin();
				_sectionbox.Max = Common.Clip.instance.getMax();
				_sectionbox.transform = Common.Clip.instance.getTransform();
			}
			save_view();
		}

		/// <summary>
		/// Hands back fresh copies so the caller cannot change the stored sets. Setting Clip
		/// reapplies the saved box, or turns clipping off for a view without it.
		/// </summary>
		public void restoreState(ref HashSet<int> hidden_nodes, ref HashSet<int> isolated_nodes, ref HashSet<int> hidden_els)
		{
			hidden_nodes = new HashSet<int>(m_hidden_nodes);
			isolated_nodes = new HashSet<int>(m_isolated_nodes);
			hidden_els   = new HashSet<int>(m_hidden_elements);
			Clip = m_clip;
			restore_view();
		}

		/// <summary>
		/// Most values are written only when they differ from create's defaults: type when not
		/// Perspective, mode when not VIEW, rtr when true, env_sunny and shadows when false,
		/// daytime when positive. Colours, the three camera children and section_box are always
		/// written, and the base attributes go on the same record last.
		/// </summary>
		public override void saveWorld(Xml xml)
		{
			if (viewType != ViewType.Perspective)
				xml.setIntArg("type", (int)viewType);
			if (viewMode != ViewMode.VIEW)
				xml.setIntArg("mode", (int)viewMode);
			
			if (m_rtr) xml.setBoolArg("rtr", 1);
			if (!m_environment.m_env_sunny)
				xml.setBoolArg("env_sunny", 0);
			if (m_environment.m_daytime > 0)
				xml.setFloatArg("daytime", m_environment.m_daytime);
			if (!m_environment.m_shadows) xml.setBoolArg("shadows", 0);
			xml.setVec4Arg("bg_color", m_environment.m_bg_color);
			xml.setVec4Arg("ambient_color", m_environment.m_ambient_color);

			xml.addChild("transform", "").setDMat4Data(m_view_data.imodelview);
			xml.addChild("pers_projection", "").setMat4Data(m_view_data.projection);
			xml.addChild("target_position", "").setDVec3Data(m_view_data.rotation_pivot);

			// min, max and transform are written whether or not clipping is on; enabled and
			// box_hide are written only when it is.
			var clip_xml = xml.addChild("section_box", "");
			if (m_clip) {
				clip_xml.setBoolArg("enabled",  Convert.ToInt32(m_clip));
				clip_xml.setBoolArg("box_hide", Convert.ToInt32(m_hide_clipNode));
			}
			clip_xml.setVec3Arg("min", _sectionbox.Min);
			clip_xml.setVec3Arg("max", _sectionbox.Max);
			clip_xml.setDMat4Data(_sectionbox.transform);

			if (!string.IsNullOrEmpty(m_post_material)) {
				xml.addChild("post_material", "").setData(m_post_material);
			}
			// Each non-empty set becomes a child holding its count in size and its values as an
			// int array of that length.
			if (m_hidden_nodes.Count > 0) {
				var hidden_nodes = xml.addChild("hidden_nodes", "");
				hidden_nodes.setIntArg("size", m_hidden_nodes.Count);
				int[] node_ids = new int[m_hidden_nodes.Count];
				m_hidden_nodes.CopyTo(node_ids);
				hidden_nodes.setIntArrayData(node_ids, m_hidden_nodes.Count);
			}
			if (m_hidden_elements.Count > 0) {
				var hidden_els = xml.addChild("hidden_elements", "");
				hidden_els.setIntArg("size", m_hidden_elements.Count);
				int[] element_ids = new int[m_hidden_elements.Count];
				m_hidden_elements.CopyTo(element_ids);
				hidden_els.setIntArrayData(element_ids, m_hidden_elements.Count);
			}
			if (viewMode == ViewMode.ISOLATE && m_isolated_nodes.Count > 0) {
				var isolated_nodes = xml.addChild("isolated_nodes", "");
				isolated_nodes.setIntArg("size", m_isolated_nodes.Count);
				int[] node_ids = new int[m_isolated_nodes.Count];
				m_isolated_nodes.CopyTo(node_ids);
				isolated_nodes.setIntArrayData(node_ids, m_isolated_nodes.Count);
			}
			base.saveWorld(xml);
		}

		/// <summary>
		/// Absent arguments keep the values from create. The type goes straight into m_type, so
		/// unlike the viewType setter nothing is saved or pushed to the renderer; loaded values
		/// reach the renderer only through restore_view.
		/// </summary>
		public override void loadWorld(Xml xml)
		{
			if (xml.isArg("type") == 1)
				m_type = (ViewType)xml.getIntArg("type");
			if (xml.isArg("mode") == 1)
				viewMode = (ViewMode)xml.getIntArg("mode");
			
			if (xml.isArg("rtr") == 1)
				m_rtr           = xml.getBoolArg("rtr") == 1;
			if (xml.isArg("env_sunny") == 1)
				m_environment.m_env_sunny = xml.getBoolArg("env_sunny") == 1;
			if (xml.isArg("daytime") == 1)
				m_environment.m_daytime = xml.getFloatArg("daytime");
			if (xml.isArg("shadows") == 1)
				m_environment.m_shadows = xml.getBoolArg("shadows") == 1;
			if (xml.isArg("bg_color") == 1)
				m_environment.m_bg_color      = xml.getVec4Arg("bg_color");
			if (xml.isArg("ambient_color") == 1)
				m_environment.m_ambient_color = xml.getVec4Arg("ambient_color");

			for (int i = 0; i < xml.getNumChildren(); i++)
			{
				var xe = xml.getChild(i);
				// Unknown child names are skipped; mode was read from the arguments above, so the
				// isolated_nodes case can already check it.
				switch (xe.getName())
				{
				case "transform":
					m_view_data.imodelview = xe.getDMat4Data();
					break;
				case "pers_projection":
					m_view_data.projection = xe.getMat4Data();
					break;
				case "target_position":
					m_view_data.rotation_pivot = xe.getDVec3Data();
					break;
				// A missing enabled leaves m_clip unchanged, while the transform is always read
				// from the element's data.
				case "section_box":
					if (xe.isArg("enabled") == 1)
						m_clip = xe.getBoolArg("enabled") == 1;
					if (xe.isArg("box_hide") == 1)
						m_hide_clipNode = xe.getBoolArg("box_hide") == 1;
					if (xe.isArg("min") == 1)
						 _sectionbox.Min = xe.getVec3Arg("min");
					if (xe.isArg("max") == 1)
						 _sectionbox.Max = xe.getVec3Arg("max");
					_sectionbox.transform = xe.getDMat4Data();
					break;
				case "post_material":
					m_post_material = xe.getData();
					break;
				case "hidden_nodes": {
					// size sets the array length, and building the HashSet drops repeated IDs.
					int size = xe.getIntArg("size");
					int[] node_ids = new int[size];
					xe.getIntArrayData(node_ids, size);
					m_hidden_nodes = new HashSet<int>(node_ids);
				}
					break;
				case "hidden_elements": {
					int size = xe.getIntArg("size");
					int[] element_ids = new int[size];
					xe.getIntArrayData(element_ids, size);
					m_hidden_elements = new HashSet<int>(element_ids);
				}
					break;
				case "isolated_nodes":{
					if (viewMode != ViewMode.ISOLATE)
						break;
					int size = xe.getIntArg("size");
					int[] node_ids = new int[size];
					xe.getIntArrayData(node_ids, size);
					m_isolated_nodes = new HashSet<int>(node_ids);
				}
					break;

				}
			}

			// Runs last, so the ID, parent and render node are set after the view data.
			base.loadWorld(xml);
		}

		/// <summary>
		/// Box corners and placement handed to the clip system when Clip is switched on.
		/// </summary>
		private class SectionBox
		{
			public vec3 Min { get; set; }
			public vec3 Max { get; set; }
			public dmat4 transform { get; set; }
		}
	}
}
