/*
 * Keeps editor settings in one static Xml tree that init loads from a config file in the
 * application directory and shutdown writes back. The file name defaults to draberen_editor.cfg
 * and is replaced by the argument that follows -editor_config on the command line. Set and Get
 * keep each setting as an item child keyed by a name attribute and choose the Xml accessor from
 * the runtime type of the value they are given. init has to run before any other member that reads
 * or writes xml. XmlSetData and XmlGetData apply the same type dispatch to named children of an
 * Xml supplied by the caller, covering fewer types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DrabeRen.Framework.Common
{
    public class Configs
    {
        private static Xml xml;
        private static string name = "draberen_editor.cfg";

        internal static void init()
        {
            //cmd line args
            for (int i = 0; i < Engine.get().getNumArgs(); i++)
            {
                // The first match wins; an -editor_config given as the last argument, with no
                // value after it, is ignored.
                if ((Engine.get().getArg(i) == "-editor_config") &&
                    (i + 1 < Engine.get().getNumArgs()))
                {
                    name = Engine.get().getArg(i + 1);
                    break;
                }
            }

            File file = new File();
            // Opening is only a probe that the file can be read; it is closed at once and Xml.load
            // reads it again by path.
            if (file.open(Engine.get().getAppPath() + name, "rb") == 1)
            {
                // read settings
                file.close();
                xml = new Xml();
                // A load result of 0 means failure; a fresh config root replaces the tree, and
                // shutdown later writes that root over the unreadable file.
                if (xml.load(Engine.get().getAppPath() + name) == 0)
                    // restore default
                    xml = new Xml("config", "version=\"1.00\"");
            }
            else
            {
                // restore default
                xml = new Xml("config", "version=\"1.00\"");
            }
        }

        internal static void shutdown()
        {
            //save all settings
            if (xml.save(Engine.get().getAppPath() + name, 0) == 0)
                Log.error("Config::shutdown(): can't save config\n");
        }

        public static void Set(string name, object value)
        {
            // Finds the item whose name attribute matches and creates it when it is missing, so
            // Set adds or overwrites.
            Xml xml_item = xml.find(string.Format("item name=\"{0}\"", name));
            if (xml_item == null)
                xml_item = xml.addChild("item", string.Format("name=\"{0}\"", name));
            // A bool is stored as the int 1 or 0 and Get reads it back as nonzero. For a value of
            // any type not listed, the item is still created but no data is stored.
            if (value is int)
                xml_item.setIntData(Convert.ToInt32(value));
            else if (value is bool)
                xml_item.setIntData(Convert.ToInt32(value));
            else if (value is float)
                xml_item.setFloatData(Convert.ToSingle(value));
            else if (value is double)
                xml_item.setDoubleData(Convert.ToDouble(value));
            else if (value is vec3)
                xml_item.setVec3Data((vec3)value);
            else if (value is dvec4)
                xml_item.setDVec4Data((dvec4)value);
            else if (value is vec4)
                xml_item.setVec4Data((vec4)value);
            else if (value is dvec3)
                xml_item.setDVec3Data((dvec3)value);
            else if (value is mat4)
                xml_item.setMat4Data((mat4)value);
            else if (value is dmat4)
                xml_item.setDMat4Data((dmat4)value);
            else if (value is quat)
                xml_item.setQuatData((quat)value);
            else if (value is string)
                xml_item.setData(value.ToString());
            else if (value is ICollection<string>)
                xml_item.setStringArrayData((value as ICollection<string>).ToArray());
        }
        /// <summary>
        /// value is both the type hint and the default. Example: Get("x", 5) returns the stored int
        /// boxed as object, or 5 itself when there is no item "x"; the caller has to cast the
        /// result.
        /// </summary>
        public static object Get(string name, object value)
        {
            Xml xml_item = xml.find(string.Format("item name=\"{0}\"", name));
            if (xml_item == null)
                return value;
            if (value is int)
                return xml_item.getIntData();
            else if (value is bool)
                return xml_item.getIntData() != 0;
            else if (value is float)
                return xml_item.getFloatData();
            else if (value is double)
                return xml_item.getDoubleData();
            else if (value is vec3)
                return xml_item.getVec3Data();
            else if (value is dvec3)
                return xml_item.getDVec3Data();
            else if (value is vec4)
                return xml_item.getVec4Data();
            else if (value is dvec4)
                return xml_item.getDVec4Data();
            else if (value is mat4)
                return xml_item.getMat4Data();
            else if (value is dmat4)
                return xml_item.getDMat4Data();
            else if (value is quat)
                return xml_item.getQuatData();
            else if (value is string)
                return xml_item.getData();
            else if (value is ICollection<string>)
                return xml_item.getStringArrayData(value as ICollection<string>);
            return value;
        }
        public static bool IsItem(string name)
        {
            // A null or empty name returns false without searching.
            if (string.IsNullOrEmpty(name))
                return false;
            else
                return xml.find(string.Format("item name=\"{0}\"", name)) != null;
        }
        public static void XmlSetData(Xml xml, string name, object value)
        {
            // Always appends a new child, even when one with this name already exists. Only int,
            // float, vec3, vec4, mat4, quat and string are written; any other type leaves the
            // child empty.
            var item = xml.addChild(name, "");
            if (value is int)
                item.setIntData(Convert.ToInt32(value));
            else if (value is float)
                item.setFloatData(Convert.ToSingle(value));
            else if (value is vec3)
                item.setVec3Data((vec3)value);
            else if (value is vec4)
                item.setVec4Data((vec4)value);
            else if (value is mat4)
                item.setMat4Data((mat4)value);
            else if (value is quat)
                item.setQuatData((quat)value);
            else if (value is string)
                item.setData(value.ToString());
        }
        public static object XmlGetData(Xml xml, string name, object value)
        {
            // A missing child returns the caller's default unchanged.
            if (xml.isChild(name) == 0)
                return value;
            var item = xml.getChild(name);
            if (value is int)
                return item.getIntData();
            else if (value is float)
                return item.getFloatData();
            else if (value is vec3)
                return item.getVec3Data();
            else if (value is vec4)
                return item.getVec4Data();
            else if (value is mat4)
                return item.getMat4Data();
            else if (value is quat)
                return item.getQuatData();
            else if (value is string)
                return item.getData();
            return value;
        }
    }
}
