using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Nodes;
using DrabeRen.Framework.Projects;
using DrabeRen.Framework.ParameterSpace;

namespace DrabeRen.Framework.Elements
{
    using Console = System.Console;
    /// <summary>
    /// A singleton editor for imported assembly files. Deleting an assembly only queues its file;
    /// the file, its package, its material library and its parameter library are removed on the
    /// next world save, and only when no remaining assembly still uses that file.
    /// </summary>
    public class EditorAssembly : EditorBase
    {
        public static readonly EditorAssembly Instance = new EditorAssembly();
        private class FileDesc
        {
            public string asm_file;
            public string mat_lib;
            public string asm_parameter;
        }
        private List<FileDesc> files_to_delete = new List<FileDesc>();

        private EditorAssembly()
        {
            set_root_name("assemblies", "模型文件");
        }

        public ElementAssembly AddAssemblyNode(Node node, string assemblyName, string folder)
        {
            // Backslashes become forward slashes so later path comparisons and the "/worlds/"
            // split work on Windows paths.
            var asm = new ElementAssembly(node) { File = folder.Replace('\\', '/'), ParentID = RootID, Name = assemblyName };
            elements.Add(asm);
            asm.NeedSaveFiles = true;
            return asm;
        }

        /// <summary>
        /// After the world is added, root_node becomes the first parentless node of that world whose
        /// data begins with "isRoot". When no such node exists, root_node stays as the caller passed
        /// it in.
        /// </summary>
        public ElementAssembly LoadAssemblyWorld(string world, string assemblyName, string zipFile, ref Node root_node)
        {
            // The world's nodes are added after those already in the scene.
            int first = Editor.get().getNumNodes();
            //:: load the zipFile.
            if (World.get().addWorld(world) == 0)
            {
                Log.error("Failed to load {0}\n", world);
                return null;
            }

            //:: find the root of the assembly.
            var editor = Editor.get();

            for (int i = first; i < editor.getNumNodes(); i++)
            {
                var node = editor.getNode(i);
                var pnode = node.getParent();
                if (pnode != null) continue;

                var data = node.getData();
                if (string.IsNullOrEmpty(data)) continue;

                if (data.StartsWith("isRoot"))
                {
                    root_node = node;
                    break;
                }
            }

            var asm = new ElementAssembly(root_node) { File = zipFile.Replace('\\', '/'), ParentID = RootID, Name = assemblyName };
            elements.Add(asm);

            return asm;
        }

        public int GetAssemblyByFile(string file)
        {
            // Every element is cast directly and used without a null check, so this relies on the
            // list holding only ElementAssembly entries.
            foreach (Element element in elements)
            {
                var asm = element as ElementAssembly;
                if (asm.File == file)
                {
                    return asm.ID;
                }
            }
            return -1;
        }

        public ElementAssembly GetAssemblyByLinkNodeID(int id)
        {
            foreach (Element element in elements)
            {
                var asm = element as ElementAssembly;
                if (asm.RenderNode != null && asm.RenderNode.getID() == id)
                {
                    return asm;
                }
            }
            return null;
        }

        public Element GetAssemblyView(Element assembly)
        {
            if (assembly is ElementAssembly)
            {
                return Element.GetElement((assembly as ElementAssembly).AsmViewID);
            }
            return null;
        }

        public void AddAssemblyChild(int parent, Node node)
        {
            ElementAssembly elem = new ElementAssembly(node)
            {
                ParentID = parent,
                Name = node.getName()
            };

            elements.Add(elem);
        }

        #region Save & Load

        public class ElementAssembly : Element
        {
            [Browsable(false)]
            public string File { get; internal set; }

            public bool NeedSaveFiles { get; internal set; } = false;
            [Browsable(false)]
            public int AsmViewID { get; set; } = -1;

            public ElementAssembly()
            {
                ShowCheckBox = true;
            }

            public ElementAssembly(Node node)
            {
                RenderNode = node;
                ShowCheckBox = true;
            }


            [Browsable(false)]
            public string AsmLibrary { get; set; }
            [Browsable(false)]
            public string AsmParameters { get; set; }


            [ReadOnly(true)]
            public override string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }


            public override void saveWorld(Xml xml)
            {
                if (!string.IsNullOrEmpty(File))
                {
                    var dir = ProjectManager.Instance.Current.Directory;

                    DirHelper.CreateDirectory(dir + "worlds/");

                    string file;
                    // For project files, the part after "/worlds/" is kept so subfolders are
                    // preserved. Without exactly one "/worlds/" in the path, nothing is saved for
                    // this element, including its base data.
                    if (Path.GetExtension(File) == ".dgproj")
                    {
                        var path_arr = File.Split(new[] { "/worlds/" }, StringSplitOptions.None);
                        if (path_arr.Length != 2) return;
                        file = path_arr[1];
                    }
                    else
                        file = Path.GetFileName(File);

                    string w_file = "/worlds/" + file;
                    string abs_file = dir + "worlds/" + file;

                    // The file is copied into the project's worlds folder only while File still
                    // points outside it. After the first save File becomes "/worlds/x", so later
                    // saves write only the XML; a failed copy keeps File where it was.
                    if (File != abs_file && System.IO.File.Exists(File))
                    {
                        try
                        {
                            System.IO.File.Copy(File, abs_file, true);

                        }
                        catch (Exception e)
                        {
                            Log.error("ElementAssembly.saveWorld: can't copy {0}\n {1}\n", File, e.Message);
                            w_file = File;
                        }
                    }

                    xml.addChild("file", "").setData(w_file);
                    if (AsmViewID != -1)
                    {
                        xml.addChild("view", "").setIntArg("id", AsmViewID);
                    }
                    if (!string.IsNullOrEmpty(AsmLibrary))
                    {
                        xml.addChild("file_lib", "").setData(AsmLibrary);
                    }
                    if (!string.IsNullOrEmpty(AsmParameters))
                    {
                        xml.addChild("file_parameters", "").setData(AsmParameters);
                    }

                    // From here on, File is the relative path inside the project (unless the copy
                    // failed), which assembly_dispose and the delete check in saveWorld rely on.
                    File = w_file;
                }
                else
                {
                    Log.error("ElementAssembly.saveWorld: the file is null");
                }
                base.saveWorld(xml);
            }

            public override void loadWorld(Xml xml)
            {
                if (xml.isChild("file") == 1)
                    File = xml.getChild("file").getData();
                if (xml.isChild("view") == 1)
                    AsmViewID = xml.getChild("view").getIntArg("id");
                if (xml.isChild("file_lib") == 1)
                    AsmLibrary = xml.getChild("file_lib").getData();
                if (xml.isChild("file_parameters") == 1)
                    AsmParameters = xml.getChild("file_parameters").getData();

                base.loadWorld(xml);

                if (RenderNode == null)
                {
                    Console.WriteLine("EditorAssembly::loadWorld: Can't find the RenderNode of the ElementAssembly with name " + m_name);
                }
            }
            internal void assembly_dispose()
            {
                if (File == null)
                    return;

                // Only project-relative files that exist are queued; a path outside the project is
                // never deleted.
                if (DirHelper.IsRelativePath(File))
                {
                    string file = ProjectManager.Instance.Current.Directory + File;
                    if (System.IO.File.Exists(file))
                    {
                        Instance.files_to_delete.Add(new FileDesc() {
                            asm_file = file
                            , mat_lib = Path.GetFileName(AsmLibrary)
                            , asm_parameter = AsmParameters
                        });
                    }
                }
            }

        }

        public override void saveWorld(Xml xml)
        {
            foreach (Element element in elements)
            {
                ElementAssembly assembly = element as ElementAssembly;
                if (string.IsNullOrEmpty(assembly.File)) continue;

                Xml child = xml.addChild("assembly", "");
                assembly.saveWorld(child);
            }
            // Queued files are handled after the live assemblies are written. A file still
            // referenced by an element that was kept, or one added again, is skipped.
            if (files_to_delete.Count > 0)
            {
                foreach (FileDesc f in files_to_delete)
                {
                    try
                    {
                        bool in_use = false;
                        //こちらで確認して、使われていないのがデリートできるファイル
                        foreach (ElementAssembly elem in elements)
                        {
                            string rFullPath = ProjectManager.Instance.Current.Directory + elem.File;
                            if (rFullPath == f.asm_file)
                            {
                                in_use = true;
                            }
                        }
                        if(in_use) continue; // このファイルはコードを使っている
                        //配置されているコードだけ消す
                        {
                            FileSystem r_filesys = FileSystem.get();
                            for (int i = 0; i < r_filesys.getNumPackages(); ++i)
                            {
                                string package = r_filesys.getPackageName(i);

                                // Both sides are normalised to single forward slashes, so that the
                                // mounted package matching the file is unloaded before the file is
                                // deleted.
                                string package_path = package.Replace('\\', '/').Replace("//", "/");
                                string file_path = f.asm_file.Replace('\\', '/').Replace("//", "/");
                                if(package_path == file_path)
                                {
                                    r_filesys.removePackage(package);
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(f.mat_lib)) DrabeRen.Materials.@get().removeWorldLibrary(f.mat_lib);
                        if (!string.IsNullOrEmpty(f.asm_parameter)) ParametersManager.instance.removeLibrary(f.asm_parameter);

                        // Any failure here is logged and the loop goes on; the queue is cleared
                        // either way, so a failed delete is not retried.
                        System.IO.File.Delete(f.asm_file);
                    }
                    catch (System.Exception e)
                    {
                        Log.error(
                            "EditorAssembly.saveWorld cannot delete file {0}\n {1}\n"
                            , f.asm_file, e.Message);
                    }
                }
                files_to_delete.Clear();
            }
        }

        public override void loadWorld(Xml xml)
        {
            for (int i = 0; i < xml.getNumChildren(); i++)
            {
                Xml child = xml.getChild(i);
                if (child.getName() == "assembly")
                {
                    // The element is parented to the root only after its own data has loaded; the
                    // editor node gets a link back to it only when a render node was found.
                    ElementAssembly element = new ElementAssembly();
                    element.loadWorld(child);
                    if (element.hasRender())
                    {
                        ENode.Create(element.RenderNode).LinkElements.Add(element);
                    }
                    element.ParentID = RootID;
                    elements.Add(element);
                }
            }
        }

        #endregion

        public override int DeleteElement(Element element, bool refresh = true, Action<Node[]> delete_func = null)
        {
            List<Node> removed = new List<Node>();
            // Related elements are removed and the file is queued before the base class drops the
            // element from the list. delete_func receives the render nodes that were collected.
            delete_element(removed, element, refresh);
            if (delete_func != null)
                delete_func(removed.ToArray());

            EditorManager.instance.ElementChanged();
            return base.DeleteElement(element, refresh, delete_func);
        }

        public override int DeleteElements(IEnumerable<Element> elements, bool refresh = true, Action<Node[]> delete_func = null)
        {
            List<Node> removed = new List<Node>();
            foreach (var element in elements)
            {
                delete_element(removed, element, refresh);

            }
            if (delete_func != null)
                delete_func(removed.ToArray());

            EditorManager.instance.ElementChanged();
            return base.DeleteElements(elements, refresh, delete_func);
        }

        private void delete_element(List<Node> removed, Element element, bool refresh)
        {
            var asm = element as ElementAssembly;
            if (asm == null) return;
            var node = asm.RenderNode;
            if (node != null)
            {
                EditorManager.instance.deleteAllRelatedElement(new List<Element>() { element }, this);
                removed.Add(node);
            }
            asm.assembly_dispose();
        }
    }
}
