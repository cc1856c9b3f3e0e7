/*
 * Lifecycle contract for a view module: UI binding, per-project load, save and shutdown with Xml,
 * and plugin and module init and shutdown.
 */
using DrabeRen.Framework.Projects;

namespace DrabeRen.Framework.Modules
{
    public interface ViewBase
    {
        void bindUI();
        void unbindUI();

        void loadProject(Project proj, Xml xml);
        void saveProject(Project proj, Xml xml);
        void shutdownProject(Project proj);

        void pluginInit(); 
        void init();
        void shutdown();
    }
}
