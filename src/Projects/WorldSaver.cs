/*
 * Brings resources referenced from outside the project folder into it and rewrites the references
 * as project-relative paths. SaveEditorResources creates the meshes, nodes, materials and textures
 * folders under the current project directory. For each world material library, it then copies and
 * renames image textures, moves the materials into a same-named library under materials/ and
 * removes the outside library. Editor nodes come last, through save_node_to_world, which copies
 * referenced node files after processing their contents recursively, and copies or saves mesh
 * files. need_copy decides which absolute paths lie outside the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrabeRen.Common.Helpers;

namespace DrabeRen.Framework.Projects
{
    using File = System.IO.File;
    class WorldSaver
    {
        /// <summary>
        /// Containment is a substring test. With folder D:/proj/, the file C:/data/a.mesh is
        /// copied, while a path containing D:/proj/ anywhere is not.
        /// </summary>
        private static bool need_copy(string file, string folder)
        {
            // Returns true only for rooted paths, a drive letter ("C:...") or a leading slash
            // ("/..."), outside the project folder. UNC ("//...") and relative paths are never
            // copied.
            if ((file.IndexOf(':') == 1 || file.StartsWith("/") && !file.StartsWith("//")) && !file.Contains(folder)) return true;
            return false;
        }

        /// <summary>
        /// Folder names are appended to dir directly, so the resulting paths are correct only when
        /// dir ends with a separator.
        /// </summary>
        private static void save_node_to_world(Node node)
        {
            var dir = ProjectManager.Instance.Current.Directory;
            switch (node.getType()) {
                case Node.REFERENCE:
                {
                    var refer = NodeReference.cast(node);
                    // Backslashes become forward slashes, so comparisons with the slash-joined
                    // target paths and need_copy's leading-slash test see a single style.
                    var reffile = FileSystem.get().getFileName(refer.getNodeName()).Replace('\\', '/');
                    if (DirHelper.IsAbsolutePath(reffile)) { //如果是绝对路径文件存在文件中
                        var tg_folder = dir + "nodes/";
                        var nodepath = ProjectManager.GetPath(Path.GetFileName(reffile));
                        var target_path = tg_folder + nodepath;
                        // A reference that already points at its target is left alone. Otherwise
                        // the name is rewritten to nodes/ whether or not a copy is made, and the
                        // copy is made only for an existing file outside the project.
                        if (target_path != reffile) {
                            if (need_copy(reffile, dir) && File.Exists(reffile)) {
                                var node_refe = refer.getNodeReference();
                                // Meshes and references inside the referenced node, at every depth,
                                // are moved into the project first, and then the node is saved with
                                // an identity transform.
                                var refe_nodes = new List<Node>();
                                node_refe.getHierarchy(refe_nodes);
                                foreach (var refe_node in refe_nodes)
                                    save_node_to_world(refe_node);
                                node_refe.setWorldTransform(dmat4.IDENTITY);
                                World.get().saveNode(target_path, node_refe);
                            }
                            refer.setNodeName("nodes/" + nodepath);
                        }
                    }
                    break;
                }
                case Node.OBJECT:
                {
                    // Every OBJECT node is handled as a static mesh here.
                    var omesh = ObjectMeshStatic.cast(node);
                    var mspath = omesh.getMeshName();
                    mspath = FileSystem.get().getFileName(mspath).Replace('\\', '/');
                    var tg_folder = dir + "meshes/";
                    // The node ID keeps meshes of same-named nodes apart: node ID 42 gives a name
                    // ending in _[42].mesh.
                    var meshname = string.Format("{0}_[{1}].mesh", DirHelper.ToValidFileName(node.getName()), node.getID());
                    if (mspath == string.Empty) { //新建的mesh要保存到工程中
                      
                        var target_file = tg_folder + meshname;
                        omesh.saveMesh(target_file);
                        omesh.setMeshName("meshes/" + meshname);
                    } else if (DirHelper.IsAbsolutePath(mspath)) {
                        var target_path = tg_folder + meshname;
                        if (mspath != target_path) {
                            if (need_copy(mspath, dir) && File.Exists(mspath)) {
                                var mesh_path_tg = dir + "meshes/" + meshname;
                                // Source and target can be spelled differently yet resolve to the
                                // same file, and in that case the copy is skipped. Otherwise
                                // File.Copy overwrites any earlier copy.
                                if (Path.GetFullPath(mesh_path_tg) != Path.GetFullPath(mspath))
                                    File.Copy(mspath, mesh_path_tg, true);
                                omesh.setMeshName("meshes/" + meshname);
                            }
                        }
                    }
                    break;
                }
            }
        }

        #region 保存资源到工程中
        /// <summary>
        /// 收集材质及其所有子材质
        /// </summary>
        private static void get_move_materials(List<Material> materials, Material material)
        {
            // Children are collected before their parent, so P with child C and grandchild G
            // yields G, C, P. A name already in the list is not added again.
            if (material.getNumChildren() > 0) {
                for (int i = 0; i < material.getNumChildren(); i++) {
                    var child = material.getChild(i);
                    get_move_materials(materials, child);
                }
            }
            if (materials.Find(s => s.getName() == material.getName()) == null) {
                materials.Add(material);
            }
        }
        /// <summary>
        /// 保存工程世界到某一目录下：
        /// 1.工程世界的网格数据
        /// 2.工程世界的纹理数据
        /// 3.工程世界的节点信息
        /// 4.工程世界的材质数据
        /// 
        /// 不保存以下资源：
        /// 1.世界或编辑器常量
        /// 2.专业术语数据
        /// 3.lua脚本
        /// </summary>
        public static void SaveEditorResources()
        {
            //编辑的世界要保存到工程路径下
            var dir = ProjectManager.Instance.Current.Directory;
            var mesh_path = dir + "meshes/";
            var node_path = dir + "nodes/";
            var mtl_path = dir + "materials/";
            var tex_path = dir + "textures/";
            DirHelper.CreateDirectory(mesh_path);
            DirHelper.CreateDirectory(node_path);
            DirHelper.CreateDirectory(mtl_path);
            DirHelper.CreateDirectory(tex_path);

            //材质的World Libraries
            var materials = DrabeRen.Materials.get();
            // The names are copied into a list first because the loop below removes and adds world
            // libraries while it runs.
            var total_libs = materials.getNumWorldLibraries();
            var mtl_list = new List<string>();
            for (int i = 0; i < total_libs; i++) {
                var lib_name = materials.getWorldLibraryName(i);
                mtl_list.Add(lib_name);
            }

            foreach (var world_lib in mtl_list) {
                var lib_idx = materials.findLibrary(world_lib);
                // A listed library that is not loaded is removed from the world list.
                if (lib_idx == -1) {
                    materials.removeWorldLibrary(world_lib);
                } else {
                    //1.移动材质和相关贴图到工程路径下
                    #region 移动纹理
                    for (int i = 0; i < materials.getNumMaterials(lib_idx); i++) {
                        // Texture names are rewritten while the materials are still in the outside
                        // library, before the move below.
                        var mtl = materials.getMaterial(lib_idx, i);
                        if (mtl == null || !mtl.checkPtr()) continue;
                        for (int j = 0; j < mtl.getNumTextures(); j++) {
                            // Only image textures with absolute file names are handled; relative
                            // ones are treated as already inside the project.
                            if (mtl.getTextureType(j) != Material.MATERIAL_TEXTURE_IMAGE) continue;
                            var tex_path_world = mtl.getImageTextureName(j);
                            if (DirHelper.IsRelativePath(tex_path_world)) continue;

                            // The index from findTexture is the one renamed below; textures it
                            // cannot find are skipped.
                            int tex_idx = mtl.findTexture(mtl.getTextureName(j));

                            if (tex_idx == -1) continue;
                            var filename_only = Path.GetFileName(tex_path_world);
                            var target_path = tex_path + filename_only;

                            // A missing source file is not copied, but its name is still rewritten
                            // to textures/.
                            if (File.Exists(tex_path_world)) {
                                try {
                                    // A failed copy leaves the texture name as it is.
                                    File.Copy(tex_path_world, target_path, true);
                                } catch (Exception) { continue; }
                            }

                            mtl.setImageTextureName(tex_idx, "textures/" + filename_only);
                        }
                    }
                    #endregion
                }

                // A relative library name is treated as already in the project and is neither
                // moved nor removed.
                if (DirHelper.IsRelativePath(world_lib)) continue;
                var lib_name = "materials/" + Path.GetFileName(world_lib);
                //2.移动材质到工程材质库
                var lib_idx_tg = materials.findLibrary(lib_name);
                // The project library is named after the outside library's file name and is
                // created only once, so two outside libraries with the same file name share it.
                if (lib_idx_tg == -1) {
                    materials.addWorldLibrary(lib_name);
                }

                // Looked up again instead of reusing lib_idx, because a library may have been
                // added in between.
                lib_idx = materials.findLibrary(world_lib);
                if (lib_idx != -1) {
                    List<Material> mtl_saves = new List<Material>();
                    for (int i = 0; i < materials.getNumMaterials(lib_idx); i++) {
                        var mtl = materials.getMaterial(lib_idx,i);
                        get_move_materials(mtl_saves, mtl);
                    }
                    // Materials keep their own names. Because of the child-first order, a child
                    // moves before its parent. A return of 0 from moveMaterial is logged as a
                    // failure.
                    foreach (var mtl in mtl_saves) {
                        if (materials.moveMaterial(mtl.getName(), lib_name, mtl.getName()) == 0) {
                            Log.error("ProjectManager.save_editor_to_world() cannot move material to project library {0}\n", lib_name);
                            // A failed move does not stop the rest of this library, which is
                            // removed below.
                        }
                    }
                }
                
                //3.强制移除外部的材质库
                materials.removeWorldLibrary(world_lib);
            }

            //处理节点序列化到工程路径下
            var editor = Editor.get();
            // Every editor node goes through save_node_to_world; for reference nodes, this also
            // covers the nodes inside the referenced content.
            for (int i = 0; i < editor.getNumNodes(); i++) {
                var node = editor.getNode(i);
                WorldSaver.save_node_to_world(node); 
            }

        }

        #endregion
    }
}
