/*
 * Creates the views and model trees named in a module configuration XML through reflection, then
 * drives their lifecycle. Each step visits the top-level models, whose underscore methods recurse
 * into their children, and the views. Models run before views for plugin init, init, shutdown,
 * unbinding and the project steps; bindUI runs views first. Script init and view init wait until
 * VIS3DEditorLogic raises InitEvent, which init subscribes to.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.Remoting;
using System.Reflection;
using DrabeRen;
using DrabeRen.Framework.Logics;

namespace DrabeRen.Framework.Modules
{
	public class ModuleManager
	{
		private List<ViewBase> views = new List<ViewBase>();
		private List<Module> models = new List<Module>();

		public static readonly ModuleManager instance = new ModuleManager();
		private ModuleManager()
		{

		}
		
		internal void initPlugins()
		{
			// The externs plugin is added before any module's or view's plugin hook runs.
			Engine.get().addPlugin("draberen.plugins.externs");
			foreach (Module module in models)
			{
				module._init_plugin();
			}
			foreach (ViewBase view in views)
			{
				view.pluginInit();
			}
		}
		internal void init()
		{
			foreach(Module module in models)
			{
				module._init();
			}
			// Subscribed after every model's init, so the deferred script and view init cannot run
			// from this subscription before it.
			VIS3DEditorLogic.InitEvent += VIS3DLogic_InitEvent;
		}

		private void VIS3DLogic_InitEvent()
		{
			foreach (Module module in models)
			{
				module._init_scripts();
			}
			foreach (ViewBase view in views)
			{
				view.init();
			}
		}

		internal void shutdown()
		{
			foreach (Module module in models)
			{
				module._shutdown();
			}
			foreach (ViewBase view in views)
			{
				view.shutdown();
			}
		}
		public void bindUI()
		{
			foreach (ViewBase view in views)
			{
				view.bindUI();
			}
			foreach (Module module in models)
			{
				module._bind_ui();
			}
		}
		public void unbindUI()
		{
			foreach (Module module in models)
			{
				module._unbind_ui();
			}
			foreach (ViewBase view in views)
			{
				view.unbindUI();
			}
		}

		/// <summary>
		/// Each top-level model receives only the child element named after its full type name,
		/// e.g. an element My.Ns.Foo for type My.Ns.Foo; models without one are skipped. A model's
		/// children receive that same element through recursion. Views take no part in preload.
		/// </summary>
		internal void project_preload(Projects.Project proj, Xml xml)
		{
			foreach (Module model in models)
			{
				if (xml.isChild(model.GetType().FullName) == 1)
				{
					Xml c = xml.getChild(model.GetType().FullName);
					if (c  != null) 
					{
						model._preload_project(proj, c);
					}
				}
			}
		}
		internal void project_load(Projects.Project proj, Xml xml)
		{
			foreach (Module model in models)
			{
				if (xml.isChild(model.GetType().FullName) == 1)
				{
					Xml c = xml.getChild(model.GetType().FullName);
					if (c != null)
					{
						model._load_project(proj, c);
					}
				}
			}
			foreach (ViewBase view in views)
			{
				if (xml.isChild(view.GetType().FullName) == 1)
				{
					Xml c = xml.getChild(view.GetType().FullName);
					if (c != null)
					{
						view.loadProject(proj, c);
					}
				}
			}
		}
		/// <summary>
		/// Adds one element per model and view, named by full type name with empty text, which is
		/// the name project_load later looks for. Child modules write into their parent's element.
		/// </summary>
		internal void project_save(Projects.Project proj, Xml xml)
		{
			foreach (Module model in models)
			{
				model._save_project(proj, xml.addChild(model.GetType().FullName, ""));
			}
			foreach (ViewBase view in views)
			{
				view.saveProject(proj, xml.addChild(view.GetType().FullName, ""));
			}
		}
		internal void project_shutdown(Projects.Project proj)
		{
			foreach (Module model in models)
			{
				model._shutdown_project(proj);
			}
			foreach (ViewBase view in views)
			{
				view.shutdownProject(proj);
			}
		}
		
		/// <summary>
		/// Uses default.mods unless an argument "-mod_cfg" is followed by a path. The index is
		/// advanced past that path, and the last such pair wins.
		/// </summary>
		internal void load_modules()
		{
			string config_xml = "default.mods";
			Engine engine = Engine.get();
			
			for (int i = 0; i < engine.getNumArgs(); ++i)
			{
				if (engine.getArg(i) == "-mod_cfg")
				{
					config_xml = engine.getArg(++i);
				}
			}
			
			Xml xml = new Xml();
			// If the file fails to load, no views or models are created.
			if (xml.load(config_xml) == 1)
			{
				for (int i = 0; i < xml.getNumChildren(); i++)
				{
					Xml child = xml.getChild(i);
					if (child.getName() == "views")
						load_views(child);
					else if (child.getName() == "models")
						load_models(child, null);
				}
			}
		}

		private void load_views(Xml xml)
		{
			for (int i = 0; i < xml.getNumChildren(); i++)
			{
				Xml child = xml.getChild(i);
				if (child.getName() == "view")
				{
					ViewBase view = load_obj(child) as ViewBase;
					if (view != null)
					{
						views.Add(view);
					}
				}
			}
		}

		/// <summary>
		/// Nested model elements become children of the enclosing model. A model whose type cannot
		/// be created drops its whole nested subtree, since the recursion is skipped.
		/// </summary>
		private void load_models(Xml xml, Module parent)
		{
			for (int i = 0; i < xml.getNumChildren(); i++)
			{
				Xml child = xml.getChild(i);
				if (child.getName() == "model")
				{
					Module module = load_obj(child) as Module;

					if (module != null)
					{
						load_models(child, module);
						if (parent != null)
							parent._addChild(module);
						else
							models.Add(module);
					}
				}
			}
		}

		/// <summary>
		/// Reads the assembly_name and type_name attributes. On any failure, including exceptions
		/// from Assembly.Load, it logs an error and returns null. GetType matches the type name
		/// case-sensitively, so the name must match exactly even though CreateInstance is asked to
		/// ignore case.
		/// </summary>
		private object load_obj(Xml xml)
		{
			string assembly_name = xml.getArg("assembly_name");
			try
			{
				Assembly asm = Assembly.Load(assembly_name);
				if (asm != null)
				{
					string type_name = xml.getArg("type_name");
					Type type = asm.GetType(type_name);
					object obj = null;
					if (type != null)
					{
						obj = asm.CreateInstance(type_name, true);
					}
					if (obj == null)
					{
						Log.error("Fail to load {0} in assembly {1}\n", type_name, assembly_name);
					}
					return obj;
				}
				else Log.error("Fail to load assembly {0}\n", assembly_name);
			}
			catch (Exception e)
			{
				Log.error("{0} \n", e.Message);
			}
			return null;
		}
	}
}
