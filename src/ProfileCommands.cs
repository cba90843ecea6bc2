using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZenroZo.GeoVol;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// ПРОФИЛЬ / GEOPROFILE: продольный профиль по зарегистрированным TIN-поверхностям GeoVol
    /// вдоль указанной линии (также вызывается кнопкой палитры GeoVol).
    /// </summary>
    public partial class ProfileCommands
    {
        [CommandMethod("ПРОФИЛЬ")]
        [CommandMethod("GEOPROFILE")]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            List<string> names;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                names = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                tr.Commit();
            }
            if (names.Count == 0) { ed.WriteMessage("\n[GEOVOL] В чертеже нет ни одной поверхности."); return; }

            // 1) Relief: the only surface is taken at once.
            string relief = names.Count == 1 ? names[0] : PickFromList(ed, names, "\nНомер поверхности существующего рельефа");
            if (relief == null) return;
            ed.WriteMessage($"\nРельеф: «{relief}».");

            // 2) Design surfaces, ticked in a window; Cancel (or no window) means relief only.
            var others = names.Where(n => n != relief).ToList();
            List<string> design = new List<string>();
            if (others.Count > 0)
            {
                try { design = GeoChoose.Many(others, "Проектные поверхности", false, "Отметьте проектные поверхности (красные линии профиля):") ?? new List<string>(); }
                catch (System.Exception) { design = new List<string>(); }
                if (design.Count == 0) ed.WriteMessage("\nПроектные поверхности не выбраны - профиль только по рельефу.");
            }

            // 3) The section line, taken in plan.
            var eo = new PromptEntityOptions("\nУкажите линию разреза (полилиния или отрезок): ");
            eo.SetRejectMessage("\nНужна полилиния или отрезок.");
            eo.AddAllowedClass(typeof(Polyline), false);
            eo.AddAllowedClass(typeof(Line), false);
            eo.AddAllowedClass(typeof(Polyline3d), false);
            PromptEntityResult er = ed.GetEntity(eo);
            if (er.Status != PromptStatus.OK) return;

            // 4) Scales: built-up area 1:2000 / 1:200 by default (GOST 21.701-2013, table 1).
            int? hs = AskScale(ed, "\nГоризонтальный масштаб 1:", 2000);
            if (hs == null) return;
            int? vs = AskScale(ed, "\nВертикальный масштаб 1:", 200);
            if (vs == null) return;

            // 5) Lower left corner.
            PromptPointResult pp = ed.GetPoint("\nТочка вставки профиля (левый нижний угол): ");
            if (pp.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<Point2d> trace = TracePoints(tr, er.ObjectId);
                double length = 0;
                for (int i = 0; i + 1 < trace.Count; i++) length += trace[i].GetDistanceTo(trace[i + 1]);

                var lines = new List<ProfileLine>();
                foreach (string name in new[] { relief }.Concat(design))
                {
                    List<string> handles = SurfaceRegistry.GetSurfaceHandles(tr, db, name);
                    var faces = ReadFaces(tr, db, handles);
                    var runs = Section(faces, trace,
                        xy => SurfaceSampling.TrySampleElevation(tr, db, handles, xy, out double z) ? z : (double?)null);
                    lines.Add(new ProfileLine { Name = name, IsRelief = name == relief, Runs = runs });
                    if (runs.Count == 0)
                        ed.WriteMessage($"\n  ! Линия разреза не проходит по поверхности «{name}».");
                    else if (runs.Count > 1)
                        ed.WriteMessage($"\n  Линия «{name}» разорвана, участков: {runs.Count} - трасса выходит за границу поверхности или проходит над отверстием.");
                }
                if (lines.All(l => l.Runs.Count == 0)) { ed.WriteMessage("\nПрофиль не построен."); return; }

                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                double datum = Draw(tr, db, space, pp.Value, lines.Where(l => l.Runs.Count > 0).ToList(), length, hs.Value, vs.Value);
                tr.Commit();
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\nПрофиль построен: трасса {0:F2} м, линий {1}, условный горизонт {2:F2} м, масштабы 1:{3} / 1:{4}.",
                    length, lines.Count(l => l.Runs.Count > 0), datum, hs.Value, vs.Value));
            }
        }

        private static string PickFromList(Editor ed, List<string> names, string prompt)
        {
            for (int i = 0; i < names.Count; i++) ed.WriteMessage($"\n  {i + 1}. {names[i]}");
            var o = new PromptIntegerOptions($"{prompt} (1-{names.Count}): ") { AllowNegative = false, AllowZero = false };
            PromptIntegerResult r = ed.GetInteger(o);
            if (r.Status != PromptStatus.OK) return null;
            if (r.Value < 1 || r.Value > names.Count) { ed.WriteMessage("\nНомер вне списка."); return null; }
            return names[r.Value - 1];
        }

        private static int? AskScale(Editor ed, string prompt, int def)
        {
            var o = new PromptIntegerOptions($"{prompt}<{def}>: ")
            {
                AllowNone = true, AllowNegative = false, AllowZero = false,
                DefaultValue = def, UseDefaultValue = true,
            };
            PromptIntegerResult r = ed.GetInteger(o);
            if (r.Status == PromptStatus.None) return def;
            return r.Status == PromptStatus.OK ? r.Value : (int?)null;
        }

        /// <summary>The line's vertices in plan; arc segments of a polyline are split into 16 chords.</summary>
        private static List<Point2d> TracePoints(Transaction tr, ObjectId id)
        {
            var pts = new List<Point2d>();
            switch (tr.GetObject(id, OpenMode.ForRead))
            {
                case Line l:
                    pts.Add(new Point2d(l.StartPoint.X, l.StartPoint.Y));
                    pts.Add(new Point2d(l.EndPoint.X, l.EndPoint.Y));
                    break;
                case Polyline pl:
                    int segs = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    pts.Add(pl.GetPoint2dAt(0));
                    for (int i = 0; i < segs; i++)
                    {
                        if (pl.GetBulgeAt(i) != 0)
                            for (int k = 1; k < 16; k++)
                            {
                                Point3d a = pl.GetPointAtParameter(i + k / 16.0);
                                pts.Add(new Point2d(a.X, a.Y));
                            }
                        pts.Add(pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices));
                    }
                    break;
                case Polyline3d p3:
                    foreach (ObjectId vid in p3)
                    {
                        Point3d v = ((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position;
                        pts.Add(new Point2d(v.X, v.Y));
                    }
                    if (p3.Closed && pts.Count > 2) pts.Add(pts[0]);
                    break;
            }
            return pts;
        }

        /// <summary>The first three corners of each live 3DFACE of the surface, as SurfaceSampling reads them.</summary>
        private static List<(Point3d A, Point3d B, Point3d C)> ReadFaces(Transaction tr, Database db, List<string> handles)
        {
            var faces = new List<(Point3d, Point3d, Point3d)>();
            foreach (string h in handles)
            {
                long v;
                try { v = Convert.ToInt64(h, 16); } catch { continue; }
                if (!db.TryGetObjectId(new Handle(v), out ObjectId id) || id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is Face f)
                    faces.Add((f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2)));
            }
            return faces;
        }
    }
}
