// Stand-in for AutoCAD's points, texts, blocks, faces and annotation entities (not AutoCAD).
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        internal override List<Point3d> KeyPoints() => new() { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "POINT";
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
        BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24
    }

    public partial class DBText : Entity
    {
        public DBText() { }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Obj as TextStyleTableRecord)?.Name ?? "Standard";
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public bool Annotative => false;
        public AttachmentPoint Justify
        {
            // The getter here ignores VerticalMode and returns BaseLeft plus the horizontal mode,
            // so TextCenter with TextTop gives BaseCenter (11). AutoCAD reports the full
            // justification, TopCenter in that case.
            get => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase ? AttachmentPoint.BaseLeft : AttachmentPoint.BaseLeft + (int)HorizontalMode;
            set
            {
                int v = (int)value;
                if (v >= 1 && v <= 9) { VerticalMode = (TextVerticalMode)(3 - (v - 1) / 3); HorizontalMode = (TextHorizontalMode)((v - 1) % 3); }
                else if (v >= 10 && v <= 12) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = (TextHorizontalMode)(v - 10); }
                else if (v == 13) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = TextHorizontalMode.TextAlign; }
                else if (v == 17) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = TextHorizontalMode.TextFit; }
                else if (v == 23) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = TextHorizontalMode.TextMid; }
            }
        }
        public void AdjustAlignment(Database db)
        {
            // Recomputes the insertion point from the alignment point with an estimated text width.
            if (IsDefaultAlignment) return;
            double w = TextWidth();
            double dx = HorizontalMode switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -w / 2, TextHorizontalMode.TextRight => -w, _ => 0 };
            double dy = VerticalMode switch { TextVerticalMode.TextTop => -Height, TextVerticalMode.TextVerticalMid => -Height / 2, _ => 0 };
            if (HorizontalMode == TextHorizontalMode.TextMid) dy = -Height / 2;
            var v = new Vector3d(dx * Math.Cos(Rotation) - dy * Math.Sin(Rotation), dx * Math.Sin(Rotation) + dy * Math.Cos(Rotation), 0);
            Position = AlignmentPoint + v;
        }
        /// <summary>
        /// Text width is estimated as character count × Height × 0.8 × WidthFactor, so "ABCD" at
        /// height 2.5 is 8 wide. AutoCAD measures text with the actual font, so alignment results
        /// and key points here differ from AutoCAD's.
        /// </summary>
        internal double TextWidth() => (TextString ?? "").Length * Height * 0.8 * WidthFactor;
        internal override List<Point3d> KeyPoints()
        {
            double w = TextWidth(); var o = Position; double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            return new() { o, o + new Vector3d(w * c, w * s, 0), o + new Vector3d(w * c - Height * s, w * s + Height * c, 0), o + new Vector3d(-Height * s, Height * c, 0) };
        }
        internal override double PickDistance(Point3d p)
        {
            var k = KeyPoints(); var e = new Extents3d(); foreach (var q in k) e.AddPoint(q);
            if (p.X >= e.MinPoint.X && p.X <= e.MaxPoint.X && p.Y >= e.MinPoint.Y && p.Y <= e.MaxPoint.Y) return 0;
            return base.PickDistance(p);
        }
        public override void TransformBy(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Height *= m.Scale;
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Rotation = Math.Atan2(x.Y, x.X);
        }
        internal override string DxfName => "TEXT";
    }

    public partial class MText : Entity
    {
        public MText() { }
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public string Text => PlainText(Contents);
        public double TextHeight { get; set; } = 2.5;
        public double Height { get; set; }
        public double Width { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public FlowDirection FlowDirection { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0); set => Rotation = Math.Atan2(value.Y, value.X); }
        public LineSpacingStyle LineSpacingStyle { get; set; }
        /// <summary>
        /// Height and width come from the line count and the longest line length in fixed multiples
        /// of TextHeight. Two lines at height 2.5 give 2 × 2.5 × 1.667 − 2.5 × 0.667. AutoCAD
        /// computes these extents from the rendered text, so the values here are only estimates.
        /// </summary>
        public double ActualHeight => Lines().Length * TextHeight * 1.667 - TextHeight * 0.667;
        public double ActualWidth => Lines().Max(l => l.Length) * TextHeight * 0.8;
        private string[] Lines() { var t = Text.Split('\n'); return t.Length == 0 ? new[] { "" } : t; }
        internal static string PlainText(string s)
        {
            if (s == null) return "";
            // Format codes of MText contents: \P paragraph, \~ non-breaking space, {\X...;text} groups.
            var r = System.Text.RegularExpressions.Regex.Replace(s, @"\\[ACcFfHhQTWp][^;\\]*;", "");
            r = r.Replace("\\P", "\n").Replace("\\~", " ").Replace("\\L", "").Replace("\\l", "").Replace("\\O", "").Replace("\\o", "");
            r = System.Text.RegularExpressions.Regex.Replace(r, @"\\S([^;]*)[\^/#]([^;]*);", "$1/$2");
            r = r.Replace("{", "").Replace("}", "").Replace("\\\\", "\\");
            return r;
        }
        internal override List<Point3d> KeyPoints()
        {
            double w = Width > 0 ? Width : ActualWidth, h = ActualHeight;
            int a = (int)Attachment; int col = (a - 1) % 3, row = (a - 1) / 3;
            var o = Location - new Vector3d(w * col / 2.0, -h * row / 2.0, 0);
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Point3d R(double x, double y) => new Point3d(Location.X + (o.X - Location.X + x) * c - (o.Y - Location.Y + y) * s, Location.Y + (o.X - Location.X + x) * s + (o.Y - Location.Y + y) * c, Location.Z);
            return new() { R(0, 0), R(w, 0), R(w, -h), R(0, -h) };
        }
        internal override double PickDistance(Point3d p)
        {
            var e = new Extents3d(); foreach (var q in KeyPoints()) e.AddPoint(q);
            if (p.X >= e.MinPoint.X && p.X <= e.MaxPoint.X && p.Y >= e.MinPoint.Y && p.Y <= e.MaxPoint.Y) return 0;
            return base.PickDistance(p);
        }
        public override void TransformBy(Matrix3d m)
        {
            var x = Direction.TransformBy(m); TextHeight *= m.Scale; Width *= m.Scale;
            Location = Location.TransformBy(m); Rotation = Math.Atan2(x.Y, x.X);
        }
        public override void Explode(DBObjectCollection set)
        {
            var lines = Lines();
            for (int i = 0; i < lines.Length; i++)
                set.Add(new DBText { Position = Location - new Vector3d(0, TextHeight * (1 + 1.667 * i), 0), TextString = lines[i], Height = TextHeight, Rotation = Rotation, TextStyleId = TextStyleId }.CopyPropsFrom(this));
        }
        internal override string DxfName => "MTEXT";
    }

    public enum FlowDirection { LeftToRight = 1, RightToLeft = 2, TopToBottom = 3, BottomToTop = 4, ByStyle = 5, NotSet = 0 }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }

    public partial struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Components are compared exactly here. AutoCAD's IsEqualTo compares within the global
        /// tolerance, so values that differ only by rounding are unequal here but equal in AutoCAD.
        /// </summary>
        public bool IsEqualTo(Scale3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial class AttributeCollection : IEnumerable<ObjectId>, IEnumerable
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.Atts.Count(a => !a.ErasedFlag);
        public ObjectId this[int i] => _owner.Atts.Where(a => !a.ErasedFlag).ElementAt(i).ObjectId;
        public ObjectId AppendAttribute(AttributeReference a)
        {
            _owner.AssertWrite();
            _owner.Atts.Add(a);
            if (_owner.Db == null) return ObjectId.Null;
            var id = _owner.Db.AddObject(a, _owner.ObjectId);
            if (a.LayerIdValue.IsNull) a.ApplyDefaults(_owner.Db);
            _owner.Db.TransactionManager.TopTransaction?.NoteNew(a);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _owner.Atts.Where(a => !a.ErasedFlag).Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockReference : Entity
    {
        internal ObjectId BlockTableRecordValue;
        internal List<AttributeReference> Atts = new();
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecordValue = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get => BlockTableRecordValue; set => BlockTableRecordValue = value; }
        /// <summary>
        /// This is always false in this stub. In AutoCAD it is true for references to dynamic
        /// blocks.
        /// </summary>
        public bool IsDynamicBlock => false;
        public string Name => (BlockTableRecordValue.Obj as BlockTableRecord)?.Name ?? "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        /// <summary>
        /// The transform is built only from position, rotation about Z, scale factors and the block
        /// origin, and Normal is ignored. AutoCAD's BlockTransform also includes the reference's
        /// normal.
        /// </summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * ScaleMatrix()
            * Matrix3d.Displacement(-((BlockTableRecordValue.Obj as BlockTableRecord)?.Origin ?? Point3d.Origin).GetAsVector());
        private Matrix3d ScaleMatrix() => Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            Point3d.Origin, Vector3d.XAxis * ScaleFactors.X, Vector3d.YAxis * ScaleFactors.Y, Vector3d.ZAxis * ScaleFactors.Z);
        internal IEnumerable<Entity> BlockEntities()
        {
            if (BlockTableRecordValue.Obj is not BlockTableRecord b) yield break;
            foreach (var id in b) if (id.Obj is Entity e && e is not AttributeDefinition) yield return e;
        }
        internal override List<Point3d> KeyPoints()
        {
            var l = new List<Point3d> { Position }; var m = BlockTransform;
            foreach (var e in BlockEntities()) foreach (var p in e.KeyPoints()) l.Add(p.TransformBy(m));
            foreach (var a in Atts) if (!a.ErasedFlag) l.AddRange(a.KeyPoints());
            return l;
        }
        internal override double PickDistance(Point3d p)
        {
            var m = BlockTransform; double best = Position.GetDistanceTo(new Point3d(p.X, p.Y, Position.Z));
            var inv = m.Inverse(); var lp = p.TransformBy(inv);
            foreach (var e in BlockEntities()) best = Math.Min(best, e.PickDistance(lp) * m.Scale);
            return best;
        }
        public override void TransformBy(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            double s = m.Scale; Position = Position.TransformBy(m); Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            foreach (var a in Atts) a.TransformBy(m);
        }
        public override void Explode(DBObjectCollection set)
        {
            var m = BlockTransform;
            foreach (var e in BlockEntities()) set.Add(e.GetTransformedCopy(m));
        }
        public override DBObject Clone()
        {
            var c = (BlockReference)base.Clone();
            c.Atts = Atts.Where(a => !a.ErasedFlag).Select(a => (AttributeReference)a.Clone()).ToList();
            return c;
        }
        internal override void OnAppended()
        {
            foreach (var a in Atts) if (a.Db == null) { Db.AddObject(a, ObjectId); if (a.LayerIdValue.IsNull) a.ApplyDefaults(Db); }
        }
        internal override string DxfName => "INSERT";
    }

    public partial class AttributeDefinition : DBText
    {
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        { Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style; }
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Preset { get; set; }
        public bool LockPositionInBlock { get; set; }
        internal override string DxfName => "ATTDEF";
    }

    public partial class AttributeReference : DBText
    {
        public AttributeReference() { }
        public AttributeReference(Point3d position, string text, string tag, ObjectId style) { Position = position; TextString = text; Tag = tag; TextStyleId = style; }
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height * blockTransform.Scale; WidthFactor = def.WidthFactor;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; TextStyleId = def.TextStyleId; Invisible = def.Invisible;
            Position = def.Position.TransformBy(blockTransform); AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
            var x = new Vector3d(Math.Cos(def.Rotation), Math.Sin(def.Rotation), 0).TransformBy(blockTransform); Rotation = Math.Atan2(x.Y, x.X);
            LayerIdValue = def.LayerIdValue; Color = def.Color;
        }
        public void SetAttributeFromBlock(Matrix3d blockTransform) { }
        internal override string DxfName => "ATTRIB";
    }

    public partial class Face : Entity
    {
        internal Point3d[] P = new Point3d[4];
        internal bool[] Vis = { true, true, true, true };
        public Face() { }
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool v0, bool v1, bool v2, bool v3)
        { P = new[] { p0, p1, p2, p3 }; Vis = new[] { v0, v1, v2, v3 }; }
        public Point3d GetVertexAt(short i) => i >= 0 && i < 4 ? P[i] : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        public void SetVertexAt(short i, Point3d p) { if (i < 0 || i > 3) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); P[i] = p; }
        internal override List<Point3d> KeyPoints() => P.ToList();
        internal override double PickDistance(Point3d p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var l = new Line(new Point3d(P[i].X, P[i].Y, 0), new Point3d(P[(i + 1) % 4].X, P[(i + 1) % 4].Y, 0));
                best = Math.Min(best, l.GetClosestPointTo(new Point3d(p.X, p.Y, 0), false).GetDistanceTo(new Point3d(p.X, p.Y, 0)));
            }
            return best;
        }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) P[i] = P[i].TransformBy(m); }
        internal override string DxfName => "3DFACE";
    }

    public partial class Solid : Entity
    {
        internal Point3d[] P = new Point3d[4];
        public Solid() { }
        public Solid(Point3d p0, Point3d p1, Point3d p2) { P = new[] { p0, p1, p2, p2 }; }
        public Solid(Point3d p0, Point3d p1, Point3d p2, Point3d p3) { P = new[] { p0, p1, p2, p3 }; }
        public Point3d GetPointAt(short i) => P[i];
        public void SetPointAt(short i, Point3d p) => P[i] = p;
        internal override List<Point3d> KeyPoints() => P.ToList();
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) P[i] = P[i].TransformBy(m); }
        internal override string DxfName => "SOLID";
    }
}
