/*
 * Holds, as one process-wide instance, the Parameters attached to scene nodes, the shared
 * parameters linked to groups of node ids, and libraries of parameter sets and serial objects read
 * from XML files. addLibrary loads a library on a background thread, while loadLibraries loads on
 * the caller's thread. Each load publishes its library under _lock_library only once it is fully
 * parsed, and the last running loader sets ParameterIsAsyncLoaded back to true. Queries test
 * string conditions with check_parameter and turn matching parameters into node ids and DataTable
 * rows. On project load, loadSharedParameters must run before LoadWorld.
 */
#region References

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Data;

using DrabeRen.Framework;
using DrabeRen.Common.Utility;
using DrabeRen.Common.Helpers;

#endregion
namespace DrabeRen.Framework.ParameterSpace
{
    #region  public class ParametersManager
    
    /// <summary>
    /// 参数管理类
    /// </summary>
    public class ParametersManager
    {

        #region  版本号，如果数据格式修改版本号提升，如何支持以前的版本，这里没有做太多的工作
        /// <summary>
        /// 版本号
        /// </summary>
        private const string VERSION = "1.2";
        #endregion

        
        #region  共享参数数据结构
        

        /// <summary>
        /// 共享参数索引数据
        /// </summary>
        private List<Library> libraries = new List<Library>();
        /// <summary>
        /// 读取Project时共享参数数据
        /// </summary>
        private Dictionary<int, int[]> load_shared_parameters = new Dictionary<int, int[]>();
        /// <summary>
        /// Node的参数集合
        /// </summary>
        private Dictionary<int, Parameters> node_parameters = new Dictionary<int, Parameters>();
        /// <summary>
        /// 加载/创建的共享参数
        /// </summary>
        private Dictionary<int, SharedParameter> shared_parameters = new Dictionary<int, SharedParameter>();
        /// <summary>
        /// Guards shared_parameters and parameter_col_names in the create, get, remove and update
        /// methods for shared parameters. It is separate from _lock_library, so these calls do not
        /// contend with library loading.
        /// </summary>
        private object _lock_shared_params = new object();
        #endregion
        #region  工具库
        
        
        /// <summary>
        /// 共享参数索引数据
        /// </summary>
        private List<LibraryParameter> library_parameters = new List<LibraryParameter>();
        /// <summary>
        /// Loader threads still running; each removes itself when done, and clear aborts whatever
        /// is left.
        /// </summary>
        private List<Thread> _library_threads = new List<Thread>();
        /// <summary>
        /// Guards libraries, library_parameters, _library_threads and the column name sets. The C#
        /// lock is reentrant, so methods such as removeLibrary can call findLibrary while already
        /// holding it.
        /// </summary>
        private object _lock_library = new object();
        /// <summary>
        /// Total of parameter_set children announced by the files being loaded; with
        /// ParameterLoadedCount, which counts those processed, it gives a progress ratio.
        /// </summary>
        private int _parameter_loading_count = 0;
        #endregion

        #region  参数集构造和初始化，以及私有成员和接口

        /// <summary>
        /// Raised on the loader thread after each background load. It carries the Library object
        /// even when the file could not be read or had the wrong version, in which case that object
        /// was never added to libraries.
        /// </summary>
        public event Action<Library> LoadCompleted = null;
        public event Action UpdateBind = null;
        /// <summary>
        /// Private so that instance is the only manager. Starting with ParameterIsAsyncLoaded true
        /// keeps getParameterSet from waiting when no library load has begun.
        /// </summary>
        private ParametersManager()
        {
            ParameterIsAsyncLoaded = true;
            ParameterLoadedCount = 0;
            _parameter_loading_count = 0;
        }

        /// <summary>
        /// Tests one (name or caption, operator, value) condition against a parameter.
        /// checkCaptionOrName true compares Item1 with Caption and false compares it with Name; a
        /// mismatch returns false before the value is looked at.
        /// </summary>
        private bool check_parameter(Parameter parameter, Tuple<string, string, string> condition, bool checkCaptionOrName)
        {
            #region  判断caption和name
            if (checkCaptionOrName)
            {
                if (parameter.Caption.ToString() != condition.Item1) 
                    return false;
            }
            else
            {
                if (parameter.Name.ToString() != condition.Item1) 
                    return false;
            }
            #endregion
            #region  判断value
            // A null value compares as an empty string, so IsNullOrEmpty matches it.
            string parameterValue = parameter.Value == null ? "" : parameter.Value.ToString();
            string sqlvalue = condition.Item3;

            //过滤掉单引号
            if (!string.IsNullOrEmpty(sqlvalue))
            {
                // Strips leading and trailing single quotes, e.g. "'abc'" becomes "abc"; quotes
                // inside the value are kept.
                sqlvalue = sqlvalue.Trim("'".ToCharArray());
            }

            // Like and Not Like compare case-insensitively through ToLower, while Contains,
            // StartsWith, EndsWith and Equal are case-sensitive. In tests the reverse direction:
            // whether the parameter value occurs inside the condition value, so "20" matches
            // "10,20,30". An unrecognised operator falls back to not-equal.
            if (condition.Item2 == "Like")
                return parameterValue.ToLower().Contains(sqlvalue.ToLower());
            else if (condition.Item2 == "Not Like")
                return !parameterValue.ToLower().Contains(sqlvalue.ToLower());
            else if (condition.Item2 == "Contains")
                return parameterValue.Contains(sqlvalue);
            else if (condition.Item2 == "Not Contains")
                return !parameterValue.Contains(sqlvalue);
            else if (condition.Item2 == "In")
                return sqlvalue.Contains(parameterValue);
            else if (condition.Item2 == "Not In")
                return !sqlvalue.Contains(parameterValue);
            else if (condition.Item2 == "Equal")
                return parameterValue == sqlvalue;
            else if (condition.Item2 == "NotEqual")
                return parameterValue != sqlvalue;
            else if (condition.Item2 == "StartsWith")
            {
                return parameterValue.StartsWith(sqlvalue);
            }
            else if (condition.Item2 == "EndsWith")
            {
                return parameterValue.EndsWith(sqlvalue);
            }
            else if (condition.Item2 == "Greater" || condition.Item2 == "GreaterOrEqual" || condition.Item2 == "Less" || condition.Item2 == "LessOrEqual")
            {
                // The ordering operators are accepted but never match any parameter.
                return false;
            }
            else if(condition.Item2 == "IsNullOrEmpty")
            {
                return string.IsNullOrEmpty(parameterValue);
            }
            else if (condition.Item2 == "Not IsNullOrEmpty")
            {
                return !string.IsNullOrEmpty(parameterValue);
            }
            else
                return parameterValue != sqlvalue;
            #endregion
        }


        /// <summary>
        /// Builds a new list on each call, with shared parameters first, then library parameters.
        /// </summary>
        private ArrayList get_all_parameters()
        {
            ArrayList parameters = new ArrayList();
            parameters.AddRange(shared_parameters.Values);
            lock (_lock_library)
            {
                parameters.AddRange(library_parameters);
            }

            return parameters;
        }
        /// <summary>
        /// False while any background library load is running; getParameterSet polls it.
        /// </summary>
        public bool ParameterIsAsyncLoaded { get; private set; }

        /// <summary>
        /// Counts parameter_set entries processed by load_library; reset whenever a new background
        /// load starts.
        /// </summary>
        public int ParameterLoadedCount { get; private set; }

        #endregion


        public static readonly ParametersManager instance = new ParametersManager();
        #region  属性
        /// <summary>
        /// Returns a new table with no rows and one column per distinct caption gathered by
        /// updateParameterNames.
        /// </summary>
        public DataTable ColumnsCaption
        {
            get
            {
                DataTable dt = new DataTable();
                lock (_lock_library)
                {
                    foreach (var col in parameter_col_captions)
                    {
                        dt.Columns.Add(col);
                    }
                }
                return dt;
            }
        }
        public System.Collections.ArrayList AllParameters
        {
            get
            {
                return get_all_parameters();
            }
        }
        /// <summary>
        /// Distinct parameter names and captions. updateParameterNames rebuilds both, and
        /// createSharedParameter also adds new names.
        /// </summary>
        private HashSet<string> parameter_col_names = new HashSet<string>();
        private HashSet<string> parameter_col_captions = new HashSet<string>();
        #endregion

        #region  创建SharedParameter
        /// <summary>
        /// 创建一个SharedParameter
        /// </summary>
        /// <param name="category"></param>
        /// <param name="name"></param>
        /// <param name="removable"></param>
        /// <returns></returns>
        public SharedParameter createSharedParameter(string category, string name, bool removable)
        {
            // Draws random non-negative ids until one is not yet used in shared_parameters.
            int id = 0;
            Random r = new Random();
            lock (_lock_shared_params)
            {
                do
                {
                    id = r.Next();
                } while (shared_parameters.ContainsKey(id));
            }

            SharedParameter sp = new SharedParameter(id);
            sp.Name = name;
            sp.Category = category;
            sp.Caption = name;
            sp.Removable = removable;
            // Registers the parameter and records its name as a column name; the caption set is
            // left for updateParameterNames. The caption starts equal to the name.
            lock (_lock_shared_params)
            {
                shared_parameters.Add(id, sp);
                if (!parameter_col_names.Contains(name)) parameter_col_names.Add(name);
            }

            return sp;
        }

        /// <summary>
        /// 获取指定ID值的共享参数
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SharedParameter getSharedParameter(int id)
        {
            lock (_lock_shared_params)
            {
                if (shared_parameters.ContainsKey(id))
                    return shared_parameters[id];
            }
            return null;
        }

        /// <summary>
        /// 获取指定键值的共享参数
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public SharedParameter getSharedParameter(string key)
        {
            // Builds the key from the caption, a colon and the value text, e.g. caption Width with
            // value 20 gives "Width:20". Any is true only for a parameter linked to at least one
            // node, so unlinked parameters never match.
            foreach (var shared in shared_parameters)
            {
                string k = shared.Value.Caption +":"+(shared.Value.Value == null ? "" : shared.Value.Value.ToString());
                if (shared.Value.Nodes.Any(id => k == key))
                    return shared.Value;
            }
            return null;
        }



        /// <summary>
        /// 移除共享参数
        /// </summary>
        /// <param name="id"></param>
        public bool removeSharedParameter(int id)
        {
            // Drops only the manager's entry; node Parameters that hold the parameter are not
            // changed here.
            lock (_lock_shared_params)
            {
                if (shared_parameters.ContainsKey(id))
                {
                    shared_parameters.Remove(id);
                    return true;
                }
            }
            return false;
        }

        internal void updateSharedParameter(int id, SharedParameter p)
        {
            // Inserts or replaces the entry for id.
            lock (_lock_shared_params)
            {
                if (shared_parameters.ContainsKey(id))
                    shared_parameters[id] = p;
                else
                    shared_parameters.Add(id, p);
            }
        }
        #endregion


        #region  工具库
        


        /// <summary>
        /// 清除所有参数
        /// </summary>
        public void clear()
        {
            // Copies the thread list under the lock but aborts and joins outside it. A loader ends
            // by taking _lock_library in process_library, so joining while holding the lock would
            // wait on a thread that cannot finish.
            Thread[] threads;
            lock (_lock_library)
            {
                threads = _library_threads.ToArray();
            }
            foreach(var thread in threads)
            {
                if(thread.IsAlive)
                {
                    thread.Abort();
                    thread.Join();
                }
            }

            // Resets the loading state so getParameterSet stops waiting, then drops every library.
            lock (_lock_library)
            {
                // An aborted loader never takes itself off the list.
                _library_threads.Clear();
                ParameterIsAsyncLoaded = true;
                ParameterLoadedCount = 0;
                _parameter_loading_count = 0;

                libraries.Clear();
            }
            node_parameters.Clear();
            shared_parameters.Clear();
            load_shared_parameters.Clear();
            library_parameters.Clear();
            Parameter.setParameterType(null);
        }

        /// <summary>
        /// Returns nodes linked to parameters that match any condition, searching array when given
        /// and otherwise all shared and library parameters. For each parameter, the first matching
        /// condition adds its nodes and break ends the condition loop, so conditions combine as OR.
        /// A node linked to several matching parameters appears once per parameter.
        /// </summary>
        public Node[] findNodes(Tuple<string, string, string>[] conditions, bool only_visible = false, bool check_caption_or_name = false, NodesParameter[] array=null)
        {
            List<Node> nodes = new List<Node>();
            if (array == null)
            {
                ArrayList parameters = this.get_all_parameters();
                foreach (NodesParameter para in parameters)
                {
                    foreach (var condition in conditions)
                    {
                        if (check_parameter(para, condition, check_caption_or_name))
                        {
                            foreach (int id in para.Nodes)
                            {
                                // Ids that are no longer nodes are skipped. With only_visible,
                                // nodes whose isEnabled returns 0 are skipped as well.
                                if (Node.isNode(id) == 1)
                                {
                                    Node node = Node.getNode(id);
                                    if (only_visible)
                                    {
                                        if (node.isEnabled() == 0)
                                            continue;
                                    }
                                    nodes.Add(node);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (NodesParameter para in array)
                {
                    foreach (var condition in conditions)
                    {
                        if (check_parameter(para, condition, check_caption_or_name))
                        {
                            foreach (int id in para.Nodes)
                            {
                                if (Node.isNode(id) == 1)
                                {
                                    Node node = Node.getNode(id);
                                    if (only_visible)
                                    {
                                        if (node.isEnabled() == 0)
                                            continue;
                                    }
                                    nodes.Add(node);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Matches by Name, not caption. Conditions form the outer loop, so a parameter matching
        /// two conditions is returned twice.
        /// </summary>
        public NodesParameter[] findParameters(Tuple<string, string, string>[] conditions)
        {
            List<NodesParameter> parameters = new List<NodesParameter>();
            ArrayList allParameters = this.get_all_parameters();
            foreach (var condition in conditions)
            {
                foreach (NodesParameter para in allParameters)
                {
                    if (check_parameter(para, condition, false))
                    {
                        parameters.Add(para);
                    }
                }
            }
            return parameters.ToArray();
        }

        public System.Data.DataTable doQuery(Tuple<string, string, string> condition, bool onlyElements)
        {
            // Returns null when the manager holds no shared or library parameters at all.
            // Otherwise it matches by caption and collects each linked node id once before
            // building the table.
            if (this.shared_parameters.Count + this.library_parameters.Count == 0)
                return null;

            ArrayList parameters = get_all_parameters();
            HashSet<int> nodes = new HashSet<int>();
            foreach (NodesParameter para in parameters)
            {
                    if (check_parameter(para, condition, true))
                    {
                        foreach (int id in para.Nodes)
                        {
                            if (!nodes.Contains(id))
                            {
                                nodes.Add(id);
                            }
                        }
                    }
            }
            return this.doQuery(new List<int>(nodes), onlyElements);
        }

        /// <summary>
        /// Runs each condition separately over all parameters, matching by caption, and combines
        /// the id sets: type "And" intersects them and any other type unites them. For example, A
        /// gives {1,2,3} and B gives {2,4}; And yields {2}, otherwise {1,2,3,4}. Returns null when
        /// there are no parameters or no conditions.
        /// </summary>
        public System.Data.DataTable doQuery(List < Tuple < string, string, string >> conditions,string type, bool onlyElements)
        {
            if (this.shared_parameters.Count + this.library_parameters.Count == 0 || conditions.Count == 0)
                return null;

            bool isAnd = type == "And";
            ArrayList parameters = get_all_parameters();
            List<int> outNodes = null;
            foreach(var condition in conditions)
            {
                HashSet<int> tempNode = new HashSet<int>();
                foreach (NodesParameter para in parameters)
                {
                    if (check_parameter(para, condition, true))
                    {
                        foreach (int id in para.Nodes)
                        {
                            if (!tempNode.Contains(id))
                            {
                                tempNode.Add(id);
                            }
                        }
                    }
                }
                // The first condition seeds the result; later conditions narrow or widen it.
                if(outNodes == null)
                {
                    outNodes = new List<int>(tempNode.ToArray());
                }
                else
                {
                    if (isAnd)
                    {
                            
                        outNodes = tempNode.Intersect(outNodes).ToList();
                    }
                    else
                    {
                        outNodes = tempNode.Union(outNodes).ToList();
                    }
                }
            }
            
            return this.doQuery(outNodes, onlyElements);
        }

        /// <summary>
        /// Builds one row with ID and Name for each id that is still a node. Unless onlyElements is
        /// set, each parameter of the node's own Parameters adds a column named after it when first
        /// seen, so rows added before that column have no value in it.
        /// </summary>
        public System.Data.DataTable doQuery(IEnumerable<int> ids, bool onlyElements)
        {
            DataTable dt = new DataTable();
            var col1 = new DataColumn("ID");
            var col2 = new DataColumn("Name");
            dt.Columns.Add(col1);
            dt.Columns.Add(col2);
            DataRow ret_row;
            Node node;
            foreach (int id in ids)
            {
                if (Node.isNode(id) == 1)
                {
                    node = Node.getNode(id);
                    ret_row = dt.NewRow();
                    ret_row["ID"] = node.getID();
                    ret_row["Name"] = node.getName();


                    if (!onlyElements)
                    {

                        // Only the node's own entry is read; parameters held by an ancestor are
                        // not listed.
                        if (this.node_parameters.ContainsKey(id))
                        {
                            this.node_parameters[id].loopParameters((Parameter p) =>
                            {
                                if (!dt.Columns.Contains(p.Name))
                                    dt.Columns.Add(p.Name);
                                
                                //几何参数的Property的属性可能根本不是Double=>只取本体值
                                ret_row[p.Name] = p.Value;
                                return false;
                            }, true);
                        }
                    }
                    dt.Rows.Add(ret_row);
                }
            }
            return dt;
        }

        #endregion
        #region  工具库
        

        /// <summary>
        /// 获取工具库总共有少个独立的集合
        /// </summary>
        /// <returns></returns>
        public int getNumLibraries()
        {
            return libraries.Count;
        }

        /// <summary>
        /// 根据某一个ParameterSet的key值获取库名称
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string getLibraryName(string id)
        {
            // Returns the name of the first library in list order whose sets include the key, or
            // null.
            lock (_lock_library)
            {
                Library library = libraries.Find( l => l.parameter_sets.ContainsKey(id));
                return library == null ? null : library.name;
            }
        }


        /// <summary>
        /// num is a position in libraries, as returned by findLibrary or createLibrary.
        /// </summary>
        public string getLibraryName(int num)
        {
            return libraries[num].name;
        }

        public bool isLibrary(string name)
        {
            lock (_lock_library)
            {
                return libraries.Find(l => l.name == name) != null;
            }
        }

        /// <summary>
        /// 查找名称对应的库
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int findLibrary(string name)
        {
            // Returns the list position of the first library with that name, or -1.
            lock (_lock_library)
            {
                return libraries.FindIndex(l => l.name == name);
            }
        }

        public Library getLibrary(string name)
        {
            int i = findLibrary(name);
            if (i > -1)
            {
                return libraries[i];
            }
            return null;
        }
        public Library getLibrary(int idx)
        {
            // Returns null for an out-of-range index instead of throwing.
            if (idx > -1 && idx < libraries.Count)
            {
                return libraries[idx];
            }
            return null;
        }

        /// <summary>
        /// Returns an already loaded library at once. Otherwise it starts a background load and
        /// returns null, and the library then arrives through LoadCompleted.
        /// </summary>
        public Library addLibrary(string name)
        {
            int i = findLibrary(name);
            if (i > -1)
            {
                return libraries[i];
            }
            async_load_library(name);
            return null;
        }

        public void removeLibrary(string name)
        {
            // findLibrary takes the same lock again, which the reentrant lock allows, so finding
            // and removing happen as one step.
            lock (_lock_library)
            {
                int i = findLibrary(name);
                if (i > -1)
                {
                    libraries.RemoveAt(i);
                }
            }
        }

        #region  Library类
        /// <summary>
        /// One library: parameter sets by name and serial objects by key. editable starts false and
        /// save writes only editable libraries, so a library made by createLibrary is not saved
        /// until its editable flag is set.
        /// </summary>
        public class Library
        {
            // Empty, not null, for a file without them and for createLibrary (save and
            // addLibrarySet/addLibrarySerialObject fill or read them).
            public Dictionary<string, ParameterSet> parameter_sets = new Dictionary<string, ParameterSet>();
            public Dictionary<string, SerialObject> serial_objects = new Dictionary<string, SerialObject>();
            internal Library(string n)
            {
                name = n;
                editable = false;
            }
            public string name
            {
                get;
                private set;
            }
            public bool editable
            {
                get;
                internal set;
            }
        }
        #endregion
        #region  多线程处理

        /// <summary>
        /// Passed to the loader thread so it knows which file to read and which Thread entry to
        /// remove from _library_threads.
        /// </summary>
        private class ThreadLoadData
        {
            public string name;
            public Thread thread;
        }
        public void refresh()
        {
            if (UpdateBind != null)
                UpdateBind();
        }

        #endregion

        /// <summary>
        /// Returns the index of the library with that name, creating an empty non-editable one at
        /// the end of the list if none exists.
        /// </summary>
        public int createLibrary(string name)
        {
            lock (_lock_library)
            {
                int index = findLibrary(name);
                if (index == -1)
                {
                    Library l = new Library(name);
                    libraries.Add(l);
                    return libraries.Count - 1;
                }
                return index;
            }
        }

        /// <summary>
        /// Does nothing when the library is unknown. Dictionary.Add throws if a set with the same
        /// Name is already present.
        /// </summary>
        public void addLibrarySet(string name, ParameterSet set)
        {
            var index = findLibrary(name);
            if (index != -1)
            {
                Library l = libraries[index];
                l.parameter_sets.Add(set.Name, set);
            }
        }

        /// <summary>
        /// Does nothing when the library is unknown. Dictionary.Add throws if an object with the
        /// same key is already present.
        /// </summary>
        public void addLibrarySerialObject(string name, SerialObject obj)
        {
            var index = findLibrary(name);
            if (index != -1)
            {
                Library l = libraries[index];
                l.serial_objects.Add(obj.key, obj);
            }
        }
        /// <summary>
        /// Blocks the caller, checking every 200 ms, until no background load is running. It then
        /// returns the set with that key from the first library that has it, or null.
        /// </summary>
        public ParameterSet getParameterSet(string key)
        {
            //等待库的读取结束
            while (!ParameterIsAsyncLoaded)
                Thread.Sleep(200);

            lock (_lock_library)
            {
                foreach (Library l in libraries)
                {
                    if (l.parameter_sets == null) continue;
                    if (l.parameter_sets.ContainsKey(key))
                        return l.parameter_sets[key];
                }
            }
            return null;
        }

        /// <summary>
        /// Looks in the named library only and does not wait for loads in progress.
        /// </summary>
        public ParameterSet getLibrarySet(string name, string key)
        {
            var index = findLibrary(name);
            if (index != -1)
            {
                Library l = libraries[index];

                if (l.parameter_sets == null) return null;

                if (l.parameter_sets.ContainsKey(key))
                    return l.parameter_sets[key];
            }
            return null;
        }

        /// <summary>
        /// Unlike getParameterSet, returns without waiting for background loads.
        /// </summary>
        public SerialObject getSerialObject(string key)
        {
            lock (_lock_library)
            {
                foreach (Library l in libraries)
                {
                    if (l.serial_objects == null) continue;

                    if (l.serial_objects.ContainsKey(key))
                        return l.serial_objects[key];
                }
            }
            return null;
        }
        public SerialObject getLibrarySerialObject(string name, string key)
        {
            var index = findLibrary(name);
            if (index != -1)
            {
                Library l = libraries[index];

                if (l.serial_objects == null) return null;

                if (l.serial_objects.ContainsKey(key))
                    return l.serial_objects[key];
            }
            return null;
        }
        /// <summary>
        /// Rebuilds the name and caption sets from every NodesParameter that is not a collection.
        /// It is called after libraries load, so ColumnsCaption reflects them.
        /// </summary>
        public void updateParameterNames()
        {
            lock (_lock_library)
            {
                parameter_col_names.Clear();
                parameter_col_captions.Clear();

                var parameters = get_all_parameters();

                for (int i = 0; i < parameters.Count; i++)
                {
                    NodesParameter para = parameters[i] as NodesParameter;
                    if (para == null || para.isCollection) continue;

                    if (!parameter_col_captions.Contains(para.Caption)) parameter_col_captions.Add(para.Caption);
                    if (!parameter_col_names.Contains(para.Name)) parameter_col_names.Add(para.Name);
                }
            }
        }
        #endregion

        #region  SaveLoadProject相关


        /// <summary>
        /// 保存ParameterSets 到当前的工程文件中
        /// </summary>
        /// <param name="xml"></param>
        public void SaveProject(Xml xml)
        {
            // Writes the project's library references and its shared parameters under
            // _lock_library. Each library holding any sets or objects gets its name listed, and
            // save also writes that library's own file, which it does only for editable ones.
            lock (_lock_library)
            {
                if (libraries.Count > 0)
                {
                    Xml libs = xml.addChild("libraries", "");

                    foreach (Library l in libraries)
                    {
                        if (l.parameter_sets != null && l.parameter_sets.Count > 0 || l.serial_objects != null && l.serial_objects.Count>0)
                        {
                            libs.addChild("library", "").setData(l.name);

                            save(l);
                        }
                    }
                }

                // Shared parameters not linked to any node are skipped. Each one written stores
                // its id, the node count as size and the node ids, which loadSharedParameters
                // reads back.
                if (shared_parameters.Count > 0)
                {
                    Xml xml_shared = xml.addChild("shared_parameters", "");

                    foreach (SharedParameter p in shared_parameters.Values)
                    {
                        if (p.Nodes.Count == 0) continue;

                        Xml xml_p = xml_shared.addChild("parameter", "");
                        xml_p.setIntArg("id", p.ID);

                        Xml xml_nodes = xml_p.addChild("nodes", "");
                        xml_nodes.setIntArg("size", p.Nodes.Count);
                        xml_nodes.setIntArrayData(p.Nodes.ToArray(), p.Nodes.Count);

                        // The parameter's own data goes into the same element as its id and node
                        // list.
                        p.saveWorld(xml_p);
                    }
                }
            }
        }

        /// <summary>
        /// Stores each live node's Parameters as XML in that node's data, wrapped in a p element;
        /// LoadWorld parses it back.
        /// </summary>
        public void SaveWorld()
        {

            foreach (KeyValuePair<int, Parameters> node_parameter in node_parameters)
            {
                if (Node.isNode(node_parameter.Key) == 1)
                {
                    Xml xml = new Xml();
                    node_parameter.Value.saveWorld(xml);

                    Node node = Node.getNode(node_parameter.Key);
                    node.setData(string.Format("<p>{0}</p>", xml.getFormattedSubTree("")));
                }
            }
        }
        /// <summary>
        /// Rebuilds node_parameters from the data of every editor node, then links the shared
        /// parameters recorded by loadSharedParameters, which must have run first. Dictionary.Add
        /// throws if a node id already has an entry, so this expects node_parameters to be empty,
        /// as after clear.
        /// </summary>
        public void LoadWorld()
        {
            //恢复ND
            int count = Editor.get().getNumNodes();

            for (int i = 0; i < count; i++)
            {
                Node node = Editor.get().getNode(i);
                string xml_data = node.getData();
                if (string.IsNullOrEmpty(xml_data))
                {
                    continue;
                }

                Xml xml = new Xml();
                xml.parse(xml_data);
                int id = node.getID();
                Parameters parameters = new Parameters(id, null);
                parameters.loadWorld(xml);

                //添加
                node_parameters.Add(id, parameters);
            }

            //开始做Nodes的关联
            foreach (var kvp in this.load_shared_parameters)
            {
                // Ids of nodes that no longer exist are skipped. For the rest, the parameter is
                // added to the nearest node up the parent chain that owns Parameters.
                foreach (int id in kvp.Value)
                {
                    if (Node.isNode(id) == 1)
                    {
                        addSharedParameter(this.getParametersNode(Node.getNode(id)), shared_parameters[kvp.Key]);
                    }
                }
            }
        }
        /// <summary>
        /// Loads each library listed in the project on the calling thread, not through
        /// async_load_library, and refreshes the column names once after all of them.
        /// </summary>
        internal void loadLibraries(Xml xml)
        {
            //先建立库的连接，然后加载库
            if (xml.isChild("libraries") == 1)
            {
                Xml xml_list = xml.getChild("libraries");

                for (int i = 0; i < xml_list.getNumChildren(); i++)
                {
                    Xml item = xml_list.getChild(i);
                    if (item.getName() == "library")
                    {
                        Library l;
                        load_library(item.getData(), out l);

                    }
                }

                updateParameterNames();
            }
        }
        /// <summary>
        /// Registers each stored shared parameter under its saved id and remembers its node ids for
        /// LoadWorld; the ids come from a nodes child, or else an elements child. An id already
        /// registered keeps its existing object, but its node list is still recorded.
        /// </summary>
        internal void loadSharedParameters(Xml xml)
        {
            //共享参数（不包括库）
            if (xml.isChild("shared_parameters") == 1)
            {
                Xml xml_list = xml.getChild("shared_parameters");
                for (int i = 0; i < xml_list.getNumChildren(); i++)
                {
                    Xml item = xml_list.getChild(i);
                    if (item.getName() == "parameter")
                    {
                        int id = item.getIntArg("id");

                        SharedParameter p = new SharedParameter(id);
                        p.loadWorld(item);

                        if (item.isChild("elements") == 1 || item.isChild("nodes") == 1)
                        {
                            Xml xml_nodes;
                            if (item.isChild("nodes") == 1)
                                xml_nodes = item.getChild("nodes");
                            else
                                xml_nodes = item.getChild("elements");
                            // Exactly size ids are read into the array.
                            int size = xml_nodes.getIntArg("size");
                            int[] elements = new int[size];
                            xml_nodes.getIntArrayData(elements, size);

                            //全部添加到Node 中的Parameters存储内
                            load_shared_parameters.Add(id, elements);
                        }

                        lock (_lock_shared_params)
                        {
                            if (!shared_parameters.ContainsKey(id))
                                shared_parameters.Add(id, p);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes an editable library as a parameters element tagged with VERSION and editable,
        /// holding its serial objects, the library parameters its sets use, and the sets.
        /// Non-editable libraries return at once.
        /// </summary>
        private void save(Library library)
        {
            if (!library.editable) return;

            Xml xml = new Xml("parameters", string.Format("version={0}", VERSION));

            xml.setBoolArg("editable", 1);

            if (library.serial_objects.Count > 0)
            {
                Xml xml_serials = xml.addChild("parameter_objects", "");
                foreach (SerialObject o in library.serial_objects.Values)
                {
                    Xml xml_obj = xml_serials.addChild("parameter_object", "");

                    // A SetObject is marked set_object and rebuilt directly on load. Any other
                    // object also stores its class so load_library can recreate it through
                    // Serializer.
                    if (o is SetObject)
                    {
                        xml_obj.setArg("type", "set_object");
                    }
                    else
                    {
                        xml_obj.setArg("type", "serial_object");
                        //存储类型名称和程序集
                        DrabeRen.Common.Helpers.Serializer.SaveObjectClass(xml_obj.addChild("object_type_info", ""), o);
                    }
                    xml_obj.setArg("key", o.key);

                    o.saveWorld(xml_obj);

                }
            }

            if (library.parameter_sets.Count > 0)
            {
                // The sets' library parameters (which their saveWorld skips) go once in
                // parameter_collection, and each set names its own by index, as load_library reads.
                List<Parameter> lib_params = new List<Parameter>();
                foreach (ParameterSet set in library.parameter_sets.Values)
                {
                    // Collects each LibraryParameter once across all sets, in first-seen order,
                    // which fixes the indexes written below.
                    set.loopParameters(p => { if (p is LibraryParameter && !lib_params.Contains(p)) lib_params.Add(p); return false; });
                }
                if (lib_params.Count > 0)
                {
                    Xml xml_params = xml.addChild("parameter_collection", "").addChild("child_parameters", "");
                    foreach (Parameter p in lib_params)
                    {
                        p.saveWorld(xml_params.addChild("parameter", ""));
                    }
                }

                Xml xml_sets = xml.addChild("parameter_sets", "");

                foreach (ParameterSet set in library.parameter_sets.Values)
                {
                    Xml xml_set = xml_sets.addChild("parameter_set", "");
                    set.saveWorld(xml_set);

                    // Lists the positions in lib_params that this set's Root holds. For example,
                    // lib_params [A, B, C] and a Root holding A and C give size 2 and index [0,
                    // 2].
                    int[] indexes = Enumerable.Range(0, lib_params.Count).Where(i => set.Root.Contains(lib_params[i])).ToArray();
                    if (indexes.Length > 0)
                    {
                        xml_set.setIntArg("size", indexes.Length);
                        xml_set.setIntArrayArg("index", indexes, indexes.Length);
                    }
                }
            }

            // The directory is made from the data path plus the library name, and the XML is saved
            // under the library name itself.
            string file = Engine.get().getDataPath() + library.name;
            DirHelper.CreateDirectory(Path.GetDirectoryName(file));
            xml.save(library.name, 1);
        }

        #region  多线程的code : 用于将库从文件加载到内存
        /// <summary>
        /// Parses one library file into a new Library and publishes it. Returns false only for a
        /// version other than VERSION; an unreadable file returns true with nothing added. The
        /// library and its parameters join the shared lists in one locked step at the end, so
        /// readers never see a half-loaded library.
        /// </summary>
        private bool load_library(string name, out Library library)
        {
            Xml xml = new Xml();
            long time = Timer.getTime();

            library = new Library(name);

            if (xml.load(name) == 1)
            {
                List<LibraryParameter> lib_params = new List<LibraryParameter>();

                // Only the exact version string is accepted; any other value stops the load.
                if (xml.getArg("version") != VERSION)
                {
                    Log.error("Loading \"{0}\" bad version.\n", Path.GetFileName(name));
                    xml.destroyPtr();
                    return false;
                }

                if (xml.isArg("editable") == 1)
                    library.editable = xml.getBoolArg("editable") == 1;
                
                // Library parameters are read first because parameter sets refer to them by
                // position in lib_params.
                if (xml.isChild("parameter_collection") == 1)
                {
                    Xml xml_collection = xml.getChild("parameter_collection");
                    Xml xml_params = xml_collection.getChild("child_parameters");

                    for (int i = 0; i < xml_params.getNumChildren(); i++)
                    {
                        Xml item = xml_params.getChild(i);
                        LibraryParameter parameter = new LibraryParameter();

                        //全部设置为不可删除工具箱的参数集
                        if (!library.editable)
                        {
                            // Parameters from non-editable libraries are marked non-removable
                            // before loadWorld reads the rest.
                            parameter.Removable = false;
                        }
                        parameter.loadWorld(item);

                        lib_params.Add(parameter);

                    }
                }
                //objects
                if (xml.isChild("parameter_objects") == 1)
                {
                    // Replaces the empty dictionary from the field initialiser; Add throws on a
                    // repeated key.
                    library.serial_objects = new Dictionary<string, SerialObject>();
                    Xml xml_objs = xml.getChild("parameter_objects");
                    for (int i = 0; i < xml_objs.getNumChildren(); i++)
                    {
                        Xml xml_obj = xml_objs.getChild(i);
                        if (xml_obj.getName() == "parameter_object")
                        {
                            string type = xml_obj.getArg("type");
                            SerialObject obj = null;
                            if (type == "set_object")
                            {
                                obj = new SetObject();
                                // Only set objects take a name arg, and it becomes their Type.
                                if (xml_obj.isArg("name") == 1)
                                {
                                    //SetObject 的名称和Key在默认情况下相等
                                    obj.Type = xml_obj.getArg("name");
                                }
                            }
                            else
                            {
                                //删除ParameterObject, 使用 对象类型。
                                if (xml_obj.isChild("object_type_info") == 1)
                                {
                                    obj = DrabeRen.Common.Helpers.Serializer.RestoreObjectClass(xml_obj.getChild("object_type_info")) as SerialObject;
                                }
                            }

                            // Objects whose class could not be restored are dropped.
                            if (obj != null)
                            {
                                obj.set_id(xml_obj.getArg("key"));
                                obj.loadWorld(xml_obj);

                                library.serial_objects.Add(obj.key, obj);
                            }
                        }
                    }
                    xml_objs.destroyPtr();
                }

                //到此位置这个Library的加载工作已经基本完成
                if (xml.isChild("parameter_sets") == 1)
                {
                    library.parameter_sets = new Dictionary<string, ParameterSet>();
                    Xml xml_sets = xml.getChild("parameter_sets");
                    // Adds this file's child count to the progress total. ParameterLoadedCount is
                    // increased once per child below, including children that are not
                    // parameter_set, so the two match when the file is done.
                    _parameter_loading_count += xml_sets.getNumChildren();

                    for (int i = 0; i < xml_sets.getNumChildren(); i++)
                    {
                        Xml xml_set = xml_sets.getChild(i);

                        if (xml_set.getName() == "parameter_set")
                        {
                            string set_name = xml_set.getArg("name");
                            ParameterSet set = new ParameterSet();

                            set.loadWorld(xml_set);

                            if (xml_set.isArg("size") == 1)
                            {

                                int size = xml_set.getIntArg("size");

                                int[] indexes = new int[size];

                                // Each index is a position in lib_params, as written by save.
                                xml_set.getIntArrayArg("index", indexes, size);

                                foreach (int idx in indexes)
                                {
                                    set.Root.Add(lib_params[idx]);
                                }

                            }

                            // Tells every ParameterSetObject in the set which library it came
                            // from.
                            for (int j = 0; j < set.Root.ObjectCount; j++)
                            {
                                var obj = set.Root.GetObject(j) as ParameterSetObject;
                                if (obj != null)
                                {
                                    obj.setLibrary(library.name);
                                }
                            }

                            // A repeated set name keeps the first set and logs a warning.
                            if (library.parameter_sets.ContainsKey(set_name))
                            {
                                Log.warning("ParameterManager.async_load same key existed {0}.\n", set_name);
                            }
                            else
                            {

                                library.parameter_sets.Add(set_name, set);
                            }
                        }

                        this.ParameterLoadedCount++;
                    }
                    xml_sets.destroyPtr();
                }
                lock (_lock_library)
                {
                    library_parameters.AddRange(lib_params);
                    libraries.Add(library);
                }
                Log.message("Loading \"{0}\" {1}ms\n", library.name, (Timer.getTime() - time) / 1000);
            }
            xml.destroyPtr();
            return true;
        }

        /// <summary>
        /// Body of a loader thread: it loads the file, then removes its own thread under the lock.
        /// Only the last running loader sets ParameterIsAsyncLoaded, releasing getParameterSet
        /// callers, and it refreshes column names only if its own load succeeded. LoadCompleted is
        /// raised afterwards, outside the lock, on this thread.
        /// </summary>
        private void process_library(object param)
        {
            ThreadLoadData thread_data = param as ThreadLoadData;

            bool loaded;
            Library l;
            //load the library at last while the async_load_library has finished
            loaded = load_library(thread_data.name, out l);


            lock (_lock_library)
            {
                _library_threads.Remove(thread_data.thread);
                if (_library_threads.Count == 0)
                {
                    ParameterIsAsyncLoaded = true;

                    if (loaded)
                        updateParameterNames();
                    
                }
            }

            if (LoadCompleted != null)
                LoadCompleted(l);
        }
        /// <summary>
        /// Each new load marks loading in progress and resets both progress counters, even when
        /// another load is still running. It then starts a thread carrying the file name and its
        /// own Thread.
        /// </summary>
        private void async_load_library(string library)
        {
            lock (_lock_library)
            {
                ParameterIsAsyncLoaded = false;
                _parameter_loading_count = 0;
                ParameterLoadedCount = 0;
                Thread t = new Thread(process_library);
                ThreadLoadData thread_data = new ThreadLoadData();
                thread_data.name = library;
                thread_data.thread = t;
                // Listed before it starts, so a quick load still finds itself to remove.
                _library_threads.Add(t);
                t.Start(thread_data);
            }
        }
        #endregion

        #endregion


        #region  Parameters
        
        /// <summary>
        /// Returns the node's entry, creating one tagged with library if it is missing. An existing
        /// entry is returned unchanged, whatever its library.
        /// </summary>
        private Parameters create_parameters(int id, string library = null)
        {
            if (!node_parameters.ContainsKey(id))
            {
                node_parameters.Add(id, new Parameters(id, library));
            }

            return node_parameters[id];
        }

        /// <summary>
        /// Reuses the Parameters of the node or of its nearest ancestor matching library. A new
        /// entry is made on the node itself only when none exists.
        /// </summary>
        public Parameters createParameters(Node node, string library = null)
        {
            Parameters p = find_node_parameters(node, library);
            return p != null ? p : create_parameters(node.getID(), library);
        }

        /// <summary>
        /// 获取节点的参数集合
        /// </summary>
        /// <param name="node"></param>
        /// <param name="library"></param>
        /// <returns></returns>
        public Parameters getParameters(Node node, string library = null)
        {
            // Walks up the parent chain to the nearest node owning Parameters for library; returns
            // null past the root.
            if (node == null) return null;

            int id = node.getID();

            if (hasParameters(id, library))
            {
                return node_parameters[id];
            }

            return getParameters(node.getParent(), library);
        }
        public Node getParametersNode(Node node, string library = null)
        {
            // Same walk as getParameters, but returns the owning node; it also stops at a node
            // whose checkPtr fails.
            if (node == null || node.checkPtr() == false) return null;

            int id = node.getID();

            if (hasParameters(id, library))
            {
                return node;
            }

            return getParametersNode(node.getParent(), library);
        }

        #endregion


        #region  Node参数集合一些操作
        /// <summary>
        /// With a null or empty library, any entry counts; otherwise the entry's Library must equal
        /// it.
        /// </summary>
        public bool hasParameters(int id, string library = null)
        {
            if (node_parameters.ContainsKey(id))
            {
                Parameters p = node_parameters[id];
                if (!string.IsNullOrEmpty(library))
                {
                    if (p.Library == library)
                        return true;
                    return false;
                }
                return true;
            }
            return false;

        }


        private bool addSharedParameter(int id, SharedParameter p)
        {
            // Returns false when the node has no Parameters of its own; otherwise returns the
            // result of Parameters.addSharedParameter.
            if (node_parameters.ContainsKey(id))
            {
                return node_parameters[id].addSharedParameter(p);
            }
            return false;
        }

        private Parameters find_node_parameters(Node n, string library)
        {
            if (n == null) return null;

            int id = n.getID();

            // When an owner is found, create_parameters only returns its existing entry.
            if (hasParameters(id, library))
                return create_parameters(id, library);
            else
                return find_node_parameters(n.getParent(), library);
        }

        /// <summary>
        /// 为节点添加共享参数
        /// </summary>
        /// <param name="node"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool addSharedParameter(Node node, SharedParameter p, string library = null)
        {
            // Adds to the nearest owner up the chain. If that fails or there is no owner, it tries
            // the node's own id, which succeeds only if the node itself has Parameters.
            if (find_shared_parameters(node, library, p)) return true;

            return addSharedParameter(node.getID(), p);
        }

        /// <summary>
        /// 移除节点共享参数
        /// </summary>
        /// <param name="id"></param>
        /// <param name="p"></param>
        private void removeSharedParameter(int id, SharedParameter p)
        {
            if (node_parameters.ContainsKey(id))
            {
                node_parameters[id].removeSharedParameter(p);
            }
        }

        public void removeSharedParameter(Node node, SharedParameter p, string library = null)
        {
            // Removes from the nearest node up the chain that owns Parameters for library, and
            // does nothing when there is none.
            remove_shared_parameters(node, library, p);
        }

        private bool find_shared_parameters(Node n, string library, SharedParameter p)
        {
            if (n == null) return false;

            int id = n.getID();

            if (hasParameters(id, library))
                return addSharedParameter(id, p);
            else
                return find_shared_parameters(n.getParent(), library, p);
        }

        private void remove_shared_parameters(Node n, string library, SharedParameter p)
        {
            if (n == null) return;

            int id = n.getID();

            if (hasParameters(id, library))
                removeSharedParameter(id, p);
            else
                remove_shared_parameters(n.getParent(), library, p);
        }
        #endregion
    }


    #endregion
}
