using System;
using DrabeRen.Common.Apps;
using DrabeRen.Framework.Logics;
using DrabeRen.Framework.Modules;

namespace DrabeRen.Startup
{
    /// <summary>
    /// The editor start: boots the engine with the command line, loads the modules, registers the
    /// framework's logics, runs frames until quit or the end of input, then shuts down.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Engine engine = Engine.init(args);
            Start(engine);
            engine.main(SharpApp.RunFrame);
            engine.shutdown();
            return 0;
        }

        /// <summary>The project's script loader, kept for the UI modules (CreateCSharp, Reload,
        /// OpenCSharp).</summary>
        public static DrabeRen.Framework.CSharp.Reflection Scripts { get; private set; }

        /// <summary>Everything but the frame loop; the tests start the editor through it.</summary>
        public static void Start(Engine engine)
        {
            ModuleManager.instance.load_modules();
            ModuleManager.instance.initPlugins();
            ModuleManager.instance.init();
            engine.addSystemLogic(new VIS3DSystemLogic());
            engine.addEditorLogic(new VIS3DEditorLogic());
            Scripts = new DrabeRen.Framework.CSharp.Reflection();
        }
    }
}
