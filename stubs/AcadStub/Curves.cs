// Stand-in for AutoCAD's curves (not AutoCAD): lines, arcs, circles, polylines and splines reduced
// to chains of straight and circular segments, with real parameter, length and closest-point math.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A straight piece, or a circular arc in a horizontal plane when Sweep != 0.</summary>
    internal readonly struct Seg
    {
        public readonly Point3d A, B, C; public readonly double R, A0, Sweep;
        public Seg(Point3d a, Point3d b) { A = a; B = b; C = default; R = 0; A0 = 0; Sweep = 0; }
        public Seg(Point3d a, Point3d b, Point3d c, double r, double a0, double sweep) { A = a; B = b; C = c; R = r; A0 = a0; Sweep = sweep; }
        public bool IsArc => Sweep != 0;
        public double Length => IsArc ? R * Math.Abs(Sweep) : A.GetDistanceTo(B);
        public Point3d At(double f)
        {
            if (!IsArc) return A + (B - A) * f;
            double a = A0 + Sweep * f;
            return new Point3d(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a), A.Z + (B.Z - A.Z) * f);
        }
        public Vector3d Tangent(double f)
        {
            if (!IsArc) return B - A;
            double a = A0 + Sweep * f;
            var t = new Vector3d(-Math.Sin(a), Math.Cos(a), 0) * (R * Sweep);
            return t + new Vector3d(0, 0, B.Z - A.Z);
        }
        /// <summary>Fraction along the segment of the point closest to p.</summary>
        public double Closest(Point3d p, bool extend)
        {
            if (!IsArc)
            {
                var d = B - A; double l2 = d.LengthSqrd; if (l2 == 0) return 0;
                double t = (p - A).DotProduct(d) / l2;
                return extend ? t : Math.Max(0, Math.Min(1, t));
            }
            double ang = Math.Atan2(p.Y - C.Y, p.X - C.X);
            double rel = (ang - A0) * Math.Sign(Sweep);
            rel = ((rel % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
            double f = rel / Math.Abs(Sweep);
            if (f <= 1) return f;
            // Outside the arc: the nearer end.
            return At(0).GetDistanceTo(p) <= At(1).GetDistanceTo(p) ? 0 : 1;
        }
        public static Seg FromBulge(Point3d a, Point3d b, double bulge)
        {
            if (Math.Abs(bulge) < 1e-12) return new Seg(a, b);
            double sweep = 4 * Math.Atan(bulge);
            double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (chord < 1e-12) return new Seg(a, b);
            double r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double h = r * Math.Cos(sweep / 2);   // signed distance from chord middle to centre
            double ux = (b.X - a.X) / chord, uy = (b.Y - a.Y) / chord;
            // The centre lies to the left of the chord for a counter-clockwise (positive) bulge.
            var c = new Point3d(mx - uy * h, my + ux * h, a.Z);
            double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
            return new Seg(a, b, c, Math.Abs(r), a0, sweep);
        }
    }

    public abstract partial class Curve : Entity
    {
        internal abstract List<Seg> Segs();
        /// <summary>Parameter at a fraction f of segment i; polylines use i + f.</summary>
        internal virtual double ParamOf(int i, double f) => i + f;
        internal virtual (int, double) SegOf(double param)
        {
            var s = Segs(); if (s.Count == 0) return (0, 0);
            int i = (int)Math.Floor(param); if (i >= s.Count) i = s.Count - 1; if (i < 0) i = 0;
            return (i, param - i);
        }
        internal override List<Point3d> KeyPoints()
        {
            var l = new List<Point3d>();
            foreach (var s in Segs())
            {
                if (l.Count == 0) l.Add(s.A);
                if (s.IsArc) for (int k = 1; k <= 16; k++) l.Add(s.At(k / 16.0)); else l.Add(s.B);
            }
            return l;
        }
        internal override double PickDistance(Point3d p)
        {
            var q = GetClosestPointTo(new Point3d(p.X, p.Y, 0), Vector3d.ZAxis, false);
            return Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
        }

        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable); }
        public virtual double StartParam => ParamOf(0, 0);
        public virtual double EndParam { get { var s = Segs(); return s.Count == 0 ? 0 : ParamOf(s.Count - 1, 1); } }
        public virtual bool Closed { get => false; set { } }
        public virtual double Area
        {
            get
            {
                // Shoelace over a fine sampling, exact for straight pieces; arcs add their segment area.
                double a = 0; var s = Segs(); if (s.Count == 0) return 0;
                foreach (var g in s)
                {
                    a += (g.A.X * g.B.Y - g.B.X * g.A.Y) / 2;
                    if (g.IsArc) a += Math.Sign(g.Sweep) * g.R * g.R * (Math.Abs(g.Sweep) - Math.Sin(Math.Abs(g.Sweep))) / 2;
                }
                var first = s[0].A; var last = s[^1].B;
                a += (last.X * first.Y - first.X * last.Y) / 2;
                return Math.Abs(a);
            }
        }

        public Point3d GetPointAtParameter(double param)
        {
            var s = Segs(); if (s.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            // A parameter beyond the curve's ends is not rejected here: SegOf clamps only the
            // segment index, and the fraction then reaches past the end of that segment, whereas
            // AutoCAD throws an invalid-input error for a parameter outside StartParam to
            // EndParam.
            var (i, f) = SegOf(param);
            return s[i].At(f);
        }
        public double GetParameterAtPoint(Point3d p)
        {
            var (i, f, q) = Nearest(p, false);
            if (q.GetDistanceTo(p) > 1e-6 * Math.Max(1, p.GetAsVector().Length)) throw new Runtime.Exception(Runtime.ErrorStatus.PointNotOnEntity);
            return ParamOf(i, f);
        }
        public double GetDistanceAtParameter(double param)
        {
            var s = Segs(); var (i, f) = SegOf(param);
            double d = 0; for (int k = 0; k < i; k++) d += s[k].Length;
            return d + s[i].Length * f;
        }
        public Vector3d GetFirstDerivative(double param)
        {
            var s = Segs(); var (i, f) = SegOf(param);
            var t = s[i].Tangent(f);
            double dp = ParamOf(i, 1) - ParamOf(i, 0);
            return dp == 0 ? t : t / dp;
        }
        public Vector3d GetFirstDerivative(Point3d p) => GetFirstDerivative(GetParameterAtPoint(p));

        internal (int seg, double f, Point3d pt) Nearest(Point3d p, bool extend)
        {
            var s = Segs(); int bi = 0; double bf = 0, bd = double.MaxValue; Point3d bp = default;
            for (int k = 0; k < s.Count; k++)
            {
                bool ext = extend && !Closed && ((k == 0) || (k == s.Count - 1));
                double f = s[k].Closest(p, ext);
                if (ext && !s[k].IsArc) { if (k == 0 && s.Count > 1) f = Math.Min(f, 1); if (k == s.Count - 1 && s.Count > 1) f = Math.Max(f, 0); }
                var q = s[k].At(f); double d = q.GetDistanceTo(p);
                if (d < bd) { bd = d; bi = k; bf = f; bp = q; }
            }
            return (bi, bf, bp);
        }
        public Point3d GetClosestPointTo(Point3d p, bool extend) => Nearest(p, extend).pt;
        public Point3d GetClosestPointTo(Point3d p, Vector3d direction, bool extend)
        {
            // Projected along a direction (the view direction in plan): the nearest in the plane
            // perpendicular to it, returned on the curve.
            if (direction.IsParallelTo(Vector3d.ZAxis))
            {
                var s = Segs(); int bi = 0; double bf = 0, bd = double.MaxValue;
                var pf = new Point3d(p.X, p.Y, 0);
                for (int k = 0; k < s.Count; k++)
                {
                    var flat = Flatten(s[k]);
                    double f = flat.Closest(pf, extend && !Closed && (k == 0 || k == s.Count - 1));
                    var q = flat.At(f); double d = q.GetDistanceTo(pf);
                    if (d < bd) { bd = d; bi = k; bf = f; }
                }
                return s[bi].At(bf);
            }
            // Only a direction parallel to Z takes part in projection; any other direction is
            // ignored and the plain nearest point in 3D is returned, unlike AutoCAD, which
            // projects along the given direction.
            return GetClosestPointTo(p, extend);
        }
        private static Seg Flatten(Seg s)
        {
            var a = new Point3d(s.A.X, s.A.Y, 0); var b = new Point3d(s.B.X, s.B.Y, 0);
            return s.IsArc ? new Seg(a, b, new Point3d(s.C.X, s.C.Y, 0), s.R, s.A0, s.Sweep) : new Seg(a, b);
        }
        public virtual void ReverseCurve() => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
    }

    internal static partial class EntityCopy
    {
        public static T CopyPropsFrom<T>(this T e, Entity src) where T : Entity
        {
            e.LayerIdValue = src.LayerIdValue; e.PendingLayer = src.PendingLayer; e.LinetypeIdValue = src.LinetypeIdValue;
            e.Color = src.Color; e.LineWeight = src.LineWeight; e.LinetypeScale = src.LinetypeScale;
            return e;
        }
    }

    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d a, Point3d b) { P0 = a; P1 = b; }
        internal Point3d P0, P1;
        public override Point3d StartPoint { get => P0; set => P0 = value; }
        public override Point3d EndPoint { get => P1; set => P1 = value; }
        public double Length => P0.GetDistanceTo(P1);
        public double Angle { get { var a = Math.Atan2(P1.Y - P0.Y, P1.X - P0.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        internal override List<Seg> Segs() => new() { new Seg(P0, P1) };
        internal override double ParamOf(int i, double f) => f * Length;
        internal override (int, double) SegOf(double p) => (0, Length == 0 ? 0 : p / Length);
        /// <summary>
        /// Normal is not transformed in this stub, unlike AutoCAD, which maps the normal along with
        /// the end points.
        /// </summary>
        public override void TransformBy(Matrix3d m) { P0 = P0.TransformBy(m); P1 = P1.TransformBy(m); }
        public override void ReverseCurve() => (P0, P1) = (P1, P0);
        internal override string DxfName => "LINE";
    }

    public partial class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public override bool Closed { get => true; set { } }
        /// <summary>
        /// Normal is ignored here: the circle is always built in a plane parallel to XY at
        /// Center.Z, whereas AutoCAD places it in the plane perpendicular to Normal.
        /// </summary>
        internal override List<Seg> Segs()
        {
            var a = new Point3d(Center.X + Radius, Center.Y, Center.Z);
            return new() { new Seg(a, a, Center, Radius, 0, 2 * Math.PI) };
        }
        internal override double ParamOf(int i, double f) => f * 2 * Math.PI;
        internal override (int, double) SegOf(double p) => (0, p / (2 * Math.PI));
        public override double Area => Math.PI * Radius * Radius;
        /// <summary>
        /// Only the centre moves and the radius scales; Normal stays as it was, so a rotation out
        /// of the XY plane still leaves a horizontal circle, unlike AutoCAD, which transforms the
        /// normal as well.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.Scale; }
        internal override string DxfName => "CIRCLE";
    }

    public partial class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { Normal = normal; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        private double _s, _e;
        public double StartAngle { get => _s; set => _s = Norm(value); }
        public double EndAngle { get => _e; set => _e = Norm(value); }
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public double TotalAngle { get { double s = _e - _s; return s <= 0 ? s + 2 * Math.PI : s; } }
        public double Length => Radius * TotalAngle;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        /// <summary>
        /// As with Circle, Normal plays no part in the geometry: the angles are measured in a plane
        /// parallel to XY at Center.Z, not in the plane of Normal as in AutoCAD.
        /// </summary>
        internal override List<Seg> Segs()
        {
            var a = new Point3d(Center.X + Radius * Math.Cos(_s), Center.Y + Radius * Math.Sin(_s), Center.Z);
            var b = new Point3d(Center.X + Radius * Math.Cos(_e), Center.Y + Radius * Math.Sin(_e), Center.Z);
            return new() { new Seg(a, b, Center, Radius, _s, TotalAngle) };
        }
        internal override double ParamOf(int i, double f) => _s + f * TotalAngle;
        internal override (int, double) SegOf(double p) => (0, (p - _s) / TotalAngle);
        /// <summary>
        /// Normal is left unchanged here too, whereas AutoCAD transforms it along with the centre.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var a = StartPoint.TransformBy(m); var b = EndPoint.TransformBy(m);
            Center = Center.TransformBy(m); Radius *= m.Scale;
            _s = Norm(Math.Atan2(a.Y - Center.Y, a.X - Center.X)); _e = Norm(Math.Atan2(b.Y - Center.Y, b.X - Center.X));
        }
        internal override string DxfName => "ARC";
    }
}
