using System.Collections.Generic;
using DrabeRen.Framework.Common;
using DrabeRen.Framework.Elements;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class ConfigTests
    {
        // Boot starts the editor with -editor_config tests_editor.cfg.
        static string CfgFile => Engine.get().getAppPath() + "tests_editor.cfg";

        // Values of every listed type written at shutdown come back at the next init, a bool
        // as a bool.
        [Fact]
        public void SettingsOfEveryTypeComeBackAfterARestart()
        {
            // Boot.Up starts the editor with the test config file.
            Boot.Up();
            var m = MathLib.translate(1.5f, -2, 3);
            var dm = MathLib.translate(new dvec3(0.1, 2, -3));
            Configs.Set("int", 7);
            Configs.Set("bool", true);
            Configs.Set("float", 1.25f);
            Configs.Set("double", 0.1);
            Configs.Set("vec3", new vec3(1, 2, 3));
            Configs.Set("dvec3", new dvec3(0.1, 0.2, 0.3));
            Configs.Set("vec4", new vec4(1, 2, 3, 4));
            Configs.Set("dvec4", new dvec4(0.1, 0.2, 0.3, 0.4));
            Configs.Set("mat4", m);
            Configs.Set("dmat4", dm);
            Configs.Set("quat", new quat(0, 0, 0.5f, 1));
            // The angle brackets must survive being written into the XML config.
            Configs.Set("string", "a <b> c");
            // A space and a quote inside items check that list items are quoted and escaped when
            // written.
            Configs.Set("list", new List<string> { "x y", "z\"q" });
            Configs.shutdown();
            Assert.True(File.Exists(CfgFile));
            // init reads the file again, so 7 must come back and this 1 is lost.
            Configs.Set("int", 1); // not saved: init drops it

            Configs.init();
            Assert.Equal(7, Configs.Get("int", 0));
            Assert.True((bool)Configs.Get("bool", false));
            Assert.Equal(1.25f, Configs.Get("float", 0f));
            // An exact match needs the double written without loss of digits.
            Assert.Equal(0.1, Configs.Get("double", 0.0));
            Assert.Equal(new vec3(1, 2, 3), Configs.Get("vec3", new vec3()));
            Assert.Equal(new dvec3(0.1, 0.2, 0.3), Configs.Get("dvec3", new dvec3()));
            Assert.Equal(new vec4(1, 2, 3, 4), Configs.Get("vec4", new vec4()));
            Assert.Equal(new dvec4(0.1, 0.2, 0.3, 0.4), Configs.Get("dvec4", new dvec4()));
            Assert.Equal(m, Configs.Get("mat4", new mat4()));
            Assert.Equal(dm, Configs.Get("dmat4", new dmat4()));
            Assert.Equal(new quat(0, 0, 0.5f, 1), Configs.Get("quat", new quat()));
            Assert.Equal("a <b> c", Configs.Get("string", ""));
            var list = new List<string>();
            // Get on a list fills the given list and returns the number of items read.
            Assert.Equal(2, Configs.Get("list", list));
            Assert.Equal(new[] { "x y", "z\"q" }, list);
            Assert.True(Configs.IsItem("quat"));
            Assert.False(Configs.IsItem("missing"));
            Assert.False(Configs.IsItem(""));
            Assert.Equal("fallback", Configs.Get("missing", "fallback"));
        }

        [Fact]
        public void AMissingOrBrokenFileGivesAnEmptyConfig()
        {
            Boot.Up();
            Configs.Set("kept", 1);
            Configs.shutdown();
            File.Delete(CfgFile);
            Configs.init();
            Assert.False(Configs.IsItem("kept"));

            Configs.Set("kept", 1);
            Configs.shutdown();
            // Cutting the closing tag makes the file unreadable, and init then starts empty
            // instead of failing.
            File.WriteAllText(CfgFile, File.ReadAllText(CfgFile).Replace("</config>", ""));
            Configs.init();
            Assert.False(Configs.IsItem("kept"));

            // The empty config is saved and read like any other.
            Configs.Set("kept", 2);
            Configs.shutdown();
            Configs.init();
            Assert.Equal(2, Configs.Get("kept", 0));
        }

        // An editor hidden at shutdown starts hidden; shown again later, it starts shown.
        [Fact]
        public void AnEditorHiddenAtShutdownStartsHidden()
        {
            Boot.Up();
            EditorView3D.Instance.Visible = false;
            // The editor manager shuts down first so that visibility is in the config before the
            // config is written.
            EditorManager.instance.shutdown();
            Configs.shutdown();
            // Shown again before init, so the assert below can only pass if visibility came from
            // the file.
            EditorView3D.Instance.Visible = true;

            Configs.init();
            EditorManager.instance.init();
            Assert.False(EditorView3D.Instance.Visible);
            // Only the hidden editor is affected; the groups editor starts shown.
            Assert.True(EditorGroups.instance.Visible);

            // Shown again, it starts shown at the next init.
            EditorView3D.Instance.Visible = true;
            EditorManager.instance.shutdown();
            Configs.shutdown();
            Configs.init();
            EditorManager.instance.init();
            Assert.True(EditorView3D.Instance.Visible);
        }
    }
}
