/*
 * A parameter that is itself a tree: it holds child parameters, some of them nested collections,
 * plus a flat list of parameter objects whose bound objects supply extra properties. Lookups,
 * removal, Swap and Total walk the whole tree depth first through find_index and loop_col. Count,
 * the indexer, enumeration and CopyTo see only direct children. Both persistence pairs write
 * objects first, then children, then the base parameter, and read them back in that same order.
 * Through ICustomTypeDescriptor the collection shows bound-object properties and browsable
 * children to a property grid, with ParameterDescriptor wrapping each child.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Collections;
using System.Windows.Forms;

namespace DrabeRen.Framework.ParameterSpace
{
    [TypeConverter(typeof(ParameterCollectionConverter))]
    [Editor(typeof(CustomUITypeEditor), typeof(UITypeEditor)),]
    public class ParameterCollection : Parameter,ICollection,IEnumerable,ICustomTypeDescriptor
    {
        /// <summary>
        /// Shorthand for the search below, for callers that need only whether or where a match
        /// exists and not the collection that owns it.
        /// </summary>
        int find_index(ParameterCollection col,Predicate<Parameter> predicate)
        {
            ParameterCollection dummy;
            return find_index(col, predicate, out dummy);
        }

        /// <summary>
        /// Depth-first search that tests each parameter before its children. The returned index is
        /// relative to sel, the collection that directly holds the match, not to col. Example: with
        /// col = [A, S] and S = [B, C], a predicate matching C returns 1 with sel = S. When nothing
        /// matches, the result is -1 and sel is null.
        /// </summary>
        int find_index(ParameterCollection col, Predicate<Parameter> predicate, out ParameterCollection sel)
        {
            for (int i = 0; i < col.parameters.Count; i++)
            {
                Parameter p = col.parameters[i];
                if(predicate(p))
                {
                    sel = col;
                    return i;
                }
                // A nested collection is tested itself first and then searched. A -1 from it lets
                // the loop go on to the next sibling.
                if(p is ParameterCollection)
                {
                    int idx = find_index(p as ParameterCollection, predicate,out sel);
                    if (idx != -1) return idx;
                }
            }

            sel = null;
            return -1;
        }

        /// <summary>
        /// Visits every parameter in pre-order; a nested collection is passed to action as an entry
        /// of its own before its children.
        /// </summary>
        void loop_col(ParameterCollection col, Action<Parameter> action)
        {
            for (int i = 0; i < col.parameters.Count; i++)
            {
                Parameter p = col.parameters[i];
                action(p);
                if (p is ParameterCollection)
                {
                    loop_col(p as ParameterCollection, action);
                }
            }
        }

        /// <summary>
        /// Counts nested collections as well as leaves: [A, S] with S = [B, C] gives 4, where Count
        /// gives 2.
        /// </summary>
        int get_property_count(ParameterCollection col)
        {
            int count = 0;
            loop_col(col, (Parameter p) =>
                {
                    count++;
                });
            return count;
        }

        /// <summary>
        /// Takes the first parameter in depth-first order whose Caption (when matchCaption is set)
        /// or Name equals key, or contains key when fuzzy is set. Because the index is relative to
        /// its owner, the parameter is fetched through the owner's indexer. When nothing matches,
        /// param is null and the result is false.
        /// </summary>
        bool get_parameter(string key, ParameterCollection col, bool fuzzy, bool matchCaption, out Parameter param)
        {
            ParameterCollection owner;
            int i = find_index(col,
                (Parameter p) =>
                {
                    if (matchCaption)
                    {
                        if ((fuzzy&&p.Caption.Contains(key))||(!fuzzy&&p.Caption == key))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if ((fuzzy&&p.Name.Contains(key))||(!fuzzy&&p.Name == key))
                        {
                            return true;
                        }
                    }
                    return false;
                },out owner);
                if(i!=-1)
                {
                    param = owner[i];
                    return true;
                }

                param = null;
                return false;
        }

        /// <summary>
        /// Tests for presence anywhere in the tree. obj matches by reference, or, when it is a
        /// string, by Name under the same exact-or-substring rule as get_parameter; captions are
        /// not consulted.
        /// </summary>
        bool find_parameter(object obj, ParameterCollection col,bool fuzzy)
        {
            int idx = find_index(col,
                (Parameter p) =>
                {
                    if(obj==p)
                    {
                        return true;
                    }
                    else if(obj is string && ((fuzzy&&p.Name.Contains(obj as string))||(!fuzzy&&p.Name == obj as string)))
                    {
                        return true;
                    }
                    return false;
                });

            return idx != -1;
         }

        /// <summary>
        /// Removes the first match, by reference or exact Name, at whatever depth; a nested
        /// collection whose own Name matches is removed whole before it is searched. If the removal
        /// leaves a nested collection empty, that collection is removed from its parent as each
        /// call returns, so an emptied chain unwinds upward. When nothing matches, the result is
        /// false and nothing changes.
        /// </summary>
        bool remove_parameters(object obj, ParameterCollection col)
        {
            for (int i = 0; i < col.parameters.Count; i++)
            {
                Parameter p = col.parameters[i] ;
                if (obj == p )
                {
                    col.parameters.Remove(p);
                    return true;
                }
                else if (obj is string && p .Name == obj as string)
                {
                    col.parameters.Remove(p);
                    return true;
                }
                else if(p is ParameterCollection)
                {
                    ParameterCollection child = p as ParameterCollection;
                    if(remove_parameters(obj,child))
                    {
                        if(child.parameters.Count==0)
                            col.parameters.Remove(p);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Attached parameter objects. The tree walks never search them; they are persisted,
        /// scanned by GetSerialObject and used to supply grid properties.
        /// </summary>
        List<ParameterObject> objects = new List<ParameterObject>();
        /// <summary>
        /// Direct children in display and save order; nested collections are ordinary entries here.
        /// </summary>
        List<Parameter> parameters = new List<Parameter>();

        public Parameter this[int index]
        {
            get { return parameters[index]; }
        }
        /// <summary>
        /// Returning the instance means a descriptor over a nested collection hands the grid this
        /// same object, whose own ICustomTypeDescriptor then describes its children.
        /// </summary>
        public override object Value
        {
            get
            {
                return this;
            }
        }

        public int Count
        {
            get 
            {
                return parameters.Count;
            }
        }
        public int ObjectCount
        {
            get
            {
                return objects.Count;
            }
        }
        /// <summary>
        /// Walks the whole tree on every read, so the cost grows with the number of nested
        /// parameters.
        /// </summary>
        public int Total
        {
            get
            {
                return get_property_count(this);
            }
        }

        public override bool ReadOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Caption, not Name, is the text used wherever the collection is converted to a string.
        /// </summary>
        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// Puts b into the slot a occupies, at any depth. a leaves the tree, and b is not checked
        /// for already being present. When a is not found, the result is false and nothing changes.
        /// </summary>
        public bool Swap(Parameter a, Parameter b)
        {
            ParameterCollection col;
            int idx=find_index(this,
                (Parameter p) =>
                {
                    if (p == a) return true;
                    return false;
                },out col);

            if (idx != -1)
            {
                col.parameters[idx] = b;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the exact Name at any depth; no fuzzy option exists here.
        /// </summary>
        public bool RemoveByName(string name)
        {
            return remove_parameters(name,this);
        }

        public bool Remove(Parameter item)
        {
            return remove_parameters(item,this);
        }

        /// <summary>
        /// Affects only the object list; the parameter tree is left as it is.
        /// </summary>
        public bool Remove(ParameterObject item)
        {
            return objects.Remove(item);
        }

        /// <summary>
        /// The found flag from get_parameter is dropped, so callers test param for null. The
        /// defaults give an exact match on Name.
        /// </summary>
        public void GetParameter(out Parameter param,string name,bool fuzzy=false,bool matchCaption=false)
        {
            get_parameter(name,this,fuzzy,matchCaption,out param);
        }

        public ParameterObject GetObject(int idx)
        {
            return objects[idx];
        }

        /// <summary>
        /// Only ParameterSetObject entries are considered. Each one resolves its serial object
        /// through the manager, and the first whose Type equals type is returned; otherwise the
        /// result is null.
        /// </summary>
        public SerialObject GetSerialObject(string type)
        {
            foreach (ParameterObject item in objects)
            {
                ParameterSetObject obj = item as ParameterSetObject;
                if (obj == null) continue;
                SerialObject so = obj.getSerialObject();
                if (so != null && so.Type == type)
                {
                    return so;
                }
            }
            return null;
        }

        public bool ContainsKey(string name,bool fuzzy=false)
        {
            return find_parameter(name,this,fuzzy);
        }


        /// <summary>
        /// A Parameter is never a string, so this is a pure identity test across the tree.
        /// </summary>
        public bool Contains(Parameter item)
        {
            return find_parameter(item, this, false);
        }

        public bool Contains(ParameterObject item)
        {
            return objects.Contains(item);
        }

        public void ClearObjects()
        {
            objects.Clear();
        }
        /// <summary>
        /// Drops direct children only; the object list stays.
        /// </summary>
        public void ClearParameters()
        {
            parameters.Clear();
        }
        public void Clear()
        {
            ClearObjects();
            ClearParameters();
        }

        /// <summary>
        /// Names are unique across the whole tree. If any parameter at any depth already has
        /// parameter.Name, that existing one is returned and the argument is discarded. Either way,
        /// the returned parameter gets this collection's FieldName as its parent field name, even
        /// when it lives inside a nested collection.
        /// </summary>
        public Parameter Add(Parameter parameter)
        {
            Parameter p;
            GetParameter(out p, parameter.Name);
            if (p != null)
            {
                p.set_parent_field_name(this.FieldName);
                return p;
            }
            parameter.set_parent_field_name(this.FieldName);
            parameters.Add(parameter);
            return parameter;
        }
        public void Insert(int index, ParameterObject item)
        {
            objects.Insert(index, item);
        }
        /// <summary>
        /// Objects already present, as judged by their Equals (the id for the key and id objects),
        /// are ignored; Insert above does no such check.
        /// </summary>
        public void Add(ParameterObject item)
        {
            if(!objects.Contains(item))
            {
                objects.Add(item);
            }
            
        }

        /// <summary>
        /// Layout: the object count via writeInt2, then for each object a flag byte followed, when
        /// set, by its class info and state. Next come the child count and, for each child, a flag
        /// marking a nested collection followed by that child's state. The base state is written
        /// last.
        /// </summary>
        public override void saveState(Stream stream)
        {
            // The count includes objects that write no state, so the reader sees a flag for each
            // of them.
            stream.writeInt2(objects.Count);
            foreach (ParameterObject obj in objects)
            {
                bool needState = obj.needState();
                stream.writeUChar(Convert.ToByte(needState));
                if (needState)
                {
                    DrabeRen.Common.Helpers.Serializer.SaveObjectClass(stream, obj);
                    obj.saveState(stream);
                }
            }
            stream.writeInt2(parameters.Count);
            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter p = parameters[i];
                // This flag tells restoreState whether to build a ParameterCollection or a plain
                // parameter before it reads the child's state.
                stream.writeChar(Convert.ToSByte(p is ParameterCollection));
                p.saveState(stream);
            }
            base.saveState(stream);
        }

        /// <summary>
        /// Reads exactly the layout saveState writes. It appends to the existing lists rather than
        /// replacing them, so restoring into a non-empty collection keeps the entries already
        /// there.
        /// </summary>
        public override void restoreState(Stream stream)
        {
            int objC = stream.readInt2();
            for (int i = 0; i < objC; i++)
            {
                // An object saved with a false flag wrote nothing more and is not recreated, so
                // after a round trip ObjectCount counts only flagged objects.
                bool needState=Convert.ToBoolean(stream.readUChar());
                if(needState)
                {
                    ParameterObject obj=DrabeRen.Common.Helpers.Serializer.RestoreObjectClass(stream) as ParameterObject;
                    obj.restoreState(stream);
                    objects.Add(obj);
                }
            }
            int paramC = stream.readInt2();
            for (int i = 0; i < paramC; i++)
            {
                Parameter p;
                if (Convert.ToBoolean(stream.readChar()))
                    p = new ParameterCollection();
                else
                    p = Parameter.create();
                p.restoreState(stream);
                parameters.Add(p);
            }
            base.restoreState(stream);
        }


        /// <summary>
        /// XML layout: an objects element only when objects exist, holding one object element for
        /// each object whose needWorld is true. Then comes a child_parameters element, and the base
        /// data goes on xml itself last.
        /// </summary>
        public override void saveWorld(Xml xml)
        {
            if(objects.Count>0)
            {
                Xml oXml=xml.addChild("objects","");
                foreach(ParameterObject obj in objects)
                {
                    if(obj.needWorld())
                    {
                        Xml objXml=oXml.addChild("object","");
                        // Set objects are stored with a type name only, since loadWorld rebuilds
                        // them with new ParameterSetObject. Any other object also gets a type_info
                        // child so its class can be recreated.
                        if(obj is ParameterSetObject)
                        {
                            objXml.setArg("type","set_object");
                        }
                        else
                        {
                            objXml.setArg("type","serial_object");
                            DrabeRen.Common.Helpers.Serializer.SaveObjectClass(objXml.addChild("type_info",""),obj);
                        }
                        obj.saveWorld(objXml);
                    }
                }
            }

            if(parameters.Count>0)
            {
                Xml paramsXml=null;
                for (int i = 0; i < parameters.Count; i++)
                {
                    Parameter param = parameters[i];
                    
                    if (param is NodesParameter)
                        continue;//a nodes parameter operated by Parameters
                    
                    // Created lazily, so a collection whose children are all NodesParameter writes
                    // no child_parameters element.
                    if(paramsXml==null)
                    {
                        paramsXml=xml.addChild("child_parameters","");
                    }

                    Xml pXml=paramsXml.addChild("parameter","");
                    if(param is ParameterCollection)
                    {
                        // param_type 1 marks a nested collection; plain parameters carry no
                        // param_type at all, and loadWorld relies on that.
                        pXml.setIntArg("param_type",1);
                    }
                    param.saveWorld(pXml);
                }
            }
            base.saveWorld(xml);
        }
        /// <summary>
        /// Appends to the existing lists, mirroring saveWorld. An object element with an unknown
        /// type, or one whose class cannot be restored, is skipped.
        /// </summary>
        public override void loadWorld(Xml xml)
        {
            if(xml.isChild("objects")==1)
            {
                Xml oXml=xml.getChild("objects");
                for (int i = 0; i < oXml.getNumChildren(); i++)
                {
                    Xml objXml=oXml.getChild(i);
                    if(objXml.getName()=="object")
                    {
                        ParameterObject obj=null;
                        string type=objXml.getArg("type");
                        if(type=="set_object")
                        {
                            obj=new ParameterSetObject();
                        }
                        else if(type=="serial_object")
                        {
                            obj=DrabeRen.Common.Helpers.Serializer.RestoreObjectClass(objXml.getChild("type_info")) as ParameterObject;
                        }
                        if (obj != null)
                        {
                            obj.loadWorld(objXml);
                            objects.Add(obj);
                        }
                    }
                }
            }

            if(xml.isChild("child_parameters")==1)
            {
                Xml paramsXml=xml.getChild("child_parameters");
                for (int i = 0; i < paramsXml.getNumChildren(); i++)
                {
                    Xml pXml=paramsXml.getChild(i);
                    if(pXml.getName()=="parameter")
                    {
                        Parameter p=null;
                        // A param_type with any value other than 1 leaves p null, so that entry is
                        // skipped rather than loaded.
                        if(pXml.isArg("param_type")==1)
                        {
                            int type=pXml.getIntArg("param_type");
                            if(type==1)
                            {
                                p=new ParameterCollection();
                            }
                        }
                        else
                        {
                            p=Parameter.create();
                        }
                        if(p!=null)
                        {
                            p.loadWorld(pXml);
                            parameters.Add(p);
                        }
                    }
                }
            }
            base.loadWorld(xml);
        }

        #region ICustomTypeDescriptor Members
        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }
        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }
        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }
        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }
        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }
        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }
        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }
        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// Builds the grid's property list. The properties of every non-null bound object come
        /// first, in object order, followed by a descriptor for each browsable direct child. A
        /// child descriptor equal to one already gathered, as judged by ArrayList.IndexOf, replaces
        /// it and moves to the end. Nested children are not expanded here; a nested collection
        /// appears as one entry whose value is the collection itself.
        /// </summary>
        private PropertyDescriptorCollection get_properties(Attribute[] attributes)
        {
            ArrayList descriptors = new ArrayList();
            foreach (ParameterObject obj in objects)
            {
                object bindObj = obj.getBindObject();
                if (bindObj != null)
                {
                    descriptors.AddRange(TypeDescriptor.GetProperties(bindObj, attributes));
                }
            }
            foreach (Parameter param in parameters)
            {
                if (param.Browsable)
                {
                    ParameterDescriptor p = new ParameterDescriptor(param, null);
                    int idx = descriptors.IndexOf(p);
                    if (idx != -1)
                    {
                        descriptors.RemoveAt(idx);
                    }
                    descriptors.Add(p);
                }
            }
            return new PropertyDescriptorCollection((PropertyDescriptor[])descriptors.ToArray(typeof(PropertyDescriptor)));
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return get_properties(attributes);
        }
        public PropertyDescriptorCollection GetProperties()
        {
            return get_properties(null);
        }

        /// <summary>
        /// Tells the grid which instance to read and write pd on: the first bound object that
        /// exposes pd, otherwise this collection. Child descriptors ignore the component argument
        /// anyway.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            foreach (ParameterObject obj in objects)
            {
                object bindObj = obj.getBindObject();
                if (bindObj != null && TypeDescriptor.GetProperties(bindObj).Contains(pd))
                    return bindObj;
            }
            return this;
        }
        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Enumerates direct children only; objects and nested contents are not included.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        #endregion

        #region ICollection Members

        /// <summary>
        /// Copies direct children only, through a temporary array.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            parameters.ToArray().CopyTo(array, index);
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return null; }
        }

        #endregion
   
    }

    /// <summary>
    /// Grid descriptor for one parameter. Name comes from the parameter's Name and the label from
    /// its Caption; category, description, converter, read-only flag and value are all read from
    /// the wrapped parameter, and the component argument is ignored.
    /// </summary>
    public class ParameterDescriptor : PropertyDescriptor
    {
        Parameter theProp;
        public ParameterDescriptor(Parameter prop, Attribute[] attrs):base(prop.Name,attrs)
        {
            theProp = prop;
        }
      public override bool CanResetValue(object component)
      {
        return false;
      }
      public override string Category 
      {
          get { return theProp.Category; }
      }
      public override string Description
      {
          get { return theProp.Description; }
      }
      public override string DisplayName
      {
          get { return theProp.Caption; }
      }
      public override Type ComponentType
      {
          get { return typeof(ParameterCollection); }
      }
      // Allow editors access to component properties
      public override object GetEditor(Type editorBaseType)
      {
          // The editor is looked up on the parameter's current value, so it follows that value's
          // runtime type.
          return TypeDescriptor.GetEditor(theProp.Value, editorBaseType, true);
      }
      public override object GetValue(object component)
      {
          return theProp.Value;
      }

      public override TypeConverter Converter
      {
          get
          {
              // The parameter's own converter wins; otherwise the default converter for
              // PropertyType is used.
              if(theProp.Converter!=null)
                  return theProp.Converter;
              return base.Converter;
          }
      }

      /// <summary>
      /// The parameter's attributes followed by the descriptor's own; the parameter's list is
      /// left as it is.
      /// </summary>
      public override AttributeCollection Attributes
      {
          get
          {
              List<Attribute> attributes = new List<Attribute>(theProp.Attibutes);
              for(int i=0;i<base.Attributes.Count;i++)
              {
                  attributes.Add(base.Attributes[i]);
              }
              return new AttributeCollection(attributes.ToArray());
          }
      }
      public override bool IsReadOnly
      {
          get
          {
              return theProp.ReadOnly;
          }
      }
      public override Type PropertyType
      {
          // Taken from the current value, so the reported type changes if the value is replaced by
          // one of another type.
          get { return theProp.Value.GetType(); }
      }
      public override void ResetValue(object component)
      {

      }
      /// <summary>
      /// For a nested collection, an edit in the grid renames it: value becomes its Caption, or
      /// null if value is not a string. Other parameters take value as it is.
      /// </summary>
      public override void SetValue(object component, object value)
      {
          if (theProp.Value is ParameterCollection)
          {
              (theProp.Value as ParameterCollection).Caption = value as string;
          }
          else
          {
              theProp.Value = value;
          }
      }

      /// <summary>
      /// Together with CanResetValue returning false, designers neither persist nor reset these
      /// values.
      /// </summary>
      public override bool ShouldSerializeValue(object component)
      {
          return false;
      }
    }
}
