// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (not AutoCAD): points, vectors, matrices and
// the small set of geometric helpers the plug-in calls, with real arithmetic.
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global => new Tolerance(1e-12, 1e-10);
    }

    public partial struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public double this[int i] => i == 0 ? X : Y;
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Point2d p, double s) => new Point2d(p.X * s, p.Y * s);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
        public double[] ToArray() => new[] { X, Y };
    }

    public partial struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v)
        {
            double d = Length * v.Length; if (d == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualPoint;
        /// <summary>
        /// This stub uses its own fixed relative threshold, 1e-9 times the larger of 1 and the
        /// product of the lengths. AutoCAD's IsParallelTo overload without a tolerance uses
        /// Tolerance.Global instead.
        /// </summary>
        public bool IsParallelTo(Vector2d v) => Math.Abs(X * v.Y - Y * v.X) <= 1e-9 * Math.Max(1, Length * v.Length);
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d RotateBy(double a) => new Vector2d(X * Math.Cos(a) - Y * Math.Sin(a), X * Math.Sin(a) + Y * Math.Cos(a));
        public double this[int i] => i == 0 ? X : Y;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public bool Equals(Vector2d o) => this == o;
        public override bool Equals(object obj) => obj is Vector2d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double GetDistanceTo(Point3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public double DistanceTo(Point3d p) => GetDistanceTo(p);
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point2d Convert2d(Plane plane) => plane.ToLocal(this);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(double s, Point3d p) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v)
        {
            double d = Length * v.Length; if (d == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }
        public double GetAngleTo(Vector3d v, Vector3d refAxis)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(refAxis) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis.CrossProduct(this) : ZAxis.CrossProduct(this);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualPoint;
        /// <summary>
        /// The parallel test compares the cross product's length with a fixed relative threshold.
        /// AutoCAD's overload without a tolerance uses Tolerance.Global.
        /// </summary>
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-9 * Math.Max(1, Length * v.Length);
        /// <summary>
        /// This stub uses a fixed distance of 1e-10 between the vectors. AutoCAD's IsEqualTo
        /// without a tolerance uses Tolerance.Global, whose vector tolerance here is 1e-12.
        /// </summary>
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= 1e-10;
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public Vector3d RotateBy(double angle, Vector3d axis) => Matrix3d.Rotation(angle, axis, Point3d.Origin).ApplyVector(this);
        public Vector3d MultiplyBy(double s) => this * s;
        public Vector3d DivideBy(double s) => this / s;
        public Vector2d Convert2d(Plane plane) { var p = plane.ToLocal(Point3d.Origin + this); var o = plane.ToLocal(Point3d.Origin); return p - o; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    /// <summary>4x4 affine matrix, row-major; points are column vectors.</summary>
    public partial struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int r, int c] => M[r * 4 + c];
        /// <summary>
        /// The stub compares all 16 entries against a fixed 1e-12. AutoCAD's IsEqualTo without a
        /// tolerance uses Tolerance.Global.
        /// </summary>
        public bool IsEqualTo(Matrix3d o) { for (int i = 0; i < 16; i++) if (Math.Abs(M[i] - o.M[i]) > 1e-12) return false; return true; }
        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
        internal Vector3d ApplyVector(Vector3d p)
        {
            var m = M;
            return new Vector3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z,
                                m[4] * p.X + m[5] * p.Y + m[6] * p.Z,
                                m[8] * p.X + m[9] * p.Y + m[10] * p.Z);
        }
        internal double Scale => ApplyVector(Vector3d.XAxis).Length;
        public static Matrix3d operator *(Matrix3d a, Matrix3d b) => a.PostMultiplyBy(b);
        public Matrix3d PostMultiplyBy(Matrix3d b)
        {
            var r = new double[16]; var x = M; var y = b.M;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
            return new Matrix3d(r);
        }
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d c) => Displacement(c.GetAsVector()) * new Matrix3d(new double[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1 }) * Displacement(-c.GetAsVector());
        public static Matrix3d Rotation(double a, Vector3d axis, Point3d c)
        {
            var u = axis.GetNormal(); double cs = Math.Cos(a), sn = Math.Sin(a), t = 1 - cs;
            var r = new Matrix3d(new double[] {
                t*u.X*u.X+cs, t*u.X*u.Y-sn*u.Z, t*u.X*u.Z+sn*u.Y, 0,
                t*u.X*u.Y+sn*u.Z, t*u.Y*u.Y+cs, t*u.Y*u.Z-sn*u.X, 0,
                t*u.X*u.Z-sn*u.Y, t*u.Y*u.Z+sn*u.X, t*u.Z*u.Z+cs, 0, 0, 0, 0, 1 });
            return Displacement(c.GetAsVector()) * r * Displacement(-c.GetAsVector());
        }
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        {
            var from = FromAxes(fromOrigin, fromX, fromY, fromZ);
            var to = FromAxes(toOrigin, toX, toY, toZ);
            return to * from.Inverse();
        }
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
            var y = z.CrossProduct(x).GetNormal();
            return FromAxes(Point3d.Origin, x, y, z);
        }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d PlaneToWorld(Plane plane) => FromAxes(plane.PointOnPlane, plane.XAxis, plane.YAxis, plane.Normal);
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();
        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(Point3d.Origin), ApplyVector(Vector3d.XAxis), ApplyVector(Vector3d.YAxis));
        public Matrix3d Inverse()
        {
            // General 4x4 inverse by Gauss-Jordan elimination.
            var a = (double[])M.Clone(); var inv = Identity.M;
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) return Identity;
                for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]); }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue; double f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }
        public double[] ToArray() => (double[])M.Clone();
    }

    public partial struct Matrix2d
    {
        private readonly double a, b, c, d, tx, ty;
        private Matrix2d(double a, double b, double c, double d, double tx, double ty) { this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty; }
        public static Matrix2d Identity => new Matrix2d(1, 0, 0, 1, 0, 0);
        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(1, 0, 0, 1, v.X, v.Y);
        public static Matrix2d Rotation(double ang, Point2d c)
        {
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            return new Matrix2d(cs, -sn, sn, cs, c.X - cs * c.X + sn * c.Y, c.Y - sn * c.X - cs * c.Y);
        }
        internal Point2d Apply(Point2d p) => new Point2d(a * p.X + b * p.Y + tx, c * p.X + d * p.Y + ty);
    }

    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    public partial class Entity3d { }

    public partial class Plane : Entity3d
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin; Normal = normal.GetNormal();
            var m = Matrix3d.PlaneToWorld(Normal);
            XAxis = m.CoordinateSystem3d.Xaxis; YAxis = m.CoordinateSystem3d.Yaxis;
        }
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            PointOnPlane = origin; XAxis = uAxis.GetNormal(); Normal = uAxis.CrossProduct(vAxis).GetNormal(); YAxis = Normal.CrossProduct(XAxis);
        }
        public Plane(Point3d p1, Point3d p2, Point3d p3) : this(p1, p2 - p1, p3 - p1) { }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
        internal Point2d ToLocal(Point3d p) { var v = p - PointOnPlane; return new Point2d(v.DotProduct(XAxis), v.DotProduct(YAxis)); }
        public double DistanceTo(Point3d p) => Math.Abs((p - PointOnPlane).DotProduct(Normal));
        public Point3d[] IntersectWith(LinearEntity3d line)
        {
            double den = line.Direction.DotProduct(Normal);
            if (Math.Abs(den) < 1e-15) return null;
            double t = (PointOnPlane - line.StartPoint).DotProduct(Normal) / den;
            return new[] { line.StartPoint + line.Direction * t };
        }
    }

    public partial class LinearEntity3d : Entity3d
    {
        protected LinearEntity3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Vector3d Direction => (EndPoint - StartPoint).GetNormal();
    }

    public partial class Line3d : LinearEntity3d
    {
        public Line3d(Point3d a, Point3d b) : base(a, b) { }
        public Line3d(Point3d a, Vector3d dir) : base(a, a + dir) { }
    }

    public partial class LineSegment2d
    {
        public LineSegment2d(Point2d a, Point2d b) { StartPoint = a; EndPoint = b; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Vector2d Direction => (EndPoint - StartPoint).GetNormal();
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
        public Point2d[] IntersectWith(LineSegment2d o)
        {
            var r = EndPoint - StartPoint; var s = o.EndPoint - o.StartPoint;
            double den = r.X * s.Y - r.Y * s.X; if (Math.Abs(den) < 1e-15) return null;
            var q = o.StartPoint - StartPoint;
            double t = (q.X * s.Y - q.Y * s.X) / den, u = (q.X * r.Y - q.Y * r.X) / den;
            if (t < -1e-12 || t > 1 + 1e-12 || u < -1e-12 || u > 1 + 1e-12) return null;
            return new[] { StartPoint + r * t };
        }
    }

    public partial class Point3dCollection : System.Collections.ObjectModel.Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] pts) { foreach (var p in pts) Add(p); }
        public Point3d[] ToArray() => this.ToList().ToArray();
    }

    public partial class Point2dCollection : System.Collections.ObjectModel.Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] pts) { foreach (var p in pts) Add(p); }
    }

    public partial class DoubleCollection : System.Collections.ObjectModel.Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] v) { foreach (var d in v) Add(d); }
    }

}
