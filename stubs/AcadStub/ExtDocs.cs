// Part of the AutoCAD stand-in (not AutoCAD): layouts and their paper space, viewports, the layout
// manager, as the documents, title block and GOST check of the plug-in use them.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A paper-space viewport: a rectangle on the sheet showing the model at a scale.</summary>
    public partial class Viewport : Entity
    {
        public Viewport() { }
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Model point at the viewport's centre.</summary>
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        /// <summary>Paper units per model unit.</summary>
        public double CustomScale { get; set; } = 1;
        public bool On { get; set; } = true;
        public bool Locked { get; set; }
        /// <summary>
        /// 1 for the sheet's own paper viewport (the first one in a paper space), 2, 3... for the
        /// viewports added after it.
        /// </summary>
        public int Number
        {
            get
            {
                if (OwnerIdValue.Obj is not BlockTableRecord b) return -1;
                int n = 0;
                foreach (var id in b)
                    if (id.Obj is Viewport v) { n++; if (v == this) return n; }
                return -1;
            }
        }
        internal override List<Point3d> KeyPoints() => new()
        {
            new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z),
            new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z),
            new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z),
            new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z),
        };
        public override void TransformBy(Matrix3d m) => CenterPoint = CenterPoint.TransformBy(m);
        internal override string DxfName => "VIEWPORT";
    }

    /// <summary>The drawing's layouts: the current one, whether a name exists, new layouts.</summary>
    public partial class LayoutManager
    {
        private static Database Db => ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database
            ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        private static DBDictionary Layouts(Database db) => (DBDictionary)db.LayoutDictionaryId.Obj;

        public bool LayoutExists(string name) => Layouts(Db).Contains(name);


        /// <summary>Name of the current layout: "Model" while TILEMODE is 1.</summary>
        public string CurrentLayout
        {
            get
            {
                var db = Db;
                return ((db.CurrentSpaceId.Obj as BlockTableRecord)?.LayoutId.Obj as Layout)?.LayoutName ?? "Model";
            }
            set
            {
                var db = Db;
                var d = Layouts(db);
                if (!d.Contains(value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                var lay = (Layout)d.GetAt(value).Obj;
                foreach (var e in d) if (e.Value.Obj is Layout l) l.TabSelected = l == lay;
                db.TileMode = lay.ModelType;
                db.CurrentSpaceId = lay.BlockTableRecordId;
                // As in the host, the current sheet's block is the one named *Paper_Space: switching sheets swaps the names.
                var bt = (BlockTable)db.BlockTableId.Obj;
                if (!lay.ModelType && bt[BlockTableRecord.PaperSpace] != lay.BlockTableRecordId)
                {
                    var was = (BlockTableRecord)bt[BlockTableRecord.PaperSpace].Obj;
                    var now = (BlockTableRecord)lay.BlockTableRecordId.Obj;
                    (was.Name, now.Name) = (now.Name, was.Name);
                }
            }
        }

        /// <summary>A new paper layout with its own paper space block and the sheet's paper viewport.</summary>
        public ObjectId CreateLayout(string name)
        {
            var db = Db;
            var d = Layouts(db);
            if (string.IsNullOrWhiteSpace(name) || d.Contains(name)) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateRecordName);
            var bt = (BlockTable)db.BlockTableId.Obj;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
            var btrId = db.AddObject(btr, db.BlockTableId);
            bt.Items[btr.Name] = btrId;
            int tab = d.Count;
            var lay = new Layout { LayoutName = name, TabOrder = tab, BlockTableRecordId = btrId };
            var layId = db.AddObject(lay, db.LayoutDictionaryId);
            d.Items[name] = layId;
            btr.LayoutId = layId;
            // The sheet's own viewport (number 1) covers the paper.
            var paper = new Viewport { CenterPoint = new Point3d(lay.PlotPaperSize.X / 2, lay.PlotPaperSize.Y / 2, 0), Width = lay.PlotPaperSize.X, Height = lay.PlotPaperSize.Y };
            var vid = db.AddObject(paper, btrId);
            btr.EntityIds.Add(vid);
            paper.ApplyDefaults(db);
            return layId;
        }
    }
}

// StampSpec.cs imports this namespace without taking members from it.
namespace Autodesk.AutoCAD.PlottingServices { public static partial class PlotFactory { } }
