/*
 * Ties one bound object to its parameters: a lazily created active set owned here, and any number
 * of library sets referenced by name. bind_property collects BindParameterObjects for the bound
 * object, the active set's root and each library set's root, and BindObject hands it to a property
 * grid. When the bound object is an int, it serves as a node id. Adding, removing or disposing
 * sets keeps that id in the Nodes lists of NodesParameter entries, and a shared parameter is
 * dropped from the manager once no node uses it. The parameter object classes supply identity and
 * persistence for entries in a collection's object list.
 */
using System;
using System.Collections.Generic;

namespace DrabeRen.Framework.ParameterSpace
{
    /// <summary>
    /// Plain holder for a grid-bound object. It reports no need to persist, so collections neither
    /// write nor recreate it in either format.
    /// </summary>
    public class BindParameterObject : ParameterObject
    {
        public object obj;
        public virtual object getBindObject()
        {
            return obj;
        }

        public virtual bool needState()
        {
            return false;
        }

        public virtual void saveState(Stream stream)
        {

        }

        public virtual void restoreState(Stream stream)
        {
        }

        public virtual bool needWorld()
        {
            return false;
        }

        public virtual void saveWorld(Xml xml)
        {

        }

        public virtual void loadWorld(Xml xml)
        {

        }
    }

    /// <summary>
    /// Object identified by an int id. Equality and hash use the id alone, so a collection's Add
    /// treats two instances with the same id as one. NeedSave decides whether the object is written
    /// in either format; DefaultValue only informs designers, so the property starts false until it
    /// is set.
    /// </summary>
    public class ParameterIdObject : ParameterObject
    {
        public int id;
        [System.ComponentModel.DefaultValue(true)]
        public bool NeedSave { get; set; }


        public virtual object getBindObject()
        {
            return null;
        }

        bool ParameterObject.needState()
        {
            return NeedSave;
        }

        void ParameterObject.saveState(Stream stream)
        {
            stream.writeInt(id);
        }

        void ParameterObject.restoreState(Stream stream)
        {
            id =stream.readInt();
        }

        bool ParameterObject.needWorld()
        {
            return  NeedSave;
        }

        void ParameterObject.saveWorld(Xml xml)
        {
            xml.setIntArg("key", id);
        }

        void ParameterObject.loadWorld(Xml xml)
        {
            id=xml.getIntArg("key");
        }


        public override bool Equals(object obj)
        {
            if(obj is ParameterIdObject)
            {
                return (obj as ParameterIdObject).id == id;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
    /// <summary>
    /// The same pattern keyed by a string id, which is written with writeString2 in binary and as
    /// the key attribute in XML.
    /// </summary>
    public class ParameterKeyObject : ParameterObject
    {
        public string id;
        [System.ComponentModel.DefaultValue(true)]
        public bool NeedSave { get; set; }


        public virtual object getBindObject()
        {
            return null;
        }

        bool ParameterObject.needState()
        {
            return NeedSave;
        }

        void ParameterObject.saveState(Stream stream)
        {
            stream.writeString2(id.ToString());
        }

        void ParameterObject.restoreState(Stream stream)
        {
            id = stream.readString2();
        }

        bool ParameterObject.needWorld()
        {
            return NeedSave;
        }

        void ParameterObject.saveWorld(Xml xml)
        {
            xml.setArg("key", id.ToString());
        }

        void ParameterObject.loadWorld(Xml xml)
        {
            id = xml.getArg("key");
        }

        public override bool Equals(object obj)
        {
            if (obj is ParameterKeyObject)
            {
                return (obj as ParameterKeyObject).id == id;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
    /// <summary>
    /// Refers to a library entry by library name and key id. Only id is persisted; library comes
    /// from setLibrary. The bound object is resolved through the manager on every request and is
    /// null whenever the manager returns no serial object.
    /// </summary>
    public class ParameterSetObject : ParameterKeyObject
    {
        string library;
        internal void setLibrary(string name)
        {
            library = name;
        }

        public SerialObject getSerialObject()
        {
            return ParametersManager.instance.getLibrarySerialObject(library, id.ToString());
        }

        public override object getBindObject()
        {
            SerialObject serial = getSerialObject();
            if (serial != null)
            {
                return serial.getBindObject();
            }
            return null;
        }
    }

    public class Parameters
    {
        /// <summary>
        /// Stays null until a create or add call, addSharedParameter, or a loadWorld with an
        /// active_set element; the removal paths return early while it is null.
        /// </summary>
        ParameterSet active_set = null;
        BindParameterObject bind_active_set = null;
        /// <summary>
        /// Holds parameter objects only, never parameters; the constructor adds the node's wrapper
        /// as its first object.
        /// </summary>
        ParameterCollection bind_property = new ParameterCollection();

        BindParameterObject bind_node = new BindParameterObject();
        List<ParameterSet> library_sets = new List<ParameterSet>();

        /// <summary>
        /// -1 when the bound object is not a boxed int; callers treat that as no node to record.
        /// </summary>
        int get_id()
        {
            if(bind_node .obj is int)
            {
                return Convert.ToInt32(bind_node.obj);
            }
            return -1;
        }

        /// <summary>
        /// set current node parameter for all nodes parameters
        /// </summary>
        void set_node_parameter(ParameterSet set,bool removeOrAdd)
        {
            // Without a node id nothing changes. removeOrAdd set to true removes the id from every
            // NodesParameter in set, and false adds it. A SharedParameter whose Nodes list ends up
            // empty is also removed from the manager.
            if (bind_node.obj != null)
            {
                int id=get_id();
                if(id!=-1)
                {
                    set.loopParameters(
                        (Parameter p) =>
                            {
                                if (p is NodesParameter)
                                {
                                    NodesParameter np = p as NodesParameter;

                                    if (removeOrAdd)
                                    {
                                        np.Nodes.Remove(id);
                                    }
                                    else
                                    {
                                       np. Nodes.Add(id);
                                    }

                                    if ((p is SharedParameter) && np.Nodes.Count == 0)
                                    {
                                        //remove the shared parameter when node empty
                                        ParametersManager.instance.removeSharedParameter((p as SharedParameter).ID);
                                    }
                                }
                                return false;
                            });
                }
            }
        }

        /// <summary>
        /// Detaches this node from a shared parameter, then removes the parameter from the manager
        /// if no node uses it any more. The emptiness check runs even when there is no node id.
        /// </summary>
        void remove_shared_parameter(SharedParameter parameter)
        {
            int id = get_id();
            if(id != -1)
            {
                parameter.Nodes.Remove(id);
            }

            if (parameter.Nodes.Count == 0)
            {
                ParametersManager.instance.removeSharedParameter(parameter.ID);
            }
        }

        /// <summary>
        /// Detaches the node id from the active set and from each library set, then forgets the
        /// library sets; the active set and the grid entries are kept.
        /// </summary>
        internal void dispose()
        {
            if (active_set != null)
            {
               set_node_parameter( active_set, true);
            }
            foreach (ParameterSet set in library_sets)
            {
                set_node_parameter(set, true);
            }
            library_sets.Clear();
        }

        public object BindObject
        {
            get
            {
                return bind_property;
            }
        }
        public String Library { get; private set; }

        /// <summary>
        /// The bound object is wrapped first, so it heads the grid's object list. library is only a
        /// name, saved alongside the library sets.
        /// </summary>
        public Parameters(object obj,string library=null)
        {
            bind_node.obj = obj;
            bind_property.Add(bind_node);
            Library = library;
        }

        /// <summary>
        /// Shared parameters are collected before active_set.clear(), because afterwards they can
        /// no longer be reached through the set. Only then is each one detached from this node and,
        /// if unused, removed from the manager.
        /// </summary>
        public void clear()
        {
            if (active_set != null)
            {
                List<SharedParameter> ps = new List<SharedParameter>();

                active_set.loopParameters(
                    (Parameter p) =>
                    {
                        if (p as SharedParameter != null)
                        {
                            ps.Add(p as SharedParameter);
                        }
                        return false;
                    });

                active_set.clear();
                foreach (SharedParameter param in ps)
                {
                    remove_shared_parameter(param);
                }
            }
        }

        /// <summary>
        /// Library sets are resolved by name through the manager and added with addLibrarySet, so
        /// they get grid entries and this node's id; names the manager does not know are dropped.
        /// Loading adds to whatever is already present.
        /// </summary>
        public void loadWorld(Xml xml)
        {
            if(xml.isChild("library_sets")==1)
            {
                Xml libXml=xml.getChild("library_sets");
                if (libXml.isArg("library") == 1)
                    Library = libXml.getArg("library");
                for (int i = 0; i < libXml.getNumChildren(); i++)
                {
                    Xml setXml=libXml.getChild(i);
                    if(setXml.getName()=="set_name")
                    {
                        string name=setXml.getData();
                        var set=ParametersManager.instance.getParameterSet(name);
                        if(set!=null)
                        {
                            addLibrarySet(set);
                        }
                    }
                }
            }
            if(xml.isChild("active_set")==1)
            {
                createActiveSet();
                active_set.loadWorld(xml.getChild("active_set"));
            }
        }

        /// <summary>
        /// Library sets are stored by name only, since their contents belong to the manager; the
        /// active set is stored in full.
        /// </summary>
        public void saveWorld(Xml xml)
        {
            if(library_sets .Count>0)
            {
                Xml libXml=xml.addChild("library_sets","");
                libXml.setArg("library", Library);
                foreach(ParameterSet set in library_sets)
                {
                    libXml.addChild("set_name","").setData(set .Name);
                }
            }
            if (active_set != null)
            {
                active_set.saveWorld(xml.addChild("active_set", ""));
            }
        }

        /// <summary>
        /// Every create or add path builds the active set on demand, so callers need no setup
        /// first.
        /// </summary>
        public Parameter createParameter(string name, object val,bool isReadonly=false)
        {
            if (active_set == null)
            {
                createActiveSet();
            }
            return active_set.createParameter(name, val,isReadonly);
        }
        public Parameter createParameter(Parameter parameter, ref bool created)
        {
            if(active_set==null)
            {
                createActiveSet();
            }
            return active_set.createParameter(parameter, ref created);
        }

        public Parameter createParameter(string[] names, object val, ref bool created)
        {
            if (active_set == null)
            {
                createActiveSet();
            }
            return active_set.createParameter(names, val, ref created);
        }

        public bool addObject(ParameterObject obj)
        {
            if (active_set == null)
            {
                createActiveSet();
            }
            return active_set.add(obj);
        }
        /// <summary>
        /// Removal never creates the set; with no active set there is nothing to remove.
        /// </summary>
        public bool removeObject(ParameterObject obj)
        {
            if (active_set == null)
                return false;
            return active_set.remove(obj);
        }

        /// <summary>
        /// The node id is recorded only when the active set reports the parameter as newly created,
        /// and the return value says whether it was.
        /// </summary>
        internal bool addSharedParameter(SharedParameter parameter)
        {
            if (active_set == null)
            {
                createActiveSet();
            }
            bool created = false;
            active_set.createParameter(parameter,ref created);
            if (created)
            {
                int id = get_id();
                if (id != -1)
                {
                    parameter.Nodes.Add(id);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only a parameter actually removed from the active set is detached from this node.
        /// </summary>
        internal bool removeSharedParameter(SharedParameter parameter)
        {
            if (active_set == null)
                return false;
            if (active_set.remove(parameter))
            {
                remove_shared_parameter(parameter);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parameters alone do not count: the active set matters only when its root holds parameter
        /// objects, because ObjectCount ignores child parameters.
        /// </summary>
        internal bool needSave()
        {
            if (library_sets.Count > 0)
                return true;
            if (active_set != null)
            {
                if (active_set.Root.ObjectCount > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the active set only. A shared parameter goes through removeSharedParameter, and
        /// a NodesParameter first loses this node's id. Anything else is simply removed from its
        /// set.
        /// </summary>
        public bool removeParameterByName(string name)
        {
            ParameterSet set;
            Parameter param = findParameter(name,out set);
            if(param!=null)
            {
                if( param is SharedParameter)
                {
                    return removeSharedParameter(param as SharedParameter);
                }
                else
                {
                    if(param is NodesParameter)
                    {
                        NodesParameter np=param as NodesParameter ;
                        int id=get_id();
                        if(id!=-1)
                        {
                            np.Nodes .Remove(id);
                        }
                    }
                    set.remove(param);
                    return true;
                }
            }
            return false;
        }

        public ParameterSet getLibrarySet(int idx)
        {
            return library_sets[idx];
        }

        public int getNumLibrarySets()
        {
            return library_sets.Count;
        }
        /// <summary>
        /// An index at or past the end does nothing. The grid entry is removed and the node
        /// detached before the set leaves the list, because both steps look the set up there.
        /// </summary>
        public void removeLibrarySet(int idx)
        {
            if (library_sets.Count > idx)
            {
                bind_property.Remove(bound(library_sets[idx]));
                set_node_parameter(library_sets[idx], true);
                library_sets.RemoveAt(idx);
            }
        }
        public void removeLibrarySet(ParameterSet item)
        {
            if (library_sets.Contains(item))
            {
                bind_property.Remove(bound(item));
                library_sets.Remove(item);
                set_node_parameter(item,true);
            }
        }
        // The grid entry addLibrarySet made for the set: the wrapper of its Root.
        ParameterObject bound(ParameterSet set)
        {
            // Matches by reference to the set's Root; the result is null when no entry wraps it.
            for (int i = 0; i < bind_property.ObjectCount; i++)
            {
                BindParameterObject b = bind_property.GetObject(i) as BindParameterObject;
                if (b != null && b.obj == set.Root) return b;
            }
            return null;
        }
        /// <summary>
        /// There is no duplicate check, so adding a set already present gives it a second slot and
        /// a second grid entry. Returns the new index.
        /// </summary>
        public int addLibrarySet(ParameterSet item)
        {
            library_sets.Add(item);
            bind_property.Add(new BindParameterObject() { obj = item.Root });
            set_node_parameter(item,false);
            return library_sets.Count - 1;
        }

        /// <summary>
        /// The active set's root is wrapped for the grid once, when the set is created.
        /// </summary>
        void createActiveSet()
        {
            if (active_set == null)
            {
                active_set = new ParameterSet();
                bind_active_set = new BindParameterObject();
                bind_active_set.obj = active_set.Root;
                bind_property.Add(bind_active_set);
            }
        }

        /// <summary>
        /// Library sets are searched in order before the active set, and the first match wins.
        /// </summary>
        public SerialObject getSerialObject(string type)
        {
            foreach (ParameterSet set in library_sets)
            {
                SerialObject so=set.Root.GetSerialObject(type);
                if (so != null)
                {
                    return  so;
                }
            }
            if (active_set != null)
            {
                return active_set.Root.GetSerialObject(type);
            }
            return null;
        }

        public void  loopParameters(Predicate<Parameter> predicate,bool loop_library=false)
        {
            // Library sets are walked only on request, and before the active set; the predicate is
            // passed straight to each set.
            if (loop_library)
            {
                foreach (ParameterSet set in library_sets)
                {
                    set.loopParameters(predicate);
                }
            }
            if (active_set != null)
            {
                active_set.loopParameters(predicate);
            }
        }
        public Parameter findParameterByCaption(string Caption, Boolean FindLibrary)
        {
            ParameterSet set;
            return findParameter(Caption, out set, FindLibrary, true);
        }
        public Parameter findParameter(string Name, Boolean FindLibrary)
        {
            ParameterSet set;
            return findParameter(Name, out set, FindLibrary);
        }

        /// <summary>
        /// The active set is searched first. Library sets are searched only when FindLibrary is set
        /// and the active set found nothing; the first set that yields a parameter is reported
        /// through set, which stays null when nothing is found.
        /// </summary>
        public Parameter findParameter(string name, out ParameterSet set,bool FindLibrary = false, bool CheckCaption = false)
        {
            set = null;
            Parameter sel = null;
            if (active_set != null)
            {
                active_set.findParameter(out sel, name, false, CheckCaption);
            }
            if (sel == null)
            {
                if (FindLibrary)
                {
                    foreach (ParameterSet  s in library_sets)
                    {
                        s.findParameter(out sel,name,false,CheckCaption);
                        if (sel != null)
                        {
                            set = s;
                            break;
                        }
                    }
                }

            }
            else
            {
                set = active_set;

            }

            return sel;
        }
    }
}
