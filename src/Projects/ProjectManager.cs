/*
 * Manages locally stored projects and drives how a project's world is loaded, saved and closed.
 * Projects are found as subdirectories of a storage directory that hold a .world file, and are
 * kept in a list keyed by UniqueId. Opening a project mounts its directory and starts a background
 * thread that parses its .proj XML while the engine loads the world. The engine's worldInit
 * callback then waits for that parse, applies modules, elements and parameters, and subscribes to
 * the update event to raise ProjectLoadEnd once the thread ends. World save writes the .proj file
 * and a thumbnail, and world shutdown clears the managers and unmounts the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DrabeRen.Framework.Projects
{
    using DrabeRen.Common;
    using File = System.IO.File;
    using DrabeRen.Common.Apps;
    using DrabeRen.Common.Helpers;
    using DrabeRen.Common.Utility.Messages;
    using DrabeRen.Framework.ParameterSpace;
    using DrabeRen.Framework.Elements;
    using DrabeRen.Framework.Logics;
    using DrabeRen.Framework.Modules;
    using DrabeRen.Framework.Nodes;
    using DrabeRen.Framework.Optimization;
    using DrabeRen.Framework.Variables;

    /// <summary>
    /// The bool fields form the handshake between the engine callbacks on the calling thread and
    /// the loader thread running __thread_load_proj.
    /// </summary>
    public class ProjectManager
    {
        // Boolean fields
        private bool _app_state = false;
        /// <summary>
        /// Set by the loader thread once the .proj XML has been parsed, or has failed to parse;
        /// WorldInit waits on it.
        /// </summary>
        private bool _proj_async_loaded = false;
        /// <summary>
        /// Cleared by WorldInit and set by RenderWorldCompleted; read through IsWorldAllRendered.
        /// </summary>
        private bool _render_compelted = false;
        /// <summary>
        /// Real-time rendering flag saved when a project starts loading, restored by WorldInit
        /// while _app_state is set.
        /// </summary>
        private bool _rtr = false;
        /// <summary>
        /// Set by WorldInit; the loader thread waits for it before loading elements itself.
        /// </summary>
        private bool _world_load_completed = false;
        /// <summary>
        /// Set by WorldShutdown, so that __set_current knows the project directory was unmounted
        /// and must be mounted again.
        /// </summary>
        private bool _world_shutdown_called = false;
        /// <summary>
        /// The loader thread waits for this before loading parameters; __reset presets it to true
        /// when no world is loaded, since there is then no shutdown to wait for.
        /// </summary>
        private bool _world_shutdown_completed = false;

        // Constant fields
        private const string template_dir = "../x64/resources/template/";
        private const string template_name = "template";
        /// <summary>
        /// Written as the version attribute of the root Project element on save.
        /// </summary>
        private const string Version = "1.0";

        // Events
        public event ProjectEvent ProjectCreated;
        public event ProjectEvent ProjectDeleted;
        public event ProjectEvent ProjectLoadBegin;
        public event ProjectEvent ProjectLoadEnd;
        public event ProjectEvent ProjectSaveBegin;
        public event ProjectEvent ProjectSaveEnd;
        /// <summary>
        /// Receives the parsed project XML, which is null when the .proj file failed to load.
        /// </summary>
        public event ProjectLoadEvent ProjectLoad;
        public event ProjectSaveEvent ProjectSave;
        public event ProjectEvent ProjectShutdown;

        // Delegates
        public delegate void ProjectEvent(Project project);
        public delegate void ProjectLoadEvent(Project project, Xml xml);
        public delegate void ProjectSaveEvent(Project project, Xml xml);

        // Fields
        private static string _storage_dir = string.Empty;
        /// <summary>
        /// Created on type initialization; its constructor restores the storage path from the
        /// config file without rewriting that file.
        /// </summary>
        public static readonly ProjectManager Instance = new ProjectManager();

        // Reference fields
        private Project _current;
        /// <summary>
        /// The project whose world is loading; __set_current moves it into _current at world init.
        /// </summary>
        private Project _loading_proj;
        /// <summary>
        /// Handed from the loader thread to WorldInit, which clears it after use.
        /// </summary>
        private Xml _proj_xml = null;

        // Collection fields
        private List<Project> _projects = new List<Project>();

        // Complex fields
        private System.Threading.Thread _proj_thread = null;

        /// <summary>
        /// Without a saved config the storage path stays empty and the project list stays empty.
        /// </summary>
        private ProjectManager()
        {
            string file = __get_storage_config();
            if (File.Exists(file)) SetStoragePath(File.ReadAllText(file), false);
        }

        // current global functions
        internal void WorldInit()
        {
            // _app_state is true only between __set_loading_proj and RenderWorldCompleted, so the
            // saved flag is restored only while a project load is in progress.
            if (_app_state)
            {
                //恢复实时渲染状态
                OSRender.RTR = _rtr;
            }
            _render_compelted = false;

            // If no project was loading, current becomes null.
            __set_current(_loading_proj);

            _world_load_completed = true;

            // If the loader thread is still running, this blocks until it has parsed the XML. The
            // thread keeps running afterwards and loads elements once it sees
            // _world_load_completed.
            if (_proj_thread != null && _proj_thread.IsAlive)
            {
                while (!_proj_async_loaded) Timer.usleep(100);
            }

            // Modules are preloaded from the 'modules' child first. Then children are walked in
            // document order, loading 'elements' (with false here, true in the loader thread) and
            // 'modules'. 'parameters' was already handled by the loader thread.
            if (_proj_xml != null)
            {
                if (_proj_xml.isChild("modules") == 1)
                    ModuleManager.instance.project_preload(_current, _proj_xml.getChild("modules"));
                for (int i = 0; i < _proj_xml.getNumChildren(); ++i)
                {
                    Xml child = _proj_xml.getChild(i);
                    if (child.getName() == "elements")
                        EditorManager.instance.loadWorld(child, false);
                    else if (child.getName() == "modules")
                        ModuleManager.instance.project_load(_current, child);
                }
            }

            // Parameters are attached after the elements exist.
            ParametersManager.instance.LoadWorld();

            if (ProjectLoad != null)
                ProjectLoad(_current, _proj_xml);

            _proj_xml = null;

            // __instance_EngineUpdate then polls on every engine update until the loader thread
            // ends, raises ProjectLoadEnd and unsubscribes itself.
            VIS3DEditorLogic.UpdateEvent += __instance_EngineUpdate;

            OSRender.RenderFrame();
        }

        internal void WorldSave()
        {
            // A world loaded without a project saves nothing here.
            if (_current == null) return;

            FPSOptimizer.Instance.Clear();

            // Waits for the loader thread before writing the project file.
            __save_project_info();

            // Renders viewport 0 into a 1024x768 image and, if the conversion succeeds, saves it
            // as thumbnail.jpg at quality 0.85 next to the project file; Project.getThumbnail
            // reads it from the same place.
            Image thumbnail = new Image();
            ImageHelper.RenderViewport(thumbnail, 1024, 768, 0);
            if (thumbnail.convertToFormat(2) == 1)
            {
                string file = Path.GetDirectoryName(_current.Path) + "\\thumbnail.jpg";
                thumbnail.save(file, 0.85f);
            }
        }

        internal void WorldShutdown()
        {
            // Tells __set_current to remount the project directory on the next world init, since
            // it is removed below.
            _world_shutdown_called = true;

            ParametersManager.instance.clear();
            EditorManager.instance.clear();
            ModuleManager.instance.project_shutdown(_current);
            // Empties the ENode cache together with the managers, so lookups no longer return
            // wrappers for nodes of the closed world.
            ENode.Clear();

            if (ProjectShutdown != null)
                ProjectShutdown(_current);

            if (_current != null)
            {
                // Unmounts the project directory, stores the engine data path as the saved path,
                // then releases the project's packages and forgets them.
                FileSystem.removeDirectory(_current.Directory);
                Console.@get().run("path_save \"" + Engine.@get().getDataPath() + "\"");
                _current.clearPackages();
                _current = null;
            }
            // Lets a waiting loader thread for the next project continue.
            _world_shutdown_completed = true;
        }

        internal void Shutdown()
        {
            __wait_until_thread_complete();
        }

        /// <summary>
        /// Called once the world is fully rendered. It ends the loading state so a later WorldInit
        /// won't restore the rendering flag, releases packages loaded for the project, and makes
        /// IsWorldAllRendered true.
        /// </summary>
        internal void RenderWorldCompleted()
        {
            if (_app_state)
            {
                _app_state = false;
            }
            if (_current != null)
            {
                _current.releasePackages();
            }
            _render_compelted = true;
        }

        // public member properties
        public static string Storage
        {
            get { return _storage_dir; }
        }

        public static string SplashFile
        {
            get;
            set;
        }

        /// <summary>
        /// Falls back to the loading project so an id is available during loading; empty string
        /// when there is neither.
        /// </summary>
        public string CurrentID
        {
            get
            {
                if (_current != null) return _current.UniqueId;
                else if (_loading_proj != null) return _loading_proj.UniqueId;
                else return string.Empty;
            }
        }

        public Project Current
        {
            get { return _current; }
        }

        public Project[] Projects
        {
            get { return _projects.ToArray(); }
        }

        public bool IsWorldAllRendered // 检查世界中所有要渲染的项都被渲染了
        {
            get
            {
                return _render_compelted;
            }
        }

        /// <summary>
        /// A loader thread that was never started counts as finished.
        /// </summary>
        public bool IsProjectAsyncLoaded // 检察项目是否完全加载
        {
            get
            {
                return _current != null && (_proj_thread == null || !_proj_thread.IsAlive);
            }
        }

        // 工程接口
        private static string __get_storage_config()
        {
            return DirHelper.GetAppDataDir() + "path.config";
        }

        // 1. Project Management
        public void SetStoragePath(string dir, bool saveConfig)
        {
            // Normalizes to forward slashes with a trailing slash, e.g. 'D:\data' becomes
            // 'D:/data/'; an empty string stays empty.
            dir = dir.Replace("\\", "/");
            if (dir.Length > 0 && dir[dir.Length - 1] != '/') dir += "/";

            if (dir != _storage_dir)
            {
                // An existing directory is taken as is. A relative one that doesn't exist is
                // retried under the assembly directory, e.g. 'projects/' becomes '<assembly
                // dir>/projects/'. If neither exists, the previous storage stays.
                if (Directory.Exists(dir))
                {
                    _storage_dir = dir;
                }
                else if (!Path.IsPathRooted(dir))
                {
                    dir = AssemblyHelper.GetDirectoryName().Replace("\\", "/") + "/" + dir;
                    if (Directory.Exists(dir)) _storage_dir = dir;
                }

                // Saves the storage actually in effect, which is the old one if dir did not
                // resolve.
                if (saveConfig)
                {
                    File.WriteAllText(__get_storage_config(), _storage_dir);
                }
            }

            // Reloads the list whenever a storage directory is set, even an unchanged one.
            if (string.IsNullOrEmpty(_storage_dir)) return;
            __reload_storage();
        }

        private void __reload_storage()
        {
            // The old list is passed in so known Project objects are reused instead of recreated;
            // on any failure a message is shown and the list ends up empty.
            var src = _projects; _projects = new List<Project>();
            try
            {
                __load_projects(src);
            }
            catch (Exception e)
            {
                StylishMessageBox.Show(e.Message);
                _projects.Clear();
            }
        }

        private void __reload_filesystem()
        {
            Console lc = Console.@get();
            lc.run("filesystem_reload");
            lc.flush();
        }

        private void __set_engine_directory(string dir)
        {
            // Saves the directory as the engine path and mounts it, then has the engine rescan its
            // file system.
            Console.@get().run("path_save \"" + dir + "\"");
            FileSystem.addDirectory(dir);
            __reload_filesystem();
        }

        private void __set_loading_proj(Project proj)
        {
            Splash.@get().setWorldText(proj.Name);
            // Finishes any asynchronous world load and waits for the previous loader thread before
            // the flags are reset, so an old thread cannot change them during the new load.
            __reset();

            // Real-time rendering is forced on while loading; WorldInit restores the value kept in
            // _rtr.
            _rtr = OSRender.RTR;
            OSRender.RTR = true;
            _app_state = true;

            _loading_proj = proj;

            // Reopening the current project keeps its directory mounted; otherwise the old
            // directory is unmounted and the new one mounted.
            if (proj != _current)
            {
                if (_current != null)
                {
                    FileSystem.removeDirectory(_current.Directory);
                }
                __set_engine_directory(proj.Directory);
            }
        }

        private void __set_current(Project proj)
        {
            _current = proj;
            _loading_proj = null;

            if (_world_shutdown_called && proj != null)
            {
                // WorldShutdown removed this directory, so it is mounted again here; a world
                // loaded without a project has none to mount.
                __set_engine_directory(proj.Directory);

                _world_shutdown_called = false;
            }
        }

        /// <summary>
        /// Runs on the loader thread with the .proj file name. In order, it parses the file, waits
        /// for the previous world to finish shutting down and loads parameters. It then publishes
        /// the XML and _proj_async_loaded, waits for WorldInit, and loads elements, rendering a
        /// frame after each. Every wait also ends when the app reports done, and the thread then
        /// returns early.
        /// </summary>
        private void __thread_load_proj(object name)
        {
            Xml proj_xml = new Xml();

            if (proj_xml.load(name as string) == 1)
            {
                while (!_world_shutdown_completed && App.@get().isDone() == 0)
                {
                    Timer.usleep(100);
                }
                // Libraries and shared parameters are loaded before WorldInit may go on, as its
                // ParametersManager.LoadWorld attaches them to the nodes.
                if (proj_xml.isChild("parameters")==1)
                {
                    ParametersManager.instance.loadLibraries(proj_xml.getChild("parameters"));
                    ParametersManager.instance.loadSharedParameters(proj_xml.getChild("parameters"));
                }
                _proj_xml = proj_xml;
                _proj_async_loaded = true;
                if (App.@get().isDone() == 1)
                    return;

                while (!_world_load_completed && App.@get().isDone() == 0)
                {
                    Timer.usleep(100);
                }

                if (App.@get().isDone() == 1)
                    return;

                // Only 'elements' children are loaded here; modules are handled in WorldInit.
                for (int i = 0; i < proj_xml.getNumChildren(); ++i)
                {
                    
                    if (App.@get().isDone() == 1)
                        return;

                    Xml child = proj_xml.getChild(i);

                    if (child.getName() == "elements")
                    {
                        EditorManager.instance.loadWorld(child, true);
                        OSRender.RenderFrame();
                    }
                }

                if (App.@get().isDone() == 1)
                    return;
            }
            else
            {
                // A failed parse still sets the flag so WorldInit does not wait on it. WorldInit
                // then skips the XML steps and ProjectLoad receives null.
                _proj_xml = null;
                _proj_async_loaded = true;
            }
        }

        private void __wait_until_thread_complete()
        {
            // Clearing the field after the thread ends makes IsProjectAsyncLoaded and later waits
            // treat loading as finished.
            if (_proj_thread != null) 
            {
                while (_proj_thread.IsAlive) Timer.usleep(200);
                _proj_thread = null;
            }
        }

        private void __instance_EngineUpdate()
        {
            // Returns without unsubscribing while the loader runs, so it is tried again on the
            // next update.
            if (_proj_thread != null && _proj_thread.IsAlive) return;

            if (ProjectLoadEnd != null)
                ProjectLoadEnd(_current);

            EditorManager.instance.ElementChanged();

            VIS3DEditorLogic.UpdateEvent -= __instance_EngineUpdate;
        }

        private void __save_project_info()
        {
            __wait_until_thread_complete();

            // The previous file is kept as a backup, e.g. 'demo.proj' is moved to 'demo.proj_'
            // before the new one is written.
            string saved = _current.Proj + "_";

            DirHelper.MoveFile(_current.Directory + _current.Proj, _current.Directory + saved);


            // Writes 'elements', 'parameters' and 'modules' children, which WorldInit and the
            // loader thread read back; ProjectSave handlers may add their own children before the
            // file is saved.
            Xml xml = new Xml("Project", "version=" + Version);
            EditorManager.instance.saveWorld(xml.addChild("elements", ""));
            ParametersManager.instance.SaveProject(xml.addChild("parameters", ""));
            ParametersManager.instance.SaveWorld();
            ModuleManager.instance.project_save(_current, xml.addChild("modules", ""));

            if (ProjectSave != null) ProjectSave(_current, xml);
            
            xml.save(_current.Proj, 0);
        }

        private Project __load_local_project(string dir, string unique_code)
        {
            // The first file with a .world extension, compared case-insensitively, names the
            // project, and Path becomes '<dir>\<name>' without the extension. Returns null if
            // there is no such file.
            string[] files = Directory.GetFiles(dir);
            foreach (var f in files)
            {
                if (Path.GetExtension(f).ToLower() == ".world")
                {
                    FileInfo info = new FileInfo(f);
                    Project proj = new Project();
                    proj.Name = Path.GetFileNameWithoutExtension(f);
                    proj.UniqueId = unique_code;
                    proj.Path = Path.GetDirectoryName(f)+"\\"+proj.Name;
                    proj.ModifyTime = info.LastWriteTime;
                    proj.CreationTime = info.CreationTime;
                    return proj;
                }
            }

            return null;
        }

        private void __load_projects(List<Project> src_projects)
        {
            // The text after the last '/' of each entry is its UniqueId, e.g. 'D:/data/p01' gives
            // 'p01'. Reserved names, ids already listed and plain files are skipped.
            string[] files = Directory.GetFileSystemEntries(Storage);
            List<string> skip = new List<string>()
            { ".thumbnails", "core", "editor", "library", "framework", "scripts", "samples" };
            foreach (var file in files)
            {
                string unique_code = file.Substring(file.LastIndexOf("/") + 1);

                if (skip.Contains(unique_code)) { continue; }
                if (FindProject(unique_code) != null) { continue; }
                if (Directory.Exists(file))
                {
                    Project proj = src_projects.Find(p => { return p.UniqueId == unique_code; });
                    if (proj != null)
                    {
                        _projects.Add(proj);
                    }
                    else
                    {
                        Project p = __load_local_project(file, unique_code);
                        if (p != null) _projects.Add(p);
                    }
                }
            }
        }

        private void __reset()
        {
            AsyncLoader.instance.finishAsyncLoadWorld();
            __wait_until_thread_complete();

            _world_load_completed = false;
            _world_shutdown_completed = World.@get().isLoaded() == 0;
            _proj_async_loaded = false;
        }

        private void save(bool onlyProj)
        {
            // Nothing is saved without a loaded world; with one loaded, _current must be set.
            if (World.@get().isLoaded() == 0) return;
            DirHelper.CreateDirectory(_current.Directory);

            if (onlyProj)
            {
                __save_project_info();
            }
            else
            {
                WorldSaver.SaveEditorResources();
                string temp_world_name = World.@get().getName();
                // A world whose name differs from the project is saved under the project's name.
                if (temp_world_name != _current.Name)
                {
                    Console.@get().run(string.Format("world_save \"{0}\"", _current.Name));
                }
                else
                {
                    Console.@get().run("world_save");
                }
                
                Console.@get().flush();
                OSRender.RenderFrame();
            }
        }

        // 2.Public Functions
        public void Close()
        {
            // Only acts when a project is current; the flush runs the quit command before the file
            // system is reloaded.
            if (_current != null)
            {
                Console.@get().run("world_quit");
                Console.@get().flush();
                __reload_filesystem();
            }
        }

        /// <summary>
        /// Unlike QuickSave, this raises ProjectSaveBegin and ProjectSaveEnd around the save.
        /// </summary>
        public void Save()
        {
            if (ProjectSaveBegin != null)
                ProjectSaveBegin(_current);

            save(false);

            if (ProjectSaveEnd != null)
                ProjectSaveEnd(_current);
        }

        public void QuickSave()
        {
            save(false);
        }

        public bool CreateProject(string Name, string UniqueId)
        {
            Project proj = new Project();
            // The directory is '<storage><UniqueId>/'. A name with an extension is stripped for
            // display, e.g. 'demo.world' gives the name 'demo'.
            proj.Path = _storage_dir + UniqueId + "/" + Name;
            proj.Name = Path.GetFileNameWithoutExtension(Name);
            proj.UniqueId = UniqueId;
            proj.CreationTime = DateTime.Now;

            // A duplicate UniqueId returns false without touching the engine.
            if (AddProject(proj))
            {
                __set_loading_proj(proj);


                if (ProjectCreated != null) ProjectCreated(proj);

                // Loads the template world, then saves it under the project name into the newly
                // created project directory.
                World.@get().setPath(template_dir);
                World.@get().setScriptName("../x64/resources/template/template");
                World.@get().loadWorld(template_name);

                DirHelper.CreateDirectory(proj.Directory);
                Console.@get().run(string.Format("world_save \"{0}\"", proj.Name));
                AsyncLoader.instance.finishAsyncLoadWorld();
                return true;

            }
            else return false;
        }

        public bool DeleteProject(Project proj)
        {
            // The current project cannot be deleted, and its list entry is removed only after its
            // files have been deleted.
            if (proj == _current) return false;

            if (!proj.deleteResource())
            {
                return false;
            }

            if (ProjectDeleted != null)
                ProjectDeleted(proj);

            return _projects.Remove(proj);
        }

        public Project FindProject(string UniqueId)
        {
            return _projects.Find((p => { return p.UniqueId == UniqueId; }));
        }

        public bool AddProject(Project proj)
        {
            if (FindProject(proj.UniqueId) != null) return false;
            _projects.Add(proj);
            return true;
        }

        public void OpenProject(string UniqueId)
        {
            // Reloads storage first so that a project added on disk is found; Find stops at the
            // first match, which is opened from inside the predicate.
            __reload_storage();

            _projects.Find((p) =>
            {
                bool found = p.UniqueId == UniqueId;
                if (found) OpenProject(p);
                return found;
            });
        }

        public void OpenProject(Project project)
        {
            // Opening the project that is already loading does nothing.
            if (_loading_proj == project) return;
            __set_loading_proj(project);

            if (ProjectLoadBegin != null) ProjectLoadBegin(project);

            // Packages in the project's worlds folder are mounted before the world loads.
            project.tryLoadPackages();

            long time = Timer.getTime();
            // Starts the loader thread before loadWorld so that parsing runs alongside the
            // engine's world load.
            _proj_thread = new System.Threading.Thread(__thread_load_proj);
            _proj_thread.Start(project.Proj);
            
            // The project's splash.config overrides SplashFile. A non-empty path not ending in
            // .swf is shown as an image; anything else, including an empty path, goes to setWorld.
            string splash = SplashFile;
            if (project.HasSplash()) splash = project.GetSplashFile();
            if (!string.IsNullOrEmpty(splash) && Path.GetExtension(splash).ToLower()!=".swf")
            {
                Splash.@get().setWorldImage(new Image(splash), 24);
            }
            else 
            {
                Splash.@get().setWorld(splash, 0);
            }
            Splash.@get().setWorldText(project.Name);

            //if file does exist . world_name<.cpp> else template.
            // it means, world script name will still be template!
            if (File.Exists(project.Directory+project.Name+".cpp"))
            {
                World.@get().setScriptName(project.Directory + project.Name);
            }
            else
            {
                World.@get().setScriptName("../x64/resources/template/template");
            }
            World.@get().setPath(project.Directory);
            World.@get().loadWorld(project.Name);


            Log.message("Loading {0}[{1}] in {2}ms.\n", project.Name, project.UniqueId, ((Timer.getTime() - time) * 1000 / 1000000));
            AsyncLoader.instance.checkAsyncLoadWorld();
        }

        public bool Import(string file, Func<bool> func_override)
        {
            // Only an existing .pak file is accepted; its name without the extension becomes the
            // UniqueId, e.g. 'p01.pak' gives 'p01'.
            if (string.IsNullOrEmpty(file) || Path.GetExtension(file).ToLower() != ".pak" ||
                !File.Exists(file)) return false;

            string unique_code = Path.GetFileNameWithoutExtension(file);

            Project proj = FindProject(unique_code);
            // An existing project with that id is replaced only if func_override is given and
            // returns true; its files are deleted first.
            if (proj != null)
            {
                if (func_override != null)
                {
                    if (!func_override())
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                proj.deleteResource();
                _projects.Remove(proj);
            }

            string dir = Storage + "/" + unique_code;
            if (ZipReader.UnZip(file, dir))
            {
                // Returns true once unzipped even if no .world file is found; in that case no
                // project is added.
                Project p = __load_local_project(dir, unique_code);
                if (p != null) _projects.Add(p);
                return true;
            }
            else return false;
        }

        public void Export(Project project, string file, Action<string, int, int> callback)
        {
            ZipWriter writer = new ZipWriter(file, callback);
            writer.AddDirectory(project.Directory);
            writer.Finish();
        }

        public void Refresh()
        {
            __reload_storage();
        }

        public static string GetPath(string path)
        {
            // Converts backslashes to slashes, then removes the current project directory, data
            // path and app path wherever they occur. For example, with directory 'D:/s/p01/',
            // 'D:\s\p01\a.mesh' becomes 'a.mesh'.
            path = path.Replace('\\', '/');
            if (Instance.Current != null)
            {
                path = path.Replace(Instance.Current.Directory, "");
            }
            path = path.Replace(Engine.@get().getDataPath(), "");
            path = path.Replace(Engine.@get().getAppPath(), "");

            return path;
        }
    }

    /// <summary>
    /// Path is '&lt;directory&gt;/&lt;name&gt;' without an extension, and Directory, Proj and World
    /// are derived from it; packages lists files this project loaded into the engine file system.
    /// </summary>
    public class Project
    {
        private List<string> packages = new List<string>();

        [System.ComponentModel.DisplayName("项目名称")]
        public string Name { get; set; }

        [System.ComponentModel.Browsable(false)]
        public string Path { get; set; }

        [System.ComponentModel.Browsable(false)]
        public string Proj
        {
            // A bare file name, not a path.
            get { return Name + ".proj"; }
        }

        [System.ComponentModel.Browsable(false)]
        public string World
        {
            get { return Name + ".world"; }
        }

        // helper function
        public bool HasSplash()
        {
            return File.Exists(Directory + "splash.config");
        }

        public string GetSplashFile()
        {
            if (File.Exists(Directory + "splash.config"))
            {
                // The file's content is used as the splash file path.
                return File.ReadAllText(Directory + "splash.config");
            }
            else return string.Empty;
        }

        public System.Drawing.Image getThumbnail()
        {
            string file = Directory + "thumbnail.jpg";

            if (File.Exists(file))
            {
                Image img = new Image();
                // Returns null when the image fails to load.
                if (img.load(file) == 0) return null;
                return ImageHelper.GetDrawingImage(img);
            }
            else return null;
        }

        [System.ComponentModel.Browsable(false)]
        public string Directory
        {
            get
            {
                // The folder of Path with forward slashes and a trailing slash, e.g.
                // 'D:/s/p01/demo' gives 'D:/s/p01/'.
                return System.IO.Path.GetDirectoryName(Path).Replace('\\', '/') + "/";
            }
        }

        [System.ComponentModel.Browsable(false)]
        public string RelativeDir
        {
            get
            {
                return UniqueId + "/";
            }
        }

        [System.ComponentModel.DisplayName("项目编号")]
        public string UniqueId { get; set; }

        [System.ComponentModel.DisplayName("项目类型")]
        public virtual string Type
        {
            get { return "本地项目"; }
        }

        [System.ComponentModel.DisplayName("创建时间")]
        public DateTime CreationTime { get; set; }

        [System.ComponentModel.DisplayName("最后修改时间")]
        public DateTime ModifyTime { get; set; }

        [System.ComponentModel.Browsable(false)]
        public IEnumerable<string> Packages
        {
            get { return packages; }
        }

        private void release_package(string file)
        {
            // A package is removed only if the engine currently has it loaded.
            if (FileSystem.@get().findPackage(file) != -1)
                FileSystem.@get().removePackage(file);
        }

        public void releasePackages()
        {
            foreach (var p in packages)
            {
                release_package(p);
            }
        }

        public void clearPackages()
        {
            releasePackages();
            packages.Clear();
        }

        public void addPackage(string file, string ext)
        {
            // Keeps one list entry per file; loadPackage is still called and skips files that are
            // already loaded.
            if (!packages.Contains(file))
            {
                packages.Add(file);
            }
            loadPackage(file, ext);
        }

        public void removePackage(string file)
        {
            release_package(file);
            packages.Remove(file);
        }

        public static void loadPackage(string file, string ext)
        {
            // A package that is already loaded is neither reloaded nor timed.
            if (FileSystem.@get().findPackage(file) == -1)
            {
                long time = Timer.getTime();
                FileSystem.@get().loadPackage(file, ext);
                System.Console.WriteLine("Loading \"{0}\" {1} ms", file, ((Timer.getTime() - time) / 1000));
            }
        }

        internal void tryLoadPackages()
        {
            // Every file in the worlds folder is loaded as a zip package, whatever its extension.
            string dir = Directory + "worlds";

            if (System.IO.Directory.Exists(dir))
            {
                string[] files = System.IO.Directory.GetFiles(dir);
                foreach (var f in files) loadPackage(f, "zip");
            }
        }

        internal bool deleteResource()
        {
            try
            {
                // Deletes the project directory recursively; on an exception it logs the message
                // and returns false.
                if (System.IO.Directory.Exists(Directory))
                    System.IO.Directory.Delete(this.Directory, true);
            }
            catch (Exception e)
            {
                Log.error("ProjectManager.delete failed {0}\n", e.Message);
                return false;
            }
            return true;
        }
    }
}
