// Stand-in for the 3D engine (draberen.clr.engine): the engine instance and its frame loop, the
// logic base classes, App, Console, Input and Player. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("draberen.editor")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("draberen.tests")]

namespace DrabeRen
{
    public partial class Engine
    {
        static Engine instance;
        readonly string[] args;
        readonly string app_path, data_path;
        bool started;
        Player player = new Player();
        internal readonly List<string> plugins = new List<string>();
        internal readonly List<SystemLogic> system_logics = new List<SystemLogic>();
        internal readonly List<EditorLogic> editor_logics = new List<EditorLogic>();
        internal readonly List<WorldLogic> world_logics = new List<WorldLogic>();

        Engine(string[] args)
        {
            this.args = args ?? new string[0];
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

        public static Engine init(string[] args) { App.get().done = 0; return instance = new Engine(args); }
        public static Engine get() { return instance; }
        public static bool isInitialized() { return instance != null; }

        public int getNumArgs() { return args.Length; }
        public string getArg(int num) { return args[num]; }
        public string getAppPath() { return app_path; }
        public string getDataPath() { return data_path; }
        public int addPlugin(string name) { plugins.Add(name); return 1; }
        public Player getPlayer() { return player; }
        public void setPlayer(Player player) { this.player = player; }

        public int addSystemLogic(SystemLogic logic) { system_logics.Add(logic); if (started) logic.init(); return 1; }
        public int addEditorLogic(EditorLogic logic) { editor_logics.Add(logic); if (started) logic.init(); return 1; }
        public int addWorldLogic(WorldLogic logic)
        {
            if (logic == null || world_logics.Contains(logic)) return 0;
            world_logics.Add(logic);
            if (started) logic.init();
            return 1;
        }
        public int removeWorldLogic(WorldLogic logic)
        {
            if (!world_logics.Remove(logic)) return 0;
            if (started) logic.shutdown();
            return 1;
        }

        public int update()
        {
            Console.get().flush();
            App.get().frame();
            Visualizer.get().clear();
            foreach (var l in system_logics.ToArray()) l.update();
            foreach (var l in world_logics.ToArray()) l.update();
            foreach (var l in editor_logics.ToArray()) l.update();
            return 1;
        }

        public int render()
        {
            foreach (var l in system_logics.ToArray()) l.render();
            foreach (var l in world_logics.ToArray()) l.render();
            foreach (var l in editor_logics.ToArray()) l.render();
            Render.get().first_frame = 0;
            return 1;
        }

        // Inits the logics, then runs frames, reading one console command per line from standard
        // input between frames, until quit or the end of input.
        public int main(Action frame = null)
        {
            if (!started)
            {
                started = true;
                foreach (var l in system_logics.ToArray()) l.init();
                foreach (var l in editor_logics.ToArray()) l.init();
                foreach (var l in world_logics.ToArray()) l.init();
            }
            while (App.get().isDone() == 0)
            {
                if (frame != null) frame(); else { update(); render(); }
                if (App.get().isDone() == 1) break;
                string line = System.Console.In.ReadLine();
                if (line == null) break;
                Console.get().run(line);
                Console.get().flush();
            }
            App.get().done = 1;
            return 1;
        }

        public void shutdown()
        {
            App.get().done = 1;
            foreach (var l in world_logics.ToArray()) l.shutdown();
            foreach (var l in editor_logics.ToArray()) l.shutdown();
            foreach (var l in system_logics.ToArray()) l.shutdown();
            foreach (var l in world_logics.ToArray()) l.destroy();
            foreach (var l in editor_logics.ToArray()) l.destroy();
            foreach (var l in system_logics.ToArray()) l.destroy();
            started = false;
            instance = null;
        }
    }

    public partial class SystemLogic
    {
        public virtual int init() { return 1; }
        public virtual int shutdown() { return 1; }
        public virtual int destroy() { return 1; }
        public virtual int update() { return 1; }
        public virtual int render() { return 1; }
    }

    public partial class WorldLogic
    {
        public virtual int init() { return 1; }
        public virtual int shutdown() { return 1; }
        public virtual int destroy() { return 1; }
        public virtual int update() { return 1; }
        public virtual int render() { return 1; }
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
        mat4 projection = perspective(60, 4f / 3f, 0.1f, 10000);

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
        public void setProjection(mat4 projection) { this.projection = projection; }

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
