// Stand-in for the 3D engine (draberen.clr.engine): material and property libraries (Materials,
// Material, Properties, Property) read from and written to .mat/.prop files in the stand-in's own
// plain XML. Not the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using IOFile = System.IO.File;

namespace DrabeRen
{
    public enum ENUM_PROPERTY_PARAMETER_TYPE
    {
        PROPERTY_PARAMETER_TOGGLE, PROPERTY_PARAMETER_SWITCH, PROPERTY_PARAMETER_STRING, PROPERTY_PARAMETER_INT,
        PROPERTY_PARAMETER_FLOAT, PROPERTY_PARAMETER_COLOR, PROPERTY_PARAMETER_VECTOR3, PROPERTY_PARAMETER_VECTOR4,
        PROPERTY_PARAMETER_MASK
    }

    // What materials and properties share: name, parent and children, editable flag, states and
    // typed parameters. A child starts as a copy of its parent; its own file values override.
    public abstract partial class ResourceEntry<T> where T : ResourceEntry<T>, new()
    {
        internal class Param { internal string name; internal int type; internal object value; }
        internal string name = "";
        internal T parent;
        internal readonly List<T> children = new List<T>();
        internal int editable = 1;
        internal bool alive = true;
        internal List<string> state_names = new List<string>();
        internal List<int> state_values = new List<int>();
        internal List<Param> parameters = new List<Param>();
        // Parameter type names in the file, and the kind of value each holds:
        // i int, f float, s string, 3 vec3, 4 vec4, a array of vec4.
        internal abstract string[] TypeNames { get; }
        internal abstract string Kinds { get; }

        public string getName() => name;
        public T getParent() => parent;
        public int getNumChildren() => children.Count;
        public T getChild(int i) => children[i];
        public bool checkPtr() => alive;
        public int isEditable() => editable;

        public int getNumStates() => state_names.Count;
        public string getStateName(int i) => state_names[i];
        public int getState(int i) => state_values[i];
        public int findState(string n) => state_names.IndexOf(n);
        public void setState(int i, int v) => state_values[i] = v;

        public int getNumParameters() => parameters.Count;
        public string getParameterName(int i) => parameters[i].name;
        public int getParameterType(int i) => parameters[i].type;
        public int findParameter(string n) => parameters.FindIndex(p => p.name == n);
        internal object value(int i) => parameters[i].value;
        internal void value(int i, object v) => parameters[i].value = v;

        internal T createInherited()
        {
            T c = new T();
            c.copyFrom((T)this);
            c.name = name;
            c.parent = (T)this;
            return c;
        }

        internal virtual void copyFrom(T s)
        {
            editable = s.editable;
            state_names = new List<string>(s.state_names);
            state_values = new List<int>(s.state_values);
            parameters = s.parameters.Select(p => new Param { name = p.name, type = p.type, value = p.value is vec4[] a ? a.Clone() : p.value }).ToList();
        }

        internal virtual void read(XmlElement e)
        {
            if (e.HasAttribute("editable")) editable = int.Parse(e.GetAttribute("editable"));
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>())
            {
                string n = c.GetAttribute("name");
                if (c.Name == "state")
                {
                    int i = findState(n);
                    if (i == -1) { state_names.Add(n); state_values.Add(0); i = state_names.Count - 1; }
                    state_values[i] = int.Parse(c.InnerText.Trim(), CultureInfo.InvariantCulture);
                }
                else if (c.Name == "parameter")
                {
                    int i = findParameter(n);
                    if (i == -1) { parameters.Add(new Param { name = n }); i = parameters.Count - 1; }
                    if (c.HasAttribute("type")) parameters[i].type = Array.IndexOf(TypeNames, c.GetAttribute("type"));
                    parameters[i].value = parse(Kinds[parameters[i].type], c.InnerText);
                }
            }
        }

        internal virtual void write(XmlElement e)
        {
            e.SetAttribute("name", name);
            if (parent != null) e.SetAttribute("parent", parent.name);
            e.SetAttribute("editable", editable.ToString());
            for (int i = 0; i < state_names.Count; i++)
                add(e, "state", state_names[i], state_values[i].ToString());
            foreach (Param p in parameters)
                add(e, "parameter", p.name, fmt(p.value)).SetAttribute("type", TypeNames[p.type]);
        }

        internal static XmlElement add(XmlElement e, string tag, string n, string text)
        {
            XmlElement c = e.OwnerDocument.CreateElement(tag);
            c.SetAttribute("name", n);
            if (text != "") c.InnerText = text;
            e.AppendChild(c);
            return c;
        }

        static object parse(char kind, string s)
        {
            if (kind == 's') return s;
            if (kind == 'i') return int.Parse(s.Trim(), CultureInfo.InvariantCulture);
            float[] f = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (kind == 'f') return f[0];
            if (kind == '3') return new vec3(f[0], f[1], f[2]);
            if (kind == '4') return new vec4(f[0], f[1], f[2], f[3]);
            return Enumerable.Range(0, f.Length / 4).Select(i => new vec4(f[4 * i], f[4 * i + 1], f[4 * i + 2], f[4 * i + 3])).ToArray();
        }

        static string fmt(object v)
        {
            switch (v)
            {
                case vec3 a: return num(a.x, a.y, a.z);
                case vec4 b: return num(b.x, b.y, b.z, b.w);
                case vec4[] c: return string.Join(" ", c.Select(x => fmt(x)));
                case float d: return num(d);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        static string num(params float[] f) => string.Join(" ", f.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
    }

    // What Materials and Properties share: loaded libraries (by name, in load order), the world's
    // libraries, loading, creating, saving and unloading library files.
    public abstract partial class ResourceLibraries<T> where T : ResourceEntry<T>, new()
    {
        internal class Lib { internal string name; internal int editable = 1; internal List<T> items = new List<T>(); }
        internal readonly List<Lib> libs = new List<Lib>();
        internal readonly List<string> world = new List<string>();
        internal abstract string RootTag { get; }
        internal abstract string ItemTag { get; }

        // Library names compare with either slash and without a leading one; a bare file name
        // matches a library with that file name.
        static string norm(string s) => s.Replace('\\', '/').Replace("//", "/").TrimStart('/');
        internal static bool same(string a, string b)
        {
            a = norm(a); b = norm(b);
            return a == b || (b.IndexOf('/') < 0 && Path.GetFileName(a) == b);
        }

        // "/materials/x.mat" means the data-relative file when no such absolute folder exists.
        static bool rooted(string n) => n.StartsWith("/") || n.StartsWith("\\");
        static string resolve(string n) => FileSystem.findFile(n) ?? (rooted(n) ? FileSystem.findFile(n.Substring(1)) : null);
        static string target(string n) => FileSystem.savePath(rooted(n) && !Directory.Exists(Path.GetDirectoryName(n)) ? n.Substring(1) : n);

        public int findLibrary(string name) => libs.FindIndex(l => same(l.name, name));
        public int getNumLibraries() => libs.Count;
        public string getLibraryName(int i) => libs[i].name;
        public int isLibraryEditable(int i) => libs[i].editable;
        public int getNumWorldLibraries() => world.Count;
        public string getWorldLibraryName(int i) => world[i];

        internal T find(string name) => libs.SelectMany(l => l.items).FirstOrDefault(m => m.name == name);
        Lib libOf(T m) => libs.First(l => l.items.Contains(m));

        public int load(string name)
        {
            if (findLibrary(name) != -1) return 1;
            string path = resolve(name);
            XmlDocument doc = new XmlDocument();
            try { doc.Load(path ?? throw new FileNotFoundException("no such file")); }
            catch (Exception e) { Log.error("{0}::load(): can't load \"{1}\" {2}\n", GetType().Name, name, e.Message); return 0; }
            Lib lib = new Lib { name = name };
            if (doc.DocumentElement.GetAttribute("editable") == "0") lib.editable = 0;
            libs.Add(lib);
            // Items nested in an item are its children; a "parent" attribute names any loaded item.
            var todo = new List<(XmlElement e, string parent)>();
            void walk(XmlElement x, string p)
            {
                foreach (XmlElement c in x.ChildNodes.OfType<XmlElement>().Where(c => c.Name == ItemTag))
                {
                    todo.Add((c, c.HasAttribute("parent") ? c.GetAttribute("parent") : p));
                    walk(c, c.GetAttribute("name"));
                }
            }
            walk(doc.DocumentElement, "");
            while (todo.Count > 0)
            {
                int k = todo.FindIndex(t => t.parent == "" || find(t.parent) != null);
                if (k == -1) { Log.warning("{0}::load(): can't find parent \"{1}\"\n", GetType().Name, todo[0].parent); k = 0; }
                T p = todo[k].parent == "" ? null : find(todo[k].parent);
                T m = new T();
                if (p != null) { m.copyFrom(p); m.parent = p; p.children.Add(m); }
                m.name = todo[k].e.GetAttribute("name");
                m.editable = lib.editable;
                m.read(todo[k].e);
                lib.items.Add(m);
                todo.RemoveAt(k);
            }
            return 1;
        }

        public int create(string name)
        {
            if (findLibrary(name) != -1) return 0;
            libs.Add(new Lib { name = name });
            save(libs.Count - 1);
            return 1;
        }

        void save(int i)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(RootTag);
            root.SetAttribute("editable", libs[i].editable.ToString());
            doc.AppendChild(root);
            foreach (T m in libs[i].items)
            {
                XmlElement e = doc.CreateElement(ItemTag);
                m.write(e);
                root.AppendChild(e);
            }
            string path = target(libs[i].name);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        // Writes every editable world library (called when the world is saved).
        internal void saveWorldLibraries()
        {
            foreach (string w in world)
            {
                int i = findLibrary(w);
                if (i != -1 && libs[i].editable == 1) save(i);
            }
        }

        // Unloads a library: its items are gone (checkPtr false), children elsewhere move up.
        public int clear(string name)
        {
            int i = findLibrary(name);
            if (i == -1) return 0;
            foreach (T m in libs[i].items.ToList()) remove(m);
            libs.RemoveAt(i);
            world.RemoveAll(w => same(w, name));
            return 1;
        }

        // A world library is loaded from its file, or made empty when there is none yet.
        public int addWorldLibrary(string name)
        {
            if (world.Any(w => same(w, name))) return 1;
            if (findLibrary(name) == -1 && load(name) == 0) libs.Add(new Lib { name = name });
            world.Add(name);
            return 1;
        }

        public int removeWorldLibrary(string name)
        {
            if (!world.Any(w => same(w, name))) return 0;
            world.RemoveAll(w => same(w, name));
            clear(name);
            return 1;
        }

        internal void remove(T m)
        {
            libOf(m).items.Remove(m);
            m.alive = false;
            m.parent?.children.Remove(m);
            foreach (T c in m.children)
            {
                c.parent = m.parent;
                m.parent?.children.Add(c);
            }
            m.children.Clear();
        }

        internal T clone(string name, string library, string new_name)
        {
            T s = find(name);
            int i = findLibrary(library);
            if (s == null || i == -1 || find(new_name) != null) return null;
            T c = new T();
            c.copyFrom(s);
            c.name = new_name;
            c.parent = s.parent;
            s.parent?.children.Add(c);
            libs[i].items.Add(c);
            return c;
        }

        internal int move(string name, string library, string new_name)
        {
            T m = find(name);
            int i = findLibrary(library);
            if (m == null || i == -1 || libs[i].editable == 0 || (new_name != name && find(new_name) != null)) return 0;
            libOf(m).items.Remove(m);
            libs[i].items.Add(m);
            m.name = new_name;
            return 1;
        }
    }

    public partial class Material : ResourceEntry<Material>
    {
        public const int MATERIAL_TEXTURE_IMAGE = 0;
        public enum TextureType { Texture_Image = MATERIAL_TEXTURE_IMAGE }

        internal class Tex { internal string name, image; internal int type; }
        internal List<Tex> textures = new List<Tex>();

        // Options and masks: the attribute names in the file and their defaults.
        static readonly string[] option_names = {
            "blend_src", "blend_dest", "downsize", "order", "offset", "light_mask", "viewport_mask", "occlusion_mask",
            "light_blending", "post_deferred", "post_refraction", "post_scattering", "depth_mask", "glow_mask",
            "parallax_mask", "alpha_test", "two_sided", "cast_shadow", "receive_shadow", "cast_world_shadow",
            "receive_world_shadow", "cast_translucent", "receive_translucent" };
        static readonly int[] option_defaults = { 0, 0, 0, 0, 0, -1, -1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 1, 1, 1, 0, 0 };
        internal int[] options = (int[])option_defaults.Clone();
        int option(string n) => options[Array.IndexOf(option_names, n)];
        void option(string n, int v) => options[Array.IndexOf(option_names, n)] = v;

        // Parameter types: 0 array of vec4, 1 vector, 2 slider, 3 expression.
        static readonly string[] type_names = { "array", "vector", "slider", "expression" };
        internal override string[] TypeNames => type_names;
        internal override string Kinds => "a4fs";

        internal override void copyFrom(Material s)
        {
            base.copyFrom(s);
            options = (int[])s.options.Clone();
            textures = s.textures.Select(t => new Tex { name = t.name, image = t.image, type = t.type }).ToList();
        }

        internal override void read(XmlElement e)
        {
            base.read(e);
            for (int i = 0; i < option_names.Length; i++)
                if (e.HasAttribute(option_names[i])) options[i] = int.Parse(e.GetAttribute(option_names[i]), CultureInfo.InvariantCulture);
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == "texture"))
            {
                int i = findTexture(c.GetAttribute("name"));
                if (i == -1) { textures.Add(new Tex { name = c.GetAttribute("name") }); i = textures.Count - 1; }
                if (c.HasAttribute("type")) textures[i].type = (int)Enum.Parse(typeof(TextureType), "Texture_" + c.GetAttribute("type"), true);
                textures[i].image = c.InnerText.Trim();
            }
        }

        internal override void write(XmlElement e)
        {
            base.write(e);
            for (int i = 0; i < option_names.Length; i++) e.SetAttribute(option_names[i], options[i].ToString());
            foreach (Tex t in textures)
                add(e, "texture", t.name, t.image).SetAttribute("type", ((TextureType)t.type).ToString().Substring(8).ToLowerInvariant());
        }

        public int getBlendSrcFunc() => option("blend_src");
        public int getBlendDestFunc() => option("blend_dest");
        public void setBlendFunc(int src, int dest) { option("blend_src", src); option("blend_dest", dest); }
        public int getDownsize() => option("downsize");
        public void setDownsize(int v) => option("downsize", v);
        public int getOrder() => option("order");
        public void setOrder(int v) => option("order", v);
        public int getOffset() => option("offset");
        public void setOffset(int v) => option("offset", v);
        public int getLightMask() => option("light_mask");
        public void setLightMask(int v) => option("light_mask", v);
        public int getViewportMask() => option("viewport_mask");
        public void setViewportMask(int v) => option("viewport_mask", v);
        public int getOcclusionMask() => option("occlusion_mask");
        public void setOcclusionMask(int v) => option("occlusion_mask", v);
        public int getLightBlending() => option("light_blending");
        public void setLightBlending(int v) => option("light_blending", v);
        public int getPostDeferred() => option("post_deferred");
        public void setPostDeferred(int v) => option("post_deferred", v);
        public int getPostRefraction() => option("post_refraction");
        public void setPostRefraction(int v) => option("post_refraction", v);
        public int getPostScattering() => option("post_scattering");
        public void setPostScattering(int v) => option("post_scattering", v);
        public int getDepthMask() => option("depth_mask");
        public void setDepthMask(int v) => option("depth_mask", v);
        public int getGlowMask() => option("glow_mask");
        public void setGlowMask(int v) => option("glow_mask", v);
        public int getParallaxMask() => option("parallax_mask");
        public void setParallaxMask(int v) => option("parallax_mask", v);
        public int getAlphaTest() => option("alpha_test");
        public void setAlphaTest(int v) => option("alpha_test", v);
        public int getTwoSided() => option("two_sided");
        public void setTwoSided(int v) => option("two_sided", v);
        public int getCastShadow() => option("cast_shadow");
        public void setCastShadow(int v) => option("cast_shadow", v);
        public int getReceiveShadow() => option("receive_shadow");
        public void setReceiveShadow(int v) => option("receive_shadow", v);
        public int getCastWorldShadow() => option("cast_world_shadow");
        public void setCastWorldShadow(int v) => option("cast_world_shadow", v);
        public int getReceiveWorldShadow() => option("receive_world_shadow");
        public void setReceiveWorldShadow(int v) => option("receive_world_shadow", v);
        public int getCastTranslucent() => option("cast_translucent");
        public void setCastTranslucent(int v) => option("cast_translucent", v);
        public int getReceiveTranslucent() => option("receive_translucent");
        public void setReceiveTranslucent(int v) => option("receive_translucent", v);

        public int getNumTextures() => textures.Count;
        public string getTextureName(int i) => textures[i].name;
        public int getTextureType(int i) => textures[i].type;
        public int findTexture(string n) => textures.FindIndex(t => t.name == n);
        public string getImageTextureName(int i) => textures[i].image;
        public void setImageTextureName(int i, string image) => textures[i].image = image;

        public vec4 getParameter(int i) => (vec4)value(i);
        public void setParameter(int i, vec4 v) => value(i, v);
        public float getParameterSlider(int i) => (float)value(i);
        public void setParameterSlider(int i, float v) => value(i, v);
        public string getParameterExpression(int i) => (string)value(i);
        public void setParameterExpression(int i, string v) => value(i, v);
        public void setParameterArray(int i, vec4[] v) => value(i, (vec4[])v.Clone());
    }

    public partial class Materials : ResourceLibraries<Material>
    {
        static Materials instance;
        public static Materials get() => instance ?? (instance = new Materials());
        internal override string RootTag => "materials";
        internal override string ItemTag => "material";

        public int getNumMaterials(int lib) => libs[lib].items.Count;
        public Material getMaterial(int lib, int i) => libs[lib].items[i];
        public string getMaterialName(int lib, int i) => libs[lib].items[i].name;
        public Material findMaterial(string name) => find(name);
        public Material cloneMaterial(string name, string library, string new_name) => clone(name, library, new_name);
        public int moveMaterial(string name, string library, string new_name) => move(name, library, new_name);
        public int removeMaterial(string name)
        {
            Material m = find(name);
            if (m == null) return 0;
            remove(m);
            return 1;
        }
    }

    public partial class Property : ResourceEntry<Property>
    {
        internal int intersection = 1, collision = 1;
        static readonly string[] type_names = Enum.GetNames(typeof(ENUM_PROPERTY_PARAMETER_TYPE)).Select(n => n.Substring(19).ToLowerInvariant()).ToArray();
        internal override string[] TypeNames => type_names;
        internal override string Kinds => "iisif434i";

        internal override void copyFrom(Property s)
        {
            base.copyFrom(s);
            intersection = s.intersection;
            collision = s.collision;
        }

        internal override void read(XmlElement e)
        {
            base.read(e);
            if (e.HasAttribute("intersection")) intersection = int.Parse(e.GetAttribute("intersection"));
            if (e.HasAttribute("collision")) collision = int.Parse(e.GetAttribute("collision"));
        }

        internal override void write(XmlElement e)
        {
            base.write(e);
            e.SetAttribute("intersection", intersection.ToString());
            e.SetAttribute("collision", collision.ToString());
        }

        public int getIntersection() => intersection;
        public void setIntersection(int v) => intersection = v;
        public int getCollision() => collision;
        public void setCollision(int v) => collision = v;

        public int getParameterInt(int i) => (int)value(i);
        public void setParameterInt(int i, int v) => value(i, v);
        public float getParameterFloat(int i) => (float)value(i);
        public void setParameterFloat(int i, float v) => value(i, v);
        public int getParameterToggle(int i) => (int)value(i);
        public void setParameterToggle(int i, int v) => value(i, v);
        public int getParameterSwitch(int i) => (int)value(i);
        public void setParameterSwitch(int i, int v) => value(i, v);
        public string getParameterString(int i) => (string)value(i);
        public void setParameterString(int i, string v) => value(i, v);
        public vec4 getParameterColor(int i) => (vec4)value(i);
        public void setParameterColor(int i, vec4 v) => value(i, v);
        public vec3 getParameterVec3(int i) => (vec3)value(i);
        public void setParameterVec3(int i, vec3 v) => value(i, v);
        public vec4 getParameterVec4(int i) => (vec4)value(i);
        public void setParameterVec4(int i, vec4 v) => value(i, v);
        public int getParameterMask(int i) => (int)value(i);
        public void setParameterMask(int i, int v) => value(i, v);
    }

    public partial class Properties : ResourceLibraries<Property>
    {
        static Properties instance;
        public static Properties get() => instance ?? (instance = new Properties());
        internal override string RootTag => "properties";
        internal override string ItemTag => "property";

        public Property findProperty(string name) => find(name);
    }
}
