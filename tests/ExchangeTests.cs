using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DrabeRen.Framework.DataExchange;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class ExchangeTests
    {
        const string Params = "<parameters version=\"1.2\"><parameter_sets><parameter_set name=\"ab\"><child_parameters>" +
            "<parameter name=\"Weight\"/></child_parameters></parameter_set></parameter_sets></parameters>";
        const string World = "<world><node name=\"pump\"><data>isRoot</data>" +
            "<node type=\"10\" name=\"body\"><data>x##Hash:ab</data></node><node type=\"10\" name=\"lid\"><data>Hash:ab</data></node>" +
            "<node type=\"10\" name=\"bolt\"><data>Hash:zz</data></node></node></world>";

        // Runs the body in a new project, then closes and deletes it.
        internal static void InProject(string id, Action<string> body)
        {
            Boot.Up();
            Assert.True(ProjectManager.Instance.CreateProject("p", id));
            try { body(ProjectManager.Instance.Current.Directory); }
            finally
            {
                HandMadeProject.Done(id);
            }
        }

        internal static void Zip(string file, params string[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
        }

        // The library thread attaches the sets: waits for them on lid (the last one), then checks
        // body, lid and bolt.
        static void CheckSets(Node root)
        {
            Func<int, int> sets = i => ParametersManager.instance.getParameters(root.getChild(i))?.getNumLibrarySets() ?? 0;
            for (int i = 0; i < 200 && sets(1) == 0; i++) System.Threading.Thread.Sleep(25);
            Assert.Equal("1 1 0", sets(0) + " " + sets(1) + " " + sets(2));
            Assert.Equal("", root.getChild(0).getData());
        }

        // A .vs3d package is imported as an assembly; its nodes get the library's sets named by
        // their "Hash:" data, also when it is imported again and its library is already loaded.
        [Fact]
        public void ImportingAVs3dPackageAddsItsWorldAsAnAssemblyWithItsParameterSets()
        {
            InProject("t6-vs3d", dir =>
            {
                string file = Boot.Root + "pump.vs3d";
                Zip(file, "vs3d.dgproj", "<dgproj><parameters>pump.params</parameters></dgproj>", "pump.params", Params, "main.world", World);
                var events = new List<string>();
                Action<Node, bool, bool, string> seen = (n, add, focus, ext) => events.Add(n.getName() + add + focus + ext);
                System.Threading.Thread loader = null;
                Action<ParametersManager.Library> loaded = l => loader = System.Threading.Thread.CurrentThread;
                Importers.Instance.ImportEvent += seen;
                ParametersManager.instance.LoadCompleted += loaded;
                Node root = Importers.Instance.import(file, null);
                Importers.Instance.ImportEvent -= seen;

                Assert.Equal(new[] { "pumpFalseTrue.vs3d" }, events);
                Assert.NotEqual(-1, EditorAssembly.Instance.GetAssemblyByFile(file));
                CheckSets(root);
                ParametersManager.instance.LoadCompleted -= loaded;
                Assert.True(loader.Join(5000));
                CheckSets(Importers.Instance.loadVs3d(file));
            });
        }

        // A .dgproj file names its world and parameter library.
        [Fact]
        public void ADgprojFileAddsItsWorldAsAnAssemblyWithItsParameterSets()
        {
            InProject("t6-dgproj", dir =>
            {
                Directory.CreateDirectory(dir + "worlds/pump");
                File.WriteAllText(dir + "worlds/pump/main.world", World);
                File.WriteAllText(dir + "worlds/pump/pump.params", Params);
                string file = dir + "worlds/pump/pump.dgproj";
                File.WriteAllText(file, "<dgproj><parameters>worlds/pump/pump.params</parameters><world>worlds/pump/main.world</world></dgproj>");
                Node root = Importers.Instance.loadDgproj(file);
                Assert.Equal("pump", root.getName());
                Assert.NotEqual(-1, EditorAssembly.Instance.GetAssemblyByFile(file));
                CheckSets(root);
            });
        }

        // A package without vs3d.dgproj still adds its world; each loader reads only its own
        // extension; a .dgproj whose world is missing gives no node, and one without a world lets
        // its library's thread end.
        [Fact]
        public void APackageWithoutItsDgprojAndLoadersOfOtherExtensions()
        {
            InProject("t6-vs3d-bad", dir =>
            {
                string noProj = dir + "noproj.VS3D";
                Zip(noProj, "main.world", "<world><node name=\"valve\"><data>isRoot</data></node></world>");
                Assert.Null(Importers.Instance.loadDgproj(noProj));
                Assert.Null(Importers.Instance.loadVs3d(dir + "pump.dgproj"));
                Assert.Equal("valve", Importers.Instance.import(noProj, null).getName());

                File.WriteAllText(dir + "gone.dgproj", "<dgproj><world>" + dir + "gone.world</world></dgproj>");
                Assert.Null(Importers.Instance.loadDgproj(dir + "gone.dgproj"));
                File.WriteAllText(dir + "lib.params", Params);
                File.WriteAllText(dir + "noworld.dgproj", "<dgproj><parameters>" + dir + "lib.params</parameters></dgproj>");
                System.Threading.Thread loader = null;
                var loaded = new System.Threading.ManualResetEventSlim();
                Action<ParametersManager.Library> done = l => { loader = System.Threading.Thread.CurrentThread; loaded.Set(); };
                ParametersManager.instance.LoadCompleted += done;
                Assert.Null(Importers.Instance.loadDgproj(dir + "noworld.dgproj"));
                Assert.True(loaded.Wait(10000));
                ParametersManager.instance.LoadCompleted -= done;
                Assert.True(loader.Join(5000));
            });
        }

        // .mesh/.node files (any case) go through the caller's function and then into the
        // editor; an unknown extension returns null without calling it, and so does a .mesh without
        // a function. The dialog filter lists every format in "all files" (excluded ones left out)
        // and each on its own.
        [Fact]
        public void MeshFilesGoThroughTheCallersFunctionUnknownOnesDoNothing()
        {
            InProject("t6-mesh", dir =>
            {
                File.WriteAllText(dir + "part.mesh", "<mesh><surface name=\"s\"><vertices>0 0 0 1 2 3</vertices></surface></mesh>");
                var events = new List<string>();
                Action<Node> before = n => events.Add("before" + Editor.get().getNumNodes());
                Action<Node, bool, bool, string> seen = (n, add, focus, ext) => events.Add(add + "" + focus + ext + Editor.get().getNumNodes());
                Importers.Instance.ImportAddEditorBeforeEvent += before;
                Importers.Instance.ImportEvent += seen;
                int count = Editor.get().getNumNodes();
                Func<Node> load = () => { events.Add("load"); return new ObjectMeshStatic(dir + "part.mesh"); };
                Node node = Importers.Instance.import(dir + "Part.MESH", null, load);
                Assert.Null(Importers.Instance.import(dir + "part.obj", null, load));
                Assert.Null(Importers.Instance.import(dir + "part.mesh", null));
                Importers.Instance.ImportAddEditorBeforeEvent -= before;
                Importers.Instance.ImportEvent -= seen;
                Assert.Same(node, Editor.get().getNode(count));
                Assert.Equal(new[] { "load", "before" + count, "TrueTrue.mesh" + (count + 1) }, events);

                Importers.Instance.AddFormatSupport(".T6A", (string f, string c, ref bool a, ref bool fo, Func<Node> d, Func<object> fn) => null);
                Importers.Instance.AddExcludeFormat(".t6a");
                Assert.StartsWith("所有文件|*.mesh;*.node;*.vs3d;|mesh文件|*.mesh|node文件|*.node|vs3d文件|*.vs3d|t6a文件|*.t6a", Importers.Instance.getSupportFormatsString());
            });
        }

        // Export hands the file and callback to the handler registered for its extension (in
        // lower case; added again, the last handler wins) and lists the format beside .step; an
        // unknown extension does nothing.
        [Fact]
        public void ExportGoesToTheHandlerOfTheExtension()
        {
            Boot.Up();
            var calls = new List<string>();
            Exporters.Instance.AddFormatSupport(".t6e", (f, c) => calls.Add("old"));
            Exporters.Instance.AddFormatSupport(".T6E", (f, c) => calls.Add(f + "|" + c));
            Exporters.Instance.export("out/scene.T6e", "progress");
            Exporters.Instance.export("out/scene.t6x", "progress");
            Assert.Equal(new[] { "out/scene.T6e|progress" }, calls);
            Assert.Contains(".t6e", Exporters.Instance.getSupportFormats());
            Assert.StartsWith("模型文件|*.step;", Exporters.Instance.getSupportFormatsString());
            Assert.Contains("*.t6e;", Exporters.Instance.getSupportFormatsString());
        }
    }
}
