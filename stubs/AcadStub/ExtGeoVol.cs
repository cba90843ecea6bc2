// Part of the AutoCAD stand-in (not AutoCAD): members the GeoVol files call.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Draw order of a block table record: the order of its entity list.</summary>
    public partial class DrawOrderTable : DBObject
    {
        private BlockTableRecord Owner => (BlockTableRecord)OwnerIdValue.Obj;

        /// <summary>Puts the entities first in the owner's list, in their draw order.</summary>
        public void MoveToBottom(ObjectIdCollection ids)
        {
            AssertWrite();
            var btr = Owner;
            Db.TransactionManager.TopTransaction?.Snap(btr);
            var set = new HashSet<ObjectId>(ids.Cast<ObjectId>());
            var moved = btr.EntityIds.Where(set.Contains).ToList();
            btr.EntityIds = moved.Concat(btr.EntityIds.Where(i => !set.Contains(i))).ToList();
        }
    }

    public partial class BlockTableRecord
    {
        private ObjectId _drawOrderTableId;

        /// <summary>The record's draw order table, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrderTableId.IsNull || _drawOrderTableId.Obj?.Db == null)
                    _drawOrderTableId = Db.AddObject(new DrawOrderTable(), ObjectId);
                return _drawOrderTableId;
            }
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8,
        Snappable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NoTitleBar = 32768,
    }

    [Flags]
    public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }

    /// <summary>AutoCAD's dockable palette window: here it only keeps its settings; nothing is shown.</summary>
    public partial class PaletteSet : IDisposable
    {
        public PaletteSet(string name, Guid toolId) { _name = name; _id = toolId; }
        private readonly string _name;
        private readonly Guid _id;
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }
        private readonly List<(string Name, object Content)> _palettes = new();
        public void AddVisual(string name, System.Windows.Media.Visual control) => _palettes.Add((name, control));
        public void Dispose() { Visible = false; _palettes.Clear(); }
    }

    public partial class Window
    {
        public void Focus() { }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{

    public partial class Hatch
    {
        internal List<List<Point2d>> PointLoops = new();

        /// <summary>A loop given by its vertices (bulges are kept as straight segments).</summary>
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
        {
            AssertWrite();
            PointLoops.Add(vertices.Cast<Point2d>().ToList());
        }
    }

    public enum KnotParameterizationEnum { Chord = 0, SqrtChord = 1, Uniform = 2, Custom = 15 }

    public partial class Spline
    {
        /// <summary>A spline through the fit points; a periodic one is closed back to its first point.</summary>
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
            : this(fitPoints, degree, fitTolerance)
        {
            if (periodic && Fit.Count > 0) Fit.Add(Fit[0]);
        }
    }
}

// Namespaces the GeoVol files import without taking members from them yet.
namespace Autodesk.AutoCAD.Internal { public static partial class Utils { } }
namespace Autodesk.AutoCAD.DatabaseServices.Filters { public partial class SpatialFilter { } }
