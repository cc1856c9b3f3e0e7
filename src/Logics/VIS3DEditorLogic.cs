/*
 * Relays the engine's editor-logic callbacks to static events, so other code can react to them
 * without deriving from EditorLogic. It also runs framework-wide setup and teardown around those
 * events. init brings up Configs and the singleton managers before raising InitEvent. shutdown
 * stops the project, module and editor managers, raises ShutdownEvent, and shuts Configs down
 * last. For world callbacks, WorldInitEvent fires before ProjectManager applies the loaded
 * project, while save and shutdown let ProjectManager act before their events fire. Every
 * int-returning callback returns 1.
 */
namespace DrabeRen.Framework.Logics
{
    using System;
    using DrabeRen.Common;
    using DrabeRen.Framework.Common;
    using DrabeRen.Framework.DataExchange;
    using DrabeRen.Framework.Elements;
    using DrabeRen.Framework.Nodes;
    using DrabeRen.Framework.Optimization;
    using DrabeRen.Framework.Projects;
    using DrabeRen.Common.Utility.Messages;
    using DrabeRen.Framework.Modules;

    /// <summary>
    /// The events are static, so subscriptions are shared by every instance and outlive any one of
    /// them; a handler has to remove itself, as ProjectManager does with UpdateEvent once loading
    /// ends.
    /// </summary>
    public class VIS3DEditorLogic : EditorLogic
    {
        // Delegate fields
        public static event Action ClearEvent;
        public static event Action DestroyEvent;
        public static event Action InitEvent;
        public static event Action<Node> NodeAddedEvent;
        public static event Action<Node> NodeReleasedEvent;
        public static event Action<Node> NodeRemovedEvent;
        public static event Action<Node> NodeUpdatedEvent;
        public static event Action RenderEvent;
        public static event Action ShutdownEvent;
        public static event Action UpdateEvent;
        public static event Action WorldInitEvent;
        public static event Action WorldSaveEvent;
        public static event Action WorldShutdownEvent;

        // Reference fields
        private Input input;

        // Methods
        public override void clear()
        {
            // Each raise checks for null first, since invoking an event that has no subscribers
            // would throw.
            if (ClearEvent != null)
                ClearEvent();
        }

        public override int destroy()
        {
            if (DestroyEvent != null)
                DestroyEvent();
            return 1;
        }

        public override int init()
        {
            // Configs is initialized before the managers below and is shut down after everything
            // else in shutdown.
            Configs.init();

            Clip.instance.init();
            EditorManager.instance.init();
            Importers.Instance.init();
            Exporters.Instance.init();
            PopupMessages.pluginInit();
            AsyncLoader.instance.init();

            input = new Input();

            if (InitEvent != null) InitEvent();
            return 1;
        }

        public override int nodeAdded(Node node)
        {
            if (NodeAddedEvent != null) NodeAddedEvent(node);
            return 1;
        }

        public override int nodeReleased(Node node)
        {
            if (NodeReleasedEvent != null) NodeReleasedEvent(node);
            return 1;
        }

        public override int nodeRemoved(Node node)
        {
            if (NodeRemovedEvent != null) NodeRemovedEvent(node);
            return 1;
        }

        public override int nodeUpdated(Node node)
        {
            if (NodeUpdatedEvent != null) NodeUpdatedEvent(node);
            return 1;
        }

        public override int render()
        {
            if (RenderEvent != null) RenderEvent();
            return 1;
        }

        public override int shutdown()
        {
            // ProjectManager.Shutdown blocks until the project loader thread has ended, so modules
            // and the editor manager are shut down only after the thread that calls
            // EditorManager.loadWorld has stopped.
            ProjectManager.Instance.Shutdown();
            ModuleManager.instance.shutdown();
            EditorManager.instance.shutdown();

            if (ShutdownEvent != null) ShutdownEvent();

            Configs.shutdown();
            return 1;
        }

        public override int update()
        {
            // Clip is updated on every frame before UpdateEvent subscribers run.
            Clip.instance.update();

            if (UpdateEvent != null) UpdateEvent();

            return 1;
        }

        public override int worldInit()
        {
            // Subscribers run before the loaded project's modules, elements and parameters are
            // applied.
            if (WorldInitEvent != null) WorldInitEvent();
            ProjectManager.Instance.WorldInit();
            return 1;
        }

        public override int worldSave()
        {
            // The project file and thumbnail are written before WorldSaveEvent subscribers run.
            ProjectManager.Instance.WorldSave();
            if (WorldSaveEvent != null)
                WorldSaveEvent();
            return 1;
        }

        public override int worldShutdown()
        {
            // Managers are cleared and the project directory is unmounted before
            // WorldShutdownEvent subscribers run.
            ProjectManager.Instance.WorldShutdown();
            if (WorldShutdownEvent != null)
                WorldShutdownEvent();
            return 1;
        }
    }
}
