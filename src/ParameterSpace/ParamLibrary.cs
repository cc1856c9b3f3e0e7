/*
 * Base for library objects that store themselves in both binary and XML form and expose one object
 * for a property grid to bind to. SetObject is a named ParameterCollection that binds the
 * collection itself.
 */
using System;

namespace DrabeRen.Framework.ParameterSpace
{
    public abstract class SerialObject
    {
        public string key { get; protected set; }
        /// <summary>
        /// key can be set only from inside the assembly, through this method.
        /// </summary>
        internal void set_id(string _key)
        {
            this.key = _key;
        }

        public string Type { get; set; }

        public abstract void saveState(Stream stream);
        public abstract void restoreState(Stream stream);

        public abstract void saveWorld(Xml xml);
        public abstract void loadWorld(Xml xml);

        public abstract object getBindObject();
    }

    public class SetObject : SerialObject
    {
        ParameterCollection col=new ParameterCollection();
        public ParameterCollection Col
        {
            get { return col; }
        }

        public string Name {get;set;}

        /// <summary>
        /// Name is written before the collection, and restoreState reads them back in the same
        /// order.
        /// </summary>
        public override void saveState(Stream stream)
        {
            stream.writeString2(Name);

            col.saveState(stream);
        }

        public override void restoreState(Stream stream)
        {
            Name = stream.readString2();

            col.restoreState(stream);
        }

        public override void saveWorld(Xml xml)
        {
            xml.setArg("name", Name);
            // The collection goes into a parameter_set child; loadWorld leaves col as it is when
            // that child is absent.
            col.saveWorld(xml.addChild("parameter_set", ""));
        }

        public override void loadWorld(Xml xml)
        {
            Name =xml.getArg("name");
            if (xml.isChild("parameter_set") == 1)
            {
                col.loadWorld(xml.getChild("parameter_set"));
            }
        }

        public override object getBindObject()
        {
            return col;
        }
    }
}
