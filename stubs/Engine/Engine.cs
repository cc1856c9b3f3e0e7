// Stand-in for the 3D engine (draberen.clr.engine): the engine instance and its frame loop, the
// logic base classes, App, Console, Input and Player. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("draberen.tests")]

namespace DrabeRen
{
    public partial class Engine
    {
        static Engine instance;
        readonly string[] args;
        readonly string app_path, data_path;
        readonly Player player = new Player();
        readonly List<SystemLogic> system_logics = new List<SystemLogic>();
        internal readonly List<EditorLogic> editor_logics = new List<EditorLogic>();
        internal readonly List<WorldLogic> world_logics = new List<WorldLogic>();

        Engine(string[] args)
        {
            this.args = args;
            Assembly entry = Assembly.GetEntryAssembly();
            string app = entry != null ? Path.GetDirectoryName(entry.Location) : AppDomain.CurrentDomain.BaseDirectory;
            app_path = folder(app);
            int i = Array.IndexOf(this.args, "-data_path");
            data_path = i >= 0 && i + 1 < this.args.Length ? folder(Path.Combine(app_path, this.args[i + 1])) : app_path;
        }

        static string folder(string path)
        {
            path = Path.GetFullPath(path).Replace('\\', '/');
            return path.EndsWith("/") ? path : path + "/";
        }

        public static Engine init(string[] args) { return instance = new Engine(args); }
        public static Engine get() { return instance; }
        public static bool isInitialized() { return instance != null; }

        public int getNumArgs() { return args.Length; }
        public string getArg(int num) { return args[num]; }
        public string getAppPath() { return app_path; }
        public string getDataPath() { return data_path; }
        // The stand-in has no plugins to load.
        public void addPlugin(string name) { }
        public Player getPlayer() { return player; }

        // The system and editor logics are added before main, which inits them; a world logic
        // (the project's script) comes and goes while frames run.
        public void addSystemLogic(SystemLogic logic) { system_logics.Add(logic); }
        public void addEditorLogic(EditorLogic logic) { editor_logics.Add(logic); }
        public int addWorldLogic(WorldLogic logic) { world_logics.Add(logic); logic.init(); return 1; }
        public void removeWorldLogic(WorldLogic logic) { world_logics.Remove(logic); }

        // Only the editor logics have per-frame callbacks that anything overrides.
        public void update()
        {
            Console.get().flush();
            App.get().frame();
            AsyncQueue.get().update();
            foreach (var l in editor_logics.ToArray()) l.update();
        }

        public void render()
        {
            foreach (var l in editor_logics.ToArray()) l.render();
            Render.get().first_frame = 0;
        }

        // Inits the logics, then runs frames, reading one console command per line from standard
        // input between frames, until quit or the end of input.
        public void main(Action frame)
        {
            foreach (var l in system_logics) l.init();
            foreach (var l in editor_logics) l.init();
            while (App.get().isDone() == 0)
            {
                frame();
                string line = System.Console.In.ReadLine();
                if (line == null) break;
                Console.get().run(line);
                Console.get().flush();
            }
        }

        public void shutdown()
        {
            App.get().done = 1;
            foreach (var l in editor_logics) l.shutdown();
            foreach (var l in system_logics) l.shutdown();
            foreach (var l in editor_logics) l.destroy();
        }
    }

    public partial class SystemLogic
    {
        public virtual int init() { return 1; }
        public virtual int shutdown() { return 1; }
    }

    public partial class WorldLogic
    {
        public virtual int init() { return 1; }
    }

    public partial class EditorLogic
    {
        public virtual int init() { return 1; }
        public virtual int shutdown() { return 1; }
        public virtual int destroy() { return 1; }
        public virtual int update() { return 1; }
        public virtual int render() { return 1; }
        public virtual void clear() { }
        public virtual int worldInit() { return 1; }
        public virtual int worldShutdown() { return 1; }
        public virtual int worldSave() { return 1; }
        public virtual int nodeAdded(Node node) { return 1; }
        public virtual int nodeReleased(Node node) { return 1; }
        public virtual int nodeRemoved(Node node) { return 1; }
        public virtual int nodeUpdated(Node node) { return 1; }
    }

    public partial class App
    {
        static readonly App instance = new App();
        internal volatile int done;
        bool fps_on = true;
        long last_frame;
        float fps;

        public static App get() { return instance; }
        public int isDone() { return done; }
        public void stopFps() { fps_on = false; }
        public void startFps() { fps_on = true; last_frame = 0; }
        public float getFps() { return fps; }
        // No window: no mouse buttons or wheel in a headless run.
        public int getMouseButton() { return 0; }
        public int getMouseAxis(int axis) { return 0; }

        // Frames per second from the time between two frames' updates.
        internal void frame()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (fps_on && last_frame != 0 && now > last_frame)
                fps = (float)System.Diagnostics.Stopwatch.Frequency / (now - last_frame);
            last_frame = fps_on ? now : 0;
        }
    }

    public partial class Input
    {
        // Raised with the button number; a headless run has no mouse, so nothing raises them.
        public static event Action<int> MouseDown;
        public static event Action<int> MouseUp;
    }

    public partial class Console
    {
        static readonly Console instance = new Console();
        readonly Queue<string> queue = new Queue<string>();
        readonly Dictionary<string, int> ints = new Dictionary<string, int>
        {
            { "render_manager_create_meshes", 0 },
            { "render_force_no_shadows", 0 },
        };

        public static Console get() { return instance; }

        // Queues a command line; flush runs the queued commands in order.
        public void run(string command) { lock (queue) queue.Enqueue(command); }

        public void flush()
        {
            while (true)
            {
                string line;
                lock (queue) { if (queue.Count == 0) return; line = queue.Dequeue(); }
                execute(line.Trim());
            }
        }

        public int getInt(string name) { lock (ints) return ints.TryGetValue(name, out int v) ? v : 0; }
        public void setInt(string name, int value) { lock (ints) ints[name] = value; }

        void execute(string line)
        {
            if (line == "") return;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim().Trim('"');
            switch (cmd)
            {
                case "quit": App.get().done = 1; break;
                case "world_load": World.get().loadWorld(arg); break;
                case "world_save": World.get().saveWorld(arg != "" ? arg : World.get().getName()); break;
                case "world_quit": World.get().quitWorld(); break;
                case "path_save": FileSystem.setSaveDir(arg); break;
                case "filesystem_reload": FileSystem.reload(); break;
                default:
                    bool known;
                    lock (ints) known = ints.ContainsKey(cmd);
                    if (!known) System.Console.WriteLine("Unknown command \"{0}\"", cmd);
                    else if (arg != "" && int.TryParse(arg, out int v)) setInt(cmd, v);
                    else System.Console.WriteLine("{0} = {1}", cmd, getInt(cmd));
                    break;
            }
        }
    }

    // The camera: world transform (the inverse modelview) and projection.
    public partial class Player
    {
        dmat4 transform = dmat4.IDENTITY;
        readonly mat4 projection = perspective(60, 4f / 3f, 0.1f, 10000);

        static mat4 perspective(float fov, float aspect, float znear, float zfar)
        {
            float f = 1 / (float)Math.Tan(fov * Math.PI / 360);
            mat4 m = new mat4();
            m.m00 = f / aspect; m.m11 = f;
            m.m22 = -(zfar + znear) / (zfar - znear); m.m23 = -2 * zfar * znear / (zfar - znear);
            m.m32 = -1;
            return m;
        }

        public dmat4 getWorldTransform() { return transform; }
        public void setWorldTransform(dmat4 transform) { this.transform = transform; }
        public dvec3 getWorldPosition() { return new dvec3(transform.m03, transform.m13, transform.m23); }
        public dmat4 getIModelview() { return transform; }
        public mat4 getProjection() { return projection; }

        // Inverse of the (rigid) world transform: transposed rotation, rotated negative position.
        public dmat4 getModelview()
        {
            dmat4 t = transform, m = dmat4.IDENTITY;
            m.m00 = t.m00; m.m01 = t.m10; m.m02 = t.m20;
            m.m10 = t.m01; m.m11 = t.m11; m.m12 = t.m21;
            m.m20 = t.m02; m.m21 = t.m12; m.m22 = t.m22;
            m.m03 = -(m.m00 * t.m03 + m.m01 * t.m13 + m.m02 * t.m23);
            m.m13 = -(m.m10 * t.m03 + m.m11 * t.m13 + m.m12 * t.m23);
            m.m23 = -(m.m20 * t.m03 + m.m21 * t.m13 + m.m22 * t.m23);
            return m;
        }
    }
}
