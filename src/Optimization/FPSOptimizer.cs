/*
 * Hides the surfaces of scene objects while the camera moves and the frame rate is low, and
 * restores them once the camera has stayed still. Tracked objects are sorted by bounding-sphere
 * radius into size groups and addressed by one flat index across the groups; _idx is the hide-pass
 * cursor, and only entries below it can be hidden. The Update handler detects camera motion, the
 * world-render handlers measure frame rate, and the Render handler runs time-capped passes that
 * resume on later frames. The tracked set is rebuilt from editor nodes, filtered by keywords, on
 * project load, on world init and on some view changes.
 */
using System;
using System.Collections.Generic;
using DrabeRen.Common.Apps;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.Logics;
using DrabeRen.Framework.Projects;

namespace DrabeRen.Framework.Optimization
{
    /// <summary>
    /// 根据FPS值对场景中的对象视图进行优化以提高渲染效率。
    /// <br/>
    /// 优化方法：将场景中对象未重叠节点按照相机视图范围内与不在视图中分为两部分，然后对视图外的
    /// 节点进行隐藏。被隐藏得节点不在渲染，对有遮挡的视图可以显著提高渲染速度。
    /// </summary>
    public class FPSOptimizer
    {
        /// <summary>
        /// 记录单个对象的优化状态及其表面的启用状态
        /// </summary>
        class Opt
        {
            private Object obj;

            private bool optimized = false;

            private readonly double radius = 0;

            /// <summary>
            /// Per-surface enabled flags. They are filled from the object in the constructor and
            /// captured again by SetOptimize(true) just before each surface is disabled, so
            /// SetOptimize(false) writes back the flags the object had when it was hidden.
            /// </summary>
            private int[] surfaces;

            /// <summary>
            /// r is the bounding-sphere radius that picked the group; it is stored as given and is
            /// not recomputed if the object later changes size.
            /// </summary>
            public Opt(Object o, double r)
            {
                obj = o;
                radius = r;
                surfaces = new int[obj.getNumSurfaces()];
                for (int i = 0; i < surfaces.Length; i++) {
                    surfaces[i] = obj.isEnabled(i);
                }
            }

            public bool IsVisible
            {
                get { return obj.isVisible() == 1; }
            }

            public bool IsEnabled
            {
                get { return obj.isEnabled() == 1; }
            }

            public bool IsOptimized
            {
                get { return optimized; }
            }

            /// <summary>
            /// 判断节点是否在相机视野范围内并且距离相机足够近
            /// </summary>
            /// <param name="frustum"></param>
            /// <returns></returns>
            public bool IsNodeCloseInView(WorldBoundFrustum frustum, dvec3 camera_pos, double xy_thres, double z_thres)
            {
                var bound = obj.getWorldBoundSphere();
                var inbound = frustum.inside(bound) == 1;
                if (inbound) {
                    var v = bound.getCenter();
                    // Close means the vertical gap |dz| and the length of the dvec2 made from the
                    // offset are both under their limits. With limits 40 and 8, a centre at planar
                    // distance 50 and z gap 2 fails the first limit and counts as not close.
                    // Objects outside the frustum are never close.
                    return Math.Abs(v.z - camera_pos.z) < z_thres && MathLib.length(new dvec2(v - camera_pos)) < xy_thres;
                } else return false;
            }

            /// <summary>
            /// 判断节点是否足够近
            /// </summary>
            /// <param name="camera_pos"></param>
            /// <param name="xy_thres"></param>
            /// <param name="z_thres"></param>
            /// <returns></returns>
            public bool IsCloseNode(dvec3 camera_pos, double xy_thres, double z_thres)
            {
                // Same distance test as IsNodeCloseInView but without the frustum check, so an
                // object outside the view can still count as close.
                var pos = obj.getWorldBoundSphere().getCenter();
                if (Math.Abs(pos.z - camera_pos.z) < z_thres &&
                    MathLib.length(new dvec2(pos - camera_pos)) < xy_thres) {
                    return true;
                } else return false;
            }

            /// <summary>
            /// ture 优化（隐藏） false 恢复
            /// </summary>
            /// <param name="op"></param>
            public void SetOptimize(bool op)
            {
                // optimized is set before the loop, which reads it to choose between
                // saving-and-disabling and restoring each surface.
                optimized = op;
                for (int i = 0; i < surfaces.Length; i++) {
                    if (optimized) {
                        // The current flag is saved before disabling, replacing the constructor's
                        // snapshot, so a surface that was already off stays off after restore.
                        surfaces[i] = obj.isEnabled(i);
                        obj.setEnabled(0, i);
                    } else {
                        obj.setEnabled(surfaces[i], i);
                    }
                }
            }

            public double Radius
            {
                get { return radius; }
            }

            public Object Obj
            {
                get { return obj; }
            }
        }

        /// <summary>
        /// A size bucket. An object joins the first group in _opt_groups whose radius exceeds its
        /// own, and its position in Nodes fixes its flat index.
        /// </summary>
        class OptGroup
        {
            public int ID;

            /// <summary>
            /// 归类规则，对象半径小于该值即属于该组
            /// </summary>
            public double radius;

            public double xy_thres;
            public double z_thres;

            public List<Opt> Nodes = new List<Opt>();
        }

        /// <summary>
        /// The constructor is private, so this is the only instance; Init must be called on it to
        /// attach the engine and project event handlers.
        /// </summary>
        public static readonly FPSOptimizer Instance = new FPSOptimizer();

        /// <summary>
        /// Keyword lists that filter node names in node_added. The defaults are appended to the
        /// project list when a project has no saved settings. Per-view lists are keyed by View3D.ID
        /// and, where present, replace the project list for that view.
        /// </summary>
        List<string> _default_keywords = new List<string>();
        List<string> _project_keywords = new List<string>();
        Dictionary<int, List<string>> _view_keywords = new Dictionary<int, List<string>>();

        /// <summary>
        /// Limits used by __fps_need_optimize: a single measurement below FPS_BAD, or a 30-frame
        /// average below FPS_OK, counts as too slow.
        /// </summary>
        const int FPS_BAD = 8, FPS_OK = 10, FPS_GOOD = 20;

        /// <summary>
        /// When true, the engine's App fps replaces the rate measured around world rendering.
        /// </summary>
        public bool UseAppFps { get; set; } = false;
        /// <summary>
        /// True skips nodes whose name contains a current keyword; false tracks only such nodes.
        /// </summary>
        public bool ExcludeOrUseOnlyNodesWithKeywords { get; set; } = true;

        /// <summary>
        /// 根据帧率判断视点是否发生变化
        /// </summary>
        int _control_frames = 0;

        /// <summary>
        /// 上一帧相机逆矩阵[world 2 camera]
        /// </summary>
        dmat4 old_imodelview = dmat4.IDENTITY;

        /// <summary>
        /// 上一帧投影矩阵
        /// </summary>
        mat4 old_projection = mat4.IDENTITY;

        /// <summary>
        /// _last_fps comes from the latest world render, and _avg_fps is the integer mean of
        /// recent_fps.
        /// </summary>
        int _avg_fps = 0, _last_fps = 60;
        int _fps_total = 0;//efficient value
        Queue<int> recent_fps = new Queue<int>();//30 frames

        /// <summary>
        /// Counts calls that saw a slow last frame; it is reset only when __show_objects has
        /// restored every entry.
        /// </summary>
        int _fps_bad = 0;

        /// <summary>
        /// Timer value taken in __before_world; __after_world subtracts it to get the render time.
        /// </summary>
        long _render_begin_time = 0;

        /// <summary>
        /// True while the camera moves, and for as many updates afterwards as _control_frames still
        /// counts down.
        /// </summary>
        bool _check_optimization = false;

        /// <summary>
        /// Groups are ordered by increasing radius bound. An object of radius 0.6 fails the 0.2 and
        /// 0.5 bounds and joins ID 3. Objects of radius 3.0 or more join no group and are never
        /// optimized. This order is also the flat scan order, so smaller objects are visited first.
        /// </summary>
        OptGroup[] _opt_groups =
        {
             new OptGroup(){ID = 1, radius = 0.2, xy_thres = 5, z_thres = 1},
            new OptGroup(){ID = 2, radius = 0.5, xy_thres=8, z_thres = 1},
            new OptGroup(){ID = 3, radius = 0.8, xy_thres=20, z_thres = 1},
            new OptGroup(){ID = 4, radius=1.0, xy_thres=25, z_thres = 1.2},
            new OptGroup(){ID = 5, radius=1.2, xy_thres=30, z_thres = 1.4},
             new OptGroup(){ID = 6, radius=1.5, xy_thres=35, z_thres = 1.8},
            new OptGroup(){ID = 7, radius=1.8, xy_thres=40, z_thres = 2.0},
            new OptGroup(){ID = 8,radius=2.0, xy_thres=50, z_thres = 3},
            new OptGroup(){ID = 9,radius=2.5, xy_thres=60, z_thres = 3.5},
            new OptGroup(){ID = 10,radius=3.0, xy_thres=80, z_thres = 4.0}
        };


        /// <summary>
        /// Time spans in milliseconds, as compared by __wait_for_next and __check_need_show. They
        /// are the idle wait before a full restore, the per-frame cap for the close-range restore,
        /// and the cap for the far-hide and full-restore passes.
        /// </summary>
        const long _show_wait_span = 500L, _show_close_span = 10L, _show_span = 50L;
        /// <summary>
        /// Per-call time cap for __hide_objects.
        /// </summary>
        const long _hide_span = 300L;

        /// <summary>
        /// The hide pass keeps objects that are in view and within 40 planar and 8 vertical.
        /// __show_close_objects uses the tighter 15 and 3, both to hide far objects and to bring
        /// near ones back.
        /// </summary>
        const double _hide_xy_threshold = 40;
        const double _hide_z_threshold = 8;
        const double _show_xy_threshold = 15;
        const double _show_z_threshold = 3;
        /// <summary>
        /// Timer value when the current idle wait started; 0 means no wait has started.
        /// </summary>
        long _begin_to_show = 0;
        /// <summary>
        /// _idx as it stood at the start of the latest __before_render, read by
        /// IsRenderedFrameOptimized.
        /// </summary>
        int _previous_idx = 0;
        /// <summary>
        /// Hide-pass cursor: entries in [0, _idx) have been scanned and may be hidden, and 0 means
        /// nothing is hidden.
        /// </summary>
        int _idx = 0;
        /// <summary>
        /// Resumable cursors for the two branches of __show_close_objects: _show_close_idx walks
        /// down toward 0, and _hide_far_idx walks up toward _idx.
        /// </summary>
        int _show_close_idx = 0;
        int _hide_far_idx = 0;
        private FPSOptimizer()
        {

        }

        /// <summary>
        /// In real-time mode, the per-frame and mouse handlers are detached and Clear restores
        /// every hidden surface. Otherwise the handlers are attached and the idle timer restarts.
        /// </summary>
        private void Render_RenderModeChanged(bool RTR)
        {
            if (RTR) {
                SharpApp.Update -= __check_optimization;
                SharpApp.Render -= __before_render;

                Clear();

                Input.MouseDown -= __reset_time_show;
                Input.MouseUp -= __reset_time_show;
            } else {
                SharpApp.Update += __check_optimization;
                SharpApp.Render += __before_render;

                Input.MouseDown += __reset_time_show;
                Input.MouseUp += __reset_time_show;
                __reset_time_show(1);
            }
        }

        /// <summary>
        /// 隐藏框架规则:
        /// 1.在相机视域内，节点半径大于组最大值的，遭遇多模型交错需要处理
        /// 2.比较相机移动的xy方向和z轴方向的距离，判断镜头移动的远近，对当前所有节点处理,
        /// 但需要限制每帧多余k次视点变化，不能快速移动镜头
        /// </summary>
        private void __before_render()
        {
            // Nothing is tracked, so none of the passes would have entries to walk.
            if (__get_total_opts() == 0) { return; }

            // Any pressed mouse button or a non-zero mouse axis 1 counts as the user still
            // interacting.
            bool mbtn_down = App.get().getMouseButton() > 0 || App.get().getMouseAxis(1) != 0;//down or press

            // Restarting the idle timer during motion or input keeps __check_need_show from
            // starting a full restore until input has stopped for the whole wait.
            if (_check_optimization | mbtn_down) {//need reset all nodes to enabled
                __reset_time_show(1);
            }
            // Captured before this frame's passes change _idx.
            _previous_idx = _idx;
            if (_check_optimization) { //checking fps socre

                // A hide pass runs until every object has been scanned (_idx reaches the total).
                // Each pass is limited to _hide_span ms and then continues on later frames.
                if (__fps_need_optimize() && _idx < __get_total_opts()) {
                    // __fps_need_optimize is evaluated first in the condition above, so it may
                    // advance _fps_bad even when the scan is already complete.
                    __hide_objects();
                }
                // Runs on every moving frame after any hide work, and works only on entries the
                // hide pass has already scanned.
                __show_close_objects();

            } else if (!mbtn_down && __check_need_show()) {
                __show_objects();//止动后开始自动渲染场景提高层次感
            }

        }

        /// <summary>
        /// 检查相机矩阵是否发生变化
        /// </summary>
        private void __check_optimization()
        {
            // Camera tracking waits until both the editor and the world report loaded.
            if (Editor.get().isLoaded() == 0 || World.get().isLoaded()==0) return;
            if (__is_control()) {
                // _control_frames climbs to at most 5 while the camera moves and falls by one per
                // still update, so _check_optimization stays true for up to five updates after
                // motion stops.
                if (_control_frames < 5) _control_frames++;
                this._check_optimization = true;
            } else {
                if (_control_frames > 0) _control_frames--;
                if (_control_frames == 0)
                    this._check_optimization = false;
            }
        }

        /// <summary>
        /// 检查当前帧相机状态是否在变化
        /// </summary>
        /// <returns></returns>
        private bool __is_control()
        {
            var play = PlayerHelper.getPlayer();
            if (play == null) return false;

            // Differences within 1e-3 count as unchanged. The stored matrices are replaced on
            // every call, so only consecutive updates are compared.
            var same_modelview = MathLib.compare(play.getIModelview(), this.old_imodelview, 1e-3);
            old_imodelview = play.getIModelview();
            var same_projection = MathLib.compare(play.getProjection(), this.old_projection, 1e-3);
            old_projection = play.getProjection();
            // A change in either matrix counts as motion.
            return !(same_modelview && same_projection);
        }

        /// <summary>
        /// 当前View更改时 重置帧率匹配数据
        /// </summary>
        /// <param name="view"></param>
        private void init_camera_data(View3D view)
        {
            // Starting from the new view's matrices with the counters cleared makes __is_control
            // measure changes from that view onward.
            old_imodelview = view.IModelView;
            old_projection = view.Projection;
            _control_frames = 0;
            _check_optimization = false;
        }

        /// <summary>
        /// 当前视点没有发生变化或其他相机变动
        /// </summary>
        private void reset_camera()
        {
            var play = PlayerHelper.getPlayer();
            if (play == null) return;

            // Run after the tracked set is rebuilt, so the next __is_control compares against the
            // current camera and the flag starts out cleared.
            old_imodelview = play.getIModelview();
            old_projection = play.getProjection();
            _control_frames = 0;
            _check_optimization = false;
        }

        /// <summary>
        /// 渲染初始时间，用于计算和统计渲染帧率。
        /// </summary>
        private void __before_world()
        {
            _render_begin_time = Timer.getTime();
        }

        /// <summary>
        /// 每次渲染后统计帧率
        /// </summary>
        private void __after_world()
        {
            // The code treats Timer.getTime() values as microseconds: a span of 50,000 gives 0.05
            // s and an instant rate of 20.
            _last_fps = (int)(1.0 / ((Timer.getTime() - _render_begin_time) / 1e6));
            recent_fps.Enqueue(_last_fps);
            _fps_total += _last_fps;
            // The window keeps the last 30 values. When a 31st arrives, the oldest is removed from
            // the running sum, so the sum never needs a full recount.
            if (recent_fps.Count > 30) {
                _fps_total -= recent_fps.Dequeue();
            }
            // Integer mean: a sum of 605 over 30 values gives 20.
            _avg_fps = _fps_total / recent_fps.Count;
        }

        private bool __fps_need_optimize()
        {
            // With UseAppFps, only the engine rate matters. Otherwise, a slow last frame returns
            // true only from the third such call since _fps_bad was reset, because the
            // post-increment compares 0, 1 and then 2 with 1. A normal last frame falls back to
            // testing the 30-frame average against FPS_OK. Each call can change _fps_bad, and
            // __before_render can make two calls in one frame.
            if (UseAppFps) { return App.get().getFps() < FPS_BAD; }
            else if (_last_fps < FPS_BAD) return _fps_bad++ > 1;
            return _avg_fps < FPS_OK;
        }

        /// <summary>
        /// 获取相机位置
        /// </summary>
        /// <returns></returns>
        private dvec3 __get_camera_pos()
        {
            Player play = PlayerHelper.getPlayer();
            var world = play.getWorldTransform();
            // The camera position is the translation column of the player's world transform.
            return new dvec3(world.m03, world.m13, world.m23);
        }

        /// <summary>
        /// True when the hide cursor is at 0, so no entry can be hidden.
        /// </summary>
        private bool __is_all_show()
        {
            return _idx == 0;
        }

        private void __hide_objects()
        {
            int total_opt = __get_total_opts();
            if (_idx < total_opt) {
                var now = Timer.getTime();
                Player play = PlayerHelper.getPlayer();
                var world = play.getWorldTransform();
                var camera_pos = new dvec3(world.m03, world.m13, world.m23);
                // The frustum is built from the player's current projection and modelview. Objects
                // inside it and within 40 planar and 8 vertical stay shown.
                WorldBoundFrustum frustum = new WorldBoundFrustum(play.getProjection(), play.getModelview());
                while (_idx < total_opt) {
                    // The cursor advances for every entry, hidden or not, so _idx counts scanned
                    // entries and the next call resumes after the last one checked.
                    var opt = __get_opt(_idx++);
                    // Objects already disabled at object level are left untouched.
                    if (opt.IsEnabled && !opt.IsNodeCloseInView(frustum, camera_pos, _hide_xy_threshold, _hide_z_threshold)) {
                        opt.SetOptimize(true);
                    }
                    // Stops once more than 300 ms have passed since this call began; at least one
                    // entry is handled per call.
                    if (__wait_for_next(now, _hide_span)) {
                        break;
                    }
                }
                OSRender.RenderFrame();
            }
            // Any call restarts the idle wait before a full restore.
            __reset_time_show(0);
        }

        private void __show_objects()
        {
            var now = Timer.getTime();
            // Walks down from the hide cursor and restores hidden entries, so _idx reaches 0 only
            // after every scanned entry is back. Each pass stops after 50 ms and resumes on the
            // next frame.
            while (_idx > 0) {
                var opt = __get_opt(--_idx);
                if (opt.IsOptimized) {
                    opt.SetOptimize(false);
                }
                if (__wait_for_next(now, _show_span)) {
                    break;
                }
            }
            // When everything is shown, the slow-frame counter is cleared, so later slow frames
            // must again be seen three times before hiding resumes.
            if (_idx == 0) {
                OSRender.RenderFrame();
                _fps_bad = 0;
            }
        }

        /// <summary>
        /// 帧率不足时继续隐藏远处的对象，
        /// 帧率足够时，当相机足够近时恢复对象渲染
        /// </summary>
        private void __show_close_objects()
        {
            var now = Timer.getTime();
            var cam_pos = __get_camera_pos();
            if (__fps_need_optimize()) {
                // The far-hide cursor cycles through [0, _idx) and starts over at 0 once it has
                // reached or passed the hide cursor.
                if (_hide_far_idx >= _idx) _hide_far_idx = 0;
                while (_hide_far_idx < _idx) {
                    var group = __get_opt_group(_hide_far_idx);
                    var opt = __get_opt(_hide_far_idx++);
                    if (group == null || opt == null) continue;
                    // This targets objects that are still shown and not marked optimized. Objects
                    // near the camera are left out.
                    if (!opt.IsOptimized && opt.IsEnabled &&
                        opt.IsVisible && !opt.IsCloseNode(cam_pos, _show_xy_threshold, _show_z_threshold))
                        opt.SetOptimize(true);

                    //check wait
                    if (__wait_for_next(now, _show_span)) {
                        break;
                    }
                }
            } else {
                // When no sweep is pending, a new downward sweep starts at _idx; each frame
                // continues it within a 10 ms budget.
                if (_show_close_idx == 0) _show_close_idx = _idx;
                while (_show_close_idx > 0) {
                    var grp = __get_opt_group(_show_close_idx - 1);
                    var opt = __get_opt(--_show_close_idx);
                    if (grp == null || opt == null) continue;
                    // Only entries that were hidden and are now within 15 planar and 3 vertical of
                    // the camera are restored; the rest wait for __show_objects.
                    if (opt.IsOptimized && opt.IsCloseNode(cam_pos, _show_xy_threshold, _show_z_threshold)) {
                        opt.SetOptimize(false);
                    }
                    if (__wait_for_next(now, _show_close_span)) {
                        break;
                    }
                }
            }
        }

        private bool __check_need_show()
        {
            // Nothing is hidden, so there is nothing to restore and the timer does not start.
            if (_idx == 0) return false;
            // The first call after a reset starts the clock. For example, with a start of
            // 1,000,000 and a later reading of 1,600,000, the span is 600 ms and the restore may
            // begin.
            if (_begin_to_show == 0) {
                _begin_to_show = Timer.getTime();
            }
            long span = (Timer.getTime() - _begin_to_show) / 1000L;

            return span > _show_wait_span;
        }

        /// <summary>
        /// True once more than span milliseconds have passed since now, reading Timer values as
        /// microseconds.
        /// </summary>
        private bool __wait_for_next(long now, long span)
        {
            return (Timer.getTime() - now) / 1000L > span;
        }

        /// <summary>
        /// The argument is not used; the int parameter matches the mouse events this method is
        /// attached to. Setting 0 makes __check_need_show start a fresh wait.
        /// </summary>
        private void __reset_time_show(int btn)
        {
            _begin_to_show = 0;
        }

        /// <summary>
        /// Recounted on every call by summing the group sizes.
        /// </summary>
        private int __get_total_opts()
        {
            int total = 0;
            foreach (var grp in _opt_groups) total += grp.Nodes.Count;
            return total;
        }

        /// <summary>
        /// Maps a flat index to its group by subtracting the sizes of earlier groups. With sizes 3,
        /// 0 and 5, index 4 passes the first group (4-3=1), passes the empty one and lands in the
        /// third. Returns null past the end.
        /// </summary>
        private OptGroup __get_opt_group(int idx)
        {
            foreach (var grp in _opt_groups) {
                if (idx < grp.Nodes.Count) return grp;
                idx -= grp.Nodes.Count;
            }
            return null;
        }

        /// <summary>
        /// Same walk as __get_opt_group, but it returns the entry: index 4 with sizes 3, 0 and 5
        /// gives Nodes[1] of the third group. Returns null past the end.
        /// </summary>
        private Opt __get_opt(int idx)
        {
            foreach (var grp in _opt_groups) {
                if (idx < grp.Nodes.Count) return grp.Nodes[idx];
                idx -= grp.Nodes.Count;
            }
            return null;
        }

        /// <summary>
        /// Clear runs before nodes_clear so hidden surfaces are restored while their records still
        /// exist. The set is then rebuilt from every editor node, and the camera baseline is reset.
        /// </summary>
        private void reload_world_nodes()
        {
            Clear();
            nodes_clear();
            var editor = Editor.get();
            for (int i = 0; i < editor.getNumNodes(); i++) {
                node_added(editor.getNode(i));
            }
            reset_camera();
        }

        /// <summary>
        /// The radius is read at add time. The first group whose bound exceeds it takes the entry,
        /// and no group does for a radius of 3.0 or more.
        /// </summary>
        private void object_added(Object obj)
        {
            var bound = obj.getWorldBoundSphere();
            var r = bound.getRadius();
            foreach (var grp in _opt_groups) {
                if (r < grp.radius) {
                    grp.Nodes.Add(new Opt(obj, r));
                    break;
                }
            }
        }

        /// <summary>
        /// Tests the node name against CurrentKeywords and stops at the first match. With the flag
        /// true, a match skips the node; with false, a node without a match is skipped. An empty
        /// keyword list matches nothing, so the filter skips no node under true and every node
        /// under false. Only OBJECT nodes are tracked.
        /// </summary>
        private void node_added(Node node)
        {
            bool contains_kw = false;
            foreach (var kw in CurrentKeywords) {
                contains_kw = node.getName().Contains(kw);
                if (contains_kw) {
                    break;
                }
            }
            if (ExcludeOrUseOnlyNodesWithKeywords == contains_kw) return;

            if (node.getType() == Node.OBJECT) {
                object_added(Object.cast(node));
            }
        }

        private void node_removed(Node node)
        {
            if (node.getType() == Node.OBJECT) {
                object_removed(node);
            }
        }

        /// <summary>
        /// Finds the entry by recomputing the radius and searching the groups whose bound exceeds
        /// it. flat sums the sizes of earlier groups, so flat + IndexOf is the entry's flat index.
        /// The surfaces are restored before the record is removed.
        /// </summary>
        private void object_removed(Node node)
        {
            var bound = node.getWorldBoundSphere();
            var r = bound.getRadius();
            int flat = 0;
            foreach (var grp in _opt_groups) {
                if (r < grp.radius) {
                    foreach (var opt in grp.Nodes) {
                        if (opt.Obj == node) {
                            if (opt.IsOptimized) opt.SetOptimize(false);
                            // Later entries move down one place, so _idx keeps its next entry.
                            if (flat + grp.Nodes.IndexOf(opt) < _idx) _idx--;
                            grp.Nodes.Remove(opt);
                            return;
                        }
                    }
                }
                // Each group passed over, searched or not, adds its size to the flat offset of the
                // next group.
                flat += grp.Nodes.Count;
            }
        }

        /// <summary>
        /// 当World Load和New时会调用该函数
        /// </summary>
        private void nodes_clear()
        {
            // Drops the records without restoring surfaces; reload_world_nodes calls Clear first
            // for that.
            foreach (var grp in _opt_groups) {
                grp.Nodes.Clear();
            }
            _idx = 0;
            __reset_time_show(0);
        }
        #region 公共API
        /// <summary>
        /// 当添加节点后，该节点或子节点可以按优化方式进行优化
        /// </summary>
        /// <param name="node"></param>
        public void AddNode(Node node)
        {
            // getHierarchy fills the list from node, and each collected node passes through the
            // same keyword and type filters as editor-added nodes.
            List<Node> list = new List<Node>();
            node.getHierarchy(list);
            foreach (var nd in list) {
                node_added(nd);
            }
        }

        /// <summary>
        /// 当节点去除时，该节点或子节点需要更新优化节点
        /// </summary>
        /// <param name="node"></param>
        public void RemoveNode(Node node)
        {
            // Each collected node is removed through the same path as editor removals, so its
            // hidden surfaces come back first.
            List<Node> list = new List<Node>();
            node.getHierarchy(list);
            foreach (var nd in list) {
                node_removed(nd);
            }
        }

        /// <summary>
        /// 停止优化并显示所有隐藏对象
        /// </summary>
        public void Clear()
        {
            // Restores each hidden entry but keeps every record, so hiding can start again from
            // cursor 0.
            foreach (var grp in _opt_groups) {
                foreach (var opt in grp.Nodes) {
                    if (opt.IsOptimized) {
                        opt.SetOptimize(false);
                    }
                }
            }
            _idx = 0;
        }

        /// <summary>
        /// A view's own list, when present, replaces the project list entirely. The live list is
        /// returned, so edits made through it change the stored keywords.
        /// </summary>
        public List<string> CurrentKeywords
        {
            get
            {
                if (EditorView3D.Instance.CurrentView != null &&
                    _view_keywords.ContainsKey(EditorView3D.Instance.CurrentView.ID)) {
                    return _view_keywords[EditorView3D.Instance.CurrentView.ID];
                } else return _project_keywords;
            }
        }

        /// <summary>
        /// Appended to the project list by Instance_ProjectLoad when the loaded project has no
        /// optimization element.
        /// </summary>
        public List<string> DefaultKeywords
        {
            get { return _default_keywords; }
        }

        public List<string> ProjectKeywords
        {
            get { return _project_keywords; }
        }

        /// <summary>
        /// A View3D target adds to that view's list, which is created on first use. Any other
        /// object, including null, adds to the project list. Duplicates are kept, and tracked nodes
        /// are not re-filtered until UpdateOptimzation or a reload.
        /// </summary>
        public void AddKeywords(object obj, string key)
        {
            if (obj is View3D) {
                var vid = ((View3D)obj).ID;
                if (!_view_keywords.ContainsKey(vid))
                    _view_keywords.Add(vid, new List<string>());
                _view_keywords[vid].Add(key);
            } else {
                _project_keywords.Add(key);
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching key; a view without a list is left unchanged.
        /// </summary>
        public void RemoveKeywords(object obj, string key)
        {
            if (obj is View3D) {
                var vid = ((View3D)obj).ID;
                if (_view_keywords.ContainsKey(vid))
                    _view_keywords[vid].Remove(key);
            } else {
                _project_keywords.Remove(key);
            }
        }

        /// <summary>
        /// The caller's list is stored by reference, so later changes to it affect filtering.
        /// </summary>
        public void SetViewKeywords(View3D view, List<string> keywords)
        {
            if (_view_keywords.ContainsKey(view.ID)) {
                _view_keywords[view.ID] = keywords;
            } else {
                _view_keywords.Add(view.ID, keywords);
            }
        }

        /// <summary>
        /// Returns null when the view has no list, whereas CurrentKeywords falls back to the
        /// project list.
        /// </summary>
        public List<string> GetViewKeywords(View3D view)
        {
            if (_view_keywords.ContainsKey(view.ID)) {
                return _view_keywords[view.ID];
            } else return null;
        }

        /// <summary>
        /// Rebuilds the tracked set so that keyword changes take effect.
        /// </summary>
        public void UpdateOptimzation()
        {
            reload_world_nodes();
        }

        /// <summary>
        /// 检查当前渲染帧
        /// </summary>
        public static bool IsFrameOptimized
        {
            get
            {
                // True while the hide cursor is above 0, meaning some scanned entries may
                // currently be hidden.
                return Instance._idx > 0;
            }
        }

        /// <summary>
        /// Same test, applied to the cursor as it stood before the latest render pass changed it.
        /// </summary>
        public static bool IsRenderedFrameOptimized
        {
            get
            {
                return Instance._previous_idx > 0;
            }
        }

        public static bool IsCheckingOptimzation
        {
            get
            {
                return Instance._check_optimization;
            }
        }
        #endregion

        #region 初始化
        /// <summary>
        /// Attaches the timing, render-mode, project, view and editor-node handlers. The Update and
        /// Render handlers are attached separately, by Render_RenderModeChanged.
        /// </summary>
        internal void Init()
        {
            SharpApp.RenderWorldBegin += __before_world;
            SharpApp.RenderWorldEnd += __after_world;
            OSRender.RenderModeChanged += Render_RenderModeChanged;

            //project event handler
            ProjectManager.Instance.ProjectLoad += Instance_ProjectLoad;
            ProjectManager.Instance.ProjectSave += Instance_ProjectSave;
            ProjectManager.Instance.ProjectShutdown += Instance_ProjectShutdown;

            EditorView3D.Instance.ViewChanged += Instance_ViewChanged;

            VIS3DEditorLogic.ClearEvent += nodes_clear;
            VIS3DEditorLogic.NodeAddedEvent += node_added;
            VIS3DEditorLogic.NodeRemovedEvent += node_removed;
        }

        /// <summary>
        /// A null xml loads nothing and triggers no rebuild. Saved view lists are added by view id,
        /// and Dictionary.Add throws if that id is already present. A saved project list replaces
        /// the current one. Without the element, the defaults are appended to whatever the project
        /// list already holds.
        /// </summary>
        private void Instance_ProjectLoad(Project project, Xml xml)
        {
            if (xml == null) return;
            if (xml.isChild("Optimzation") == 1) {
                var opt = xml.getChild("Optimzation");
                for (int i = 0; i < opt.getNumChildren(); i++) {
                    var child = opt.getChild(i);
                    if (child.getName() == "view") {
                        int vid = child.getIntArg("id");
                        var keywords = new List<string>();
                        child.getStringArrayArg("filters", keywords);
                        _view_keywords.Add(vid, keywords);
                    } else if (child.getName() == "project") {
                        _project_keywords.Clear();
                        child.getStringArrayData(_project_keywords);
                    }
                }
            } else {
                _project_keywords.AddRange(_default_keywords);
            }

            // Rebuilds with the loaded keywords, then subscribes so that later world
            // initialisations rebuild too.
            reload_world_nodes();
            // The frame handlers are added by Render_RenderModeChanged: the load turns real-time
            // rendering on and back, which adds them when it is off.
            VIS3DEditorLogic.WorldInitEvent += reload_world_nodes;

        }

        /// <summary>
        /// The element name must match the one Instance_ProjectLoad reads. The element is always
        /// written, so a saved project reloads its own lists instead of the defaults. The project
        /// child is skipped when empty, and views with empty lists are not written.
        /// </summary>
        private void Instance_ProjectSave(Project project, Xml xml)
        {
            var optitem = xml.addChild("Optimzation", "");
            if (_project_keywords.Count > 0) {
                optitem.addChild("project", "").setStringArrayData(_project_keywords.ToArray());
            }

            foreach (var vkw in _view_keywords) {//The views filter
                if (vkw.Value.Count == 0) continue;

                var xml_view = optitem.addChild("view", "");
                xml_view.setIntArg("id", vkw.Key);
                xml_view.setStringArrayArg("filters", vkw.Value.ToArray());
            }
        }

        /// <summary>
        /// Detaches the frame and world-init handlers and forgets every keyword list; tracked
        /// records are kept.
        /// </summary>
        private void Instance_ProjectShutdown(Project project)
        {
            SharpApp.Update -= __check_optimization;
            SharpApp.Render -= __before_render;

            VIS3DEditorLogic.WorldInitEvent -= reload_world_nodes;

            _view_keywords.Clear();
            _project_keywords.Clear();
        }

        private void Instance_ViewChanged(View3D pre_view, View3D view)
        {
            init_camera_data(view);
            // Tracked nodes are re-evaluated only when the new view has its own keywords.
            if (_view_keywords.ContainsKey(view.ID)) {
                this.UpdateOptimzation();
            }
        }

        #endregion
    }
}
