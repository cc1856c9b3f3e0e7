/*
 * Tests that project modules (models, a nested child model and a view) write their own XML into
 * the .proj on save and get it back on open, in a fixed call order, and that a model which fails
 * to load is skipped along with its nested models while the others still start. TestModel.Calls
 * records each lifecycle call, and InOrder checks those records against an expected sequence.
 */
using System.IO;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class ModuleTests
    {
        /// <summary>
        /// Each expected entry must appear after the previous match, with other calls allowed in
        /// between. For example, with calls "a\nb\n" and order {a, b}, "a" matches at 0 and "b" at
        /// 2.
        /// </summary>
        static void InOrder(string[] order)
        {
            // The trailing newline on each entry stops a searched call from matching a longer call
            // name that starts with it.
            string calls = string.Join("\n", TestModel.Calls) + "\n";
            int at = -1;
            foreach (string call in order)
            {
                // Searching from at + 1 stops one line from matching two entries, and a missing
                // entry gives -1, which fails the assert.
                int next = calls.IndexOf(call + "\n", at + 1);
                Assert.True(next > at, call + " missing or out of order in:\n" + calls);
                at = next;
            }
        }

        // The .mods models (a nested model as child) and view: on project save each writes
        // its own XML child, children first, and on open gets it back, preLoadProject before
        // loadProject. (Their boot order is checked by StartTests; other tests clear the calls.)
        [Fact]
        public void ModulesRunTheirLifecycleAndKeepTheirProjectData()
        {
            Boot.Up();
            ProjectManager pm = ProjectManager.Instance;
            Assert.True(pm.CreateProject("modules", "t1-modules"));
            // A fresh value each run keeps a .proj left by an earlier run from passing the checks.
            TestModel.Saved = "saved " + System.Guid.NewGuid().ToString("N");
            TestModel.Calls.Clear();
            pm.Save();
            InOrder(new[] { "child.saveProject", "model.saveProject", "view.saveProject" });
            string proj = File.ReadAllText(pm.Current.Directory + "modules.proj");
            Assert.Contains("<DrabeRen.Tests.TestModel>" + TestModel.Saved + "</DrabeRen.Tests.TestModel>", proj);
            Assert.Contains("<DrabeRen.Tests.TestView>view data</DrabeRen.Tests.TestView>", proj);

            pm.Close();
            InOrder(new[] { "child.shutdownProject", "model.shutdownProject", "view.shutdownProject" });
            Assert.Null(pm.Current);

            TestModel.Calls.Clear();
            Assert.True(Boot.Open("t1-modules"));
            // Load calls carry the restored data after a space.
            string data = " " + TestModel.Saved;
            InOrder(new[] { "child.preLoadProject" + data, "model.preLoadProject" + data,
                            "child.loadProject" + data, "model.loadProject" + data, "view.loadProject view data" });
            pm.Close();
        }

        // A model that fails to load is logged and skipped with its nested models; the others load.
        [Fact]
        public void AModelThatFailsToLoadIsSkippedWithItsChildren()
        {
            Boot.Up();
            string mods = Boot.Root + "bad.mods";
            File.WriteAllText(mods, "<modules><models>" +
                "<model assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.NoSuchModel\">" +
                "<model assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.TestChildModel\"/></model>" +
                "<model assembly_name=\"no.such.assembly\" type_name=\"X\"/>" +
                "<model assembly_name=\"draberen.tests\" type_name=\"DrabeRen.Tests.TestModel\"/></models></modules>");
            // The editor runs as its own mono process with the bad module config, so the failure
            // stays out of this test process.
            var info = new System.Diagnostics.ProcessStartInfo("mono", "draberen.editor.exe -mod_cfg \"" + mods + "\" -editor_config t1_bad_mods.cfg")
            {
                WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Boot.Root + "config-bad-mods";
            using (var p = System.Diagnostics.Process.Start(info))
            {
                p.StandardInput.Close();
                // Reading stderr asynchronously while stdout is read keeps either pipe from
                // filling and stalling the child.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Contains("Fail to load DrabeRen.Tests.NoSuchModel in assembly draberen.tests", err.Result);
                Assert.Contains("model.init", output);
                // Child calls are absent because the child model is nested under the model that
                // failed.
                Assert.DoesNotContain("child.", output);
            }
            File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "t1_bad_mods.cfg");
        }
    }
}
