/*
 * Keeps a registry from lower-cased file extensions to import delegates and runs them through
 * import, which pauses the frame counter, calls the delegate, may add the returned node to the
 * editor, and raises the import events. The project loader and the package loader both read a
 * descriptor XML and start loading its parameter library. They then load the world and scan every
 * editor node's data for "Hash:" entries, grouping node IDs by hash in uniqueID_nodes.
 * Manager_AsyncLoadCompleted is reached either from the library's LoadCompleted event or directly
 * after the scan. It waits on load_state, attaches matching parameter sets to those nodes and
 * empties the map.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DrabeRen.Common.Apps;
using DrabeRen.Framework.Projects;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Elements;

namespace DrabeRen.Framework.DataExchange
{
    public class Importers
    {
        /// <summary>
        /// Progress of the current world load, polled by Manager_AsyncLoadCompleted. It is None
        /// until the world's nodes have been scanned into uniqueID_nodes.
        /// </summary>
        public enum LoadState
        {
            None,
            LoadWorld,
            LoadAll
        }
        /// <summary>
        /// Handler signature. import passes addEditor and focus in as true, and the handler may
        /// change them to decide whether the node is added to the editor and what ImportEvent
        /// reports. do_import and function are the caller's optional callbacks, passed through
        /// unchanged.
        /// </summary>
        public delegate Node DoImport(string file, string callback, ref bool addEditor, ref bool focus, Func<Node> do_import, Func<object> function);

        /// <summary>
        /// Raised just before an imported node is added to the editor, and only when the handler
        /// left addEditor true.
        /// </summary>
        public event Action<Node> ImportAddEditorBeforeEvent;
        /// <summary>
        /// Raised after every non-null import with the node, the final addEditor and focus flags,
        /// and the lower-cased extension.
        /// </summary>
        public event Action<Node, bool, bool, string> ImportEvent;

        private LoadState load_state = LoadState.None;
        /// <summary>
        /// Name of the library requested by the latest project load; Manager_AsyncLoadCompleted
        /// ignores libraries with any other name.
        /// </summary>
        private string parameters_file = null;
        /// <summary>
        /// Keyed by lower-cased extension including the leading dot, e.g. ".vs3d".
        /// </summary>
        private Dictionary<string, DoImport> support_extesions = new Dictionary<string, DoImport>();
        /// <summary>
        /// Extensions left out of the combined all-files pattern in getSupportFormatsString; they
        /// still get their own filter entry.
        /// </summary>
        private List<string> exclude_extesions = new List<string>();
        /// <summary>
        /// Maps a parameter hash from node data to the IDs of the nodes carrying it. The loaders
        /// fill it and load_library clears it.
        /// </summary>
        private Dictionary<string, List<int>> uniqueID_nodes = new Dictionary<string, List<int>>();

        public static readonly Importers Instance = new Importers();
        private Importers() { }

        /// <summary>
        /// Maps .mesh and .node to import_known_format, overwriting any earlier handler, then
        /// registers .vs3d through AddFormatSupport. A repeated call only re-registers the same
        /// handlers.
        /// </summary>
        internal void init()
        {
            string[] exts = new string[] { ".mesh", ".node" };
            foreach (string e in exts)
            {
                if (!support_extesions.ContainsKey(e))
                    support_extesions.Add(e, import_known_format);
                else
                    support_extesions[e] = import_known_format;
            }
            AddFormatSupport(".vs3d", import_vim);
        }

        /// <summary>
        /// Clears add_editor so that import neither adds nor releases the returned node, and
        /// ImportAddEditorBeforeEvent is not raised for it.
        /// </summary>
        private Node import_vim(string file, string pi_callback, ref bool add_editor, ref bool focus, Func<Node> do_import, Func<object> function)
        {
            Node node = loadVs3d(file);
            add_editor = false;
            focus = true;
            return node;
        }

        /// <summary>
        /// Returns null when the extension is not .dgproj (compared case-insensitively), when the
        /// XML fails to load, or when it has no world child.
        /// </summary>
        public Node loadDgproj(string file)
        {
            Node workNode = null;
            if (Path.GetExtension(file).ToLower() != ".dgproj")
                return null;

            // Reset before subscribing, so a LoadCompleted that arrives mid-load blocks in the
            // handler until the node scan below moves the state on.
            load_state = LoadState.None;
            Xml xml = new Xml();
            ParametersManager.Library parametersLibrary = null;
            if (xml.load(file) == 1)
            {
                if (xml.isChild("parameters") == 1)
                {
                    Xml child = xml.getChild("parameters");
                    parameters_file = child.getData();
                    // The handler is subscribed before addLibrary so that a completion raised
                    // during or after that call is still caught.
                    ParametersManager.instance.LoadCompleted += Manager_AsyncLoadCompleted;
                    parametersLibrary = ParametersManager.instance.addLibrary(parameters_file);
                }
                if (xml.isChild("world") == 1)
                {
                    Xml child = xml.getChild("world");
                    string filePath = child.getData();
                    // The project is named after its containing folder: for a path ending in
                    // Demo\a.dgproj the name is Demo.
                    string name = Path.GetFileName(Path.GetDirectoryName(file));
                    EditorAssembly.ElementAssembly assembly = EditorAssembly.Instance.LoadAssemblyWorld(filePath, name, file, ref workNode);

                    Editor editor = Editor.get();
                    for (int i = 0; i < editor.getNumNodes(); ++i)
                    {
                        Node node = editor.getNode(i);
                        string nodeData = node.getData();
                        if (string.IsNullOrEmpty(nodeData))
                            continue;
                        // For data "Hash:abc##Other" the split gives "Hash:abc" and "Other"; only
                        // the first entry matches and yields hash "abc". Replace strips every
                        // "Hash:" occurrence, not only the prefix.
                        string[] nodeData_strs = nodeData.Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string nodeData_str in nodeData_strs)
                        {
                            if (nodeData_str.StartsWith("Hash:"))
                            {
                                string parameterHash = nodeData_str.Replace("Hash:", "");
                                int node_id = node.getID();
                                if (!uniqueID_nodes.ContainsKey(parameterHash))
                                {
                                    uniqueID_nodes.Add(parameterHash, new List<int>() { node_id });
                                }
                                else
                                {
                                    uniqueID_nodes[parameterHash].Add(node_id);
                                }
                            }
                        }
                        // Node data is cleared after the scan, so a later scan of the same nodes
                        // finds no hashes.
                        node.setData(null);
                    }
                    load_state = LoadState.LoadWorld;
                        load_state = LoadState.LoadAll;
                    // A library loaded before raises no LoadCompleted, so its sets are attached here.
                    if (parametersLibrary != null) Manager_AsyncLoadCompleted(parametersLibrary);
                    // Prefers the assembly's render node and falls back to whatever
                    // LoadAssemblyWorld wrote through workNode, which may be null.
                    if (assembly != null && assembly.RenderNode != null)
                    {
                        return assembly.RenderNode;
                    }
                    else
                    {
                        return workNode;
                    }
                }
                // Without a world there are no nodes to wait for, so the LoadCompleted handler is
                // released.
                load_state = LoadState.LoadAll;
            }
            return null;
        }

        /// <summary>
        /// Mounts the file as a zip package and reads vs3d.dgproj and main.world from inside it.
        /// Unlike loadDgproj, the world is loaded even when the descriptor fails to load; only the
        /// extension check returns null early.
        /// </summary>
        public Node loadVs3d(string file)
        {
            Node workNode = null;
            if (Path.GetExtension(file).ToLower() != ".vs3d")
                return null;
            ProjectManager.Instance.Current.addPackage(file, "zip");
            // The package ID resolves the inner file names below.
            int package_id = FileSystem.get().findPackage(file);
            load_state = LoadState.None;
            string dgproj_file = FileSystem.get().getPackageFileName(package_id, "vs3d.dgproj", 0);
            Xml xml = new Xml();
            ParametersManager.Library parametersLibrary = null;
            if (xml.load(dgproj_file) == 1)
            {
                if (xml.isChild("parameters") == 1)
                {
                    Xml child = xml.getChild("parameters");
                    parameters_file = child.getData();
                    ParametersManager.instance.LoadCompleted += Manager_AsyncLoadCompleted;
                    parametersLibrary = ParametersManager.instance.addLibrary(parameters_file);
                }
            }
            xml.clear();
            string name = Path.GetFileName(file);
            string filePath = FileSystem.get().getPackageFileName(package_id, "main.world", 0);
            EditorAssembly.ElementAssembly assembly = EditorAssembly.Instance.LoadAssemblyWorld(filePath, name, file, ref workNode);

            Editor editor = Editor.get();
            for (int i = 0; i < editor.getNumNodes(); ++i)
            {
                Node node = editor.getNode(i);
                string nodeData = node.getData();
                if (string.IsNullOrEmpty(nodeData))
                    continue;
                string[] nodeData_strs = nodeData.Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string nodeData_str in nodeData_strs)
                    {
                        if (nodeData_str.StartsWith("Hash:"))
                        {
                            string parameterHash = nodeData_str.Replace("Hash:", "");
                            int node_id = node.getID();
                            if (!uniqueID_nodes.ContainsKey(parameterHash))
                            {
                                uniqueID_nodes.Add(parameterHash, new List<int>() { node_id });
                            }
                            else
                            {
                                uniqueID_nodes[parameterHash].Add(node_id);
                            }
                        }
                    }
                node.setData(null);
            }
            load_state = LoadState.LoadWorld;
            load_state = LoadState.LoadAll;
            if (parametersLibrary != null) Manager_AsyncLoadCompleted(parametersLibrary);
            if (assembly != null && assembly.RenderNode != null)
            {
                return assembly.RenderNode;
            }
            else
                return workNode;
        }

        /// <summary>
        /// Acts only on the library named in parameters_file. It sleeps in 200 ms steps until
        /// load_state leaves None, applies the sets, then waits for LoadAll before unsubscribing.
        /// When it runs twice for one library (from the event and from the direct call), the second
        /// pass finds uniqueID_nodes already empty, and removing an absent handler has no effect.
        /// </summary>
        private void Manager_AsyncLoadCompleted(ParametersManager.Library library)
        {
            if (library.name == parameters_file)
            {
                while (load_state == LoadState.None)
                    System.Threading.Thread.Sleep(200);
                load_library(library);
                while (load_state != LoadState.LoadAll)
                    System.Threading.Thread.Sleep(200);
                ParametersManager.instance.LoadCompleted -= Manager_AsyncLoadCompleted;
            }
        }

        /// <summary>
        /// For each hash also present in library.parameter_sets, creates parameters on every listed
        /// node and attaches that set. Hashes the library lacks are logged. Clearing the map
        /// afterwards makes a repeated call attach nothing.
        /// </summary>
        private void load_library(ParametersManager.Library library)
        {
            foreach (var pair in uniqueID_nodes)
            {
                string parameterHash = pair.Key;
                if (library.parameter_sets.ContainsKey(parameterHash))
                {
                    foreach (int node_id in pair.Value)
                    {
                        ParametersManager.instance.createParameters(Node.getNode(node_id), null).addLibrarySet(library.parameter_sets[parameterHash]);
                    }
                }
                else
                {
                    Log.message("load_library not containsKey: {0}\n", parameterHash);
                }
            }
            uniqueID_nodes.Clear();
        }


        /// <summary>
        /// Extensions are matched case-insensitively. An unregistered extension returns null and
        /// raises no event, but the frame counter is still stopped and restarted, and a frame is
        /// rendered.
        /// </summary>
        public Node import(string file, string progress_callback, Func<Node> do_import = null, Func<object> function = null)
        {
            App.get().stopFps();
            
            string ext = Path.GetExtension(file);
            ext = ext.ToLower();
            Node node = null;
            if (support_extesions.ContainsKey(ext))
            {
                bool addEditor = true, focus = true;
                node = support_extesions[ext](file, progress_callback, ref addEditor, ref focus, do_import, function);
                if (node != null)
                {
                    if (addEditor)
                    {
                        ImportAddEditorBeforeEvent?.Invoke(node);
                        Editor.get().addNode(node, 1);
                        // The node is released right after being added to the editor, and that
                        // same node is still returned.
                        node.release();
                    }
                    ImportEvent?.Invoke(node, addEditor, focus, ext);
                    // A reload is requested only when the handler returned a node.
                    Editor.get().needReload();
                }
            }

            App.get().startFps();

            if (SharpApp.get() != null)
                SharpApp.get().Control.Focus();
            OSRender.RenderFrame();

            return node;
        }

        /// <summary>
        /// Leaves both flags true, so import adds the returned node to the editor.
        /// </summary>
        private Node import_known_format(string file, string callback, ref bool add_editor, ref bool focus, Func<Node> do_import, Func<object> function)
        {
            add_editor = true;
            focus = true;
            // Without the caller's import function nothing is imported.
            return do_import?.Invoke();
        }

        /// <summary>
        /// Builds a dialog filter of label|pattern pairs: one combined entry for all non-excluded
        /// extensions, then one entry per extension. With .mesh, .node and .vs3d registered and
        /// none excluded, the result is the all-files label followed by
        /// "|*.mesh;*.node;*.vs3d;|mesh文件|*.mesh|node文件|*.node|vs3d文件|*.vs3d".
        /// </summary>
        public string getSupportFormatsString()
        {
            string[] exts = getSupportFormats();
            StringBuilder sb = new StringBuilder();
            sb.Append("所有文件|");
            foreach (string f in exts)
            {
                if (exclude_extesions.IndexOf(f) == -1)
                {
                    sb.Append('*');
                    sb.Append(f);
                    sb.Append(';');
                }
            }
            foreach (string f in exts)
            {
                sb.Append(string.Format("|{0}文件|*", f.Replace(".", "")));
                sb.Append(f);
            }
            return sb.ToString();
        }

        public string[] getSupportFormats()
        {
            return support_extesions.Keys.ToArray();
        }
        /// <summary>
        /// Lower-cases the key, so ".VS3D" and ".vs3d" share one slot. A later registration
        /// replaces the earlier handler.
        /// </summary>
        public void AddFormatSupport(string ext, DoImport action)
        {
            ext = ext.ToLower();
            if (!support_extesions.ContainsKey(ext))
            {
                support_extesions.Add(ext, action);
            }
            else
            {
                support_extesions[ext] = action;
            }
        }
        /// <summary>
        /// The extension is not lower-cased, so it must match the registered key exactly to be
        /// excluded. Duplicates are ignored.
        /// </summary>
        public void AddExcludeFormat(string ext)
        {
            if (exclude_extesions.IndexOf(ext) == -1)
                exclude_extesions.Add(ext);
        }
    }
}
