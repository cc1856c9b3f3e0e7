/*
 * Loads a project's compiled C# assembly from its CSharp\bin\x64 folder, creates an instance of
 * its Main class as a WorldLogic and registers it with the engine. The constructor subscribes to
 * ProjectManager's ProjectLoad, and Reload replays that same handler for the current project. Each
 * load first unregisters the previous instance, calling the methods listed in dll_funs on it just
 * before removal. It then copies the two reference dlls from the working directory into the bin
 * folder. CreateCSharp copies a template CSharp folder into the project and renames its solution
 * after the project, and OpenCSharp launches that renamed solution.
 */
using DrabeRen.Framework.Projects;
using System;
using System.Collections.Generic;
using DrabeRen.Common.Helpers;

namespace DrabeRen.Framework.CSharp
{
    public class Reflection
    {
        private WorldLogic world_logic = null;

        /// <summary>
        /// Reset to false at the start of every load and set true only when the project's bin
        /// folder exists.
        /// </summary>
        public bool IsExsit { get; private set; } = false;

        private readonly string assembly_name = "Assembly-CSharp.dll";
        private readonly string class_name = "Main";

        private readonly string dll_dir = @"CSharp\bin\x64\";

        /// <summary>
        /// Public methods looked up by name on Main; they are invoked with no arguments on the
        /// loaded instance right before it is unregistered.
        /// </summary>
        private readonly string[] dll_funs = { "Reload" };
        private readonly string[] reference_dlls = { "draberen.clr.engine.dll", "draberen.core.framework.dll" };

        /// <summary>
        /// Filled on each successful load and read by remove, so it always belongs to the instance
        /// held in world_logic.
        /// </summary>
        private List<System.Reflection.MethodInfo> functions = new List<System.Reflection.MethodInfo>();

        public Reflection()
        {
            ProjectManager.Instance.ProjectLoad += Instance_ProjectLoad;
        }

        private void copy_dlls(Project p)
        {
            foreach (string dll in reference_dlls)
            {
                System.IO.FileInfo file = new System.IO.FileInfo(Environment.CurrentDirectory + @"\" + dll);
                // Project.Directory is concatenated directly, so it must already end with a
                // separator; existing copies are overwritten.
                file.CopyTo(p.Directory + dll_dir + dll, true);
            }
        }

        private void remove()
        {
            if (world_logic != null)
            {
                foreach (var f in functions)
                {
                    // Arguments are null, so every listed method must take no parameters.
                    f.Invoke(world_logic, null);
                }

                // Unregistered only after the hooks have run, then cleared so a repeated remove
                // does nothing.
                Engine.get().removeWorldLogic(world_logic);
                world_logic = null;
            }
        }

        private void Instance_ProjectLoad(Project project, Xml xml)
        {
            // Runs even when the new project is null, so closing a project also unloads its logic.
            remove();

            IsExsit = false;

            if (project == null) return;

            var path = project.Directory + dll_dir;
            // Forward slashes are normalized before the existence check and before file_path is
            // built from this value.
            path = path.Replace("/", @"\");
            IsExsit = System.IO.Directory.Exists(path);
            if (!IsExsit) return;

            functions.Clear();

            // Runs outside the try block, so an exception from the copy reaches the caller instead
            // of being logged here.
            copy_dlls(project);

            var file_path = path + assembly_name;

            try
            {
                System.Reflection.Assembly assembly = null;

                using (System.IO.FileStream stream = new System.IO.FileStream(file_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream))
                    {
                        // The whole file is read into memory and loaded from bytes, so the dll on
                        // disk is not held open by the loaded assembly and can be rebuilt.
                        var bytes = binaryReader.ReadBytes((int)stream.Length);
                        binaryReader.Close();
                        assembly = System.Reflection.Assembly.Load(bytes);
                    }

                    stream.Close();
                }

                if (assembly != null)
                {
                    // CreateInstance expects a full type name, so Main must sit in the global
                    // namespace; if the instance is not a WorldLogic, nothing is registered or
                    // logged.
                    var obj = assembly.CreateInstance(class_name, true);
                    if (obj is WorldLogic logic)
                    {
                        var type = assembly.GetType(class_name);
                        if (type != null)
                        {
                            foreach (var name in dll_funs)
                            {
                                var mi = type.GetMethod(name);
                                if (mi != null)
                                    functions.Add(mi);
                            }
                        }

                        // Kept before registration is attempted, so even a failed add is passed to
                        // removeWorldLogic on the next load.
                        world_logic = logic;

                        if (Engine.get().addWorldLogic(logic) == 1)
                            Log.message("+++++ CSharp.Reflection load {0} success. {1} +++++\n", assembly_name, DateTime.Now);
                        else
                            Log.error("+++++ CSharp.Reflection load {0} failed. {1} +++++\n", assembly_name, DateTime.Now);
                    }
                }
                else
                {
                    Log.error("+++++ CSharp.Reflection failed to load assembly {0} {1} +++++\n", file_path, DateTime.Now);
                }
            }
            catch (Exception e)
            {
                Log.error("+++++ CSharp.Reflection: {0} {1} +++++\n", e.Message, DateTime.Now);
            }
        }

        public void Reload()
        {
            // The handler never reads its xml argument, so null is passed.
            Instance_ProjectLoad(ProjectManager.Instance.Current, null);
        }

        public void CreateCSharp()
        {
            var project = ProjectManager.Instance.Current;
            if (project != null)
            {
                try
                {
                    var path = Environment.CurrentDirectory + @"\" + "CSharp";

                    DirHelper.CopyDirectory(path, project.Directory);

                    // The template solution is renamed to the project name, which is the path
                    // OpenCSharp looks for.
                    var sln = project.Directory + @"CSharp\V3D_CSharp.sln";
                    if (System.IO.File.Exists(sln))
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(sln);
                        fi.MoveTo(project.Directory + @"CSharp\" + project.Name + ".sln");
                    }

                    copy_dlls(project);
                }
                catch (Exception e)
                {
                    Log.error("CSharp.Reflection.CreateCSharp: {0} \n", e.Message);
                }
            }
        }
        public void OpenCSharp()
        {
            var project = ProjectManager.Instance.Current;
            if (project != null)
            {
                var sln = project.Directory + @"CSharp\" + project.Name + ".sln";
                // Does nothing when CreateCSharp has not produced the renamed solution.
                if (System.IO.File.Exists(sln))
                {
                    System.Diagnostics.Process.Start(sln);
                }
            }
        }
    }
}
