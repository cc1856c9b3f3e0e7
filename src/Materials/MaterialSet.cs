/*
 * Static helpers that copy template materials into a per-project material library and apply,
 * replace, merge or prune materials on scene nodes. ApplyTemplateMaterial loads a template, clones
 * its materials under a hash-suffixed name into a new project library, and raises
 * ApplyTemplateMaterialEvent with that hash. ApplyNodesMaterial uses the hash to rebuild the clone
 * names before assigning them. LoopNodeAction is a shared walker whose behaviour depends on the
 * runtime types of its two arguments; Clear, MergeMaterials and UpdateNodesMaterial drive it over
 * every editor node. AssignNode picks which surfaces to change from the static Type setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Projects;
using DrabeRen.Framework.Elements;

namespace DrabeRen.Framework.Materials
{
    using File = System.IO.File;
    public class MaterialSet
    {
        // 基础材质名称
        public static string DrabeRenBase = "draberen_base";
        /// <summary>
        /// The state name passed to AssignNode when template clones are applied to nodes.
        /// </summary>
        private const string TEMPLATE_STATE = "template_state";

        /// <summary>
        /// Selects how AssignNode interprets its surfaces argument: listed indices, or surfaces
        /// carrying listed material names.
        /// </summary>
        public enum AsignType { NODE, SURFACE_INDEX, SURFACE_MATERIAL}

        /// <summary>
        /// Raised at the end of ApplyTemplateMaterial with the suffix used in clone names, or with
        /// -1 when no template material was loaded.
        /// </summary>
        public static event Action<int> ApplyTemplateMaterialEvent;
        /// <summary> 
        /// 分配方式：按节点、按表面索引或按表面材质
        /// </summary>
        public static MaterialSet.AsignType Type { get; set; }

        /// <summary>
        /// 应用材质模板
        /// 1. 材质模板文件是否存在
        /// 2. 创建"项目库材料"库文件
        /// 3. 克隆mat到项目目录中，将纹理副本复制到项目目录中
        /// 4. 将克隆的mat添加到"项目库材料"库中
        /// </summary>
        /// <param name="name"></param>
        /// <param name="action_refresh"></param>
        public static void ApplyTemplateMaterial(string name, 
            Action<string> action_refresh = null,
            Action<string, string> action1 = null,
            Action<string> action2 = null,
            Action<string, string> action3 = null)
        {
            // The template is first looked for as a folder under the data path. When that folder
            // is missing, the package library.ung is searched instead.
            string relative_material_path = "library/materials/template";

            string material_path = relative_material_path + "/" + name + ".mat";
            string world_dir = Engine.get().getDataPath();
            int state_hash_code = -1;

            DrabeRen.Materials materials = DrabeRen.Materials.get();

            bool ret_load_material = false;
            if (Directory.Exists(world_dir + relative_material_path))
            {
                string _full_path = world_dir + material_path;
                if (File.Exists(_full_path) && materials.load(material_path) == 1)
                { 
                    ret_load_material = true;
                }
            }
            else
            {
                FileSystem fs = FileSystem.get();
                int index_package = fs.findPackage(world_dir + "library.ung");
                if (index_package != -1)
                {
                    List<string> package_file_list = new List<string>();
                    fs.getPackageFileNames(index_package, package_file_list);

                    foreach (string file_name in package_file_list)
                    {
                        string file_extension = Path.GetExtension(file_name);

                        // Package entries are matched by substring, so the first .mat entry whose
                        // path contains the template path is used. material_path takes that full
                        // entry name for the later findLibrary and clear calls.
                        if (file_name.Contains(material_path) && file_extension == ".mat")
                        {
                            ret_load_material = materials.load(file_name) == 1;
                            material_path = file_name;
                            break;
                        }
                    }
                }
            }

            if (ret_load_material)
            {
                // 添加库.xml
                string time = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-f");
                string library_name = name + "_" + time;
                // The hash of the timestamp becomes both the clone suffix and the value sent with
                // the event. Example: template material wood with hash 12345 is cloned as
                // wood_12345, which is the name ApplyNodesMaterial rebuilds from the same two
                // parts.
                state_hash_code = time.GetHashCode();
                // Creates and registers the project library file; action1, action2 and action3 run
                // inside this call.
                string library_path = AddProjectLibrary(library_name, action1, action2, action3);

                // 克隆材质
                int index_library = materials.findLibrary(material_path);
                // Returning here skips the template unload, the refresh callback and the event.
                if (index_library == -1) return;
                for (int i = 0; i < materials.getNumMaterials(index_library); i++)
                {
                    string material_name = materials.getMaterialName(index_library, i);
                    // Each template material is cloned into the new project library, with its
                    // original name kept as the prefix.
                    materials.cloneMaterial(material_name, library_path, material_name + "_" + time.GetHashCode());
                }
                // The clones' textures are copied into the project now that the library holds them.
                if (library_path != null) AddNewWorldLibrary(library_name, library_path);

                // 卸载材质模板
                materials.clear(material_path);

                // 刷新
                if (action_refresh != null)
                {
                    action_refresh(library_name);
                }
            }

            // Reached whether or not a template was loaded; a failed load sends -1.
            if (ApplyTemplateMaterialEvent != null)
            {
                ApplyTemplateMaterialEvent(state_hash_code);
            }
        }

        /// <summary>
        /// hash_code -1 takes the restore path, in which AssignNode sets no surface. Otherwise the
        /// clone is applied only when it is found and its pointer is valid; if not, the nodes are
        /// left unchanged.
        /// </summary>
        public static void ApplyNodesMaterial(IEnumerable<int> nodes, string material, int hash_code)
        {
            string clone_name = material + "_" + hash_code;

            Action<bool> set_material_action = (is_restore) =>
               {
                   foreach (int id in nodes)
                   {
                       Node node = Node.getNode(id);

                       AssignNode(node, clone_name, TEMPLATE_STATE, is_restore);
                   }
               };

            if (hash_code == -1)
            {
                set_material_action(true);
                return;
            }

            Material mat = DrabeRen.Materials.get().findMaterial(clone_name);
            if (mat != null && mat.checkPtr())
            {
                set_material_action(false);
            }
        }

        /// <summary>
        /// 添加库.xml
        /// </summary>
        /// <param name="name"></param>
        public static string AddProjectLibrary(string name, Action<string, string> action1 = null, Action<string> action2 = null,
            Action<string, string> action3 = null)
        {
            // Builds a project-relative path such as /materials/name.mat. The .mat suffix is
            // appended only when the name lacks it, checked case-insensitively. Returns null when
            // creation fails, after the materials directory has already been made.
            string library_path = "/materials/" + name;
            string materials_path = ProjectManager.Instance.Current.Directory + "materials";

            DirHelper.CreateDirectory(materials_path);

            if (Path.GetExtension(name).ToLower() != ".mat") library_path += ".mat";

            if (DrabeRen.Materials.get().create(library_path) == 1)
            {
                AddNewWorldLibrary(name, library_path, "", action1, action2);

                if (action3 != null)
                {
                    // 项目库材质根
                    action3(name, library_path);
                }
                return library_path;
            }
            return null;
        }

        public static void AddNewWorldLibrary(string name, string path, string old_path = "",
          Action<string, string> action1 = null, Action<string> action2 = null)
        {
            if (!string.IsNullOrEmpty(old_path))
            {
                // old_path is cut back to the part before its first occurrence of materials, with
                // backslashes turned into slashes. Texture files are read relative to what
                // remains. Example: p\materials\a.mat becomes p/. A non-empty old_path without
                // materials makes Remove throw.
                old_path = old_path.Remove(old_path.IndexOf("materials")).Replace("\\", "/");
            }

            path = path.Replace("\\", "/");

            string project_id = ProjectManager.Instance.Current.UniqueId;

            DrabeRen.Materials materials = DrabeRen.Materials.get();

            materials.addWorldLibrary(path);
            int index_new_library = materials.findLibrary(path);
            // If the library cannot be found after registration, no material is visited, but
            // action1 still runs.
            if (index_new_library != -1)
            {
                for (int i = 0; i < materials.getNumMaterials(index_new_library); i++)
                {
                    Material material = materials.getMaterial(index_new_library, i);
                    if (material == null || !material.checkPtr()) continue;

                    if (action2 != null)
                    {
                        action2(material.getName());
                    }

                    // 拷贝纹理
                    for (int j = 0; j < material.getNumTextures(); j++)
                    {
                        // Only image textures outside the shared library/textures and
                        // core/textures folders are copied into the project.
                        if (material.getTextureType(j) == (int)Material.TextureType.Texture_Image)
                        {
                            string image_path = material.getImageTextureName(j);
                            if (image_path.Contains("library/textures") ||
                                image_path.Contains("core/textures")) continue;

                            copy_material_texture(material, material.getTextureName(j), image_path, old_path);
                        }
                    }
                }
            }

            if (action1 != null)
            {
                action1(name, path);
            }
        }

        /// <summary>
        /// (没有修改或清理使用材质的对象)清空材质库
        /// </summary>
        /// <param name="delete"></param>
        public static void Clear(bool delete = false)
        {
            // First gathers every material name used by any editor node, together with those
            // materials' parent names, so all of them survive the pruning below.
            List<string> mat_strings = new List<string>();

            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);
                LoopNodeAction(node, mat_strings, null);
            }

            DrabeRen.Materials materials = DrabeRen.Materials.get();
            HashSet<string> set_material = new HashSet<string>(mat_strings);

            // Libraries and materials are walked from the end, so if a removal shifts later
            // entries, none still to be visited is skipped. Libraries that cannot be found or are
            // not editable are left alone.
            for (int i = materials.getNumWorldLibraries() - 1; i >= 0; i--)
            {
                string library_name = materials.getWorldLibraryName(i);

                int index_library = materials.findLibrary(library_name);
                if (index_library == -1) continue;

                if (materials.isLibraryEditable(index_library) == 0) continue;

                for (int j = materials.getNumMaterials(index_library) - 1; j >= 0; j--)
                {
                    string name = materials.getMaterialName(index_library, j);

                    if (!set_material.Contains(name))
                    {
                        materials.removeMaterial(name);
                    }
                }

                // With delete set, a library left empty is unregistered and its file under the
                // project directory is removed. A failed file delete is ignored.
                if (delete && materials.getNumMaterials(index_library) == 0)
                {
                    materials.removeWorldLibrary(library_name);

                    try
                    {
                        File.Delete(ProjectManager.Instance.Current.Directory + "/" + library_name);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// 对象顺序：恢复材质
        /// </summary>
        public static void RestoreMaterials()
        {
            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);
                LoopNodeAction(node, "restore", null);
            }
        }

        /// <summary>
        /// 对象顺序：合并相同的材料
        /// </summary>
        public static void MergeMaterials()
        {
            DrabeRen.Materials materials = DrabeRen.Materials.get();
            List<MaterialBuffer> material_buffers = new List<MaterialBuffer>();
            // Holds the names of materials that some material inherits from; these are never
            // removed as duplicates.
            HashSet<string> parent_set = new HashSet<string>();

            for (int i = 0; i < materials.getNumWorldLibraries(); i++)
            {
                int index_library = materials.findLibrary(materials.getWorldLibraryName(i));
                if (index_library == -1) continue;

                for (int j = 0; j < materials.getNumMaterials(index_library); j++)
                {
                    Material material = materials.getMaterial(index_library, j);
                    Material parent = material.getParent();
                    if (parent != null)
                    {
                        parent_set.Add(parent.getName());
                    }
                    MaterialBuffer buffer = new MaterialBuffer(material);
                    material_buffers.Add(buffer);
                }
            }

            Dictionary<string, string> material_dict = new Dictionary<string, string>();

            // Takes the last buffer as the survivor and removes every remaining buffer equal to it
            // by MaterialBuffer.Equals, recording which survivor replaces it. Example: buffers A,
            // B, C with B equal to C. C is taken first, B is removed and mapped to C, then A is
            // taken with nothing left to compare.
            while (material_buffers.Count > 0)
            {
                MaterialBuffer first = material_buffers[material_buffers.Count - 1];
                material_buffers.Remove(first);

                // Runs downward because matched buffers are removed from the list inside the loop.
                for (int i = material_buffers.Count - 1; i >= 0; i--)
                {
                    MaterialBuffer second = material_buffers[i];
                    if (first.Equals(second) && !parent_set.Contains(second.Name))
                    {
                        if (!material_dict.ContainsKey(second.Name))
                        {
                            material_dict.Add(second.Name, first.Name);
                        }
                        materials.removeMaterial(second.Name);
                        material_buffers.Remove(second);
                    }
                }
            }

            // Surfaces are re-pointed to their survivors only after all duplicates have been
            // removed.
            if (material_dict.Count > 0)
            {
                for (int i = 0; i < Editor.get().getNumNodes(); i++)
                {
                    Node node = Editor.get().getNode(i);
                    LoopNodeAction(node, "merge", material_dict);
                }
            }
        }

        /// <summary>
        /// 更新节点材质
        /// </summary>
        /// <param name="old_mat"></param>
        /// <param name="new_mat"></param>
        public static void UpdateNodesMaterial(string old_mat, string new_mat,
           IEnumerable<Node> nodes = null)
        {
            // Without a node list, every editor node is walked. A surface changes only when its
            // current material name equals old_mat exactly.
            if (nodes == null)
            {
                for (int i = 0; i < Editor.get().getNumNodes(); i++)
                {
                    Node node = Editor.get().getNode(i);
                    LoopNodeAction(node, old_mat, new_mat);
                }
            }
            else
            {
                foreach (Node node in nodes)
                {
                    LoopNodeAction(node, old_mat, new_mat);
                }
            }
        }

        /// <summary>
        /// Dispatches on argument types, tested in this order. A List&lt;int&gt; with a non-null
        /// arg2 collects node IDs. A List&lt;string&gt; collects names. Two strings replace one
        /// material with another. The string restore sets nothing. The string merge with a
        /// dictionary renames through that map. Only object and reference nodes are handled, and an
        /// object's children are not visited, so callers loop over all nodes. id carries the
        /// outermost reference's ID into its target.
        /// </summary>
        public static void LoopNodeAction(Node node, object arg1, object arg2, int id = -1)
        {
            if (node.isObject() == 1)
            {
                Object obj = Object.cast(node);
                for (int j = 0; j < obj.getNumSurfaces(); j++)
                {
                    string mat_name = obj.getMaterialName(j);

                    // A node is reported once, at its first surface whose material equals arg2,
                    // appears in the arg2 list, or is missing or invalid. Inside a reference, the
                    // reference's ID is reported instead of the inner node's.
                    if (arg1 is List<int> && arg2 != null)
                    {
                        Material mat = DrabeRen.Materials.get().findMaterial(mat_name);
                        if (((arg2 is string) && mat_name == (arg2 as string)) ||
                            ((arg2 is IEnumerable<string>) && (arg2 as IEnumerable<string>).Contains(mat_name)) ||
                            (mat == null || !mat.checkPtr()))
                        {
                            (arg1 as List<int>).Add(id == -1 ? node.getID() : id);
                            break;
                        }
                    }
                    else if (arg1 is List<string>)
                    {
                        // The surface's name is added even when no such material is found. Parent
                        // names are added too, so Clear keeps them.
                        Material mat = DrabeRen.Materials.get().findMaterial(mat_name);
                        if (mat != null && mat.checkPtr())
                        {
                            Material parent = mat.getParent();
                            if (parent != null)
                            {
                                (arg1 as List<string>).Add(parent.getName());
                            }
                        }

                        (arg1 as List<string>).Add(mat_name);
                    }
                    else if (arg1 is string && arg2 is string)
                    {
                        // 替换材质
                        if (mat_name == (arg1 as string))
                        {
                            obj.setMaterial(arg2 as string, j);
                        }
                    }
                    else if (arg1 is string && arg1.ToString() == "restore")
                    {
                        if(string.IsNullOrEmpty(mat_name))
                        {
                            continue;
                        }
                    }
                    else if (arg1.ToString() == "merge" && arg2 is Dictionary<string, string>)
                    {
                        Dictionary<string, string> dictionary = arg2 as Dictionary<string, string>;

                        if (dictionary.ContainsKey(mat_name))
                        {
                            obj.setMaterial(dictionary[mat_name], j);
                        }
                    }
                }
            }
            else if (node.getType() == NodeType.NODE_REFERENCE)
            {
                // Only the outermost reference sets id. Nested references keep it because it is no
                // longer -1.
                if (id == -1) id = node.getID();
                Node ref_node = NodeReference.cast(node).getNodeReference();
                LoopNodeAction(ref_node, arg1, arg2, id);
                // The target's nodes at every depth, after the target itself.
                List<Node> ref_nodes = new List<Node>();
                ref_node.getHierarchy(ref_nodes);
                for (int i = 1; i < ref_nodes.Count; i++)
                {
                    Node child = ref_nodes[i];
                    LoopNodeAction(child, arg1, arg2, id);
                }
            }
        }

        /// <summary>
        /// 应用材质到节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="material"></param>
        /// <param name="state">状态名称</param>
        /// <param name="is_restore">恢复材质</param>
        /// <param name="only_base">只替换基础材质</param>
        private static void assign_node_reference(Node node, string material,
            string state, bool is_restore, bool only_base, IEnumerable<Tuple<int, string>> surfaces)
        {
            // Applies to the node and then to its children at every depth, whereas AssignNode does
            // not descend below an object.
            if (node == null || !node.checkPtr()) return;

            AssignNode(node, material, state, is_restore, only_base, surfaces);

            // 参考目标渲染
            for (int i = 0; i < node.getNumChildren(); i++)
            {
                Node child = node.getChild(i);

                assign_node_reference(child, material, state, is_restore, only_base, surfaces);
            }
        }
        /// <summary>
        /// With is_restore, objects are left unchanged. When surfaces are given, SURFACE_INDEX sets
        /// the listed indices below the surface count, SURFACE_MATERIAL sets every surface whose
        /// current material matches a listed name, and NODE sets nothing. Without surfaces,
        /// only_base limits the change to surfaces using DrabeRenBase; otherwise every surface is
        /// set through the wildcard. References are followed into their target's whole tree, and
        /// extern nodes pass the call to their direct children.
        /// </summary>
        public static void AssignNode(Node node, string material,
            string state = null, bool is_restore = false, bool only_base = false,
            IEnumerable<Tuple<int, string>> surfaces = null)
        {
            if (node == null || !node.checkPtr()) return;
            
            if (node.isObject() == 1)
            {
                Object obj = Object.cast(node);

                if (is_restore)
                {
                    return;
                }

                if (surfaces != null)
                {
                    if (Type == AsignType.SURFACE_INDEX)
                    {
                        // 应用指定表面
                        foreach (Tuple<int, string> p in surfaces)
                        {
                            if (p.Item1 < obj.getNumSurfaces())
                            {
                                obj.setMaterial(material, p.Item1);
                            }
                        }
                    }
                    else if(Type == AsignType.SURFACE_MATERIAL)
                    {
                        for (int i = 0; i < obj.getNumSurfaces(); ++i)
                        {
                            if (surfaces.FirstOrDefault(p => p.Item2 == obj.getMaterialName(i)) != null)
                            {
                                obj.setMaterial(material, i);
                            }
                        }
                    }
                }
                else
                {
                    if (only_base)
                    {
                        for (int i = 0; i < obj.getNumSurfaces(); i++)
                        {
                            if (obj.getMaterialName(i) == DrabeRenBase)
                            {
                                obj.setMaterial(material, i);
                            }
                        }
                    }
                    else
                    {
                        obj.setMaterial(material, "*");
                    }
                }
            }
            else if (node.getType() == NodeType.NODE_REFERENCE)
            {
                NodeReference node_ref = NodeReference.cast(node);
                assign_node_reference(node_ref.getNodeReference(), material, state, is_restore, only_base, surfaces);
            }
            else if (node.isExtern() == 1)
            {
                for (int i = 0; i < node.getNumChildren(); i++)
                {
                    Node child = node.getChild(i);
                    AssignNode(child, material, state, is_restore, only_base, surfaces);
                }
            }
        }

        /// <summary>
        /// Returns without copying when the material has no texture of that name or the file
        /// tex_dir + tex_name is missing. Otherwise the image is copied, overwriting, into the same
        /// relative folder under the project directory. The texture is re-pointed at the relative
        /// tex_name only if the copied file exists afterwards.
        /// </summary>
        private static void copy_material_texture(Material material, string name, string tex_name, string tex_dir)
        {
            // 只拷贝外部图片
            int tex_index = material.findTexture(name);
            if (tex_index == -1) return;

            string img_path = tex_dir + tex_name;

            if (File.Exists(img_path))
            {
                string destPath = ProjectManager.Instance.Current.Directory + tex_name.Replace(Path.GetFileName(tex_name), "");
                DirHelper.CreateDirectory(destPath);

                string destFile = destPath + "/" + Path.GetFileName(tex_name);
                File.Copy(img_path, destFile, true);

                if (File.Exists(destFile))
                {
                    material.setImageTextureName(tex_index, tex_name);
                }
            }
        }
    }
}
