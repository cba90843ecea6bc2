// Stand-in for AutoCAD's dimension and multileader styles (not AutoCAD): the DIM* variables of the
// drawing and the named styles that -DIMSTYLE Save copies them into.
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static partial class DimVars
    {
        /// <summary>
        /// Drawing DIM* values live in Database.Vars and fall back to Defaults when unset; Set
        /// converts a value to the type of its default and accepts only names listed in Defaults, a
        /// DimStyleTableRecord copies the whole set from or into a Database, and MLeaderStyle keeps
        /// plain properties with fixed starting values.
        /// </summary>
        public static readonly Dictionary<string, object> Defaults = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DIMADEC"] = 0, ["DIMALT"] = 0, ["DIMALTD"] = 2, ["DIMALTF"] = 25.4, ["DIMALTRND"] = 0.0, ["DIMALTTD"] = 2, ["DIMALTTZ"] = 0, ["DIMALTU"] = 2,
            ["DIMALTZ"] = 0, ["DIMASZ"] = 0.18, ["DIMATFIT"] = 3, ["DIMAUNIT"] = 0, ["DIMAZIN"] = 0, ["DIMBLK"] = "", ["DIMCEN"] = 0.09, ["DIMCLRD"] = 0,
            ["DIMCLRE"] = 0, ["DIMCLRT"] = 0, ["DIMDEC"] = 4, ["DIMDLE"] = 0.0, ["DIMDLI"] = 0.38, ["DIMDSEP"] = ".", ["DIMEXE"] = 0.18, ["DIMEXO"] = 0.0625,
            ["DIMFRAC"] = 0, ["DIMFXLON"] = 0, ["DIMGAP"] = 0.09, ["DIMJUST"] = 0, ["DIMLFAC"] = 1.0, ["DIMLIM"] = 0, ["DIMLUNIT"] = 2, ["DIMLWD"] = -2,
            ["DIMLWE"] = -2, ["DIMRND"] = 0.0, ["DIMSAH"] = 0, ["DIMSCALE"] = 1.0, ["DIMSD1"] = 0, ["DIMSD2"] = 0, ["DIMSE1"] = 0, ["DIMSE2"] = 0,
            ["DIMSOXD"] = 0, ["DIMTAD"] = 0, ["DIMTDEC"] = 4, ["DIMTFAC"] = 1.0, ["DIMTFILL"] = 0, ["DIMTFILLCLR"] = 0, ["DIMTIH"] = 1, ["DIMTIX"] = 0,
            ["DIMTM"] = 0.0, ["DIMTMOVE"] = 0, ["DIMTOFL"] = 0, ["DIMTOH"] = 1, ["DIMTOL"] = 0, ["DIMTOLJ"] = 1, ["DIMTP"] = 0.0, ["DIMTSZ"] = 0.0,
            ["DIMTVP"] = 0.0, ["DIMTXSTY"] = "Standard", ["DIMTXT"] = 0.18, ["DIMTZIN"] = 0, ["DIMUPT"] = 0, ["DIMZIN"] = 0,
        };

        public static object Get(Database db, string name) => db.Vars.TryGetValue(name, out var v) ? v : Defaults[name];

        public static void Set(Database db, string name, object value)
        {
            var like = Defaults[name];
            if (name.Equals("DIMTXSTY", StringComparison.OrdinalIgnoreCase) && !((SymbolTable)db.TextStyleTableId.Obj).Has(value?.ToString()))
                throw new ArgumentException("Текстовый стиль не найден: " + value);
            db.Vars[name.ToUpperInvariant()] = ApplicationServices.Application.ConvertLike(like, value);
        }
    }

    public partial class DimStyleTableRecord : SymbolTableRecord
    {
        internal Dictionary<string, object> Vars = new(DimVars.Defaults, StringComparer.OrdinalIgnoreCase);
        private T V<T>(string n) => (T)Convert.ChangeType(Vars[n], typeof(T), CultureInfo.InvariantCulture);
        private void S(string n, object v) => Vars[n] = v;

        internal void CopyFrom(Database db) { foreach (var k in DimVars.Defaults.Keys) Vars[k] = DimVars.Get(db, k); }
        internal void CopyTo(Database db) { foreach (var kv in Vars) db.Vars[kv.Key] = kv.Value; }

        public double Dimasz { get => V<double>("DIMASZ"); set => S("DIMASZ", value); }
        public double Dimtxt { get => V<double>("DIMTXT"); set => S("DIMTXT", value); }
        public double Dimscale { get => V<double>("DIMSCALE"); set => S("DIMSCALE", value); }
        public int Dimdec { get => V<int>("DIMDEC"); set => S("DIMDEC", value); }
        public char Dimdsep { get => V<string>("DIMDSEP") is { Length: > 0 } s ? s[0] : '.'; set => S("DIMDSEP", value.ToString()); }
        /// <summary>
        /// Dimtxsty is stored apart from Vars, so CopyFrom and CopyTo never carry it, unlike
        /// AutoCAD, where a dimension style's text style is among the settings it applies to the
        /// drawing.
        /// </summary>
        public ObjectId Dimtxsty { get; set; }
    }

    public partial class MLeaderStyle : DBObject
    {
        public MLeaderStyle() { }
        private string _name = "";
        public string Name { get => (OwnerIdValue.Obj as DBDictionary)?.NameAt(ObjectId) ?? _name; set => _name = value; }
        public string Description { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; } = 0.18;
        public double ArrowSize { get; set; } = 0.18;
        public ObjectId ArrowSymbolId { get; set; }
        public double LandingGap { get; set; } = 0.09;
        public double DoglegLength { get; set; } = 0.36;
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public double Scale { get; set; } = 1;
        public bool Annotative { get; set; }
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        public TextAlignmentType TextAlignmentType { get; set; } = TextAlignmentType.LeftAlignment;
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public TextAttachmentDirection TextAttachmentDirection { get; set; } = TextAttachmentDirection.AttachmentHorizontal;
        public void SetTextAttachmentType(TextAttachmentType t, LeaderDirectionType d) { if (d == LeaderDirectionType.LeftLeader) LeftAttachment = t; else RightAttachment = t; }
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType d) => d == LeaderDirectionType.LeftLeader ? LeftAttachment : RightAttachment;
        internal TextAttachmentType LeftAttachment = TextAttachmentType.AttachmentMiddle, RightAttachment = TextAttachmentType.AttachmentMiddle;
    }

    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
    public enum LeaderDirectionType { UnknownLeader = 0, LeftLeader = 1, RightLeader = 2, TopLeader = 3, BottomLeader = 4 }
    public enum TextAttachmentType
    {
        AttachmentTopOfTop = 0, AttachmentMiddleOfTop = 1, AttachmentBottomOfTop = 2, AttachmentBottomOfTopLine = 3, AttachmentMiddle = 4,
        AttachmentMiddleOfBottom = 5, AttachmentBottomOfBottom = 6, AttachmentBottomLine = 7, AttachmentAllLine = 8, AttachmentCenter = 9, AttachmentLinedCenter = 10
    }
    public enum TextAlignmentType { LeftAlignment = 0, CenterAlignment = 1, RightAlignment = 2 }
    public enum TextAngleType { InsertAngle = 0, HorizontalAngle = 1, AlwaysRightReadingAngle = 2 }
    public enum TextAttachmentDirection { AttachmentHorizontal = 0, AttachmentVertical = 1 }
}
