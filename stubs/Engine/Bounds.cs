// Stand-in for the 3D engine (draberen.clr.engine): bounding boxes, spheres and the view frustum. Not the real engine.
// A box is valid while min <= max on every axis; a sphere while its radius is >= 0.
using System;

namespace DrabeRen
{
    public partial class BoundBox
    {
        vec3 min = vec3.INF, max = -vec3.INF;
        public BoundBox() { }
        public BoundBox(vec3 min, vec3 max) { this.min = min; this.max = max; }
        public void expand(vec3 p) { min = MathLib.min(min, p); max = MathLib.max(max, p); }
        public vec3 getMin() => min;
        public vec3 getMax() => max;
        public vec3 getCenter() => (min + max) * 0.5f;
        public int isValid() => min.x <= max.x && min.y <= max.y && min.z <= max.z ? 1 : 0;
    }

    public partial class WorldBoundBox
    {
        dvec3 min = dvec3.INF, max = -dvec3.INF;
        public WorldBoundBox() { }
        public WorldBoundBox(dvec3 min, dvec3 max) { set(min, max); }
        // The box around a (valid) local box's eight corners taken through the transform.
        public WorldBoundBox(BoundBox b, dmat4 transform)
        {
            dvec3 lo = new dvec3(b.getMin()), hi = new dvec3(b.getMax());
            for (int i = 0; i < 8; i++)
                expand(transform * new dvec3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
        }
        public void set(dvec3 min, dvec3 max) { this.min = min; this.max = max; }
        public void expand(dvec3 p) { min = MathLib.min(min, p); max = MathLib.max(max, p); }
        public dvec3 getMin() => min;
        public dvec3 getMax() => max;
        public dvec3 getCenter() => (min + max) * 0.5;
        public int isValid() => min.x <= max.x && min.y <= max.y && min.z <= max.z ? 1 : 0;
        public int inside(dvec3 p) => isValid() == 1 && p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z ? 1 : 0;
        // 1 when the boxes touch or overlap, 0 when they are apart (or either is empty).
        public int inside(WorldBoundBox b) => isValid() == 1 && b.isValid() == 1 && b.min.x <= max.x && b.max.x >= min.x
            && b.min.y <= max.y && b.max.y >= min.y && b.min.z <= max.z && b.max.z >= min.z ? 1 : 0;
    }

    public partial class BoundSphere
    {
        vec3 center;
        float radius = -1;
        public BoundSphere() { }
        public BoundSphere(BoundBox b)
        {
            if (b.isValid() == 1) { center = b.getCenter(); radius = MathLib.length(b.getMax() - center); }
        }
        // Grows to take in the point: the far side of the sphere stays, the centre moves toward it.
        public void expand(vec3 p)
        {
            if (radius < 0) { center = p; radius = 0; return; }
            float d = MathLib.length(p - center);
            if (d <= radius) return;
            float r = (radius + d) * 0.5f;
            center += (p - center) * ((r - radius) / d);
            radius = r;
        }
        public vec3 getCenter() => center;
        public float getRadius() => radius;
    }

    public partial class WorldBoundSphere
    {
        dvec3 center;
        double radius = -1;
        public WorldBoundSphere() { }
        public WorldBoundSphere(dvec3 center, double radius) { this.center = center; this.radius = radius; }
        // A (valid) local sphere through the transform: the radius grows with the largest axis scale.
        public WorldBoundSphere(BoundSphere s, dmat4 t) : this(t * new dvec3(s.getCenter()),
            s.getRadius() * Math.Max(MathLib.length(t.getColumn3(0)), Math.Max(MathLib.length(t.getColumn3(1)), MathLib.length(t.getColumn3(2))))) { }
        public dvec3 getCenter() => center;
        public double getRadius() => radius;
        public int isValid() => radius >= 0 ? 1 : 0;
    }

    public partial class WorldBoundFrustum
    {
        // Six world-space planes (a, b, c, d): a point p is on the inner side when a*x + b*y + c*z + d >= 0.
        readonly dvec4[] planes = new dvec4[6];

        public WorldBoundFrustum(mat4 projection, dmat4 modelview)
        {
            double[] m = (new dmat4(projection) * modelview).get();
            Func<int, int, double> at = (r, c) => m[c * 4 + r];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2; double sign = i % 2 == 0 ? 1 : -1;
                var p = new dvec4(at(3, 0) + sign * at(row, 0), at(3, 1) + sign * at(row, 1), at(3, 2) + sign * at(row, 2), at(3, 3) + sign * at(row, 3));
                double l = Math.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z);
                planes[i] = new dvec4(p.x / l, p.y / l, p.z / l, p.w / l);
            }
        }

        // 1 when some part of the sphere is inside the frustum.
        public int inside(WorldBoundSphere s) => s.isValid() == 1 ? inside(s.getCenter(), s.getRadius()) : 0;
        int inside(dvec3 c, double r)
        {
            foreach (var p in planes)
                if (p.x * c.x + p.y * c.y + p.z * c.z + p.w < -r) return 0;
            return 1;
        }
    }
}
