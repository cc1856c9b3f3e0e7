/*
 * Base class for a tree of modules. Each lifecycle hook is an empty virtual that subclasses
 * override. Each internal underscore method runs the same step through every child's subtree first
 * and then on the module itself, so a tree is always processed children before parents.
 */
using System.Collections.Generic;
using DrabeRen;

namespace DrabeRen.Framework.Modules
{
	public abstract class Module
	{
		/// <summary>
		/// Children in insertion order; each child's whole subtree finishes a step before the next
		/// sibling starts.
		/// </summary>
		protected List<Module> children = new List<Module>();
		public virtual void initPlugins() { }
		public virtual void init() { }
		public virtual void initScripts() { }
		public virtual void bindUI() { }
		public virtual void unbindUI() { }

		public virtual void preLoadProject(Projects.Project proj, Xml xml) { }
		public virtual void loadProject(Projects.Project proj, Xml xml) { }
		public virtual void saveProject(Projects.Project proj, Xml xml) { }
		public virtual void shutdownProject(Projects.Project proj) { }

		public virtual void shutdown() { }

		/// <summary>
		/// For a parent P with children A (which has child A1) and B, the order is A1, A, B, P; the
		/// other underscore methods follow the same pattern.
		/// </summary>
		internal void _init_plugin()
		{
			foreach (Module module in children)
			{
				module._init_plugin();
			}
			initPlugins();
		}
		internal void _init()
		{
			foreach(Module module in children)
			{
				module._init();
			}
			init();
		}
		internal void _init_scripts()
		{
			foreach (Module module in children)
			{
				module._init_scripts();
			}
			initScripts();
		}
		internal void _bind_ui()
		{
			foreach (Module module in children)
			{
				module._bind_ui();
			}
			bindUI();
		}
		internal void _unbind_ui()
		{
			foreach (Module module in children)
			{
				module._unbind_ui();
			}
			unbindUI();
		}
		internal void _preload_project(Projects.Project proj, Xml xml)
		{
			foreach (Module module in children)
			{
				module._preload_project(proj, xml);
			}
			preLoadProject(proj, xml);
		}
		internal void _load_project(Projects.Project proj, Xml xml)
		{
			foreach (Module module in children)
			{
				module._load_project(proj, xml);
			}
			loadProject(proj, xml);
		}
		internal void _save_project(Projects.Project proj, Xml xml)
		{
			foreach (Module module in children)
			{
				module._save_project(proj, xml);
			}
			saveProject(proj, xml);
		}
		internal void _shutdown_project(Projects.Project proj)
		{
			foreach (Module module in children)
			{
				module._shutdown_project(proj);
			}
			shutdownProject(proj);
		}
		internal void _shutdown()
		{
			foreach (Module module in children)
			{
				module._shutdown();
			}
			shutdown();
		}

		/// <summary>
		/// The only place where children are added.
		/// </summary>
		internal void _addChild(Module child)
		{
			children.Add(child);
		}
	}
}
