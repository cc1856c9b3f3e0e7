// Stand-in for the 3D engine (draberen.clr.engine): Xml, the engine's XML tree (name, args, data,
// children), read and written through System.Xml. Not the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DrabeRen
{
    public partial class Xml
    {
        string name = "", data = "";
        readonly List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
        readonly List<Xml> children = new List<Xml>();
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public Xml() { }
        // args as in a tag: a="b" c=d
        public Xml(string name, string args) { this.name = name; foreach (var a in parseArgs(args)) setArg(a.Key, a.Value); }

        static List<KeyValuePair<string, string>> parseArgs(string s)
        {
            var res = new List<KeyValuePair<string, string>>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(s[i])) i++;
                int k = i;
                while (i < n && s[i] != '=' && !char.IsWhiteSpace(s[i])) i++;
                if (i == k) { i++; continue; }
                string key = s.Substring(k, i - k), val = "";
                if (i < n && s[i] == '=')
                {
                    i++;
                    if (i < n && (s[i] == '"' || s[i] == '\''))
                    {
                        char q = s[i++]; int v = i;
                        while (i < n && s[i] != q) i++;
                        val = s.Substring(v, i - v); i++;
                    }
                    else { int v = i; while (i < n && !char.IsWhiteSpace(s[i])) i++; val = s.Substring(v, i - v); }
                }
                res.Add(new KeyValuePair<string, string>(key, val));
            }
            return res;
        }

        // Tree
        public string getName() => name;
        public int getNumChildren() => children.Count;
        public Xml getChild(int num) => num >= 0 && num < children.Count ? children[num] : null;
        public Xml getChild(string name) => children.FirstOrDefault(c => c.name == name);
        public int isChild(string name) => getChild(name) != null ? 1 : 0;
        public Xml addChild(string name, string args = "")
        {
            var c = new Xml(name, args);
            children.Add(c);
            return c;
        }
        // "item name=\"x\"": the first node below this one with that name and those args, or null.
        public Xml find(string path)
        {
            int sp = path.IndexOfAny(new[] { ' ', '\t' });
            string tag = sp < 0 ? path : path.Substring(0, sp);
            var want = parseArgs(sp < 0 ? "" : path.Substring(sp));
            foreach (var c in children)
            {
                if (c.name == tag && want.All(a => c.isArg(a.Key) == 1 && c.getArg(a.Key) == a.Value)) return c;
                var r = c.find(path);
                if (r != null) return r;
            }
            return null;
        }
        public void clear()
        {
            name = data = "";
            args.Clear();
            children.Clear();
        }
        // The managed tree needs no freeing.
        public void destroyPtr() { }

        // Args
        int argIndex(string name) => args.FindIndex(a => a.Key == name);
        public int isArg(string name) => argIndex(name) >= 0 ? 1 : 0;
        public string getArg(string name) { int i = argIndex(name); return i >= 0 ? args[i].Value : ""; }
        public void setArg(string name, string value)
        {
            var kv = new KeyValuePair<string, string>(name, value ?? "");
            int i = argIndex(name);
            if (i >= 0) args[i] = kv; else args.Add(kv);
        }
        public int getIntArg(string name) => toInt(getArg(name));
        public void setIntArg(string name, int value) => setArg(name, value.ToString(IC));
        public int getBoolArg(string name) => toBool(getArg(name));
        public void setBoolArg(string name, int value) => setArg(name, value != 0 ? "1" : "0");
        public float getFloatArg(string name) => (float)toDouble(getArg(name));
        public void setFloatArg(string name, float value) => setArg(name, Fmt.F(value));
        public vec3 getVec3Arg(string name) { var d = doubles(getArg(name), 3); return new vec3((float)d[0], (float)d[1], (float)d[2]); }
        public void setVec3Arg(string name, vec3 v) => setArg(name, v.ToString());
        public vec4 getVec4Arg(string name) { var d = doubles(getArg(name), 4); return new vec4((float)d[0], (float)d[1], (float)d[2], (float)d[3]); }
        public void setVec4Arg(string name, vec4 v) => setArg(name, v.ToString());
        public void setIntArrayArg(string name, int[] values, int size) => setArg(name, intsText(values, size));
        public void getIntArrayArg(string name, int[] values, int size) => readInts(getArg(name), values, size);
        public void setStringArrayArg(string name, string[] values) => setArg(name, stringsText(values));
        public int getStringArrayArg(string name, ICollection<string> values) => readStrings(getArg(name), values);

        // Data
        public string getData() => data;
        public void setData(string data) { this.data = data ?? ""; }
        public int getIntData() => toInt(data);
        public void setIntData(int value) => data = value.ToString(IC);
        public float getFloatData() => (float)toDouble(data);
        public void setFloatData(float value) => data = Fmt.F(value);
        public double getDoubleData() => toDouble(data);
        public void setDoubleData(double value) => data = Fmt.D(value);
        public vec3 getVec3Data() { var d = doubles(data, 3); return new vec3((float)d[0], (float)d[1], (float)d[2]); }
        public void setVec3Data(vec3 v) => data = v.ToString();
        public vec4 getVec4Data() { var d = doubles(data, 4); return new vec4((float)d[0], (float)d[1], (float)d[2], (float)d[3]); }
        public void setVec4Data(vec4 v) => data = v.ToString();
        public dvec3 getDVec3Data() { var d = doubles(data, 3); return new dvec3(d[0], d[1], d[2]); }
        public void setDVec3Data(dvec3 v) => data = v.ToString();
        public dvec4 getDVec4Data() { var d = doubles(data, 4); return new dvec4(d[0], d[1], d[2], d[3]); }
        public void setDVec4Data(dvec4 v) => data = v.ToString();
        public quat getQuatData() { var d = doubles(data, 4); return new quat((float)d[0], (float)d[1], (float)d[2], (float)d[3]); }
        public void setQuatData(quat q) => data = q.ToString();
        // Matrices: 16 numbers, column by column.
        public mat4 getMat4Data() { var m = new mat4(); m.set(Array.ConvertAll(doubles(data, 16), v => (float)v)); return m; }
        public void setMat4Data(mat4 m) => data = m.ToString();
        public dmat4 getDMat4Data() { var m = new dmat4(); m.set(doubles(data, 16)); return m; }
        public void setDMat4Data(dmat4 m) => data = m.ToString();
        public void setIntArrayData(int[] values, int size) => data = intsText(values, size);
        public void getIntArrayData(int[] values, int size) => readInts(data, values, size);
        public void setStringArrayData(string[] values) => data = stringsText(values);
        public int getStringArrayData(ICollection<string> values) => readStrings(data, values);

        // Value text
        static double toDouble(string s) => double.TryParse(s, NumberStyles.Float, IC, out double v) ? v : 0;
        static int toInt(string s) => int.TryParse(s, NumberStyles.Integer, IC, out int v) ? v : (int)toDouble(s);
        static int toBool(string s) => s == "true" || toInt(s) != 0 ? 1 : 0;
        static string[] words(string s) => (s ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
        static double[] doubles(string s, int n)
        {
            var w = words(s);
            var r = new double[n];
            for (int i = 0; i < n && i < w.Length; i++) r[i] = toDouble(w[i]);
            return r;
        }
        static string intsText(int[] values, int size) => string.Join(" ", values.Take(size).Select(v => v.ToString(IC)));
        static void readInts(string s, int[] values, int size)
        {
            var w = words(s);
            for (int i = 0; i < size && i < values.Length && i < w.Length; i++) values[i] = toInt(w[i]);
        }
        // Strings are written quoted, with \ and " escaped, so they may hold spaces.
        static string stringsText(string[] values) =>
            string.Join(" ", values.Select(v => "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        static int readStrings(string s, ICollection<string> values)
        {
            int count = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '"') continue;
                var b = new StringBuilder();
                for (i++; i < s.Length && s[i] != '"'; i++) b.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                values.Add(b.ToString());
                count++;
            }
            return count;
        }

        // Text and files
        void read(XmlElement e)
        {
            clear();
            name = e.Name;
            foreach (XmlAttribute a in e.Attributes) args.Add(new KeyValuePair<string, string>(a.Name, a.Value));
            var text = new StringBuilder();
            foreach (XmlNode n in e.ChildNodes)
            {
                if (n is XmlElement c) { var x = new Xml(); x.read(c); children.Add(x); }
                else if (n is XmlText || n is XmlCDataSection) text.Append(n.Value);
            }
            data = text.ToString();
        }

        void write(XmlWriter w)
        {
            if (name == "") { writeContent(w); return; }
            w.WriteStartElement(name);
            foreach (var a in args) w.WriteAttributeString(a.Key, a.Value);
            writeContent(w);
            w.WriteEndElement();
        }

        void writeContent(XmlWriter w)
        {
            if (data != "") w.WriteString(data);
            foreach (var c in children) c.write(w);
        }

        int parseDocument(Action<XmlDocument> loader)
        {
            try
            {
                var doc = new XmlDocument();
                loader(doc);
                read(doc.DocumentElement);
                return 1;
            }
            catch (Exception) { return 0; }
        }

        public int parse(string text) => parseDocument(d => d.LoadXml(text));

        // A relative name is looked up in the data path, the mounted folders and the packages.
        public int load(string name)
        {
            string file = FileSystem.findFile(name);
            return file == null ? 0 : parseDocument(d => d.Load(file));
        }

        // A relative name goes to the save folder (path_save), else the data path.
        public int save(string name, int flag)
        {
            try
            {
                string file = FileSystem.savePath(name);
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var set = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
                using (var w = XmlWriter.Create(file, set)) { w.WriteStartDocument(); write(w); }
                return 1;
            }
            catch (Exception) { return 0; }
        }

        // This node and everything below it as indented text, each line starting with indent; a node
        // without a name gives only its content (data and children).
        public string getFormattedSubTree(string indent)
        {
            var b = new StringBuilder();
            var set = new XmlWriterSettings { Indent = true, IndentChars = "\t", OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            using (var w = XmlWriter.Create(b, set)) write(w);
            return string.Join("\n", b.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => indent + l));
        }
    }
}
