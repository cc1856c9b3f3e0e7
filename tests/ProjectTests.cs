/*
 * Tests drive the shared ProjectManager singleton end to end: each test calls Boot.Up, lays out
 * project folders on disk by hand, then lists, creates, opens, saves, deletes, exports or imports
 * through PM and checks both the files written and the in-memory state. Because storage path,
 * project list and current project are process-wide, every test undoes its changes in a finally
 * block, either by closing the current project with CloseAll or by pointing storage back at
 * Boot.Storage. Open asserts Boot.Open succeeded; Settle waits for the async loader before
 * checking load results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    /// <summary>
    /// All facts share one ProjectManager instance, so each must leave no project open and storage
    /// set to Boot.Storage for the next.
    /// </summary>
    public class ProjectTests
    {
        /// <summary>
        /// Read on every use, so all helpers and tests act on the same instance.
        /// </summary>
        static ProjectManager PM => ProjectManager.Instance;

        // A project folder made by hand: <storage>/<id>/<name>.world holding the given nodes.
        static string MakeProject(string id, string name, string nodes = "", string storage = null)
        {
            // The storage root is concatenated, not combined, so it must end with '/'; null uses
            // Boot.Storage. For example, MakeProject("t2-keep", "Keep") writes Boot.Storage +
            // "t2-keep/Keep.world".
            string dir = (storage ?? Boot.Storage) + id + "/";
            Directory.CreateDirectory(dir);
            // Nodes go in as raw XML inside the world element; the default empty string gives an
            // empty world with only the version attribute.
            File.WriteAllText(dir + name + ".world", "<world version=\"1\">" + nodes + "</world>");
            return dir;
        }

        // Opens a project the way the UI does and runs frames until its loader thread is done.
        static void Open(string id)
        {
            Assert.True(Boot.Open(id));
        }

        static void Settle()
        {
            // Polls up to 10000 times with a 1 ms sleep, so the wait is bounded (about ten seconds
            // or more) and ends without failing; the asserts that follow report a load that never
            // finished.
            for (int i = 0; i < 10000 && !PM.IsProjectAsyncLoaded; i++) System.Threading.Thread.Sleep(1);
            Boot.Frames(2);
        }

        static void CloseAll()
        {
            // Used in finally blocks so a failing assert still leaves no project current.
            PM.Close();
            Boot.Frames(2);
        }

        // Storage folders holding a .world are listed, reserved names and bare folders are not;
        // the path goes to path.config and the next start (a fresh domain) lists from it.
        [Fact]
        public void StorageListsProjectFoldersAndIsRestoredAtTheNextStart()
        {
            Boot.Up();
            string store = Boot.Root + "t2-store/";
            MakeProject("t2-listed", "Plant", "", store);
            MakeProject("samples", "Sample", "", store);
            Directory.CreateDirectory(store + "t2-bare");
            File.WriteAllText(store + "t2-file.world", "<world/>");
            try
            {
                PM.SetStoragePath(store.TrimEnd('/'), true);
                Assert.Equal(store, ProjectManager.Storage);
                Assert.Equal(new[] { "t2-listed" }, PM.Projects.Select(p => p.UniqueId).ToArray());
                Assert.Equal("Plant", PM.FindProject("t2-listed").Name);
                // The stored path keeps the trailing '/' that Storage reports.
                Assert.Equal(store, File.ReadAllText(DirHelper.GetAppDataDir() + "path.config"));

                // Added after the listing, so it only shows up once Refresh rescans the folder.
                MakeProject("t2-later", "Later", "", store);
                PM.Refresh();
                Assert.NotNull(PM.FindProject("t2-later"));

                // A new domain with the same setup has fresh statics, so ProjectManager there
                // starts again and must find the storage path from path.config alone.
                AppDomain next = AppDomain.CreateDomain("next start", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // The lambda captures nothing so it can run in the other domain; it hands back
                    // "storage|ids" through that domain's data, with ids sorted to make the
                    // expected string stable.
                    next.DoCallBack(() => AppDomain.CurrentDomain.SetData("ids",
                        ProjectManager.Storage + "|" + string.Join(",", ProjectManager.Instance.Projects.Select(p => p.UniqueId).OrderBy(s => s))));
                    Assert.Equal(store + "|t2-later,t2-listed", next.GetData("ids"));
                }
                finally { AppDomain.Unload(next); }
            }
            finally { PM.SetStoragePath(Boot.Storage, true); }
        }

        // A relative path not found from the working folder is taken from the assembly folder.
        [Fact]
        public void RelativeStorageIsResolvedAgainstTheAssemblyFolder()
        {
            Boot.Up();
            string bin = Path.GetDirectoryName(typeof(ProjectManager).Assembly.Location).Replace('\\', '/') + "/";
            // A fresh GUID name cannot exist under Boot.Root, so the lookup from the working
            // folder fails and the assembly folder must be used.
            string rel = "t2-rel-" + Guid.NewGuid().ToString("N");
            MakeProject("t2-relative", "Rel", "", bin + rel + "/");
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = Boot.Root;
                PM.SetStoragePath(rel, false);
                Assert.Equal(bin + rel + "/", ProjectManager.Storage);
                Assert.NotNull(PM.FindProject("t2-relative"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                PM.SetStoragePath(Boot.Storage, false);
                // Removes the folder made next to the assembly, which no other cleanup touches.
                Directory.Delete(bin + rel, true);
            }
        }

        // A new project is made from the template world in <storage>/<id>/, becomes current and
        // is listed; an id already listed is refused.
        [Fact]
        public void CreateProjectMakesTheFolderFromTheTemplate()
        {
            Boot.Up();
            try
            {
                // Arguments are name then id; the folder is named by the id and the files by the
                // name.
                Assert.True(PM.CreateProject("Bridge", "t2-create"));
                Boot.Frames(2);
                string dir = Boot.Storage + "t2-create/";
                Assert.True(File.Exists(dir + "Bridge.world"));
                Assert.True(File.Exists(dir + "Bridge.proj"));
                Assert.True(File.Exists(dir + "thumbnail.jpg"));
                // Same instance, not just equal: Current is the entry held in the project list.
                Assert.Same(PM.FindProject("t2-create"), PM.Current);
                Assert.Equal("Bridge", World.get().getName());
                Assert.False(PM.CreateProject("Other", "t2-create"));
                Assert.False(File.Exists(dir + "Other.world"));
            }
            finally { CloseAll(); }
        }

        // What a project saved (views, node parameters, module data) comes back when it is
        // opened, with the load events in order; the .proj is read on the loader thread.
        [Fact]
        public void OpenProjectBringsBackWhatWasSaved()
        {
            Boot.Up();
            MakeProject("t2-open", "Tower", "<node type=\"0\" id=\"72001\" name=\"post\"/>");
            var events = new List<string>();
            // Handlers are kept in variables so the finally block can unsubscribe them from the
            // shared PM.
            ProjectManager.ProjectEvent begin = p => events.Add("begin " + p.UniqueId), end = p => events.Add("end " + p.UniqueId);
            ProjectManager.ProjectLoadEvent load = (p, x) => events.Add("load " + p.UniqueId + " " + (x != null));
            try
            {
                Open("t2-open");
                EditorView3D.Instance.addView(View3D.ViewType.Perspective, "", "t2 view");
                ParametersManager.instance.createParameters(Node.getNode(72001)).createParameter("Height", 12.5);
                PM.Save();
                PM.Close();
                Boot.Frames(2);
                TestModel.Calls.Clear();

                PM.ProjectLoadBegin += begin; PM.ProjectLoad += load; PM.ProjectLoadEnd += end;
                PM.OpenProject("t2-open");
                // Begin and load have already fired when OpenProject returns, with a non-null
                // second argument; end waits for the loader.
                Assert.Equal(new[] { "begin t2-open", "load t2-open True" }, events);
                Settle();
                Assert.Equal(new[] { "begin t2-open", "load t2-open True", "end t2-open" }, events);
                Assert.Equal("t2-open", PM.Current.UniqueId);
                Assert.Contains(EditorView3D.Instance.GetAll(), e => e.Name == "t2 view");
                var height = ParametersManager.instance.getParameters(Node.getNode(72001)).findParameterByCaption("Height", false);
                Assert.Equal(12.5, Convert.ToDouble(height.Value));
                // The module gets back the exact TestModel.Saved value it wrote at save time.
                Assert.Contains("model.loadProject " + TestModel.Saved, TestModel.Calls);

                events.Clear();
                // An unknown id raises no event and leaves the open project current.
                PM.OpenProject("t2-no-such-id");
                Assert.Empty(events);
                Assert.Equal("t2-open", PM.Current.UniqueId);
            }
            finally
            {
                PM.ProjectLoadBegin -= begin; PM.ProjectLoad -= load; PM.ProjectLoadEnd -= end;
                CloseAll();
            }
        }

        // Saving writes the world under the project name, keeps the old .proj as .proj_, lets
        // editors, modules and ProjectSave subscribers write their parts, writes the thumbnail and
        // moves outside materials, textures, meshes and node references (with the meshes inside
        // them) and unsaved meshes into the project, where a reopen finds them.
        [Fact]
        public void SaveWritesTheProjectAndMovesResourcesIn()
        {
            Boot.Up();
            string ext = Boot.Root + "t2-outside/";
            Directory.CreateDirectory(ext);
            File.WriteAllText(ext + "wall.png", "picture");
            File.WriteAllText(ext + "rock.mesh", "<mesh><surface name=\"s\"><vertices>1 2 3</vertices></surface></mesh>");
            // The nested node 72104 points at the same outside mesh, so saving the reference must
            // also bring that mesh in.
            File.WriteAllText(ext + "part.node", "<node name=\"inner\"><node><node type=\"10\" id=\"72104\" mesh=\"" + ext + "rock.mesh\"/></node></node>");
            File.WriteAllText(ext + "outside.mat", "<materials version=\"1\"><material name=\"t2_wall\">" +
                "<texture name=\"diffuse\" type=\"image\">" + ext + "wall.png</texture></material></materials>");
            // Box 72101 has no mesh file, so save must write one; rock 72102 and part 72103 point
            // outside the project.
            string dir = MakeProject("t2-save", "Depot", "<material_library>" + ext + "outside.mat</material_library>" +
                "<node type=\"10\" id=\"72101\" name=\"box\"><surface name=\"s\" material=\"t2_wall\" property=\"\"/></node>" +
                "<node type=\"10\" id=\"72102\" name=\"rock\" mesh=\"" + ext + "rock.mesh\"/><node type=\"4\" id=\"72103\" name=\"part\" reference=\"" + ext + "part.node\"/>");
            File.WriteAllText(dir + "Depot.proj", "<Project version=\"old\"/>");
            ProjectManager.ProjectSaveEvent part = (p, x) => x.addChild("t2_part", "").setData(p.UniqueId);
            try
            {
                Open("t2-save");
                PM.ProjectSave += part;
                PM.Save();
                Assert.Equal("<Project version=\"old\"/>", File.ReadAllText(dir + "Depot.proj_"));
                string proj = File.ReadAllText(dir + "Depot.proj");
                Assert.Contains("<t2_part>t2-save</t2_part>", proj);
                Assert.Contains(">" + TestModel.Saved + "<", proj);
                Assert.Contains("<editor name=\"views\"", proj);
                Assert.True(File.Exists(dir + "thumbnail.jpg"));
                string world = File.ReadAllText(dir + "Depot.world");
                Assert.Contains("<material_library>materials/outside.mat</material_library>", world);
                // Generated meshes are named from node name and id, e.g. box and 72101 give
                // meshes/box_[72101].mesh.
                Assert.Contains("mesh=\"meshes/box_[72101].mesh\"", world);
                Assert.True(File.Exists(dir + "meshes/box_[72101].mesh"));
                Assert.Equal("picture", File.ReadAllText(dir + "textures/wall.png"));
                string mat = File.ReadAllText(dir + "materials/outside.mat");
                Assert.Contains("t2_wall", mat);
                Assert.Contains(">textures/wall.png<", mat);

                Assert.Contains("mesh=\"meshes/rock_[72102].mesh\"", world);
                Assert.Contains("reference=\"nodes/part.node\"", world);
                PM.Close();
                // Moving the outside folder away means the reopen can only succeed from the copies
                // inside the project.
                Directory.Move(ext, Boot.Root + "t2-moved");
                Open("t2-save");
                Assert.Equal(new vec3(1, 2, 3), ObjectMeshStatic.cast(Node.getNode(72102)).getVertex(0, 0, 0));
                Node inner = NodeReference.cast(Node.getNode(72103)).getNodeReference();
                Assert.Equal("inner", inner.getName());
                // The node 72104 from part.node, two levels under the reference root.
                Assert.Equal(new vec3(1, 2, 3), ObjectMeshStatic.cast(inner.getChild(0).getChild(0)).getVertex(0, 0, 0));
            }
            finally
            {
                PM.ProjectSave -= part;
                CloseAll();
            }
        }

        // The open project can't be deleted; another one is removed from disk and the list;
        // closing quits the world and leaves no current project.
        [Fact]
        public void DeleteRefusesTheOpenProjectAndCloseLeavesNone()
        {
            Boot.Up();
            string keep = MakeProject("t2-keep", "Keep"), gone = MakeProject("t2-gone", "Gone");
            try
            {
                Open("t2-keep");
                // Refused for the open project: returns false and the world file stays.
                Assert.False(PM.DeleteProject(PM.FindProject("t2-keep")));
                Assert.True(File.Exists(keep + "Keep.world"));
                Assert.True(PM.DeleteProject(PM.FindProject("t2-gone")));
                Assert.False(Directory.Exists(gone));
                Assert.Null(PM.FindProject("t2-gone"));

                // A world typed in the console replaces the project's: none is current after it.
                DrabeRen.Console.get().run("world_load Keep");
                DrabeRen.Console.get().flush();
                Assert.Null(PM.Current);
                // Reopened so the Close below acts on an open project.
                Open("t2-keep");

                PM.Close();
                Boot.Frames(2);
                Assert.Null(PM.Current);
                // With no project, CurrentID is an empty string rather than null.
                Assert.Equal("", PM.CurrentID);
                Assert.Equal(0, World.get().isLoaded());
            }
            finally { CloseAll(); }
        }

        // Export zips the project folder with progress; a .pak imports under its file name,
        // an existing id asks override (replaced only on yes), other files are refused.
        [Fact]
        public void ExportedPackageImportsAsAProject()
        {
            Boot.Up();
            string dir = MakeProject("t2-pack", "Crane");
            Directory.CreateDirectory(dir + "worlds");
            File.WriteAllText(dir + "worlds/part.txt", "part");
            var progress = new List<string>();
            string pak = Boot.Root + "t2-crane.pak";
            PM.Refresh();
            // The callback gets the entry name, entries done and total; progress is sorted so the
            // call order is not asserted.
            PM.Export(PM.FindProject("t2-pack"), pak, (name, done, total) => progress.Add(name + " " + done + "/" + total));
            Assert.Equal(new[] { "Crane.world 1/2", "worlds/part.txt 2/2" }, progress.OrderBy(s => s).ToArray());
            using (var zip = ZipFile.OpenRead(pak))
                Assert.Equal(new[] { "Crane.world", "worlds/part.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(s => s).ToArray());

            // The id comes from the .pak file name (t2-crane), not from the exported project
            // (t2-pack); the name comes from the world file.
            Assert.True(PM.Import(pak, null));
            string into = Boot.Storage + "t2-crane/";
            Assert.Equal("part", File.ReadAllText(into + "worlds/part.txt"));
            Assert.Equal("Crane", PM.FindProject("t2-crane").Name);

            // A file absent from the package shows whether a later import replaced the folder.
            File.WriteAllText(into + "local.txt", "mine");
            int asked = 0;
            // With a null callback an existing id is refused outright; with a callback returning
            // false it is refused too and local.txt stays.
            Assert.False(PM.Import(pak, null));
            Assert.False(PM.Import(pak, () => { asked++; return false; }));
            Assert.True(File.Exists(into + "local.txt"));
            Assert.True(PM.Import(pak, () => { asked++; return true; }));
            // Only the two callback imports asked; the null-callback import did not.
            Assert.Equal(2, asked);
            // Yes replaces the whole folder, so files not in the package are gone.
            Assert.False(File.Exists(into + "local.txt"));
            Assert.Single(PM.Projects, p => p.UniqueId == "t2-crane");

            File.Copy(pak, Boot.Root + "t2-other.zip");
            // Same content with a .zip extension is refused, as is a path that does not exist.
            Assert.False(PM.Import(Boot.Root + "t2-other.zip", null));
            Assert.False(PM.Import(Boot.Root + "t2-missing.pak", null));
            Assert.Null(PM.FindProject("t2-other"));
        }
    }
}
