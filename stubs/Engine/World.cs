// Stand-in for the 3D engine (draberen.clr.engine): the World (loading and saving .world files),
// the Editor (the world's node list) and WorldIntersection. Not the real engine.
//
// A .world file is the stand-in's own XML:
// <world> <material_library>file.mat</material_library> <property_library>file.prop</property_library>
//   <node type="10" id="5" name="box" enabled="1" mesh="meshes/box.mesh" reference="x.node" radius="0.5">
//     <transform>16 numbers, column by column (m00 m10 m20 m30 m01 ... m03 m13 m23 m33)</transform>
//     <bounds>min_x min_y min_z max_x max_y max_z</bounds> <data>text</data>
//     <surface name="s" material="m" property="p" enabled="0" intersection_mask="5" .../> <node>child</node>
//   </node> </world>
// Transforms are relative to the parent node; a .node file holds one <node> element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace DrabeRen
{
    public partial class Editor
    {
        static readonly Editor instance = new Editor();
        internal readonly List<Node> nodes = new List<Node>();

        public static Editor get() => instance;
        public int isLoaded() => World.get().isLoaded();
        public int getNumNodes() => nodes.Count;
        public Node getNode(int num) => nodes[num];
        public void needReload() { }

        // Adds the node and its children to the world's nodes; the editor logics get nodeAdded.
        public int addNode(Node node, int owner = 0)
        {
            var list = new List<Node>();
            node.getHierarchy(list);
            foreach (Node n in list.Where(n => !nodes.Contains(n)).ToList())
            {
                nodes.Add(n);
                World.logics(l => l.nodeAdded(n));
            }
            return 1;
        }
    }

    public partial class WorldIntersection
    {
    }

    public partial class FileSystem
    {
        internal static bool isMounted(string path) { lock (dirs) return dirs.Contains(dir(path)); }
    }

    public partial class World
    {
        static readonly World instance = new World();
        string path = "", name = "";
        int loaded;

        public static World get() => instance;
        public void setPath(string path) => this.path = path ?? "";
        // The stand-in runs no world scripts.
        public void setScriptName(string name) { }
        public string getName() => name;
        public int isLoaded() => loaded;

        internal static void logics(Action<EditorLogic> call)
        {
            if (Engine.get() != null) foreach (EditorLogic l in Engine.get().editor_logics.ToArray()) call(l);
        }

        static XmlElement read(string file, string name)
        {
            var doc = new XmlDocument();
            try { doc.Load(file); return doc.DocumentElement; }
            catch (Exception) { Log.error("World::loadWorld(): can't load \"{0}\" world\n", name); return null; }
        }

        // Reads <path><name>.world: the old world is shut down and cleared, the new nodes are
        // added (no nodeAdded: the logics read the world's nodes at worldInit), then worldInit.
        public int loadWorld(string name)
        {
            string file = FileSystem.findFile(path + name + ".world");
            XmlElement root = file == null ? null : read(file, name);
            if (root == null)
            {
                if (file == null) Log.error("World::loadWorld(): can't find \"{0}\" world\n", path + name + ".world");
                return 0;
            }
            if (loaded == 1) logics(l => l.worldShutdown());
            clear();
            this.name = name;
            loaded = 1;
            addNodes(root, file, false);
            logics(l => l.worldInit());
            return 1;
        }

        // Adds the nodes (and libraries) of a world file to the current scene.
        public int addWorld(string file)
        {
            string path = FileSystem.findFile(file);
            XmlElement root = path == null ? null : read(path, file);
            if (root == null) return 0;
            addNodes(root, path);
            return 1;
        }

        void addNodes(XmlElement root, string file, bool announce = true)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(file)).Replace('\\', '/') + "/";
            // Library names are relative to the mounted folders; the world's folder is mounted
            // while they load.
            bool mount = !FileSystem.isMounted(dir);
            if (mount) FileSystem.addDirectory(dir);
            foreach (XmlElement e in root.ChildNodes.OfType<XmlElement>())
                if (e.Name == "material_library") Materials.get().addWorldLibrary(e.InnerText);
                else if (e.Name == "property_library") Properties.get().addWorldLibrary(e.InnerText);
            if (mount) FileSystem.removeDirectory(dir);
            foreach (XmlElement e in root.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "node"))
                if (announce) Editor.get().addNode(readNode(e, dir)); else readNode(e, dir).getHierarchy(Editor.get().nodes);
        }

        // The world libraries are unloaded, the world's nodes deleted; editor logics get clear.
        void clear()
        {
            foreach (string lib in Enumerable.Range(0, Materials.get().getNumWorldLibraries()).Select(Materials.get().getWorldLibraryName).ToList())
                Materials.get().removeWorldLibrary(lib);
            foreach (string lib in Enumerable.Range(0, Properties.get().getNumWorldLibraries()).Select(Properties.get().getWorldLibraryName).ToList())
                Properties.get().removeWorldLibrary(lib);
            foreach (Node n in Editor.get().nodes) n.destroy();
            Editor.get().nodes.Clear();
            AsyncQueue.get().clear();
            logics(l => l.clear());
        }

        // World save (console world_save): the logics' worldSave first (they write node data and
        // resources), then the world file in the save folder and the editable world libraries.
        internal void saveWorld(string name)
        {
            if (loaded == 0) { Log.error("World::saveWorld(): world is not loaded\n"); return; }
            logics(l => l.worldSave());
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("world");
            doc.AppendChild(root);
            for (int i = 0; i < Materials.get().getNumWorldLibraries(); i++)
                root.AppendChild(doc.CreateElement("material_library")).InnerText = Materials.get().getWorldLibraryName(i);
            for (int i = 0; i < Properties.get().getNumWorldLibraries(); i++)
                root.AppendChild(doc.CreateElement("property_library")).InnerText = Properties.get().getWorldLibraryName(i);
            foreach (Node n in Editor.get().nodes.Where(n => !Editor.get().nodes.Contains(n.getParent())))
                root.AppendChild(writeNode(doc, n));
            if (save(doc, name + ".world") == 0) return;
            this.name = name;
            Materials.get().saveWorldLibraries();
            Properties.get().saveWorldLibraries();
        }

        // World quit (console world_quit): worldShutdown, then the scene is cleared and unloaded.
        internal void quitWorld()
        {
            if (loaded == 0) return;
            logics(l => l.worldShutdown());
            clear();
            loaded = 0;
            name = "";
        }

        public int saveNode(string name, Node node)
        {
            var doc = new XmlDocument();
            doc.AppendChild(writeNode(doc, node));
            return save(doc, name);
        }

        static int save(XmlDocument doc, string name)
        {
            string file = FileSystem.savePath(name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                doc.Save(file);
                return 1;
            }
            catch (Exception) { Log.error("World: can't save \"{0}\" file\n", file); return 0; }
        }

        // A .node file's node (with its children), or null.
        internal static Node loadNodeFile(string name, string dir)
        {
            string file = find(name, dir);
            var doc = new XmlDocument();
            try { doc.Load(file); }
            catch (Exception) { return null; }
            return readNode(doc.DocumentElement, Path.GetDirectoryName(Path.GetFullPath(file)).Replace('\\', '/') + "/");
        }

        // A file name looked up in the file system, else next to the file that names it.
        static string find(string name, string dir) =>
            FileSystem.findFile(name) ?? (System.IO.File.Exists(dir + name) ? dir + name : null);

        static string str(IEnumerable<double> a) => string.Join(" ", a.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        static double[] nums(string s) =>
            s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        static int attr(XmlElement e, string name, int def) => e.HasAttribute(name) ? int.Parse(e.GetAttribute(name)) : def;

        static Node readNode(XmlElement e, string dir)
        {
            int type = attr(e, "type", Node.DUMMY);
            dmat4 t = dmat4.IDENTITY;
            if (e["transform"] != null) t.set(nums(e["transform"].InnerText));
            Node n = type == Node.OBJECT ? new ObjectMeshStatic() : type == Node.PARTICLES ? new ObjectParticles()
                : type == Node.REFERENCE ? new NodeReference(e.GetAttribute("reference"), dir) : new Node(type);
            n.setID(attr(e, "id", 0));
            n.setName(e.GetAttribute("name"));
            n.setEnabled(attr(e, "enabled", 1));
            n.transform = t;
            if (e["data"] != null) n.setData(e["data"].InnerText);
            if (e["bounds"] != null)
            {
                double[] b = nums(e["bounds"].InnerText);
                n.bounds = new BoundBox(new vec3((float)b[0], (float)b[1], (float)b[2]), new vec3((float)b[3], (float)b[4], (float)b[5]));
            }
            if (n is ObjectParticles p && e.HasAttribute("radius")) p.radius_mean = (float)nums(e.GetAttribute("radius"))[0];
            if (n is ObjectMeshStatic m && e.HasAttribute("mesh"))
            {
                var mesh = new Mesh();
                string file = find(e.GetAttribute("mesh"), dir);
                if (file != null && mesh.load(file) == 1) m.setMesh(mesh);
                m.setMeshName(e.GetAttribute("mesh"));
                // Unless meshes are made at once, the mesh is created through the async queue.
                if (file != null && Console.get().getInt("render_manager_create_meshes") == 0) m.pending_mesh = m.getMeshName();
            }
            if (n is Object o)
            {
                int i = 0;
                foreach (XmlElement se in e.ChildNodes.OfType<XmlElement>().Where(x => x.Name == "surface"))
                {
                    if (i == o.surfaces.Count) o.surfaces.Add(new Object.Surface { name = se.GetAttribute("name") });
                    Object.Surface s = o.surfaces[i++];
                    s.material = se.GetAttribute("material");
                    s.property = se.GetAttribute("property");
                    for (int k = 0; k < s.ints.Length; k++) s.ints[k] = attr(se, Object.INT_NAMES[k], s.ints[k]);
                    for (int k = 0; k < s.floats.Length; k++)
                        if (se.HasAttribute(Object.FLOAT_NAMES[k])) s.floats[k] = float.Parse(se.GetAttribute(Object.FLOAT_NAMES[k]), CultureInfo.InvariantCulture);
                }
            }
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>().Where(x => x.Name == "node"))
                n.addChild(readNode(c, dir));
            return n;
        }

        static XmlElement writeNode(XmlDocument doc, Node n)
        {
            XmlElement e = doc.CreateElement("node");
            e.SetAttribute("type", n.getType().ToString());
            e.SetAttribute("id", n.getID().ToString());
            e.SetAttribute("name", n.getName());
            e.SetAttribute("enabled", n.isEnabledSelf().ToString());
            if (n is ObjectMeshStatic m && m.getMeshName() != "") e.SetAttribute("mesh", m.getMeshName());
            if (n is NodeReference r) e.SetAttribute("reference", r.getNodeName());
            if (n is ObjectParticles p) e.SetAttribute("radius", p.radius_mean.ToString("R", CultureInfo.InvariantCulture));
            if (!MathLib.compare(n.transform, dmat4.IDENTITY, 0)) e.AppendChild(doc.CreateElement("transform")).InnerText = str(n.transform.get());
            BoundBox b = n is Object ? n.getBoundBox() : n.bounds;
            if (b.isValid() == 1)
            {
                vec3 lo = b.getMin(), hi = b.getMax();
                e.AppendChild(doc.CreateElement("bounds")).InnerText = str(new double[] { lo.x, lo.y, lo.z, hi.x, hi.y, hi.z });
            }
            if (n.getData() != "") e.AppendChild(doc.CreateElement("data")).InnerText = n.getData();
            if (n is Object o)
                foreach (Object.Surface s in o.surfaces)
                {
                    XmlElement se = doc.CreateElement("surface");
                    se.SetAttribute("name", s.name);
                    se.SetAttribute("material", s.material);
                    se.SetAttribute("property", s.property);
                    for (int k = 0; k < s.ints.Length; k++)
                        if (s.ints[k] != Object.INT_DEFAULTS[k]) se.SetAttribute(Object.INT_NAMES[k], s.ints[k].ToString());
                    for (int k = 0; k < s.floats.Length; k++)
                        if (s.floats[k] != Object.FLOAT_DEFAULTS[k]) se.SetAttribute(Object.FLOAT_NAMES[k], s.floats[k].ToString("R", CultureInfo.InvariantCulture));
                    e.AppendChild(se);
                }
            foreach (Node c in n.children) e.AppendChild(writeNode(doc, c));
            return e;
        }
    }
}
