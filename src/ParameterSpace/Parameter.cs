using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace DrabeRen.Framework.ParameterSpace
{
    /// <summary>
    /// A named value shown in the property grid. It saves its own fields and its value both as a
    /// state stream and as world XML; derived parameters save theirs around a call to these.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// How a value is saved: TypeParameterValue through its own class and state, TypeVector
        /// (a struct made only of numbers, such as vec3 or quat) field by field, every other type
        /// as the text of its TypeConverter.
        /// </summary>
        public enum ValueType
        {
            TypeNull,
            TypeString,
            TypeBool,
            TypeNumber,
            TypeColor,
            TypeVector,
            TypeParameterValue,
            TypeObject
        }

        static Type parameter_type = null;

        /// <summary>
        /// Sets the class create() builds (a Parameter subclass); null goes back to Parameter.
        /// </summary>
        public static void setParameterType(Type type)
        {
            parameter_type = type;
        }

        public static Parameter create()
        {
            if (parameter_type == null)
                return new Parameter();
            return (Parameter)Activator.CreateInstance(parameter_type, true);
        }

        string caption;
        string parent_field_name;
        object val;
        bool read_only;
        List<Attribute> attributes = new List<Attribute>();

        public Parameter()
        {
            Removable = true;
            Browsable = true;
        }

        public string Name { get; set; }
        /// <summary>
        /// Falls back to Name while no caption is set.
        /// </summary>
        public string Caption
        {
            get { return string.IsNullOrEmpty(caption) ? Name : caption; }
            set { caption = value; }
        }
        public string Category { get; set; }
        public string Description { get; set; }
        public virtual object Value
        {
            get { return val; }
            set { val = value; }
        }
        public virtual bool ReadOnly
        {
            get { return read_only; }
            set { read_only = value; }
        }
        public bool Removable { get; set; }
        public bool Browsable { get; set; }
        public bool isCollection
        {
            get { return this is ParameterCollection; }
        }
        public TypeConverter Converter { get; set; }
        /// <summary>
        /// The attributes the grid's descriptor reports for this parameter.
        /// </summary>
        public List<Attribute> Attibutes
        {
            get { return attributes; }
        }

        /// <summary>
        /// The path of the parameter: the field name of the collection it was added to, a dot,
        /// then its own Name; just Name when that collection has none.
        /// </summary>
        public string FieldName
        {
            get { return string.IsNullOrEmpty(parent_field_name) ? Name : parent_field_name + "." + Name; }
        }

        internal void set_parent_field_name(string name)
        {
            parent_field_name = name;
        }

        /// <summary>
        /// Takes the other parameter's data and value; the place in the tree (the parent field
        /// name) stays.
        /// </summary>
        public void Copy(Parameter other)
        {
            Name = other.Name;
            caption = other.caption;
            Category = other.Category;
            Description = other.Description;
            val = other.val;
            read_only = other.read_only;
            Removable = other.Removable;
            Browsable = other.Browsable;
            Converter = other.Converter;
            attributes = new List<Attribute>(other.attributes);
        }

        public ValueType getValueType()
        {
            return value_type(Value);
        }

        #region value as text

        static ValueType value_type(object v)
        {
            if (v == null) return ValueType.TypeNull;
            if (v is ParameterValue) return ValueType.TypeParameterValue;
            if (v is string) return ValueType.TypeString;
            if (v is bool) return ValueType.TypeBool;
            if (v is System.Drawing.Color) return ValueType.TypeColor;
            Type t = v.GetType();
            if (t.IsPrimitive && !(v is char)) return ValueType.TypeNumber;
            if (t.IsValueType && !t.IsEnum && !TypeDescriptor.GetConverter(t).CanConvertFrom(typeof(string)))
            {
                FieldInfo[] fs = fields(t);
                if (fs.Length > 0 && fs.All(f => f.FieldType.IsPrimitive)) return ValueType.TypeVector;
            }
            return ValueType.TypeObject;
        }

        static FieldInfo[] fields(Type t)
        {
            return t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Invariant text: a vector's fields separated by spaces, anything else through its
        /// TypeConverter (floats and doubles in round-trip form, colours by name or "a, r, g, b").
        /// </summary>
        static string to_text(object v, ValueType type)
        {
            if (type != ValueType.TypeVector)
                return TypeDescriptor.GetConverter(v).ConvertToInvariantString(v);
            return string.Join(" ", fields(v.GetType()).Select(f => TypeDescriptor.GetConverter(f.FieldType).ConvertToInvariantString(f.GetValue(v))));
        }

        /// <summary>
        /// A class that cannot be found, or that has no converter from text, gives back the text.
        /// </summary>
        static object from_text(ValueType type, string cls, string text)
        {
            Type t = Type.GetType(cls) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(cls)).FirstOrDefault(x => x != null);
            if (t == null) return text;
            if (type == ValueType.TypeVector)
            {
                object v = Activator.CreateInstance(t);
                FieldInfo[] fs = fields(t);
                string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < fs.Length && i < parts.Length; i++)
                {
                    fs[i].SetValue(v, TypeDescriptor.GetConverter(fs[i].FieldType).ConvertFromInvariantString(parts[i]));
                }
                return v;
            }
            TypeConverter c = TypeDescriptor.GetConverter(t);
            return c.CanConvertFrom(typeof(string)) ? c.ConvertFromInvariantString(text) : text;
        }

        #endregion

        #region save and load

        /// <summary>
        /// Layout: name, caption, category, description, parent field name (null written as ""),
        /// a flag byte (1 read-only, 2 removable, 4 browsable), the value type byte, then for a
        /// ParameterValue its class and state, for any other value its class name and text.
        /// </summary>
        public virtual void saveState(Stream stream)
        {
            stream.writeString2(Name ?? "");
            stream.writeString2(caption ?? "");
            stream.writeString2(Category ?? "");
            stream.writeString2(Description ?? "");
            stream.writeString2(parent_field_name ?? "");
            stream.writeUChar(Convert.ToByte((read_only ? 1 : 0) | (Removable ? 2 : 0) | (Browsable ? 4 : 0)));
            ValueType type = value_type(val);
            stream.writeUChar(Convert.ToByte(type));
            if (type == ValueType.TypeParameterValue)
            {
                DrabeRen.Common.Helpers.Serializer.SaveObjectClass(stream, val);
                (val as ParameterValue).saveState(stream);
            }
            else if (type != ValueType.TypeNull)
            {
                stream.writeString2(val.GetType().FullName);
                stream.writeString2(to_text(val, type));
            }
        }

        public virtual void restoreState(Stream stream)
        {
            Name = stream.readString2();
            caption = stream.readString2();
            Category = stream.readString2();
            Description = stream.readString2();
            parent_field_name = stream.readString2();
            int flags = stream.readUChar();
            read_only = (flags & 1) != 0;
            Removable = (flags & 2) != 0;
            Browsable = (flags & 4) != 0;
            ValueType type = (ValueType)stream.readUChar();
            if (type == ValueType.TypeParameterValue)
            {
                ParameterValue v = DrabeRen.Common.Helpers.Serializer.RestoreObjectClass(stream) as ParameterValue;
                v.restoreState(stream);
                val = v;
            }
            else if (type == ValueType.TypeNull)
            {
                val = null;
            }
            else
            {
                string cls = stream.readString2();
                val = from_text(type, cls, stream.readString2());
            }
        }

        /// <summary>
        /// Args name, caption, category, description, parent_field (each only when set),
        /// read_only, removable, browsable; a value goes in a child
        /// &lt;value type="TypeNumber" class="System.Double" text="1.5"/&gt; (text in an arg, so
        /// that blank strings survive), and a ParameterValue in &lt;value type="TypeParameterValue"&gt;
        /// with children type_info (its class) and data (its own saveWorld).
        /// </summary>
        public virtual void saveWorld(Xml xml)
        {
            set_arg(xml, "name", Name);
            set_arg(xml, "caption", caption);
            set_arg(xml, "category", Category);
            set_arg(xml, "description", Description);
            set_arg(xml, "parent_field", parent_field_name);
            xml.setBoolArg("read_only", read_only ? 1 : 0);
            xml.setBoolArg("removable", Removable ? 1 : 0);
            xml.setBoolArg("browsable", Browsable ? 1 : 0);
            ValueType type = value_type(val);
            if (type == ValueType.TypeNull) return;
            Xml vXml = xml.addChild("value", "");
            vXml.setArg("type", type.ToString());
            if (type == ValueType.TypeParameterValue)
            {
                DrabeRen.Common.Helpers.Serializer.SaveObjectClass(vXml.addChild("type_info", ""), val);
                (val as ParameterValue).saveWorld(vXml.addChild("data", ""));
            }
            else
            {
                vXml.setArg("class", val.GetType().FullName);
                vXml.setArg("text", to_text(val, type));
            }
        }

        /// <summary>
        /// What the element does not hold (an arg or the value) is left as it was.
        /// </summary>
        public virtual void loadWorld(Xml xml)
        {
            if (xml.isArg("name") == 1) Name = xml.getArg("name");
            if (xml.isArg("caption") == 1) caption = xml.getArg("caption");
            if (xml.isArg("category") == 1) Category = xml.getArg("category");
            if (xml.isArg("description") == 1) Description = xml.getArg("description");
            if (xml.isArg("parent_field") == 1) parent_field_name = xml.getArg("parent_field");
            if (xml.isArg("read_only") == 1) read_only = xml.getBoolArg("read_only") == 1;
            if (xml.isArg("removable") == 1) Removable = xml.getBoolArg("removable") == 1;
            if (xml.isArg("browsable") == 1) Browsable = xml.getBoolArg("browsable") == 1;
            if (xml.isChild("value") == 1)
            {
                Xml vXml = xml.getChild("value");
                ValueType type = (ValueType)Enum.Parse(typeof(ValueType), vXml.getArg("type"));
                if (type == ValueType.TypeParameterValue)
                {
                    ParameterValue v = DrabeRen.Common.Helpers.Serializer.RestoreObjectClass(vXml.getChild("type_info")) as ParameterValue;
                    v.loadWorld(vXml.getChild("data"));
                    val = v;
                }
                else
                {
                    val = from_text(type, vXml.getArg("class"), vXml.getArg("text"));
                }
            }
        }

        static void set_arg(Xml xml, string name, string value)
        {
            if (value != null) xml.setArg(name, value);
        }

        #endregion
    }

    /// <summary>
    /// A parameter carried by nodes. Nodes holds the ids of the nodes it is attached to; whoever
    /// attaches it (Parameters, the manager) keeps them, its own save does not write them.
    /// </summary>
    public class NodesParameter : Parameter
    {
        List<int> nodes = new List<int>();
        public List<int> Nodes
        {
            get { return nodes; }
        }
    }

    /// <summary>
    /// A parameter shared by many nodes, known to the manager by ID (which the manager saves
    /// beside it, with its nodes).
    /// </summary>
    public class SharedParameter : NodesParameter
    {
        public SharedParameter(int id)
        {
            ID = id;
            RemoveEditor = true;
        }

        public int ID { get; private set; }

        /// <summary>
        /// Whether the editor may remove it by hand; a group's parameter goes only with its group.
        /// </summary>
        public bool RemoveEditor { get; set; }

        public override void saveWorld(Xml xml)
        {
            base.saveWorld(xml);
            xml.setBoolArg("remove_editor", RemoveEditor ? 1 : 0);
        }

        public override void loadWorld(Xml xml)
        {
            base.loadWorld(xml);
            if (xml.isArg("remove_editor") == 1)
                RemoveEditor = xml.getBoolArg("remove_editor") == 1;
        }
    }

    /// <summary>
    /// A parameter read from a parameter library file. The manager marks those of a library that
    /// is not editable as not removable before loading them, and the file cannot undo that.
    /// </summary>
    public class LibraryParameter : NodesParameter
    {
        public override void loadWorld(Xml xml)
        {
            bool removable = Removable;
            base.loadWorld(xml);
            Removable = Removable && removable;
        }
    }
}
