/*
 * Computes axis-aligned bounds, a center and a radius for sets of scene nodes, and keeps a static
 * copy of them for the whole world. Only displayed physx objects, world folders, world prop
 * folders and blank nodes contribute their world bounding box, and a box reaching past ±3000 on
 * any axis is ignored. When nothing contributes, the bounds fall back to a cube from -25 to 25.
 * The world bounds can be rebuilt from every editor node, rebuilt from a given array, or grown to
 * take in extra nodes. WorldBoundChangedEvent is raised only by the rebuild over editor nodes, and
 * only when the editor has nodes. Further helpers give the center and radius of a node or a
 * selection, used to place a pivot.
 */
using System.Collections.Generic;

namespace DrabeRen.Framework.Common
{
    public class BoundData
    {
        /// <summary>
        /// Starting value; the empty-editor branch of updateWorldBoundData sets it back to 50.
        /// </summary>
        private static float world_radius = 50.0f;
        private static dvec3 world_center;
        private static dvec3 world_max;
        private static dvec3 world_min;

        /// <summary>
        /// Per-coordinate limit; a box beyond it on any axis is left out of the bounds entirely.
        /// </summary>
        const double threshold = 3000.0;

        public delegate void WorldBoundChangedEventHandler(float radius);
        public static event WorldBoundChangedEventHandler WorldBoundChangedEvent;

        public static float WorldRadius
        {
            get { return world_radius; }
            set { world_radius = value; }
        }
        public static dvec3 WorldCenter
        {
            get => world_center;
            set => world_center = value;
        }
        public static dvec3 WorldMax
        {
            get => world_max;
            set => world_max = value;
        }
        public static dvec3 WorldMin
        {
            get => world_min;
            set => world_min = value;
        }

        /// <summary>
        /// An object or extern node is not added itself; its children are walked instead. Any other
        /// node is added as a leaf and its children are not visited.
        /// </summary>
        private static void collect_nodes(Node node, IList<Node> list)
        {
            if (node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_OBJECT ||
                node.isExtern() == 1)
            {
                for (int i = 0; i < node.getNumChildren(); i++)
                {
                    collect_nodes(node.getChild(i), list);
                }
            }
            else
            {
                list.Add(node);
            }
        }

        //VMX displayed physx data object instead of object.
        private static void get_node_max_min(Node node, ref dvec3 max, ref dvec3 min)
        {
            // Any other node type leaves max and min untouched.
            if (node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_OBJECT_DISPLAYED_PHYSX
                || node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_WORLD_FOLDER
                || node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_WORLD_PROP_FOLDER
                || node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_BLANK_NODE
            )
            {
                var max_p = node.getWorldBoundBox().getMax();
                var min_p = node.getWorldBoundBox().getMin();

                // The whole box is rejected if any one coordinate is out of range, for example
                // max.x = 3500 with everything else small.
                if (max_p.x > threshold || max_p.y > threshold || max_p.z > threshold
                    || min_p.x < -threshold || min_p.y < -threshold || min_p.z < -threshold)
                {
                    return;
                }

                min = MathLib.min(min, min_p);
                max = MathLib.max(max, max_p);
            }
        }

        public static void getNodesBoundData(Node[] nodes, out float radius, out dvec3 center, out dvec3 max, out dvec3 min)
        {
            // Seeds at +INF and -INF, so the first contributing box sets both ends.
            dvec3 min_p = dvec3.INF;
            dvec3 max_p = -dvec3.INF;

            List<Node> all_nodes = new List<Node>();

            foreach (var node in nodes)
            {
                if (node == null)
                {
                    continue;
                }
                collect_nodes(node, all_nodes);
            }

            foreach (var node in all_nodes)
            {
                get_node_max_min(node, ref max_p, ref min_p);
            }

            // Still at the seed means no node contributed; the fallback cube gives center (0,0,0)
            // and radius length(25,25,25) ≈ 43.3.
            if (MathLib.compare(min_p, dvec3.INF, 0.001)) { min_p = new dvec3(-25); }
            if (MathLib.compare(max_p, -dvec3.INF, 0.001)) { max_p = new dvec3(25); }

            // Example: min (-10,0,0) and max (10,4,0) give center (0,2,0) and radius
            // length(10,2,0) ≈ 10.2.
            center = (min_p + max_p) * 0.5;
            radius = (float)MathLib.length(max_p - center);
            min = min_p;
            max = max_p;
        }
        public static void updateWorldBoundData()
        {
            Editor editor = Editor.get();
            // Walks the editor's node list directly, without the collect_nodes expansion used by
            // getNodesBoundData.
            if (editor.getNumNodes() > 0)
            {
                dvec3 min_bounding_box = dvec3.INF;
                dvec3 max_bounding_box = -dvec3.INF;

                //1.update world radius.
                for (int i = 0; i < editor.getNumNodes(); i++)
                {
                    Node node = editor.getNode(i);
                    get_node_max_min(node, ref max_bounding_box, ref min_bounding_box);
                }

                if (MathLib.compare(min_bounding_box, dvec3.INF, 0.001)) min_bounding_box = new dvec3(-25);
                if (MathLib.compare(max_bounding_box, -dvec3.INF, 0.001)) max_bounding_box = new dvec3(25);

                world_center = (min_bounding_box + max_bounding_box) * 0.5;
                world_radius = (float)MathLib.length(max_bounding_box - world_center);
                world_min = min_bounding_box;
                world_max = max_bounding_box;

                WorldBoundChangedEvent?.Invoke(world_radius);
            }
            else
            {
                // The defaults are reset here without raising WorldBoundChangedEvent.
                world_center = dvec3.ZERO;
                world_radius = 50;
                world_min = new dvec3(-25);
                world_max = new dvec3(25);
            }
        }

        /// <summary>
        /// The full path writes its results straight into the static fields through out parameters.
        /// </summary>
        public static void updateWorldBoundData(Node[] nodes, bool is_partial_update = true)
        {
            if (is_partial_update)
                update_BoundData_partial(nodes);
            else
                getNodesBoundData(nodes, out world_radius, out world_center, out world_max, out world_min);
        }

        private static void update_BoundData_partial(Node[] nodes)
        {
            // An empty array leaves the stored bounds as they are.
            if (nodes.Length == 0) return;

            dvec3 min_bounding_box = dvec3.INF;
            dvec3 max_bounding_box = -dvec3.INF;

            foreach (var node in nodes)
            {
                get_node_max_min(node, ref max_bounding_box, ref min_bounding_box);
            }

            // Taken as a union with the stored bounds, so a partial update can only grow them. If
            // no node contributed, the seeds of -INF and +INF leave the stored box unchanged.
            world_max = MathLib.max(world_max, max_bounding_box);
            world_min = MathLib.min(world_min, min_bounding_box);
            world_center = (world_max + world_min) * 0.5;
            world_radius = (float)MathLib.length(world_max - world_center);
        }

        public static dvec3 getNodeWorldCenter(Node node)
        {
            // Prefers the bound sphere center, then the box midpoint; displayed physx nodes and
            // nodes with neither valid bound use their world position.
            if (node.getWorldBoundSphere().isValid() == 1 && (node.getType() != (int)ENUM_NODE_TYPE.NODE_TYPE_OBJECT_DISPLAYED_PHYSX))
            {
                return node.getWorldBoundSphere().getCenter();
            }
            else if (node.getWorldBoundBox().isValid() == 1 && (node.getType() != (int)ENUM_NODE_TYPE.NODE_TYPE_OBJECT_DISPLAYED_PHYSX))
            {
                return (node.getWorldBoundBox().getMin() + node.getWorldBoundBox().getMax()) * 0.5;
            }
            return node.getWorldPosition();
        }
        public static float getBoundRadius(Node node)
        {
            // Particles report their mean radius; any other node uses its local bound sphere
            // radius, with values under 0.000001 replaced by 1.
            if (node.getType() == (int)ENUM_NODE_TYPE.NODE_TYPE_OBJECT_PARTICLES)
            {
                ObjectParticles op = ObjectParticles.cast(node);
                return op.getRadiusMean();
            }

            float radius = node.getBoundSphere().getRadius();
            return radius < 0.000001f ? 1.0f : radius;
        }

        public static dmat4 getNodesWorldTransform(Node[] nodes, Node node, bool pivot_center)
        {
            // Keeps the node's own rotation and scale; with pivot_center only the translation
            // column is replaced by the selection center.
            dmat4 r = node.getWorldTransform();
            if (pivot_center)
            {
                r.setColumn3(3, getNodesWorldCenter(nodes));//相对世界坐标系，类似 Unity 的 Pivot Mode Center
            }

            return r;
        }

        public static dvec3 getNodesWorldCenter(Node[] nodes)
        {
            dvec3 min_value = dvec3.INF;
            dvec3 max_value = -dvec3.INF;

            if (nodes.Length > 0)
            {
                // Seeded from the first node's center, so the loop can start at index 0 without
                // changing the result.
                min_value = getNodeWorldCenter(nodes[0]);
                max_value = getNodeWorldCenter(nodes[0]);
            }

            for (int i = 0; i < nodes.Length; i++)
            {
                min_value = MathLib.min(min_value, getNodeWorldCenter(nodes[i]));
                max_value = MathLib.max(max_value, getNodeWorldCenter(nodes[i]));
            }

            // The midpoint of the box around the centers, not their average: centers at x = 0, 1
            // and 10 give 5, not about 3.67.
            return (min_value + max_value) * 0.5;
        }

        public static float getNodesWorldRadius(Node[] nodes)
        {
            var bs = new BoundSphere();
            for (int i = 0; i < nodes.Length; i++)
            {
                // Only node centers, converted to single precision, are enclosed; the nodes' own
                // extents are not.
                bs.expand(new vec3(getNodeWorldCenter(nodes[i])));
            }
            return bs.getRadius();
        }
    }
}
