/*
 * Checks that a new project gets a buildable C# script folder and that the built Main world logic
 * is registered and reloaded. The test creates a project, generates its CSharp folder, compiles
 * Main.cs with CodeDom against the engine dll copied there into bin/x64/Assembly-CSharp.dll,
 * saves, closes and reopens it. Console output is captured while Main is reloaded and a project
 * without scripts is created, and the log is then checked for the order and count of init and
 * Reload lines.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using DrabeRen.Framework.Projects;
using DrabeRen.Startup;
using Microsoft.CSharp;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class ScriptTests
    {

        /// <summary>
        /// SingleOrDefault gives null when no Main logic is registered and throws if there is more
        /// than one.
        /// </summary>
        static WorldLogic Script() => Engine.get().world_logics.SingleOrDefault(l => l.GetType().Name == "Main");

        // The template CSharp folder is copied into the project; the built script's Main is
        // registered on project load, and its Reload runs before a reload replaces it, once: a
        // project without scripts removes it for good.
        [Fact]
        public void TheProjectScriptIsCopiedLoadedAndReloaded()
        {
            Boot.Up();
            ProjectManager pm = ProjectManager.Instance;
            Assert.True(pm.CreateProject("scripts", "t1-scripts"));
            string dir = pm.Current.Directory + "CSharp/";
            Program.Scripts.CreateCSharp();
            Assert.True(File.Exists(dir + "scripts.sln"));
            // The template solution is renamed after the project, so the template name must not
            // remain.
            Assert.False(File.Exists(dir + "V3D_CSharp.sln"));
            Assert.True(File.Exists(dir + "bin/x64/draberen.clr.engine.dll"));

            using (var cs = new CSharpCodeProvider())
            {
                var options = new CompilerParameters(new[] { dir + "bin/x64/draberen.clr.engine.dll" }, dir + "bin/x64/Assembly-CSharp.dll");
                var result = cs.CompileAssemblyFromFile(options, dir + "Main.cs");
                // The compiler errors are joined into the failure message so a broken template
                // shows why.
                Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            }
            pm.Save();
            pm.Close();

            var output = new StringWriter();
            var stdout = System.Console.Out;
            // Redirected so the script's prints can be checked; the finally block restores the
            // original writer.
            System.Console.SetOut(output);
            try
            {
                Assert.True(Boot.Open("t1-scripts"));
                WorldLogic first = Script();
                Assert.NotNull(first);
                Program.Scripts.Reload();
                WorldLogic second = Script();
                Assert.NotNull(second);
                // A reload registers a new instance instead of reusing the old one.
                Assert.NotSame(first, second);
                Assert.True(pm.CreateProject("no scripts", "t1-no-scripts"));
                Assert.Null(Script());
                Program.Scripts.Reload();
            }
            finally { System.Console.SetOut(stdout); }
            string log = output.ToString();
            Assert.True(log.IndexOf("Main.init") < log.IndexOf("Main.Reload"), log);
            // Main.init must appear again after the first Main.Reload, so the replacement was
            // initialised.
            Assert.Contains("Main.init", log.Substring(log.IndexOf("Main.Reload")));
            Assert.Equal(2, log.Split('\n').Count(l => l == "Main.Reload"));
            pm.Close();
        }
    }
}
