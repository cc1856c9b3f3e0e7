// Stand-in for the 3D engine (draberen.clr.engine): the scene (Node, Object, ObjectMeshStatic,
// Mesh, NodeReference, ObjectParticles) and the one table of node type numbers. Not the real engine.
// A node keeps its transform relative to its parent (a referenced node: to its NodeReference).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace DrabeRen
{
    // The node type numbers; Node, Node.TYPE and ENUM_NODE_TYPE use the same ones.
    public static partial class NodeType
    {
        public const int DUMMY_NODE = 0, EXTERN_NODE = 1, POINT_NODE = 2, DATA_NODE = 3, REFERENCE_NODE = 4,
            NODE_REFERENCE = 4, PATH_NODE = 5, DECAL_NODE = 6, FLARE_NODE = 7, GEOM_LINE_NODE = 8, OBJECT_NODE = 10,
            PARTICLE_NODE = 11, DISPLAYED_PHYSX_NODE = 20, WORLD_FOLDER_NODE = 21, WORLD_PROP_FOLDER_NODE = 22, BLANK_NODE = 23;
    }

    public enum ENUM_NODE_TYPE
    {
        NODE_TYPE_OBJECT = NodeType.OBJECT_NODE,
        NODE_TYPE_OBJECT_PARTICLES = NodeType.PARTICLE_NODE, NODE_TYPE_OBJECT_DISPLAYED_PHYSX = NodeType.DISPLAYED_PHYSX_NODE,
        NODE_TYPE_WORLD_FOLDER = NodeType.WORLD_FOLDER_NODE, NODE_TYPE_WORLD_PROP_FOLDER = NodeType.WORLD_PROP_FOLDER_NODE,
        NODE_TYPE_BLANK_NODE = NodeType.BLANK_NODE,
    }

    public partial class Node
    {
        public const int DUMMY = NodeType.DUMMY_NODE, EXTERN = NodeType.EXTERN_NODE, REFERENCE = NodeType.REFERENCE_NODE,
            OBJECT = NodeType.OBJECT_NODE, PARTICLES = NodeType.PARTICLE_NODE;

        public static partial class TYPE
        {
            public const int POINT = NodeType.POINT_NODE, DECAL = NodeType.DECAL_NODE, FLARE = NodeType.FLARE_NODE,
                GEOM_LINE = NodeType.GEOM_LINE_NODE, PARTICLES = NodeType.PARTICLE_NODE;
        }

        static readonly Dictionary<int, Node> all = new Dictionary<int, Node>();
        static int next_id = 1;

        int id, type, enabled = 1;
        bool alive = true;
        string name = "", data = "";
        Node parent;
        internal Node owner; // the NodeReference a referenced node belongs to
        internal readonly List<Node> children = new List<Node>();
        internal dmat4 transform = dmat4.IDENTITY;
        internal BoundBox bounds = new BoundBox(); // stored local bounds (valid only when set)

        public Node(int type) { this.type = type; setID(0); }

        // Takes the wanted id when it is free, else the next unused one.
        internal void setID(int want)
        {
            lock (all)
            {
                if (id != 0) all.Remove(id);
                id = want > 0 && !all.ContainsKey(want) ? want : next_id;
                while (all.ContainsKey(id)) id = ++next_id;
                next_id = System.Math.Max(next_id, id + 1);
                all[id] = this;
            }
        }

        public static Node getNode(int id) { lock (all) return all.TryGetValue(id, out Node n) ? n : null; }
        public static int isNode(int id) { lock (all) return all.ContainsKey(id) ? 1 : 0; }

        public int getID() => id;
        public int getType() => type;
        public string getName() => name;
        public void setName(string name) => this.name = name ?? "";
        public string getData() => data;
        public void setData(string data) => this.data = data ?? "";
        public int isObject() => this is Object ? 1 : 0;
        public int isExtern() => type == EXTERN ? 1 : 0;
        public bool checkPtr() => alive;
        public void release() { }

        public int isEnabledSelf() => enabled;
        public int isEnabled() => enabled == 1 && (parent ?? owner) is Node p ? p.isEnabled() : enabled;
        public void setEnabled(int enable) => enabled = enable != 0 ? 1 : 0;

        public Node getParent() => parent;
        public int getNumChildren() => children.Count;
        public Node getChild(int num) => children[num];
        public void addChild(Node n)
        {
            n.parent?.children.Remove(n);
            n.parent = this;
            children.Add(n);
        }

        // The node and all its descendants, parents first.
        public void getHierarchy(List<Node> list)
        {
            list.Add(this);
            foreach (Node c in children) c.getHierarchy(list);
        }

        public dmat4 getWorldTransform() => (parent ?? owner) is Node p ? p.getWorldTransform() * transform : transform;
        public void setWorldTransform(dmat4 w) => transform = (parent ?? owner) is Node p ? inverse(p.getWorldTransform()) * w : w;
        public dvec3 getWorldPosition() => getWorldTransform().getColumn3(3);

        // Local bounds: the node's own (mesh or stored); invalid for a node without any.
        internal virtual BoundBox localBounds() => bounds;
        // Nodes whose world bounds count for a node without bounds of its own.
        internal virtual IEnumerable<Node> subNodes() => children;

        public BoundBox getBoundBox() => localBounds();
        public BoundSphere getBoundSphere() => new BoundSphere(localBounds());
        public WorldBoundBox getWorldBoundBox()
        {
            if (localBounds().isValid() == 1) return new WorldBoundBox(localBounds(), getWorldTransform());
            var box = new WorldBoundBox();
            foreach (Node n in subNodes())
            {
                WorldBoundBox b = n.getWorldBoundBox();
                if (b.isValid() == 1) { box.expand(b.getMin()); box.expand(b.getMax()); }
            }
            return box;
        }
        public WorldBoundSphere getWorldBoundSphere()
        {
            if (localBounds().isValid() == 1) return new WorldBoundSphere(getBoundSphere(), getWorldTransform());
            WorldBoundBox b = getWorldBoundBox();
            return b.isValid() == 1 ? new WorldBoundSphere(b.getCenter(), MathLib.length(b.getMax() - b.getCenter())) : new WorldBoundSphere();
        }

        // Deletes the node, its children and a referenced node (checkPtr false, no id).
        internal virtual void destroy()
        {
            alive = false;
            lock (all) all.Remove(id);
            foreach (Node c in children) c.destroy();
        }

        static dmat4 inverse(dmat4 m)
        {
            double a = m.m00, b = m.m01, c = m.m02, d = m.m10, e = m.m11, f = m.m12, g = m.m20, h = m.m21, i = m.m22;
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (det == 0) return dmat4.IDENTITY;
            var r = dmat4.IDENTITY;
            r.m00 = (e * i - f * h) / det; r.m01 = (c * h - b * i) / det; r.m02 = (b * f - c * e) / det;
            r.m10 = (f * g - d * i) / det; r.m11 = (a * i - c * g) / det; r.m12 = (c * d - a * f) / det;
            r.m20 = (d * h - e * g) / det; r.m21 = (b * g - a * h) / det; r.m22 = (a * e - b * d) / det;
            r.setColumn3(3, -(r * m.getColumn3(3)));
            return r;
        }
    }

    // An object: a node with surfaces; each surface has a material and a property (by name, or an
    // inherited copy of its own), its enabled flag, masks, shadow flags and distances.
    public partial class Object : Node
    {
        internal static readonly string[] INT_NAMES = { "enabled", "decal", "cast_shadow", "receive_shadow", "cast_world_shadow",
            "receive_world_shadow", "intersection", "collision", "light_mask", "decal_mask", "viewport_mask",
            "intersection_mask", "collision_mask", "min_parent", "max_parent" };
        internal static readonly int[] INT_DEFAULTS = { 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, 1, 1, 0, 0 };
        internal static readonly string[] FLOAT_NAMES = { "min_visible_distance", "max_visible_distance", "min_fade_distance", "max_fade_distance" };
        internal static readonly float[] FLOAT_DEFAULTS = { 0, float.PositiveInfinity, 0, 0 };

        internal class Surface : Mesh.Surface
        {
            internal string material = "", property = "";
            internal int[] ints = (int[])INT_DEFAULTS.Clone();
            internal float[] floats = (float[])FLOAT_DEFAULTS.Clone();
            internal Material material_inherit;
            internal Property property_inherit;
            internal BoundBox box = new BoundBox();
        }
        internal readonly List<Surface> surfaces = new List<Surface>();

        internal Object(int type) : base(type) { }
        public static Object cast(Node node) => node as Object;

        internal override BoundBox localBounds()
        {
            var box = new BoundBox();
            foreach (Surface s in surfaces) if (s.box.isValid() == 1) { box.expand(s.box.getMin()); box.expand(s.box.getMax()); }
            return box.isValid() == 1 ? box : bounds;
        }

        public int getNumSurfaces() => surfaces.Count;
        // The mesh file not yet created for rendering (null once it is): asking to render queues it.
        internal string pending_mesh;
        public int hasRender()
        {
            if (pending_mesh == null) return 1;
            AsyncQueue.get().enqueue(this);
            return 0;
        }
        public int isVisible() => isEnabled() == 1 && surfaces.Any(s => s.ints[0] == 1) ? 1 : 0;

        int geti(int surface, int k) => surfaces[surface].ints[k];
        void seti(int surface, int k, int v) => surfaces[surface].ints[k] = v;
        public int isEnabled(int surface) => geti(surface, 0);
        public void setEnabled(int enable, int surface) => seti(surface, 0, enable != 0 ? 1 : 0);
        public int getDecal(int surface) => geti(surface, 1);
        public void setDecal(int decal, int surface) => seti(surface, 1, decal);
        public int getCastShadow(int surface) => geti(surface, 2);
        public void setCastShadow(int enable, int surface) => seti(surface, 2, enable);
        public int getReceiveShadow(int surface) => geti(surface, 3);
        public void setReceiveShadow(int enable, int surface) => seti(surface, 3, enable);
        public int getCastWorldShadow(int surface) => geti(surface, 4);
        public void setCastWorldShadow(int enable, int surface) => seti(surface, 4, enable);
        public int getReceiveWorldShadow(int surface) => geti(surface, 5);
        public void setReceiveWorldShadow(int enable, int surface) => seti(surface, 5, enable);
        public int getIntersection(int surface) => geti(surface, 6);
        public void setIntersection(int enable, int surface) => seti(surface, 6, enable);
        public int getCollision(int surface) => geti(surface, 7);
        public void setCollision(int enable, int surface) => seti(surface, 7, enable);
        public int getLightMask(int surface) => geti(surface, 8);
        public void setLightMask(int mask, int surface) => seti(surface, 8, mask);
        public int getDecalMask(int surface) => geti(surface, 9);
        public void setDecalMask(int mask, int surface) => seti(surface, 9, mask);
        public int getViewportMask(int surface) => geti(surface, 10);
        public void setViewportMask(int mask, int surface) => seti(surface, 10, mask);
        public int getIntersectionMask(int surface) => geti(surface, 11);
        public void setIntersectionMask(int mask, int surface) => seti(surface, 11, mask);
        public int getCollisionMask(int surface) => geti(surface, 12);
        public void setCollisionMask(int mask, int surface) => seti(surface, 12, mask);
        public int getMinParent(int surface) => geti(surface, 13);
        public void setMinParent(int parent, int surface) => seti(surface, 13, parent);
        public int getMaxParent(int surface) => geti(surface, 14);
        public void setMaxParent(int parent, int surface) => seti(surface, 14, parent);
        public float getMinVisibleDistance(int surface) => surfaces[surface].floats[0];
        public void setMinVisibleDistance(float distance, int surface) => surfaces[surface].floats[0] = distance;
        public float getMaxVisibleDistance(int surface) => surfaces[surface].floats[1];
        public void setMaxVisibleDistance(float distance, int surface) => surfaces[surface].floats[1] = distance;
        public float getMinFadeDistance(int surface) => surfaces[surface].floats[2];
        public void setMinFadeDistance(float distance, int surface) => surfaces[surface].floats[2] = distance;
        public float getMaxFadeDistance(int surface) => surfaces[surface].floats[3];
        public void setMaxFadeDistance(float distance, int surface) => surfaces[surface].floats[3] = distance;

        public string getMaterialName(int surface) => surfaces[surface].material;
        public int setMaterial(string name, int surface)
        {
            surfaces[surface].material = name ?? "";
            surfaces[surface].material_inherit = null;
            return 1;
        }
        // By surface names: "*" (all surfaces) is the one selection the callers make.
        public int setMaterial(string name, string surfaces)
        {
            if (surfaces != "*") return 0;
            for (int i = 0; i < this.surfaces.Count; i++) setMaterial(name, i);
            return 1;
        }
        public Material getMaterial(int surface) =>
            surfaces[surface].material_inherit ?? (surfaces[surface].material == "" ? null : Materials.get().findMaterial(surfaces[surface].material));
        public int isMaterialInherited(int surface) => surfaces[surface].material_inherit != null ? 1 : 0;
        public Material getMaterialInherit(int surface)
        {
            Surface s = surfaces[surface];
            if (s.material_inherit == null) s.material_inherit = getMaterial(surface)?.createInherited();
            return s.material_inherit;
        }

        public string getPropertyName(int surface) => surfaces[surface].property;
        public int setProperty(string name, int surface)
        {
            surfaces[surface].property = name ?? "";
            surfaces[surface].property_inherit = null;
            return 1;
        }
        public int setProperty(string name, string surfaces)
        {
            if (surfaces != "*") return 0;
            for (int i = 0; i < this.surfaces.Count; i++) setProperty(name, i);
            return 1;
        }
        Property getProperty(int surface) =>
            surfaces[surface].property_inherit ?? (surfaces[surface].property == "" ? null : Properties.get().findProperty(surfaces[surface].property));
        public int isPropertyInherited(int surface) => surfaces[surface].property_inherit != null ? 1 : 0;
        public Property getPropertyInherit(int surface)
        {
            Surface s = surfaces[surface];
            if (s.property_inherit == null) s.property_inherit = getProperty(surface)?.createInherited();
            return s.property_inherit;
        }
    }

    // A static mesh object: keeps its own copy of the mesh's surfaces and vertices.
    public partial class ObjectMeshStatic : Object
    {
        string mesh_name = "";

        internal ObjectMeshStatic() : base(OBJECT) { }
        public ObjectMeshStatic(Mesh mesh) : base(OBJECT) { setMesh(mesh); }
        // Loads the mesh file (looked up like any data file); no surfaces when it can't be read.
        public ObjectMeshStatic(string name) : this()
        {
            Mesh mesh = new Mesh();
            if (mesh.load(name) == 1) setMesh(mesh);
            mesh_name = name;
        }
        public static ObjectMeshStatic cast(Node node) => node as ObjectMeshStatic;

        internal void setMesh(Mesh mesh)
        {
            for (int i = 0; i < mesh.surfaces.Count; i++)
            {
                if (i == surfaces.Count) surfaces.Add(new Surface());
                Mesh.Surface m = mesh.surfaces[i];
                Surface s = surfaces[i];
                s.name = m.name;
                s.vertices = new List<vec3>(m.vertices);
                s.tindices = new List<int>(m.tindices);
                s.cindices = new List<int>(m.cindices);
            }
            updateSurfaceBounds(-1);
        }

        public string getMeshName() => mesh_name;
        public void setMeshName(string name) => mesh_name = name ?? "";
        public int saveMesh(string name)
        {
            var mesh = new Mesh();
            mesh.surfaces.AddRange(surfaces);
            return mesh.save(name);
        }

        public vec3 getVertex(int num, int surface, int target) => surfaces[surface].vertices[num];
        public void setVertex(int num, vec3 vertex, int surface, int target) => surfaces[surface].vertices[num] = vertex;
        public int flushMesh() { updateSurfaceBounds(-1); return 1; }

        // Recomputes the bound box of one surface (-1: of every surface) from its vertices.
        public void updateSurfaceBounds(int surface)
        {
            for (int i = 0; i < surfaces.Count; i++)
            {
                if (surface != -1 && surface != i) continue;
                surfaces[i].box = new BoundBox();
                foreach (vec3 v in surfaces[i].vertices) surfaces[i].box.expand(v);
            }
        }
    }

    // A particle system object; its mean particle radius is kept with the node.
    public partial class ObjectParticles : Object
    {
        internal float radius_mean = 1;
        internal ObjectParticles() : base(PARTICLES) { }
        public static ObjectParticles cast(Node node) => node as ObjectParticles;
        public float getRadiusMean() => radius_mean;
    }

    // A node standing for the node stored in a .node file, loaded when the name is given.
    public partial class NodeReference : Node
    {
        string node_name = "";
        Node reference;

        internal NodeReference(string name, string dir) : base(REFERENCE)
        {
            node_name = name;
            reference = World.loadNodeFile(node_name, dir);
            if (reference != null) reference.owner = this;
            else Log.error("NodeReference::NodeReference(): can't load \"{0}\" node\n", node_name);
        }
        public static NodeReference cast(Node node) => node as NodeReference;

        public string getNodeName() => node_name;
        public int setNodeName(string name) { node_name = name ?? ""; return 1; }
        public Node getNodeReference() => reference;

        internal override IEnumerable<Node> subNodes() => reference != null ? children.Concat(new[] { reference }) : children;
        internal override void destroy()
        {
            base.destroy();
            reference?.destroy();
        }
    }

    // Mesh data: surfaces with their vertices, triangle indices and collision indices. Mesh files
    // are the stand-in's own XML: <mesh><surface name=".."><vertices>x y z ..</vertices>
    // <tindices>..</tindices><cindices>..</cindices></surface>..</mesh>.
    public partial class Mesh
    {
        internal class Surface
        {
            internal string name = "";
            internal List<vec3> vertices = new List<vec3>();
            internal List<int> tindices = new List<int>(), cindices = new List<int>();
        }
        internal readonly List<Surface> surfaces = new List<Surface>();

        public int getNumSurfaces() => surfaces.Count;
        public int addSurface(string name)
        {
            surfaces.Add(new Surface { name = name ?? "" });
            return surfaces.Count - 1;
        }
        public int addVertex(vec3 vertex, int surface, int target)
        {
            surfaces[surface].vertices.Add(vertex);
            return surfaces[surface].vertices.Count - 1;
        }
        public int addTIndex(int index, int surface) { surfaces[surface].tindices.Add(index); return 1; }
        public int addCIndex(int index, int surface) { surfaces[surface].cindices.Add(index); return 1; }
        // Nothing is drawn, so there are no tangents; bounds are computed by the object that takes the mesh.
        public int createTangents(int surface, int target) => 1;
        public int createBounds(int surface) => 1;

        static string join<T>(IEnumerable<T> a) => string.Join(" ", a.Select(x => string.Format(CultureInfo.InvariantCulture, "{0}", x)));
        static IEnumerable<string> split(XmlElement e, string tag) =>
            (e[tag]?.InnerText ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);

        public int load(string name)
        {
            string path = FileSystem.findFile(name);
            var doc = new XmlDocument();
            try { doc.Load(path); }
            catch (System.Exception) { Log.error("Mesh::load(): can't open \"{0}\" file\n", name); return 0; }
            surfaces.Clear();
            foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("surface"))
            {
                float[] v = split(e, "vertices").Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                var s = new Surface { name = e.GetAttribute("name") };
                for (int i = 0; i + 2 < v.Length; i += 3) s.vertices.Add(new vec3(v[i], v[i + 1], v[i + 2]));
                s.tindices.AddRange(split(e, "tindices").Select(int.Parse));
                s.cindices.AddRange(split(e, "cindices").Select(int.Parse));
                surfaces.Add(s);
            }
            return 1;
        }

        public int save(string name)
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("mesh");
            doc.AppendChild(root);
            foreach (Surface s in surfaces)
            {
                XmlElement e = doc.CreateElement("surface");
                e.SetAttribute("name", s.name);
                root.AppendChild(e).AppendChild(doc.CreateElement("vertices")).InnerText = join(s.vertices.SelectMany(v => new[] { v.x, v.y, v.z }));
                e.AppendChild(doc.CreateElement("tindices")).InnerText = join(s.tindices);
                e.AppendChild(doc.CreateElement("cindices")).InnerText = join(s.cindices);
            }
            string path = FileSystem.savePath(name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                doc.Save(path);
            }
            catch (System.Exception) { Log.error("Mesh::save(): can't create \"{0}\" file\n", name); return 0; }
            return 1;
        }
    }
}
