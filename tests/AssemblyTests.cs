/*
 * Checks the editor's assembly handling end to end. Each test writes world files, and sometimes a
 * zipped package or a project file, into its own folder under Boot.Root, then runs inside a
 * project started by NewProject.Run and loads those files through EditorAssembly.Instance.
 * ProjectManager saves and reopens then show on disk, through the file system, materials and
 * parameters managers, which files are copied into the project's worlds folder under Boot.Storage
 * and which are removed. Lookups by link node ID, by file and through GetAll tie each assembly
 * element back to its scene node.
 */
using System.IO;
using System.Linq;
using System.IO.Compression;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class AssemblyTests
    {
        static EditorAssembly Asms => EditorAssembly.Instance;

        // An assembly world joins the scene and is listed; the save copies its file into
        // worlds/; after a delete the next save removes its file, package and libraries.
        [Fact]
        public void AnAssemblyIsListedCopiedIntoTheProjectAndRemovedAtTheSaveAfterItsDelete()
        {
            // This folder is under Boot.Root but not under Boot.Storage, so these files start
            // outside any project and the save has to copy them in.
            string dir = Boot.Root + "t3asm/";
            Directory.CreateDirectory(dir);
            // The world's root node is flagged isRoot and holds a box named part. The material
            // library named here is the one the reopen later expects to find loaded.
            File.WriteAllText(dir + "main.world", "<world version=\"1\"><material_library>asm.mat</material_library>" +
                "<node type=\"0\" name=\"asm\"><data>isRoot</data>" + NewProject.Box("part", 4) + "</node></world>");
            File.WriteAllText(dir + "asm.mat", "<materials version=\"1\"/>");
            // The package holds only the world. The package, not the loose world, is the
            // assembly's file, so it is what gets copied and registered.
            using (var zip = ZipFile.Open(dir + "asm.vs3d", ZipArchiveMode.Create)) zip.CreateEntryFromFile(dir + "main.world", "main.world");
            NewProject.Run("t3-asm", NewProject.Box("floor", 0), () =>
            {
                Node root = null;
                // The root comes back through ref. Its name comes from the world's node, not from
                // the name argument, as the third test shows with a2 and r2.
                var asm = Asms.LoadAssemblyWorld(dir + "main.world", "asm", dir + "asm.vs3d", ref root);
                Assert.Equal("asm", root.getName());
                // The world's nodes are placed under the assembly root.
                Assert.Equal(root.getID(), NewProject.N("part").getParent().getID());
                Assert.Same(asm, Asms.GetAssemblyByLinkNodeID(root.getID()));
                // A lookup by file gives the element ID, while a lookup by link node gives the
                // element itself.
                Assert.Equal(asm.ID, Asms.GetAssemblyByFile(dir + "asm.vs3d"));
                asm.AsmLibrary = "asm.mat";
                // These names give the delete at the next save a material library and a parameters
                // library to drop.
                asm.AsmParameters = "asm_params";

                ProjectManager.Instance.Save();
                string copy = Boot.Storage + "t3-asm/worlds/asm.vs3d";
                Assert.True(File.Exists(copy));
                // After the save the assembly's file is project-relative, not the source path.
                Assert.Equal("/worlds/asm.vs3d", asm.File);

                NewProject.Reopen("t3-asm");
                // Reopening builds new elements, so the assembly is found again by its
                // project-relative file.
                asm = (EditorAssembly.ElementAssembly)Element.GetElement(Asms.GetAssemblyByFile("/worlds/asm.vs3d"));
                Assert.Equal("asm", asm.RenderNode.getName());
                Assert.NotEqual(-1, FileSystem.get().findPackage(copy));
                Assert.NotEqual(-1, Materials.get().findLibrary("asm.mat"));
                ParametersManager.instance.createLibrary("asm_params");

                // Deleting only marks the assembly; its file stays on disk until the next save.
                Assert.Equal(1, EditorManager.instance.deleteElement(asm));
                Assert.True(File.Exists(copy));
                ProjectManager.Instance.Save();
                Assert.False(File.Exists(copy));
                Assert.Equal(-1, FileSystem.get().findPackage(copy));
                Assert.Equal(-1, Materials.get().findLibrary("asm.mat"));
                Assert.False(ParametersManager.instance.isLibrary("asm_params"));
                // The save dropped the file, the package, both libraries and the assembly itself.
                Assert.Equal(-1, Asms.GetAssemblyByFile("/worlds/asm.vs3d"));
            });
        }

        // A file another assembly still uses stays at the save, a file outside the project is
        // never deleted, and a world that can't be read adds nothing.
        [Fact]
        public void OnlyProjectFilesNoAssemblyUsesAreDeleted()
        {
            string dir = Boot.Root + "t3asm2/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "main.world", "<world version=\"1\"><node type=\"0\" name=\"r\"><data>isRoot</data></node></world>");
            NewProject.Run("t3-asmkeep", NewProject.Box("floor", 0), () =>
            {
                Node root = null;
                // Here the file argument is the world itself, with no package.
                var first = Asms.LoadAssemblyWorld(dir + "main.world", "a1", dir + "main.world", ref root);
                var second = Asms.AddAssemblyNode(root, "a2", dir.Replace('/', '\\') + "main.world");
                // The second path uses backslashes yet yields the same File, so separators do not
                // make two files.
                Assert.Equal(first.File, second.File);
                ProjectManager.Instance.Save();
                string copy = Boot.Storage + "t3-asmkeep/worlds/main.world";
                EditorManager.instance.deleteElement(first);
                ProjectManager.Instance.Save();
                // The copy survives because the second assembly still uses it.
                Assert.True(File.Exists(copy));

                // The third assembly is loaded after the last save and deleted before the next
                // one, so its File still points at the outside folder, which must survive.
                var outside = Asms.LoadAssemblyWorld(dir + "main.world", "a3", dir + "main.world", ref root);
                EditorManager.instance.deleteElement(outside);
                ProjectManager.Instance.Save();
                Assert.True(File.Exists(dir + "main.world"));
                // A world that does not exist gives null and registers nothing.
                Assert.Null(Asms.LoadAssemblyWorld(dir + "none.world", "a4", dir + "none.world", ref root));
                // The first and third assemblies were deleted and the fourth was never added, so
                // only a2 remains.
                Assert.Equal(new[] { "a2" }, Asms.GetAll().Select(e => e.Name));
            });
        }

        // Each assembly world binds to its own root; an assembly whose node is gone (saved in long
        // form, editable) loads editable and a lookup by node passes over it; a file that can't be
        // copied into the project is kept where it is.
        [Fact]
        public void EachAssemblyKeepsItsOwnNodeAndFile()
        {
            string dir = Boot.Root + "t3asm3/";
            Directory.CreateDirectory(dir + "worlds/sub");
            foreach (string r in new[] { "r1", "r2" })
                File.WriteAllText(dir + r + ".world", "<world version=\"1\"><node type=\"0\" name=\"" + r + "\"><data>isRoot</data></node></world>");
            File.WriteAllText(dir + "worlds/sub/x.dgproj", "<dgproj/>");
            // The stored project lists one editable assembly whose node 93299 is absent from the
            // scene.
            const string proj = "<Project version=\"1.0\"><elements><editor name=\"assemblies\"><root id=\"93200\"/><editor>" +
                "<assembly name=\"gone\" node_id=\"93299\" read_only=\"0\"><file>/worlds/gone.world</file></assembly></editor></editor></elements></Project>";
            NewProject.Run("t3-asmown", NewProject.Box("floor", 0), () =>
            {
                // At start only the stored assembly exists, and read_only="0" makes it editable.
                Assert.False(Asms.GetAll().Single().ReadOnly);
                Node r1 = null, r2 = null;
                Asms.LoadAssemblyWorld(dir + "r1.world", "a1", dir + "r1.world", ref r1);
                var a2 = Asms.LoadAssemblyWorld(dir + "r2.world", "a2", dir + "r2.world", ref r2);
                Assert.Equal("r2", r2.getName());
                // The lookup by r2's ID finds a2, passing over the stored assembly whose node is
                // gone.
                Assert.Same(a2, Asms.GetAssemblyByLinkNodeID(r2.getID()));

                var dg = Asms.AddAssemblyNode(r1, "dg", dir + "worlds/sub/x.dgproj");
                ProjectManager.Instance.Save();
                // After the save the project file still points at its original location rather
                // than a copy under worlds.
                Assert.Equal(dir + "worlds/sub/x.dgproj", dg.File);
            }, proj);
        }
    }
}
