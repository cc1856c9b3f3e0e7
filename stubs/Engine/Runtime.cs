// Stand-in for the 3D engine (draberen.clr.engine): Render settings, Gui dictionaries, Image
// (through System.Drawing), AsyncQueue, Visualizer and Splash. Nothing is drawn. Not the real engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace DrabeRen
{
    public partial class Render
    {
        static readonly Render instance = new Render();
        vec4 ambient = new vec4(0.2f, 0.2f, 0.2f, 1), background = new vec4(0, 0, 0, 1);
        string post_materials = "";
        internal int first_frame = 1;

        public static Render get() { return instance; }
        public vec4 getAmbientColor() { return ambient; }
        public void setAmbientColor(vec4 color) { ambient = color; }
        public vec4 getBackgroundColor() { return background; }
        public void setBackgroundColor(vec4 color) { background = color; }
        public string getPostMaterials() { return post_materials; }
        public void setPostMaterials(string names) { post_materials = names ?? ""; }
        public int isFirstFrame() { return first_frame; }
    }

    // Dictionaries are plain text files: one "source=translation" a line, split at the first
    // '='; blank lines and lines starting with '#' are skipped.
    public partial class Gui
    {
        static readonly Gui instance = new Gui();
        readonly Dictionary<string, string> words = new Dictionary<string, string>();

        public static Gui get() { return instance; }

        public int addDictionary(string file, string language)
        {
            string path = FileSystem.findFile(file);
            if (path == null) return 0;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#")) words[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return 1;
        }

        public int hasTranslation(string source) { return source != null && words.ContainsKey(source) ? 1 : 0; }
        public string translate(string source) { return words[source]; }
    }

    // An image held as a System.Drawing bitmap. Format 2 is RGB8, the one the callers convert to.
    public partial class Image
    {
        const int FORMAT_RGB8 = 2;
        Bitmap bitmap;

        public Image() { }
        public Image(string file) { load(file); }

        public int load(string file)
        {
            string path = FileSystem.findFile(file);
            if (path == null) return 0;
            try { using (var b = new Bitmap(path)) bitmap = new Bitmap(b); }
            catch (ArgumentException) { return 0; }
            return 1;
        }

        public int convertToFormat(int format)
        {
            if (format != FORMAT_RGB8) return 0;
            Bitmap b = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb);
            bitmap.Dispose();
            bitmap = b;
            return 1;
        }

        // JPEG files get the quality (0..1); others are PNG.
        public int save(string file, float quality)
        {
            string path = FileSystem.savePath(file);
            string ext = Path.GetExtension(path).ToLower();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            if (ext == ".jpg" || ext == ".jpeg")
            {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var param = new EncoderParameters(1);
                param.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(quality * 100));
                bitmap.Save(path, codec, param);
            }
            else bitmap.Save(path, ImageFormat.Png);
            return 1;
        }
    }

    // Mesh data is read with the world; objects asked to render before their mesh is created wait
    // in the queue, and each frame's update creates a few of them, counting them and running the
    // mesh callbacks. The counts start over once the queue is empty.
    public partial class AsyncQueue
    {
        public delegate void AsyncQueueCallback(string name, int id);
        public const int ASYNC_QUEUE_CALLBACK_MESH = 3;
        const int MESHES_PER_FRAME = 2;
        static readonly AsyncQueue instance = new AsyncQueue();
        readonly List<KeyValuePair<int, AsyncQueueCallback>> callbacks = new List<KeyValuePair<int, AsyncQueueCallback>>();
        readonly Queue<Object> queue = new Queue<Object>();
        int loaded_meshes;

        internal void enqueue(Object obj)
        {
            if (queue.Contains(obj)) return;
            queue.Enqueue(obj);
        }

        internal void update()
        {
            for (int i = 0; i < MESHES_PER_FRAME && queue.Count > 0; i++)
            {
                Object obj = queue.Dequeue();
                string name = obj.pending_mesh;
                obj.pending_mesh = null;
                loaded_meshes++;
                meshLoaded(name, obj.getID());
            }
            if (queue.Count == 0) clear();
        }

        // The world's nodes are gone: nothing waits any more.
        internal void clear()
        {
            queue.Clear();
            loaded_meshes = 0;
        }

        public static AsyncQueue get() { return instance; }
        public int getNumLoadedMeshes() { return loaded_meshes; }
        public int getNumQueuedMeshes() { return queue.Count; }
        public void addCallback(int type, AsyncQueueCallback callback) { callbacks.Add(new KeyValuePair<int, AsyncQueueCallback>(type, callback)); }

        void meshLoaded(string name, int id)
        {
            foreach (var c in callbacks.ToArray()) if (c.Key == ASYNC_QUEUE_CALLBACK_MESH) c.Value(name, id);
        }
    }

    // Nothing is drawn: the debug shapes and the loading screen show nowhere.
    public partial class Visualizer
    {
        static readonly Visualizer instance = new Visualizer();

        public static Visualizer get() { return instance; }
        public void renderBoundBox(BoundBox bb, dmat4 transform, vec4 color) { }
        public void renderMessage3D(dvec3 position, vec3 center, string text, vec4 color, int outline) { }
    }

    public partial class Splash
    {
        static readonly Splash instance = new Splash();

        public static Splash get() { return instance; }
        public void setWorldText(string text) { }
        public void setWorldImage(Image image, int param) { }
        public void setWorld(string file, int param) { }
    }
}
