// Stand-in for the 3D engine (draberen.clr.engine): vectors, matrices, quaternion and MathLib. Not the real engine.
// Matrices are column-major (mRC = row R, column C), the translation is column 3 (m03 m13 m23).
using System;
using System.Globalization;

namespace DrabeRen
{
    internal static class Fmt
    {
        internal static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static string J(params float[] a) => string.Join(" ", Array.ConvertAll(a, F));
        internal static string J(params double[] a) => string.Join(" ", Array.ConvertAll(a, D));
    }

    public partial struct dvec2
    {
        public double x, y;
        public dvec2(dvec3 v) { x = v.x; y = v.y; }
    }

    public partial struct vec3
    {
        public float x, y, z;
        public static readonly vec3 ZERO = new vec3(0f), INF = new vec3(float.PositiveInfinity);
        public vec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public vec3(float v) : this(v, v, v) { }
        public vec3(vec3 v) : this(v.x, v.y, v.z) { }
        public vec3(dvec3 v) : this((float)v.x, (float)v.y, (float)v.z) { }
        public static vec3 operator +(vec3 a, vec3 b) => new vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static vec3 operator -(vec3 a, vec3 b) => new vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static vec3 operator -(vec3 a) => new vec3(-a.x, -a.y, -a.z);
        public static vec3 operator *(vec3 a, float s) => new vec3(a.x * s, a.y * s, a.z * s);
        public static vec3 operator /(vec3 a, float s) => new vec3(a.x / s, a.y / s, a.z / s);
        public override string ToString() => Fmt.J(x, y, z);
    }

    public partial struct dvec3
    {
        public double x, y, z;
        public static readonly dvec3 ZERO = new dvec3(0.0), INF = new dvec3(double.PositiveInfinity);
        public dvec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public dvec3(double v) : this(v, v, v) { }
        public dvec3(vec3 v) : this(v.x, v.y, v.z) { }
        public static dvec3 operator +(dvec3 a, dvec3 b) => new dvec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static dvec3 operator -(dvec3 a, dvec3 b) => new dvec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static dvec3 operator -(dvec3 a) => new dvec3(-a.x, -a.y, -a.z);
        public static dvec3 operator *(dvec3 a, double s) => new dvec3(a.x * s, a.y * s, a.z * s);
        // Row vector times the upper 3x3 part of the matrix.
        public static dvec3 operator *(dvec3 v, dmat4 m) => new dvec3(v.x * m.m00 + v.y * m.m10 + v.z * m.m20, v.x * m.m01 + v.y * m.m11 + v.z * m.m21, v.x * m.m02 + v.y * m.m12 + v.z * m.m22);
        public override string ToString() => Fmt.J(x, y, z);
    }

    public partial struct vec4
    {
        public float x, y, z, w;
        public static readonly vec4 ZERO = new vec4(), RED = new vec4(1, 0, 0, 1), GREEN = new vec4(0, 1, 0, 1), BLUE = new vec4(0, 0, 1, 1);
        public vec4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public vec4(vec3 v, float w) : this(v.x, v.y, v.z, w) { }
        public override string ToString() => Fmt.J(x, y, z, w);
    }

    public partial struct dvec4
    {
        public double x, y, z, w;
        public dvec4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => Fmt.J(x, y, z, w);
    }

    public partial struct quat
    {
        public float x, y, z, w;
        public quat(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => Fmt.J(x, y, z, w);
    }

    public partial struct mat4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static readonly mat4 IDENTITY = new mat4(dmat4.IDENTITY);
        public mat4(dmat4 m) : this() { set(Array.ConvertAll(m.get(), v => (float)v)); }
        // Column-major values: index = column * 4 + row.
        internal float[] get() => new[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 };
        internal void set(float[] a)
        {
            m00 = a[0]; m10 = a[1]; m20 = a[2]; m30 = a[3]; m01 = a[4]; m11 = a[5]; m21 = a[6]; m31 = a[7];
            m02 = a[8]; m12 = a[9]; m22 = a[10]; m32 = a[11]; m03 = a[12]; m13 = a[13]; m23 = a[14]; m33 = a[15];
        }
        public vec3 getColumn3(int c) { var a = get(); return new vec3(a[c * 4], a[c * 4 + 1], a[c * 4 + 2]); }
        public static mat4 operator *(mat4 a, mat4 b) => new mat4(new dmat4(a) * new dmat4(b));
        public override string ToString() => Fmt.J(get());
    }

    public partial struct dmat4
    {
        public double m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static readonly dmat4 IDENTITY = new dmat4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public dmat4(mat4 m) : this() { set(Array.ConvertAll(m.get(), v => (double)v)); }
        internal double[] get() => new[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 };
        internal void set(double[] a)
        {
            m00 = a[0]; m10 = a[1]; m20 = a[2]; m30 = a[3]; m01 = a[4]; m11 = a[5]; m21 = a[6]; m31 = a[7];
            m02 = a[8]; m12 = a[9]; m22 = a[10]; m32 = a[11]; m03 = a[12]; m13 = a[13]; m23 = a[14]; m33 = a[15];
        }
        public void setIdentity() { this = IDENTITY; }
        public dvec3 getColumn3(int c) { var a = get(); return new dvec3(a[c * 4], a[c * 4 + 1], a[c * 4 + 2]); }
        public void setColumn3(int c, dvec3 v) { var a = get(); a[c * 4] = v.x; a[c * 4 + 1] = v.y; a[c * 4 + 2] = v.z; set(a); }
        public static dmat4 operator *(dmat4 a, dmat4 b)
        {
            double[] x = a.get(), y = b.get(), r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++) r[c * 4 + row] += x[k * 4 + row] * y[c * 4 + k];
            var m = new dmat4(); m.set(r); return m;
        }
        public static dvec3 operator *(dmat4 m, dvec3 v) => new dvec3(m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13, m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23);
        public override string ToString() => Fmt.J(get());
    }

    public static partial class MathLib
    {
        const double EPS = 1e-6;
        static bool eq(double a, double b, double e) => a == b || Math.Abs(a - b) <= e;
        public static bool compare(vec3 a, vec3 b) => eq(a.x, b.x, EPS) && eq(a.y, b.y, EPS) && eq(a.z, b.z, EPS);
        public static bool compare(dvec3 a, dvec3 b, double epsilon = EPS) => eq(a.x, b.x, epsilon) && eq(a.y, b.y, epsilon) && eq(a.z, b.z, epsilon);
        public static bool compare(vec4 a, vec4 b, double epsilon = EPS) => eq(a.x, b.x, epsilon) && eq(a.y, b.y, epsilon) && eq(a.z, b.z, epsilon) && eq(a.w, b.w, epsilon);
        public static bool compare(mat4 a, mat4 b, double epsilon) => compare(new dmat4(a), new dmat4(b), epsilon);
        public static bool compare(dmat4 a, dmat4 b, double epsilon)
        {
            double[] x = a.get(), y = b.get();
            for (int i = 0; i < 16; i++) if (!eq(x[i], y[i], epsilon)) return false;
            return true;
        }

        public static float abs(float v) => Math.Abs(v);
        public static float length(vec3 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static double length(dvec3 v) => Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static double length(dvec2 v) => Math.Sqrt(v.x * v.x + v.y * v.y);
        public static float dot(vec3 a, vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static vec3 normalize(vec3 v) { float l = length(v); return l > 0 ? v / l : v; }
        public static vec3 min(vec3 a, vec3 b) => new vec3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static vec3 max(vec3 a, vec3 b) => new vec3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static dvec3 min(dvec3 a, dvec3 b) => new dvec3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static dvec3 max(dvec3 a, dvec3 b) => new dvec3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static mat4 translate(float x, float y, float z) { var m = mat4.IDENTITY; m.m03 = x; m.m13 = y; m.m23 = z; return m; }
        public static mat4 translate(vec3 v) => translate(v.x, v.y, v.z);
        public static dmat4 translate(dvec3 v) { var m = dmat4.IDENTITY; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
        // Angles in degrees, right-handed.
        static mat4 rot(float angle, int a, int b)
        {
            double r = angle * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            var m = dmat4.IDENTITY.get();
            m[a * 4 + a] = c; m[b * 4 + a] = -s; m[a * 4 + b] = s; m[b * 4 + b] = c;
            var d = new dmat4(); d.set(m); return new mat4(d);
        }
        public static mat4 rotateX(float angle) => rot(angle, 1, 2);
        public static mat4 rotateY(float angle) => rot(angle, 2, 0);
        public static mat4 rotateZ(float angle) => rot(angle, 0, 1);
        public static mat4 ortho(float left, float right, float bottom, float top, float znear, float zfar)
        {
            var m = mat4.IDENTITY;
            m.m00 = 2 / (right - left); m.m11 = 2 / (top - bottom); m.m22 = -2 / (zfar - znear);
            m.m03 = -(right + left) / (right - left); m.m13 = -(top + bottom) / (top - bottom); m.m23 = -(zfar + znear) / (zfar - znear);
            return m;
        }
    }
}
