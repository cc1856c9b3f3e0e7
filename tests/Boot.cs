using System;
using System.IO;
using DrabeRen.Common.Apps;
using DrabeRen.Framework.Projects;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    /// <summary>
    /// The editor, started once for the test run the way the program starts it: the engine
    /// stand-in with a command line, the modules of a .mods file, both logics, one frame loop
    /// (its input is empty), then frames driven by the tests.
    /// </summary>
    public static class Boot
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "draberen-tests-" + Guid.NewGuid().ToString("N")).Replace('\\', '/') + "/";
        public static readonly string Storage = Root + "storage/";

        static Boot()
        {
            Directory.CreateDirectory(Storage);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The per-user app-data folder (path.config) lives inside this run's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root + "config");
            File.WriteAllText(Root + "test.mods",
                "<modules><views><view assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.TestView\"/></views>" +
                "<models><model assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.TestModel\">" +
                "<model assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.TestChildModel\"/></model></models></modules>");
            Engine engine = Engine.init(new[] { "-mod_cfg", Root + "test.mods", "-editor_config", "tests_editor.cfg" });
            DrabeRen.Startup.Program.Start(engine);
            System.Console.SetIn(new StringReader(""));
            engine.main(SharpApp.RunFrame);
            ProjectManager.Instance.SetStoragePath(Storage, true);
        }

        /// <summary>Makes sure the editor is up.</summary>
        public static void Up() { }

        /// <summary>Opens a project as the UI does and runs frames until it has loaded
        /// (ProjectLoadEnd); tells whether it did.</summary>
        public static bool Open(string id)
        {
            bool ended = false;
            ProjectManager.ProjectEvent end = p => ended = true;
            ProjectManager.Instance.ProjectLoadEnd += end;
            try
            {
                ProjectManager.Instance.OpenProject(id);
                for (int i = 0; i < 5000 && !ended; i++) { Frames(); if (!ended) System.Threading.Thread.Sleep(1); }
            }
            finally { ProjectManager.Instance.ProjectLoadEnd -= end; }
            return ended;
        }

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) SharpApp.RunFrame();
        }
    }
}
