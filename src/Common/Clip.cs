/*
 * Keeps one section box for the scene. The box is a six-face static mesh, created hidden by init,
 * and each face can be moved on its own. The world-space plane of each face is written as
 * clip_plane_array into every editable material that has a "clipping" state. Faces share corners
 * through a map keyed by corner position, so moving one face drags the matching corners of its
 * neighbours. setEnabled turns the feature on and collects the materials; set, setByPercent and
 * getExcludeNodes do nothing before that, and update draws the box and its axis labels each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrabeRen;
using DrabeRen.Common;

namespace DrabeRen.Framework.Common
{
    public class Clip
    {        
        /// <summary>
        /// Face indices used throughout are 0 top (+z), 1 bottom (-z), 2 +y, 3 -y, 4 +x and 5 -x,
        /// in the order create_clip_mesh adds them. Each face is a quad of VERTEX_NUM corners.
        /// </summary>
        public static readonly int SURFACE_NUM = 6;
        public static readonly int VERTEX_NUM = 4;

        /// <summary>
        /// The single instance the class creates for itself. init must run on it first, because
        /// track_update reads planes_map and plane_idx_map, which only init fills.
        /// </summary>
        public static readonly Clip instance = new Clip();

        /// <summary>
        /// ClipStateEvent gets the new on/off state at the end of setEnabled. ClipExcuteEvent fires
        /// each time excute_clip has pushed a changed set of planes to the materials.
        /// </summary>
        public static event Action<bool> ClipStateEvent;
        public static event Action ClipExcuteEvent;

        private readonly int CLIP_MASK = 0x10110100;
        private readonly float CLIP_LEN = 3f;
        private readonly string CLIP_PROPERTY = "core/properties/clipping.prop";
        /// <summary>
        /// Material names that set_clip_visibled puts on every surface of the box when it is shown
        /// or hidden.
        /// </summary>
        private readonly string CLIP_MATERIAL = "mesh_void";
        private readonly string CLIP_DISABLED = "clipping_disable";

        private ObjectMeshStatic static_mesh = null;

        /// <summary>
        /// Six plane equations indexed by face number, sent as one array to each material in
        /// m_mats.
        /// </summary>
        private List<vec4> m_planes = new List<vec4>();
        private List<Material> m_mats = new List<Material>();

        /// <summary>
        /// Latest world-space center and normal of each face, written by get_plane. A face has
        /// entries only once its plane has been computed.
        /// </summary>
        private Dictionary<int, vec3> m_pos = new Dictionary<int, vec3>();
        private Dictionary<int, vec3> m_normals = new Dictionary<int, vec3>();

        /// <summary>
        /// Nodes that save_clip_nodes disabled; restore_clip_nodes re-enables them and empties the
        /// list.
        /// </summary>
        private List<Node> clip_nodes = new List<Node>();
        /// <summary>
        /// Particle, data and path nodes disabled while clipping is on.
        /// </summary>
        private List<Node> skip_nodes = new List<Node>();

        /// <summary>
        /// Maps each corner position, by its ToString text, to a (face, corner index, 0) entry for
        /// every face vertex at that spot. A box corner is shared by three faces, so each list
        /// holds three entries.
        /// </summary>
        private Dictionary<string, List<vec3>> vertics_map = new Dictionary<string, List<vec3>>();
        /// <summary>
        /// Maps the same keys to the actual positions, so min and max can be read back without
        /// parsing the text.
        /// </summary>
        private Dictionary<string, vec3> str_vec3_map = new Dictionary<string, vec3>();

        private HashSet<Node> exclude_nodes = new HashSet<Node>();

        private WorldIntersection intersection = new WorldIntersection();

        private bool clip_enabled       = false;
        private bool clipNode_visibled  = true;

        private vec4 edge_color = new vec4(0, 0, 1, 0.5f);

        /// <summary>
        /// Per-axis tables keyed -100 to 100, built by update_percent_data. Entry k lies (k + 100)
        /// / 200 of the way from p_min to p_max along that axis.
        /// </summary>
        private Dictionary<int, dvec3> XpairValues = new Dictionary<int, dvec3>();
        private Dictionary<int, dvec3> YpairValues = new Dictionary<int, dvec3>();
        private Dictionary<int, dvec3> ZpairValues = new Dictionary<int, dvec3>();

        /// <summary>
        /// World bounds of the box when planes were last pushed. setEnabled sets them to ±INF so
        /// the next excute_clip always recomputes, and reforge_mesh reads that state to decide
        /// whether to build the percent tables.
        /// </summary>
        private dvec3 last_min;
        private dvec3 last_max;

        /// <summary>
        /// Local min and max last passed to reforge_mesh, without margin. These are the ranges
        /// update_percent_data divides.
        /// </summary>
        private vec3 p_min;
        private vec3 p_max;

        private int clip_mask;
        private dvec3 center;
        private float lenX;
        private float lenY;
        private float lenZ;

        /// <summary>
        /// Default plane per property key. plane_idx_map gives the slot each key's plane takes in
        /// m_planes.
        /// </summary>
        private Dictionary<string, vec4> planes_map;
        private Dictionary<string, int> plane_idx_map;

        /// <summary>
        /// Last plane taken from each property, so track_update resends only when a value changes.
        /// </summary>
        private Dictionary<string, vec4> m_last_plane = new Dictionary<string, vec4>();

        internal void init()
        {
            // Each default has w = 1000000, so the plane n·p + w = 0 sits a million units from the
            // origin along -n. For example, clip_top (0,0,-1) passes through z = 1000000.
            planes_map = new Dictionary<string, vec4>()
            {
                {"clip_top",    new vec4(0, 0, -1f, 1000000)},
                {"clip_down",   new vec4(0, 0,  1f, 1000000)},
                {"clip_left",   new vec4(1f, 0, 0,  1000000)},
                {"clip_right",  new vec4(-1f,0, 0,  1000000)},
                {"clip_front",  new vec4(0, 1f, 0,  1000000)},
                {"clip_back",   new vec4(0, -1f,0,  1000000)}
            };

            // clip_left goes to face 5 (-x) and clip_back to face 2 (+y), so these keys do not
            // follow the mesh surface names. Change both maps together.
            plane_idx_map = new Dictionary<string, int>()
            {
                {"clip_top",0},
                {"clip_down",1},
                {"clip_left",5},
                {"clip_right",4},
                {"clip_front",3},
                {"clip_back",2},
            };

            clip_mask = CLIP_MASK;

            // Builds the box once; it stays hidden until setEnabled turns it on.
            create_clip_mesh();
        }

        internal void update()
        {
            // Draws only while clipping is on and the box is visible, and only once a mesh exists.
            if (clip_enabled && clipNode_visibled)
            {
                if (null != static_mesh)
                {
                    Node node = this.static_mesh;

                    Visualizer.get().renderBoundBox(node.getBoundBox(), node.getWorldTransform(), edge_color);

                    for (int i = 0; i < SURFACE_NUM; ++i)
                    {
                        // Each label is placed at the center of its face, taken into world space
                        // by the box's transform.
                        string axis = i == 0 || i == 1 ? "Z" : (i == 2 || i == 3 ? "Y" : "X");
                        // Faces 0/1 get the blue Z label, 2/3 the green Y label and 4/5 the red X
                        // label, following the face index order.
                        vec4 color = i == 0 || i == 1 ? vec4.BLUE : (i == 2 || i == 3 ? vec4.GREEN : vec4.RED);

                        // getSurfaceCenter is in the mesh's local space. Multiplying by the world
                        // transform and taking column 3 gives the label's world position.
                        dvec3 pos = (node.getWorldTransform() * getSurfaceCenter(i)).getColumn3(3);

                        Visualizer.get().renderMessage3D(pos, vec3.ZERO, axis, color, 1);
                    }

                }
            }
        }

        /// <summary>
        /// 设置剖面开关
        /// </summary>
        /// <param name="enable"></param>
        public void setEnabled(bool enable)
        {
            // Repeating the current state returns at once, so bounds, node lists and materials are
            // not reset twice.
            if (clip_enabled == enable) return;

            // Makes the mesh if init has not.
            if (null == static_mesh)
            {
                create_clip_mesh();
            }

            //设置参考
            dvec3 max = BoundData.WorldMax;
            dvec3 min = BoundData.WorldMin;
            center = BoundData.WorldCenter;

            Player player = DrabeRen.Common.Helpers.PlayerHelper.getPlayer();
            if (player != null)
            {
                dvec3 playerPos = player.getWorldPosition();
                is_inside = inside(max, min, playerPos);
            }           

            // ±INF can never equal a real box. The next excute_clip therefore recomputes the
            // planes, and reforge_mesh rebuilds the percent tables.
            last_max = dvec3.INF;
            last_min = -dvec3.INF;

            dvec3 delta = max - min;

            lenX = (float)delta.x;
            lenY = (float)delta.y;
            lenZ = (float)delta.z;

            //重置mesh
            if (enable) skip_filter_nodes(); else restore_filter_nodes();

            int enable_mode = enable ? 1 : 0;

            static_mesh.setEnabled(enable_mode);
            // enable_cliping sets the "clipping" state on each material and refills m_mats, which
            // track_update and excute_clip write planes into.
            enable_cliping(enable_mode);

            // set_clip_visibled sets the mesh state again and picks CLIP_MATERIAL or
            // CLIP_DISABLED, so turning clipping on also makes the box visible.
            set_clip_visibled(enable);

            clip_enabled = enable;

            // Re-enables any nodes an earlier save_clip_nodes hid, on both the on and the off
            // path.
            restore_clip_nodes();

            if (null != ClipStateEvent) ClipStateEvent(enable);

            DrabeRen.Common.Apps.OSRender.RenderFrame();
        }

        /// <summary>
        /// setEnabled sets this to whether the player stood inside the world bounds, edges
        /// included. It keeps its old value when no player is found.
        /// </summary>
        private bool is_inside = false;

        public bool isEnabled()
        {
            return clip_enabled;
        }

        public Node getClipNode()
        {
            return static_mesh;
        }

        public void setPlaneVisibled(bool visible)
        {
            set_clip_visibled(visible);
        }

        public bool isPlaneVisibled()
        {
            return clipNode_visibled;
        }

        public Node[] getExcludeNodes()
        {
            // Returns an empty array while clipping is off. Once setEnabled(true) has run,
            // static_mesh exists.
            if (!isEnabled()) return new Node[0];
            WorldBoundBox clip_bound = static_mesh.getWorldBoundBox();

            List<Node> nodes = new List<Node>();
            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);
                if (node.isEnabled() == 1)
                {
                    WorldBoundBox obj_bound = node.getWorldBoundBox();

                    bool need = false;
                    // A node is listed when the box-to-box test returns 0 or either corner of its
                    // bounds lies outside the clip box, so any node not wholly inside is listed.
                    // Only object nodes are kept.
                    if (clip_bound.inside(obj_bound) == 0)
                    {
                        need = true;
                    }
                    else
                    {
                        bool min_inside = clip_bound.inside(obj_bound.getMin()) == 1;
                        bool max_inside = clip_bound.inside(obj_bound.getMax()) == 1;

                        if (!min_inside || !max_inside)
                        {
                            need = true;
                        }
                    }
                    if (need && node.isObject() == 1)
                    {
                        nodes.Add(node);
                    }
                }
            }

            return nodes.ToArray();
        }
        //以世界坐标系对剖面进行更新
        public void reforgeSection(vec3 min, vec3 max, dmat4 transform)
        {
            // World-space variant: uses the given transform, then rebuilds the percent tables from
            // the new min and max.
            reforge_clip_mesh(min, max, transform);
            update_percent_data();
        }
        //以本地坐标系对剖面进行更新
        public void reforgeSection(vec3 min, vec3 max)
        {
            // Local variant: keeps the box's current world transform.
            set_min_max(min, max);
            update_percent_data();
        }

        /// <summary>
        /// With is_manual false, step is the face's new absolute coordinate on its axis. With true
        /// it is an offset: a positive step moves faces 0, 2 and 4 toward lower values and faces 1,
        /// 3 and 5 toward higher ones. Nothing happens while clipping is off.
        /// </summary>
        public void set(int surface, float step, bool is_manual=false)
        {
            if (isEnabled())
            {
                //更新
                update_clip(surface, step, is_manual);
                excute_clip();
            }
        }

        //以百分比设置, value of -100 - 100
        public void setByPercent(int surface, int percent)
        {
            if (isEnabled())
            {
                // The tables hold only keys -100 to 100, and they are empty until reforge_mesh or
                // reforgeSection has built them.
                if (percent < -100 || percent > 100) return;

                switch (surface)
                {
                    case 0:
                    case 2:
                    case 4:
                        // The max-side faces 0, 2 and 4 flip the sign before the lookup. For
                        // example, with p_min.z = 0 and p_max.z = 10, face 1 at 50 reads z 7.5,
                        // while face 0 at 50 reads key -50, whose z is 2.5.
                        percent = -percent;
                        break;
                }

                dmat4 surface_center = getSurfaceCenter(surface);

                // The table entry is multiplied with the face's local center matrix. Only the
                // component on that face's axis is used, and it is passed to set as an absolute
                // position.
                float val = surface == 0 || surface == 1 ? (float)(ZpairValues[percent] * surface_center).z :
                    (surface == 2 || surface == 3 ? (float)(YpairValues[percent] * surface_center).y :
                    (float)(XpairValues[percent] * surface_center).x);

                switch (surface)
                {
                    case 0:
                    case 2:
                    case 4:
                        val -= 0.01f;
                        break;
                }

                set(surface, val, false);
            }
        }

        public void setTransform(dmat4 transform)
        {
            set_transform(transform);
        }

        public vec3 getMin()
        {
            return get_section_box_min();
        }

        public vec3 getMax()
        {
            return get_section_box_max();
        }

        public dmat4 getTransform()
        {
            return get_section_box_transform();
        }

        public void setMask(int mask)
        {
            // Applied to every existing surface of the box. A mesh made by create_clip_mesh starts
            // with CLIP_MASK.
            clip_mask = mask;
            if (static_mesh != null)
            {
                for (int i = 0; i < static_mesh.getNumSurfaces(); i++)
                {
                    static_mesh.setIntersectionMask(mask, i);
                }
            }
        }

        public int getMask()
        {
            return clip_mask;
        }

        public vec3 getSurfaceNormal(int surface)
        {
            // m_normals is filled by get_plane, so this works only for faces whose plane
            // excute_clip has already computed.
            return m_normals[surface];
        }

        public dmat4 getSurfaceCenter(int surface)
        {
            // Returns the face center as a translation in the mesh's local space, not in world
            // space.
            return get_surface_center(surface);
        }

        public dmat4 getMeshCenter()
        {
            return get_mesh_center();
        }

        public void Excute()
        {
            // Pushes planes if the box moved, then re-hides nodes that fail the box test.
            // save_clip_nodes runs even when excute_clip returned early.
            excute_clip();
            save_clip_nodes();
        }

        public void trackUpdate()
        {
            track_update();
        }

        public void saveNodes()
        {
            // Re-enables the nodes hidden by the last save_clip_nodes while clipping stays on.
            if (clip_enabled)
            {
                //恢复皮肤
                restore_clip_nodes();
            }
        }

        public void restoreNodes()
        {
            if (clip_enabled)
            {
                // Reapplies the planes and re-hides nodes, the counterpart of saveNodes.
                Excute();
            }
        }

        private void track_update()
        {
            // The first call fills all six slots with the defaults, placed by plane_idx_map.
            if (m_planes.Count == 0)
            {
                //更新剖面的参数
                for (int i = 0; i < SURFACE_NUM; i++)
                {
                    m_planes.Add(vec4.ZERO);
                }
                foreach (KeyValuePair<string, vec4> kvp in planes_map)
                {
                    m_planes[plane_idx_map[kvp.Key]] = planes_map[kvp.Key];
                }
            }

            if (m_mats.Count ==0)
            {
                // Collects the clipping materials without turning their state on.
                enable_cliping(0);
            }

            bool track_clip = false;

            foreach (KeyValuePair<string, vec4> kvp in planes_map)
            {
                // Each key's property may replace its plane and set track_clip.
                property_update(kvp.Key, ref track_clip);
            }

            // All six planes are resent and a frame rendered only when some plane changed.
            if (track_clip)
            {
                foreach (Material mat in m_mats)
                {
                    set_parameter_array(mat, "clip_plane_array", m_planes.ToArray());
                }
                DrabeRen.Common.Apps.OSRender.RenderFrame();
            }
        }

        private void property_update(string key, ref bool need_track_clip)
        {
            // The property has the same name as the planes_map key. A missing property leaves that
            // plane as it was.
            Property prop = DrabeRen.Properties.get().findProperty(key);
            if (prop != null)
            {
                for (int i = 0; i < prop.getNumParameters(); i++)
                {
                    string name = prop.getParameterName(i);

                    if (name == "plane")
                    {
                        float val = prop.getParameterFloat(i);

                        vec4 plane = planes_map[key];

                        // Only the offset comes from the property; the normal stays the default
                        // for that key.
                        plane.w = val;

                        if (!m_last_plane.ContainsKey(key))
                        {
                            // A zero entry means the first non-zero value always counts as a
                            // change.
                            m_last_plane.Add(key, vec4.ZERO);
                        }

                        // Values within 0.000001 of zero are ignored, so a zero parameter never
                        // moves a plane.
                        if (MathLib.abs(val) > 0.000001f && !MathLib.compare(m_last_plane[key], plane))
                        {
                            m_planes[plane_idx_map[key]] = plane;
                            m_last_plane[key] = plane;
                            need_track_clip = true;
                            
                        }

                        // Only the first "plane" parameter is read.
                        break;
                    }
                }
            }
        }

        private void set_clip_visibled(bool visible)
        {
            // Records the shown state, enables the mesh to match and switches all surfaces between
            // CLIP_MATERIAL and CLIP_DISABLED.
            clipNode_visibled = visible;

            static_mesh.setEnabled(visible ? 1 : 0);
            static_mesh.setMaterial(visible ? CLIP_MATERIAL : CLIP_DISABLED, "*");

            DrabeRen.Common.Apps.OSRender.RenderFrame();
        }

        //创建剖面mesh
        private void create_clip_mesh()
        {
            // Each face is a quad of the unit cube from -1 to 1. Its corners are recorded in
            // vertics_map as it is added, so shared corners can later move together.
            Mesh mesh = new Mesh();

            add_surface("CLIPPING_UP", mesh, new List<vec3>() {
                new vec3(-1,-1,1),
                new vec3(-1,1,1),
                new vec3(1,-1,1),
                new vec3(1,1,1)}
            );

            add_surface("CLIPPING_DOWN", mesh, new List<vec3>() {
                new vec3(-1,-1,-1),
                new vec3(-1,1,-1),
                new vec3(1,-1,-1),
                new vec3(1,1,-1)}
            );

            add_surface("CLIPPING_RIGHT", mesh, new List<vec3>() {
                new vec3(-1,1,-1),
                new vec3(-1,1,1),
                new vec3(1,1,-1),
                new vec3(1,1,1)}
            );

            add_surface("CLIPPING_LEFT", mesh, new List<vec3>() {
                new vec3(-1,-1,-1),
                new vec3(-1,-1,1),
                new vec3(1,-1,-1),
                new vec3(1,-1,1)}
            );

            add_surface("CLIPPING_FRONT", mesh, new List<vec3>() {
                new vec3(1,-1,-1),
                new vec3(1,-1,1),
                new vec3(1,1,-1),
                new vec3(1,1,1)}
            );

            add_surface("CLIPPING_BACK", mesh, new List<vec3>() {
                new vec3(-1,-1,-1),
                new vec3(-1,-1,1),
                new vec3(-1,1,-1),
                new vec3(-1,1,1)}
            );

            // Builds tangents and bounds for all surfaces (-1) once the six faces exist.
            mesh.createTangents(-1, -1);
            mesh.createBounds(-1);

            // The clipping material library is loaded before the mesh is given clipping_mat.
            DrabeRen.Materials.get().load("editor/resources/materials/clipping.mat");

            static_mesh = new ObjectMeshStatic(mesh);
            static_mesh.setName("CLIPPINGBOX");

            static_mesh.setProperty("surface_base", "*");
            static_mesh.setMaterial("clipping_mat", "*");

            // The box starts hidden until setEnabled.
            static_mesh.setEnabled(0);

            for (int i = 0; i < static_mesh.getNumSurfaces(); i++)
            {
                static_mesh.setIntersectionMask(CLIP_MASK, i);
            }
        }

        private void add_surface(string name, Mesh mesh, List<vec3> vertics)
        {
            // The surface count before addSurface is the new surface's index.
            int numSurfaces = mesh.getNumSurfaces();

            mesh.addSurface(name);

            for (int i = 0; i < VERTEX_NUM; ++i)
            {
                vec3 v = vertics[i];

                // Records this corner as (surface, i, 0) under its position.
                get_vertex(v, new vec3(numSurfaces, i, 0));

                mesh.addVertex(new vec3(v), numSurfaces, 0);
            }

            // Two triangles, 0-1-2 and 3-2-1, cover the quad; the coordinate indices use the same
            // order.
            mesh.addTIndex(0, numSurfaces);
            mesh.addTIndex(1, numSurfaces);
            mesh.addTIndex(2, numSurfaces);
            mesh.addTIndex(3, numSurfaces);
            mesh.addTIndex(2, numSurfaces);
            mesh.addTIndex(1, numSurfaces);

            mesh.addCIndex(0, numSurfaces);
            mesh.addCIndex(1, numSurfaces);
            mesh.addCIndex(2, numSurfaces);
            mesh.addCIndex(3, numSurfaces);
            mesh.addCIndex(2, numSurfaces);
            mesh.addCIndex(1, numSurfaces);
        }

        private void get_vertex(vec3 v, vec3 relevent)
        {
            // Equal positions give equal text, so the three faces meeting at a corner share one
            // key.
            string str = v.ToString();
            if (vertics_map.ContainsKey(str))
            {
                List<vec3> lists = vertics_map[str];
                lists.Add(relevent);
            }
            else
            {
                List<vec3> lists = new List<vec3>();
                lists.Add(relevent);
                vertics_map.Add(str, lists);
                str_vec3_map.Add(str, v);
            }
        }

        private void replace_vertex(vec3 old,vec3 now)
        {
            string str_o = old.ToString();
            string str_n = now.ToString();

            // Nothing to do when the corner has not moved.
            if (str_o == str_n) return;

            if (vertics_map.ContainsKey(str_o))
            {
                List<vec3> new_array = new List<vec3>();

                List<vec3> old_array = vertics_map[str_o];

                for (int i = 0; i < old_array.Count; ++i)
                {
                    new_array.Add(old_array[i]);
                }

                // Entries are copied under the new key before the old one is removed.
                // Dictionary.Add throws if the new key already exists, which update_clip rules out
                // by checking get_relevent(moved) first.
                vertics_map.Add(str_n, new_array);
                str_vec3_map.Add(str_n, now);

                vertics_map.Remove(str_o);
                str_vec3_map.Remove(str_o);
            }
        }

        private List<vec3> get_relevent(vec3 v)
        {
            // Returns null when no corner sits at that position.
            string str = v.ToString();
            if (vertics_map.ContainsKey(str))
            {
                return vertics_map[str];
            }

            return null;
        }

        //剖面开关
        private void enable_cliping(int enable)
        {
            // Rebuilds the list from scratch across all material libraries.
            m_mats.Clear();

            int num_libraries = DrabeRen.Materials.get().getNumLibraries();
            for (int k = 0; k < num_libraries; k++)
            {
                string libName = DrabeRen.Materials.get().getLibraryName(k);
                int libIdx = DrabeRen.Materials.get().findLibrary(libName);
                int num_mats = DrabeRen.Materials.get().getNumMaterials(libIdx);
                for (int i = 0; i < num_mats; i++)
                {
                    Material mat = DrabeRen.Materials.get().getMaterial(libIdx, i);

                    // Non-editable materials are skipped. Of the rest, only those with a
                    // "clipping" state are toggled and kept.
                    if (mat.isEditable() == 0) continue;
                    int index = mat.findState("clipping");
                    if (-1 != index)
                    {
                        mat.setState(index, enable);
                        m_mats.Add(mat);
                    }
                }
            }
        }

        private dmat4 get_surface_center(int surface)
        {
            // Averages the four corners; for example, a face with corners (±1,±1,1) gives (0,0,1).
            vec3 center = vec3.ZERO;
            for (int i = 0; i < VERTEX_NUM; ++i)
            {
                center += static_mesh.getVertex(i, surface, 0);
            }

            return new dmat4(MathLib.translate(center * 0.25f));
        }

        private dmat4 get_mesh_center()
        {
            dvec3 center = dvec3.ZERO;
            // Averages the centers of faces 0 and 1 only. With top at (0,0,4) and bottom at
            // (0,0,-4) the result is (0,0,0), the box center in local space.
            for (int i = 0; i < 2; ++i)
            {
                center += get_surface_center(i).getColumn3(3);
            }

            return MathLib.translate(center * 0.5);
        }

        private void reforge_clip_mesh(vec3 min, vec3 max, dmat4 transform)
        {
            reforge_mesh(min, max, transform);
        }

        private void set_min_max(vec3 min, vec3 max)
        {
            // Does nothing before the mesh exists; otherwise keeps the current world transform.
            if (null == static_mesh) return;

            dmat4 transform = static_mesh.getWorldTransform();
            reforge_mesh(min, max, transform);
        }

        private void set_transform(dmat4 transform)
        {
            if (null == static_mesh) return;

            // Keeps the current local corners and moves the box to the new transform.
            vec3 min = get_section_box_min();
            vec3 max = get_section_box_max();
            reforge_mesh(min, max, transform);
        }

        private void reforge_mesh(vec3 min, vec3 max, dmat4 transform)
        {
            bool need_save = true;

            p_max = max;
            p_min = min;

            // Zero min and max mean fitting the world: the box takes BoundData's world bounds, an
            // identity transform and a 0.1 margin on each side. p_min and p_max keep the bounds
            // without the margin.
            if (MathLib.length(min) < 0.000001f && MathLib.length(max) < 0.000001f)
            {
                min = new vec3(BoundData.WorldMin);
                max = new vec3(BoundData.WorldMax);

                p_max = max;
                p_min = min;

                transform = MathLib.translate(dvec3.ZERO);

                min -= new vec3(0.1f);
                max += new vec3(0.1f);

                // The fitted box hides no nodes.
                need_save = false;
            }

            // Each face is set absolutely. For example, min (-2,-3,-4) and max (2,3,4) put face 0
            // at z = 4 and face 5 at x = -2. Because corners are shared, the eight corners end at
            // the min/max combinations.
            update_clip(0, max.z, false);
            update_clip(1, min.z, false);
            update_clip(2, max.y, false);
            update_clip(3, min.y, false);
            update_clip(4, max.x, false);
            update_clip(5, min.x, false);

            // Set after the vertices so excute_clip reads the new world bounds.
            static_mesh.setWorldTransform(transform);

            // Percent tables are built here only while last_max and last_min still hold the ±INF
            // set by setEnabled. This check must come before excute_clip, which overwrites them.
            if (MathLib.compare(last_max, dvec3.INF) && MathLib.compare(last_min, -dvec3.INF))
            {
                update_percent_data();
            }

            excute_clip();

            if (need_save) save_clip_nodes();
        }

        //更新剖面
        private void update_clip(int surface, float step, bool is_edit = false)
        {
            // Example: for face 0 at z = 1, an absolute step of 3 gives z = 3, while the same step
            // as an edit gives 1 - 3 = -2.
            vec3 moved = vec3.ZERO;

            for (int i = 0; i < VERTEX_NUM; ++i)
            {
                vec3 origin = static_mesh.getVertex(i, surface, 0);

                moved = origin;

                switch (surface)
                {
                    case 0:
                        moved.z = is_edit ? (moved.z - step) : step;

                        break;
                    case 1:
                        moved.z = is_edit ? (moved.z + step) : step;

                        break;
                    case 2:
                        moved.y = is_edit ? (moved.y - step) : step;

                        break;
                    case 3:
                        moved.y = is_edit ? (moved.y + step) : step;

                        break;
                    case 4:
                        moved.x = is_edit ? (moved.x - step) : step;

                        break;
                    case 5:
                        moved.x = is_edit ? (moved.x + step) : step;

                        break;
                }

                // Stops at the first vertex that has not moved, so flushMesh is skipped when
                // nothing changed; also when it would land on a corner of the opposite face,
                // since the corner map keeps one corner per position.
                if (MathLib.compare(origin, moved) || get_relevent(moved) != null) return;

                static_mesh.setVertex(i, moved, surface, 0);

                // Every face vertex at the old corner, this face's included, moves to the new
                // position and has its surface bounds refreshed.
                List<vec3> arrays = get_relevent(origin);
                if (arrays != null)
                {
                    for (int j = 0; j < arrays.Count; ++j)
                    {
                        vec3 v = arrays[j];

                        static_mesh.setVertex((int)v.y, moved, (int)v.x, 0);
                        static_mesh.updateSurfaceBounds((int)v.x);
                    }

                    // Re-keys the corner so later lookups find it at its new position.
                    replace_vertex(origin, moved);
                }
            }

            // Uploads the changes and recomputes bounds for all surfaces.
            static_mesh.flushMesh();
            static_mesh.updateSurfaceBounds(-1);
        }

        //更新剖面参数
        private void excute_clip()
        {
            // When the world bounds match the last push, planes, materials and nodes are left
            // untouched.
            WorldBoundBox box = static_mesh.getWorldBoundBox();

            if (MathLib.compare(last_max, box.getMax()) && MathLib.compare(last_min, box.getMin())) return;

            last_max = box.getMax();
            last_min = box.getMin();

            // Nodes hidden against the old box are re-enabled before the planes change; Excute or
            // reforge_mesh hide them again.
            restore_clip_nodes();

            //先获取剖面法向量及原点
            m_planes.Clear();

            // All six planes are recomputed from the current mesh and transform.
            for (int i = 0; i < SURFACE_NUM; ++i)
            {
                m_planes.Add(get_surface_plane(i));
            } 

            //更新剖面
            foreach (Material mat in m_mats)
            {
                // set_parameter_array skips materials without a clip_plane_array parameter.
                set_parameter_array(mat, "clip_plane_array", m_planes.ToArray());
            }

            //用事件 来满足    
            if (null != ClipExcuteEvent) ClipExcuteEvent();   

            DrabeRen.Common.Apps.OSRender.RenderFrame();
        }

        //剖面是否完全包围skin
        private void save_clip_nodes()
        {
            // Restores first so a node hidden for an earlier box does not stay hidden.
            restore_clip_nodes();

            WorldBoundBox clip_bound = static_mesh.getWorldBoundBox();

            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);
                if (node.isEnabled() == 1)
                {
                    WorldBoundBox obj_bound = node.getWorldBoundBox();

                    // Nodes whose box test against the clip bounds returns 0 are disabled and
                    // recorded.
                    if (clip_bound.inside(obj_bound) == 0)
                    {

                        node.setEnabled(0);
                        clip_nodes.Add(node);
                    }
                }
            }
        }

        private void restore_clip_nodes()
        {
            foreach (Node node in clip_nodes)
            {
                // Nodes deleted since they were hidden are skipped.
                if (node != null && node.checkPtr())
                {
                    node.setEnabled(1);
                }
            }

            clip_nodes.Clear();
        }

        private vec4 get_surface_plane(int surface)
        {
            vec3 center = vec3.ZERO;
            for (int i = 0; i < VERTEX_NUM; ++i)
            {
                center += static_mesh.getVertex(i, surface, 0);
            }

            dmat4 matrix = static_mesh.getWorldTransform();

            // The face center, averaged in local space, is taken to world space by the box
            // transform.
            return get_plane(new mat4(matrix) * MathLib.translate((center) * 0.25f), surface);
        }

        private vec4 get_plane(mat4 transform, int surface)
        {
            vec3 normal = vec3.ZERO;
            mat4 now = mat4.IDENTITY;

            // Faces 0 and 1 use the negated local Z column and its opposite. Faces 2/3 and 4/5
            // first rotate the frame 90° about X or Y so that column 2 gives their axis. Each
            // pair's normals point in opposite directions.
            switch (surface)
            {
                case 0:
                case 1:
                    normal = -MathLib.normalize(transform.getColumn3(2));
                    normal = surface == 1 ? -normal : normal;
                    break;
                case 2:
                case 3:
                    now = transform * MathLib.rotateX(90);
                    normal = MathLib.normalize(now.getColumn3(2));
                    normal = surface == 3 ? -normal : normal;
                    break;
                case 4:
                case 5:
                    now = transform * MathLib.rotateY(90);
                    normal = -MathLib.normalize(now.getColumn3(2));
                    normal = surface == 5 ? -normal : normal;
                    break;
            }

            vec3 center = transform.getColumn3(3);

            // Cached for getSurfaceNormal; m_pos holds the world center.
            if (m_pos.ContainsKey(surface)) m_pos[surface] = center; else m_pos.Add(surface, center);
            if (m_normals.ContainsKey(surface)) m_normals[surface] = normal; else m_normals.Add(surface, normal);

            // The plane is (n, -n·c), so n·p + w is zero on the face. For example, n = (0,0,-1)
            // through (0,0,5) gives w = 5, and a point at z = 3 gives 2.
            return new vec4(normal, -MathLib.dot(center, normal));
        }

        private void set_parameter_array(Material mat, string parameter, vec4[] values)
        {
            // A missing parameter is not an error; the material is left unchanged.
            int index = mat.findParameter(parameter);
            if (-1 != index)
            {
                mat.setParameterArray(index, values);
            }
        }

        private vec3 get_section_box_min()
        {
            // Smallest coordinate per axis over the distinct corners in local space. The result
            // stays INF if no corners are recorded.
            vec3 vMin = vec3.INF;
            foreach (KeyValuePair<string, List<vec3>> kp in vertics_map)
            {
                vMin = MathLib.min(str_vec3_map[kp.Key], vMin);
            }
            return vMin;
        }

        private vec3 get_section_box_max()
        {
            vec3 vMax = -vec3.INF;
            foreach (KeyValuePair<string, List<vec3>> kp in vertics_map)
            {
                vMax = MathLib.max(str_vec3_map[kp.Key], vMax);
            }
            return vMax;
        }

        private dmat4 get_section_box_transform()
        {
            return static_mesh.getWorldTransform();
        }

        /// <summary>
        /// Points on the bounds count as inside.
        /// </summary>
        private bool inside(dvec3 max, dvec3 min, dvec3 point)
        {
            if (min.x > point.x || max.x < point.x) return false;
            if (min.y > point.y || max.y < point.y) return false;
            if (min.z > point.z || max.z < point.z) return false;

            return true;
        }

        #region new project

        /// <summary>
        /// Each table gets 201 entries. For example, p_min.x = -10 and p_max.x = 10 give xDelta
        /// 0.1, so key -100 is -10, key 0 is 0 and key 100 is 10. Only one axis varies; the other
        /// two stay at p_min.
        /// </summary>
        private void update_percent_data()
        {
            XpairValues.Clear();
            YpairValues.Clear();
            ZpairValues.Clear();

            float xDelta = (p_max.x - p_min.x) / 200;
            float yDelta = (p_max.y - p_min.y) / 200;
            float zDelta = (p_max.z - p_min.z) / 200;

            for (int i = 0; i <= 200; i++)
            {
                XpairValues.Add(i - 100, new dvec3(p_min.x + i * xDelta, p_min.y, p_min.z));
                YpairValues.Add(i - 100, new dvec3(p_min.x, p_min.y + i * yDelta, p_min.z));
                ZpairValues.Add(i - 100, new dvec3(p_min.x, p_min.y, p_min.z + i * zDelta));
            }
        }

        /// <summary>
        /// Only nodes enabled at this moment are hidden and recorded, so nodes that were already
        /// disabled stay that way after restore_filter_nodes.
        /// </summary>
        private void skip_filter_nodes()
        {
            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);
                if (node.isEnabled() == 1)
                {
                    switch (node.getType())
                    {
                        case NodeType.PARTICLE_NODE:
                        case NodeType.DATA_NODE:
                        case NodeType.PATH_NODE:
                            node.setEnabled(0);
                            skip_nodes.Add(node);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private void restore_filter_nodes()
        {
            foreach (Node node in skip_nodes)
            {
                // Nodes deleted meanwhile are skipped; the list is emptied either way.
                if (node.checkPtr()) node.setEnabled(1);
            }

            skip_nodes.Clear();
        }

        private void set_exclude_clip_nodes()
        {
            // Rebuilds exclude_nodes from all editor nodes.
            exclude_nodes.Clear();

            for (int i = 0; i < Editor.get().getNumNodes(); i++)
            {
                Node node = Editor.get().getNode(i);

                add_exclude_nodes(node);
            }
        }

        //区分小单元和模型
        private void add_exclude_nodes(Node node)
        {
            // An object is excluded as soon as one of its surfaces has no material, or a material
            // without a "clipping" state.
            if (node.isObject() == 1)
            {
                Object obj = Object.cast(node);

                for (int i = 0; i < obj.getNumSurfaces(); i++)
                {
                    Material mat = obj.getMaterial(i);

                    if (null == mat || -1 == mat.findState("clipping"))
                    {
                        exclude_nodes.Add(node);
                        break;
                    }
                }
            }
            else if (node.getType() == NodeType.REFERENCE_NODE)
            {
                // For a reference, the referenced node and each of its direct children are
                // checked, and any nested reference recurses the same way.
                Node refer_node = NodeReference.cast(node).getNodeReference();

                add_exclude_nodes(refer_node);

                for (int i = 0; i < refer_node.getNumChildren(); i++)
                {
                    add_exclude_nodes(refer_node.getChild(i));
                }
            }            
        }
        #endregion
    }
}
