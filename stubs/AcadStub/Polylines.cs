// Stand-in for AutoCAD's polylines (not AutoCAD): LWPOLYLINE with bulges and widths, 3D and 2D
// polylines whose vertices are objects of their own, and splines through their fit points.
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public partial class Polyline : Curve
    {
        internal partial struct V { public Point2d P; public double Bulge, Sw, Ew; }
        internal List<V> Vs = new();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => Vs.Count;
        public override bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double ConstantWidth { get => Vs.Count == 0 ? 0 : Vs[0].Sw; set { for (int i = 0; i < Vs.Count; i++) { var v = Vs[i]; v.Sw = v.Ew = value; Vs[i] = v; } } }
        public bool HasBulges => Vs.Any(v => v.Bulge != 0);
        public double Length => GetDistanceAtParameter(EndParam);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > Vs.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            Vs.Insert(index, new V { P = pt, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        }
        public void RemoveVertexAt(int index) { Check(index); Vs.RemoveAt(index); }
        private void Check(int i) { if (i < 0 || i >= Vs.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); }
        public Point2d GetPoint2dAt(int i) { Check(i); return Vs[i].P; }
        public Point3d GetPoint3dAt(int i) { Check(i); return new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation); }
        public void SetPointAt(int i, Point2d p) { Check(i); var v = Vs[i]; v.P = p; Vs[i] = v; }
        public double GetBulgeAt(int i) { Check(i); return Vs[i].Bulge; }
        public void SetBulgeAt(int i, double b) { Check(i); var v = Vs[i]; v.Bulge = b; Vs[i] = v; }
        public double GetStartWidthAt(int i) { Check(i); return Vs[i].Sw; }
        public void SetStartWidthAt(int i, double w) { Check(i); var v = Vs[i]; v.Sw = w; Vs[i] = v; }
        public void SetEndWidthAt(int i, double w) { Check(i); var v = Vs[i]; v.Ew = w; Vs[i] = v; }
        public SegmentType GetSegmentType(int i)
        {
            Check(i);
            if (Vs.Count == 1) return SegmentType.Point;
            if (i == Vs.Count - 1 && !_closed) return SegmentType.Empty;
            var b = Vs[(i + 1) % Vs.Count].P;
            if (Vs[i].P.GetDistanceTo(b) < 1e-12) return SegmentType.Coincident;
            return Vs[i].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        }
        public void Reset(bool reuse, int vertices) { if (!reuse) Vs.Clear(); else if (vertices < Vs.Count) Vs.RemoveRange(vertices, Vs.Count - vertices); }

        internal override List<Seg> Segs()
        {
            var l = new List<Seg>();
            int n = Vs.Count; if (n == 0) return l;
            if (n == 1) { l.Add(new Seg(GetPoint3dAt(0), GetPoint3dAt(0))); return l; }
            int m = _closed ? n : n - 1;
            for (int i = 0; i < m; i++) l.Add(Seg.FromBulge(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), Vs[i].Bulge));
            return l;
        }
        public override void TransformBy(Matrix3d m)
        {
            // Points are transformed in 3D and only their X and Y are kept, and Normal stays
            // unchanged, so a transform that tilts the plane flattens the polyline into its old
            // plane in this stub. AutoCAD turns the normal with the entity instead.
            bool mirror = m.ApplyVector(Vector3d.XAxis).CrossProduct(m.ApplyVector(Vector3d.YAxis)).Z < 0;
            for (int i = 0; i < Vs.Count; i++)
            {
                var p = new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation).TransformBy(m);
                var v = Vs[i]; v.P = new Point2d(p.X, p.Y); if (mirror) v.Bulge = -v.Bulge; Vs[i] = v;
            }
            if (Vs.Count > 0) Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        }
        public override void ReverseCurve()
        {
            var n = Vs.Count; var r = new List<V>();
            for (int i = n - 1; i >= 0; i--)
            {
                // The bulge of the segment ending at vertex i moves to vertex i, sign flipped.
                int prev = (i - 1 + n) % n;
                var v = Vs[i]; v.Bulge = (i == 0 && !_closed) ? 0 : -Vs[prev].Bulge; (v.Sw, v.Ew) = (Vs[prev].Ew, Vs[prev].Sw); r.Add(v);
            }
            if (!_closed && n > 0) { var last = r[n - 1]; last.Bulge = 0; r[n - 1] = last; }
            Vs = r;
        }
        internal override string DxfName => "LWPOLYLINE";
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }
    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }
    public enum Vertex3dType { SimpleVertex = 0, ControlVertex = 1, FitVertex = 2 }

    public partial class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        /// <summary>
        /// Every vertex reports SimpleVertex in this stub, while AutoCAD also gives ControlVertex
        /// or FitVertex for the vertices of spline-fit or curve-fit polylines.
        /// </summary>
        public Vertex3dType VertexType => Vertex3dType.SimpleVertex;
        internal override List<Point3d> KeyPoints() => new() { Position };
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
        internal override string DxfName => "VERTEX";
    }

    public partial class Vertex2d : Entity
    {
        public Vertex2d() { }
        /// <summary>
        /// The tangent argument is dropped in this stub, while AutoCAD keeps it as the vertex's
        /// Tangent.
        /// </summary>
        public Vertex2d(Point3d p, double bulge, double startWidth, double endWidth, double tangent) { Position = p; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        internal override List<Point3d> KeyPoints() => new() { Position };
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
        internal override string DxfName => "VERTEX";
    }

    /// <summary>Common part of the heavy polylines: the vertices are objects owned by the polyline.</summary>
    public abstract partial class VertexPolyline<TV> : Curve, IEnumerable<ObjectId>, IEnumerable where TV : Entity
    {
        internal List<TV> Vx = new();
        private bool _closed;
        public override bool Closed { get => _closed; set => _closed = value; }
        internal abstract Point3d PosOf(TV v);
        internal abstract double BulgeOf(TV v);
        internal override void OnAppended()
        {
            foreach (var v in Vx) if (v.Db == null) { Db.AddObject(v, ObjectId); v.LayerIdValue = LayerIdValue; }
        }
        internal ObjectId AppendVertexCore(TV v)
        {
            AssertWrite();
            Vx.Add(v);
            if (Db == null) return ObjectId.Null;
            var id = Db.AddObject(v, ObjectId);
            v.LayerIdValue = LayerIdValue;
            Db.TransactionManager.TopTransaction?.NoteNew(v);
            return id;
        }
        internal List<TV> Live => Vx.Where(v => !v.ErasedFlag).ToList();
        public IEnumerator<ObjectId> GetEnumerator() => Live.Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override List<Seg> Segs()
        {
            var vs = Live; var l = new List<Seg>(); int n = vs.Count;
            if (n == 1) l.Add(new Seg(PosOf(vs[0]), PosOf(vs[0])));
            int m = _closed ? n : n - 1;
            for (int i = 0; i < m; i++) l.Add(Seg.FromBulge(PosOf(vs[i]), PosOf(vs[(i + 1) % n]), BulgeOf(vs[i])));
            return l;
        }
        public override void TransformBy(Matrix3d m) { foreach (var v in Vx) v.TransformBy(m); }
        public override void ReverseCurve() { Vx.Reverse(); }
        public double Length => GetDistanceAtParameter(EndParam);
        internal override string DxfName => "POLYLINE";
        public override DBObject Clone()
        {
            var c = (VertexPolyline<TV>)base.Clone();
            c.Vx = Vx.Where(v => !v.ErasedFlag).Select(v => (TV)v.Clone()).ToList();
            return c;
        }
    }

    public partial class Polyline3d : VertexPolyline<PolylineVertex3d>
    {
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type; Closed = closed;
            foreach (var p in vertices) Vx.Add(new PolylineVertex3d(p));
        }
        public Poly3dType PolyType { get; set; }
        internal override Point3d PosOf(PolylineVertex3d v) => v.Position;
        internal override double BulgeOf(PolylineVertex3d v) => 0;
        internal void AddPoint(Point3d p) => Vx.Add(new PolylineVertex3d(p));
        public ObjectId AppendVertex(PolylineVertex3d v) => AppendVertexCore(v);
    }

    public partial class Polyline2d : VertexPolyline<Vertex2d>
    {
        public Polyline2d() { }
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type; Closed = closed; Elevation = elevation;
            for (int i = 0; i < vertices.Count; i++) Vx.Add(new Vertex2d(new Point3d(vertices[i].X, vertices[i].Y, elevation), bulges != null && i < bulges.Count ? bulges[i] : 0, startWidth, endWidth, 0));
        }
        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double ConstantWidth { get; set; }
        internal override Point3d PosOf(Vertex2d v) => new Point3d(v.Position.X, v.Position.Y, Elevation);
        internal override double BulgeOf(Vertex2d v) => v.Bulge;
        public ObjectId AppendVertex(Vertex2d v) => AppendVertexCore(v);
    }

    public partial class Spline : Curve
    {
        internal List<Point3d> Fit = new();
        public Spline() { }
        /// <summary>
        /// Order and fit tolerance are ignored in this stub, and the spline is stored as its fit
        /// points alone.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { foreach (var p in fitPoints) Fit.Add(p); }
        /// <summary>
        /// The start and end tangents are dropped in this stub, so they do not shape the curve,
        /// unlike in AutoCAD.
        /// </summary>
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance) : this(fitPoints, order, fitTolerance) { }
        public int NumFitPoints => Fit.Count;
        /// <summary>
        /// Control points are the fit points themselves in this stub. In AutoCAD, a spline fitted
        /// through points has its own control points, which are generally different from the fit
        /// points and not equal in number.
        /// </summary>
        public int NumControlPoints => Fit.Count;
        public Point3d GetFitPointAt(int i) => Fit[i];
        public Point3d GetControlPointAt(int i) => Fit[i];
        internal override List<Seg> Segs()
        {
            // Catmull-Rom through the fit points, 8 chords a span.
            var l = new List<Seg>(); int n = Fit.Count; if (n < 2) return l;
            Point3d P(int i) => Fit[Math.Max(0, Math.Min(n - 1, i))];
            Point3d prev = Fit[0];
            for (int i = 0; i < n - 1; i++)
                for (int k = 1; k <= 8; k++)
                {
                    double t = k / 8.0, t2 = t * t, t3 = t2 * t;
                    Vector3d p0 = P(i - 1).GetAsVector(), p1 = P(i).GetAsVector(), p2 = P(i + 1).GetAsVector(), p3 = P(i + 2).GetAsVector();
                    var q = 0.5 * ((2 * p1) + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (3 * p1 - p0 - 3 * p2 + p3) * t3);
                    var pt = new Point3d(q.X, q.Y, q.Z); l.Add(new Seg(prev, pt)); prev = pt;
                }
            return l;
        }
        public override void TransformBy(Matrix3d m) { Fit = Fit.Select(p => p.TransformBy(m)).ToList(); }
        internal override string DxfName => "SPLINE";
    }
}
