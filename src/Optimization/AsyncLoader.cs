/*
 * Shows progress while the engine loads meshes in the background after a world is loaded or
 * reloaded. init hooks the mesh-loaded callback and the shutdown and node-reload events.
 * checkAsyncLoadWorld starts render work on every editor node and subscribes __update to frame
 * updates, and __update calls finishAsyncLoadWorld once no meshes are loaded or queued.
 * _is_async_loading covers that whole period, so a second check in between is ignored.
 */
using System;

using DrabeRen.Framework.Logics;
using DrabeRen.Framework.Elements;

using DrabeRen.Common.Apps;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Projects;

namespace DrabeRen.Framework.Optimization
{
	public class AsyncLoader
	{
		private ProgressGuiHelper	_progress		= new ProgressGuiHelper();
		private bool				_is_async_loading = false;
		private AsyncQueue.AsyncQueueCallback callback;

		public static readonly AsyncLoader instance = new AsyncLoader();
		private AsyncLoader() { }

		/// <summary>
		/// Object nodes only get a hasRender call whose result is ignored; reference nodes recurse
		/// into the referenced node and its direct children.
		/// </summary>
		private void __force_render(Node node)
		{
			if (node.isObject() == 1) {
				var obj = Object.cast(node);
				obj.hasRender();
			}
			if (node.getType() == Node.REFERENCE) {
				Node refer = NodeReference.cast(node).getNodeReference();
				if (refer != null) {
					__force_render(refer);
					for (int i = 0; i < refer.getNumChildren(); i++) {
						__force_render(refer.getChild(i));
					}
				}
			}
		}

		private void __update()
		{
			// Nothing finishes on the renderer's first frame, even if both counts are zero.
			if (Render.get().isFirstFrame() == 1)
				return;
			if (AsyncQueue.get().getNumLoadedMeshes() == 0 && AsyncQueue.get().getNumQueuedMeshes() == 0) {
				finishAsyncLoadWorld();
			}
		}

		void instance_EngineShutdown()
		{
			_progress.destroy();
		}

		void mesh_loaded(string name, int id)
		{
			int loaded = AsyncQueue.get().getNumLoadedMeshes();
			int queued = AsyncQueue.get().getNumQueuedMeshes();
			double percent;
			// With 3 loaded of 12 queued the percentage is 25. Once loaded reaches queued it is
			// 100 minus the queued share, so 12 loaded and 3 queued give 75, and 0 queued gives
			// 100, which hides the bar.
			if (loaded < queued)
				percent = 100.0 * ((double)loaded / queued);
			else
				percent = 100.0 * (1.0 - (double)queued / loaded);

			if (percent >= 100)
				_progress.hide();
			else
				_progress.show();

			_progress.setProgress(percent);
			OSRender.RenderFrame();
		}

		public void init()
		{
			FPSOptimizer.Instance.Init();
			VIS3DEditorLogic.ShutdownEvent += new Action(instance_EngineShutdown);
			EditorNode.Instance.EditorNodeReloadEvent += new Action(Instance_EditorNodeReloadEvent);
			_progress.create();
			callback = new AsyncQueue.AsyncQueueCallback(mesh_loaded);
			AsyncQueue.get().addCallback(AsyncQueue.ASYNC_QUEUE_CALLBACK_MESH, callback);
		}

		void Instance_EditorNodeReloadEvent()
		{
			checkAsyncLoadWorld();
		}

		void Imports_ImportEvent(string obj)
		{
			checkAsyncLoadWorld();
		}

		public void checkAsyncLoadWorld()
		{
			if (_is_async_loading)// 防止重入
				return;
			// A console value of 1 for render_manager_create_meshes, or an empty world, completes
			// at once without subscribing to updates.
			if (Console.get().getInt("render_manager_create_meshes") == 1 || Editor.get().getNumNodes() == 0) {
				_progress.setProgress(100);
				_progress.hide();
				ProjectManager.Instance.RenderWorldCompleted();
			}
			else {
				_is_async_loading = true;
				if (Editor.get().getNumNodes() > 0) {
					_progress.setProgress(0);
					for (int i = 0; i < Editor.get().getNumNodes(); i++) {
						__force_render(Editor.get().getNode(i));
					}
					VIS3DEditorLogic.UpdateEvent += new Action(__update);
				}
				else {
					_progress.hide();
				}
			}
		}

		public void finishAsyncLoadWorld()
		{
			_progress.setProgress(100);
			_progress.hide();
			// Removing a newly built delegate works because delegate equality compares target and
			// method, which match the one added.
			VIS3DEditorLogic.UpdateEvent -= new Action(__update);
			ProjectManager.Instance.RenderWorldCompleted();
			OSRender.RenderFrame();
			_is_async_loading = false;
		}
	}
}
