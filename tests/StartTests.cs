/*
 * Launches the editor as a child process under mono, types console commands into its standard
 * input and reads its standard output. The test modules print one line per lifecycle call, so the
 * order of those lines in the output shows the boot, frame and shutdown order. After the process
 * exits, the test checks the saved world and the editor config file, then removes the config.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class StartTests
    {
        // The start program boots, loads the -mod_cfg modules, runs frames, takes typed
        // commands and on quit shuts down in order, writing the editor config.
        [Fact]
        public void TheProgramRunsTypedCommandsAndShutsDownOnQuit()
        {
            Boot.Up();
            string bin = System.AppDomain.CurrentDomain.BaseDirectory;
            // A fresh GUID ("N" form, no hyphens) per run means an earlier run's leftover file
            // cannot satisfy the existence check below.
            string cfg = "start_test_" + System.Guid.NewGuid().ToString("N") + ".cfg";
            // The config name is relative, so it is written under the working directory bin, which
            // is why the check combines bin and cfg.
            var info = new ProcessStartInfo("mono", "draberen.editor.exe -mod_cfg \"" + Boot.Root + "test.mods\" -editor_config " + cfg)
            {
                WorkingDirectory = bin, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Points the child's XDG config directory at a test folder instead of the user's.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Boot.Root + "config-start";
            using (var p = Process.Start(info))
            {
                Directory.CreateDirectory(Boot.Root + "typed");
                // Each WriteLine is one typed command; quit comes last so the process shuts down
                // and closes its output.
                p.StandardInput.WriteLine("path_save \"" + Boot.Root + "typed/\"");
                p.StandardInput.WriteLine("world_load ../x64/resources/template/template");
                p.StandardInput.WriteLine("world_save \"typed\"");
                p.StandardInput.WriteLine("render_force_no_shadows 7");
                p.StandardInput.WriteLine("render_force_no_shadows");
                p.StandardInput.WriteLine("quit");
                // ReadToEnd returns only once the child closes its output, so the whole log is in
                // hand before the order is checked.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                string[] order = { "child.initPlugins", "model.initPlugins", "view.pluginInit", "child.init", "model.init",
                                   "child.initScripts", "model.initScripts", "view.init", "model.update", "model.render",
                                   "child.shutdown", "model.shutdown", "view.shutdown" };
                int at = -1;
                foreach (string call in order)
                {
                    // Each search starts just past the previous match: if model.init is found at
                    // 120, child.initScripts is looked for from 121. A -1 result is never greater
                    // than at, so a missing call fails too.
                    int next = output.IndexOf(call, at + 1);
                    Assert.True(next > at, call + " missing or out of order in:\n" + output);
                    at = next;
                }
                // Only output after the first model.render is searched for the value 7 set by the
                // typed command.
                Assert.Contains("7", output.Substring(output.IndexOf("model.render")));
            }
            Assert.True(File.Exists(Boot.Root + "typed/typed.world"));
            Assert.True(File.Exists(Path.Combine(bin, cfg)));
            File.Delete(Path.Combine(bin, cfg));
        }
    }
}
