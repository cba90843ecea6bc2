// Stand-in for AutoCAD's multileaders, leaders, hatches and dimensions (not AutoCAD).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeader : Entity
    {
        internal List<List<Point3d>> LeaderLines = new();
        internal Dictionary<int, Vector3d> Doglegs = new();
        private MText _mtext;
        private Point3d? _textLocation;

        public MLeader() { }
        public ObjectId MLeaderStyle { get; set; }
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText MText
        {
            get => _mtext == null ? null : (MText)_mtext.Clone();
            set { _mtext = value == null ? null : (MText)value.Clone(); if (_mtext != null) _textLocation = _mtext.Location; }
        }
        public Point3d TextLocation
        {
            get => _textLocation ?? (LeaderLines.Count > 0 ? LeaderLines[0][^1] : Point3d.Origin);
            set { _textLocation = value; if (_mtext != null) _mtext.Location = value; }
        }
        public double TextHeight { get; set; } = 0.18;
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public double DoglegLength { get; set; } = 0.36;
        public double LandingGap { get; set; } = 0.09;
        public double ArrowSize { get; set; } = 0.18;
        public ObjectId ArrowSymbolId { get; set; }
        public double Scale { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        private TextAttachmentType _left = TextAttachmentType.AttachmentMiddle, _right = TextAttachmentType.AttachmentMiddle;
        public void SetTextAttachmentType(TextAttachmentType t, LeaderDirectionType d) { if (d == LeaderDirectionType.LeftLeader) _left = t; else _right = t; }
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType d) => d == LeaderDirectionType.LeftLeader ? _left : _right;

        public int AddLeaderLine(Point3d firstVertex)
        {
            LeaderLines.Add(new List<Point3d> { firstVertex });
            return LeaderLines.Count - 1;
        }
        public void AddLastVertex(int leaderLineIndex, Point3d p) => LeaderLines[leaderLineIndex].Add(p);
        public Point3d GetFirstVertex(int leaderLineIndex) => LeaderLines[leaderLineIndex][0];
        public void SetDogleg(int leaderIndex, Vector3d direction) => Doglegs[leaderIndex] = direction;

        internal override List<Point3d> KeyPoints()
        {
            var l = LeaderLines.SelectMany(x => x).ToList();
            if (_mtext != null) l.AddRange(_mtext.KeyPoints());
            return l;
        }
        internal override double PickDistance(Point3d p)
        {
            double best = _mtext?.PickDistance(p) ?? double.MaxValue;
            foreach (var ll in LeaderLines)
                for (int i = 0; i + 1 < ll.Count; i++)
                    best = Math.Min(best, new Line(ll[i], ll[i + 1]).PickDistance(p));
            return best;
        }
        public override void TransformBy(Matrix3d m)
        {
            LeaderLines = LeaderLines.Select(l => l.Select(p => p.TransformBy(m)).ToList()).ToList();
            _mtext?.TransformBy(m);
            if (_textLocation.HasValue) _textLocation = _textLocation.Value.TransformBy(m);
        }
        public override DBObject Clone()
        {
            var c = (MLeader)base.Clone();
            c._mtext = (MText)_mtext?.Clone();
            c.LeaderLines = LeaderLines.Select(l => l.ToList()).ToList();
            return c;
        }
        internal override string DxfName => "MULTILEADER";
    }

    public partial class Leader : Curve
    {
        internal List<Point3d> Pts = new();
        public Leader() { }
        public bool AppendVertex(Point3d p) { Pts.Add(p); return true; }
        public void SetVertexAt(int i, Point3d p) => Pts[i] = p;
        public ObjectId DimensionStyle { get; set; }
        internal override List<Seg> Segs()
        {
            var l = new List<Seg>();
            for (int i = 0; i + 1 < Pts.Count; i++) l.Add(new Seg(Pts[i], Pts[i + 1]));
            return l;
        }
        public override void TransformBy(Matrix3d m) => Pts = Pts.Select(p => p.TransformBy(m)).ToList();
        internal override string DxfName => "LEADER";
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    public partial class Hatch : Entity
    {
        internal List<ObjectId> Boundaries = new();
        public Hatch() { }
        public string PatternName { get; private set; } = "";
        public HatchPatternType PatternType { get; private set; }
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
        /// <summary>
        /// The loop type is ignored and only the boundary ids are kept, whereas AutoCAD copies the
        /// boundary geometry into the hatch; here Area and KeyPoints read the boundary entities
        /// each time, so they follow later edits to them and skip any id that no longer resolves to
        /// a curve or entity.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids) { foreach (var id in ids) Boundaries.Add(id); }
        /// <summary>
        /// Empty body: AutoCAD computes the pattern lines here, but this stub computes nothing.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public double Area => Boundaries.Select(b => b.Obj as Curve).Where(c => c != null).Sum(c => c.Area);
        internal override List<Point3d> KeyPoints() => Boundaries.Select(b => b.Obj as Entity).Where(e => e != null).SelectMany(e => e.KeyPoints()).ToList();
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, which moves the hatch by the matrix; the
        /// boundary ids, Normal and Elevation stay as they were.
        /// </summary>
        public override void TransformBy(Matrix3d m) { }
        internal override string DxfName => "HATCH";
    }

    public abstract partial class Dimension : Entity
    {
        public ObjectId DimensionStyle { get; set; }
        public string DimensionStyleName => (DimensionStyle.Obj as DimStyleTableRecord)?.Name ?? "";
        public string DimensionText { get; set; } = "";
        public Point3d TextPosition { get; set; }
        public abstract double Measurement { get; }
        public ObjectId TextStyleId { get; set; }
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; }
        public double Dimasz { get; set; }
        private int? _dimdec;
        // The override, else the dimension style's DIMDEC (as AutoCAD reports it).
        public int Dimdec { get => _dimdec ?? (DimensionStyle.Obj as DimStyleTableRecord)?.Dimdec ?? 4; set => _dimdec = value; }
        public string Suffix { get; set; } = "";
        public string Prefix { get; set; } = "";
        internal override string DxfName => "DIMENSION";
    }

    public partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public double Oblique { get; set; }
        public override double Measurement => new Point2d(XLine1Point.X, XLine1Point.Y).GetDistanceTo(new Point2d(XLine2Point.X, XLine2Point.Y));
        internal override List<Point3d> KeyPoints() => new() { XLine1Point, XLine2Point, DimLinePoint };
        public override void TransformBy(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); TextPosition = TextPosition.TransformBy(m); }
    }

    public partial class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { Rotation = rotation; XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement
        {
            get { var d = XLine2Point - XLine1Point; return Math.Abs(d.X * Math.Cos(Rotation) + d.Y * Math.Sin(Rotation)); }
        }
        internal override List<Point3d> KeyPoints() => new() { XLine1Point, XLine2Point, DimLinePoint };
        public override void TransformBy(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); TextPosition = TextPosition.TransformBy(m); }
    }

    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4, Merge = 5, MustBeUnique = 6 }
}
