/*
 * Wraps a single root ParameterCollection and builds a tree of nested collections from names whose
 * segments are separated by "##" or ":". The createParameter overloads split a name into segments
 * and pass them to create_parameter. create_parameter finds or makes one collection for each
 * middle segment and adds the leaf to the innermost collection. Lookup, removal, clearing and the
 * stream and Xml persistence calls all delegate to the root. loopParameters walks the tree
 * depth-first and stops as soon as its predicate returns true.
 */
using System;
using System.IO;
using DrabeRen.Common.Utility;

namespace DrabeRen.Framework.ParameterSpace
{
    /// <summary>
    /// root collection. 
    /// </summary>
    public class ParameterSet
    {
        #region property
        /// <summary>
        /// Holds every parameter of the set; it is created with the set and never reassigned, so
        /// bindObject and Root always return this same instance.
        /// </summary>
        private ParameterCollection root = new ParameterCollection();
        public string Name
        {
            get { return root.Name; }
        }
        public int Total
        {
            get { return root.Total; }
        }
        public int Count
        {
            get { return root.Count; }
        }

        /// <summary>
        /// Returns the root collection itself, typed as object, so changes made through it act on
        /// this set directly.
        /// </summary>
        public System.Object bindObject
        {
            get { return root; }
        }

        #endregion property

        #region constructure
        public ParameterSet()
        {

        }
        public ParameterSet(string name)
        {
            this.root.Name = name;
        }

        /// <summary>
        /// Creates the parameter.
        /// </summary>
        /// <returns>The parrameter.</returns>
        /// <param name="name">Name.</param>
        /// <param name="val">Value.</param>
        /// <param name="isReadonly">If set to <c>true</c> is readonly.</param>
        public Parameter createParameter(String name, System.Object val, bool isReadonly = false)
        {
            // A null or empty name returns null before any parameter is created.
            if (String.IsNullOrEmpty(name)) return null;
            // Empty pieces are dropped, so "a##b:c" and "a::b:c" both give a, b, c; a name made
            // only of separators gives an empty array, and create_parameter then returns null.
            String[] names = name.Split(new string[] { "##", ":" }, StringSplitOptions.RemoveEmptyEntries);
            // The created flag stays local, so this overload cannot tell its caller whether the
            // result is new or an existing entry with the same full name.
            bool created = false;
            Parameter p = Parameter.create();
            p.ReadOnly = isReadonly;
            p.Value = val;
            return create_parameter(names, this.root, p, ref created);
        }

        /// <summary>
        /// Creates the parameter.
        /// </summary>
        /// <returns>The parameter.</returns>
        /// <param name="parameter">the new parameter</param>
        /// <param name="created">是否新建</param>
        public Parameter createParameter(Parameter parameter, ref bool created)
        {
            // The parameter's own Name supplies the path, and create_parameter then overwrites
            // that Name with the rebuilt full name.
            String[] names = parameter.Name.Split(new string[] { "##", ":" }, StringSplitOptions.RemoveEmptyEntries);
            return create_parameter(names, this.root, parameter, ref created);
        }
        /// <summary>
        /// 生成参数
        /// </summary>
        /// <returns>The parameter.</returns>
        /// <param name="names">Names.</param>
        /// <param name="val">Value.</param>
        /// <param name="created">Is created.</param>
        public Parameter createParameter(String[] names, System.Object val, ref bool created)
        {
            // An empty path returns null and leaves created untouched; a parameter made here is
            // always writable.
            if (names.Length == 0) return null;
            Parameter p = Parameter.create();
            p.ReadOnly = false;
            p.Value = val;
            return create_parameter(names, this.root, p, ref created);
        }

        /// <summary>
        /// find child 参数 or all
        /// </summary>
        /// <param name="predicate"></param>
        public void loopParameters(Predicate<Parameter> predicate)
        {
            loop_collection(predicate, this.root);
        }

        /// <summary>
        /// 覆盖同名参数
        /// </summary>
        /// <returns><c>true</c> if add the specified parameter; otherwise, <c>false</c>.</returns>
        /// <param name="obj">Parameter.</param>
        public bool add(Parameter obj)
        {
            return add(obj, true);
        }

        /// <summary>
        /// Adds the specified object.
        /// </summary>
        /// <returns>Always <c>true</c>.</returns>
        /// <param name="obj">Object.</param>
        public bool add(ParameterObject obj)
        {
            this.root.Add(obj);
            return true;
        }

        public bool add(Parameter parameter, bool isOverride)
        {
            // root.Add returns the entry already stored under that name, so a different instance
            // coming back means a name clash.
            Parameter p = root.Add(parameter);
            if (p != parameter)
            {
                // With override, the stored entry keeps its identity and takes the new data
                // through Copy, and the passed object itself is not stored; without override, the
                // clash is reported as false.
                if (isOverride)
                {
                    //更新已经存在的
                    p.Copy(parameter);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 不支持 隐藏，或者子集名称搜索
        /// </summary>
        /// <returns><c>true</c>, if name was containsed, <c>false</c> otherwise.</returns>
        /// <param name="name">Name.</param>
        public bool containsName(String name)
        {
            Parameter p;

            // Runs a plain lookup at the root, with neither fuzzy matching nor caption matching.
            findParameter(out p, name);
            return p != null;
        }

        public bool containsCustomValue()
        {
            bool ret = false;
            // Returning true from the predicate ends the walk at the first parameter whose value
            // type is TypeParameterValue.
            loopParameters((p) =>
            {
                if (p.getValueType() == Parameter.ValueType.TypeParameterValue)
                {
                    ret = true;
                    return true;
                }
                return false;
            });
            return ret;
        }

        /// <summary>
        /// Gets the parameter.
        /// </summary>
        /// <returns>The parameter.</returns>
        /// <param name="name">Name.可以是 带 service name 的 parameter-name</param>
        public void findParameter(out Parameter param, String name, bool fuzzy = false, bool CheckCaption = false)
        {
            // fuzzy and CheckCaption go straight to the root lookup, and param receives whatever
            // that lookup produces.
            this.root.GetParameter(out param, name, fuzzy, CheckCaption);
        }

        /// <summary>
        /// 参数必须 支持 remove操作
        /// </summary>
        /// <returns>The remove.</returns>
        /// <param name="obj">Object.</param>
        public bool remove(Parameter obj)
        {
            // A parameter not marked Removable stays in the set and false is returned; the
            // ParameterObject overload below makes no such check.
            if (obj.Removable)
            {
                return this.root.Remove(obj);
            }
            return false;
        }

        public bool remove(ParameterObject obj)
        {
            return this.root.Remove(obj);
        }

        public bool removeByName(String name)
        {
            return this.root.RemoveByName(name);
        }

        public void clear()
        {
            this.root.Clear();
        }
        #endregion method
        /// <summary>
        /// Each persistence call hands its stream or Xml to the root, so what is written or read is
        /// decided by the collection.
        /// </summary>
        public void saveState(Stream stream)
        {
            this.root.saveState(stream);
        }
        public void saveWorld(Xml xml)
        {
            this.root.saveWorld(xml);
        }
        public void restoreState(Stream stream)
        {
            this.root.restoreState(stream);
        }
        public void loadWorld(Xml xml)
        {
            this.root.loadWorld(xml);
        }

        #region  Internal API

        internal ParameterCollection Root
        {
            get
            {
                return this.root;
            }
        }

        /// <summary>
        /// 动态创建结构树 layer:classify:[classify:]name
        /// </summary>
        /// <returns>The parrameter.</returns>
        /// <param name="names">Names.</param>
        /// <param name="parent_col">Parent collection.</param>
        private Parameter create_parameter(String[] names, ParameterCollection parent_col, Parameter parameter, ref bool created)
        {
            // Returns null for an empty path or a missing parent collection, before anything is
            // changed.
            if (names.Length == 0 || parent_col == null) return null;
            String category;
            // The default category is the parameter's own Category, or the literal "自定义" when that
            // is empty; it is kept only for one-segment paths.
            if (String.IsNullOrEmpty(parameter.Category))
            {
                category = "自定义";
            }
            else
            {
                category = parameter.Category;
            }

            String name = "";
            if (names.Length != 0)
            {
                // The last segment is always the leaf name; for a path of two or more segments the
                // first segment becomes the category, so a:b:c:d gives category a and leaf d.
                name = names[names.Length - 1];
                if (names.Length > 1)
                {
                    category = names[0];
                }
            }
            // full_name grows one segment at a time and also serves as the lookup key at each
            // level.
            String full_name = category;

            ParameterCollection pcol = parent_col;
            //com.service:classify:name => layer:classify:name
            if (names.Length >= 3)
            {
                // Only middle segments become collections: for a:b:c:d the loop looks up a:b in
                // the root, then a:b:c inside a:b, and descends each time.
                for (int i = 1; i < names.Length - 1; i++)
                {
                    full_name = full_name + ":" + names[i];
                    ParameterCollection sub_col = null;
                    if (pcol != null)
                    {
                        Parameter p;
                        pcol.GetParameter(out p, full_name);
                        // An existing non-collection at a middle path stops the whole creation and
                        // null is returned, while collections made on earlier iterations stay in
                        // place.
                        if (p != null && !p.isCollection)
                        {
                            created = false;
                            return null;
                        }
                        sub_col = p as ParameterCollection;
                        if (sub_col == null)
                        {
                            // The new collection takes the category, the full path as Name and the
                            // bare segment as Caption, and it is added before the descent so later
                            // lookups can find it.
                            sub_col = new ParameterCollection();
                            sub_col.Category = category;
                            sub_col.Name = full_name;
                            sub_col.Caption = names[i];
                            if (pcol != null)
                            {
                                pcol.Add(sub_col);
                            }
                        }
                    }
                    pcol = sub_col;
                }
            }
            // For a two-segment path a:b no collection is made and the leaf a:b goes into the
            // root; a one-segment path x becomes category:x in the root.
            full_name = full_name + ":" + names[names.Length - 1];
            parameter.Name = full_name;
            parameter.Caption = names[names.Length - 1];
            parameter.Category = category;

            // Add returns the existing entry when the name is taken, so the caller gets that one
            // and created becomes false; the passed parameter's Name, Caption and Category have
            // still been overwritten. Adding an instance already there is not a creation either.
            created = !pcol.ContainsKey(full_name);
            return pcol.Add(parameter);
        }

        /// <summary>
        /// 递归遍历 找到符合条件的参数
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="col"></param>
        private bool loop_collection(Predicate<Parameter> predicate, ParameterCollection col)
        {
            //递归遍历
            for (int i = 0; i < col.Count; i++)
            {
                // Collections are Parameters too, so the predicate sees each collection before its
                // children.
                Parameter p = col[i];

                if (predicate(p)) return true;
                if (p is ParameterCollection)
                {
                    // A true from any depth is passed up and ends the loop at every level above
                    // it.
                    if (loop_collection(predicate, p as ParameterCollection))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion internal API
    }//end ParameterSet
}
