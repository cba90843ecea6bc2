/*
 * Draws a road plan from a field survey file. Two commands get the file path, one from a dialog
 * and one typed at the prompt, and both hand it to RunWithFile. RunWithFile reads the points,
 * classifies them through the cached code registry and asks for the insert point, scale, picket
 * step and start station. It then builds a RoadPlanModel and draws it in one transaction. Draw
 * shifts the survey coordinates so the model's lowest easting and northing land on the picked
 * point, and sets the shared text height that every drawing helper reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Codes;
using Microsoft.Win32;

namespace zenroZo
{
    /// <summary>Инструмент дорожного плана:
    /// ДОРОЖНЫЙПЛАН / ROADPLAN / ПЛАНДОРОГИ — выбрать файл → параметры → расчёт →
    /// вставка плана: ось, кромки, бровки, тротуары, лотки, покрытия, точки
    /// водоотвода, разметка, пикеты, ведомость покрытий в месте указания.
    /// ДОРОЖНЫЙПЛАНФАЙЛ / ROADPLANFILE — ввести путь к съёмке с клавиатуры.</summary>
    public class RoadPlanCommand
    {
        [CommandMethod("ДОРОЖНЫЙПЛАН")]
        [CommandMethod("ROADPLAN")]
        [CommandMethod("ПЛАНДОРОГИ")]
        public void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor or database to draw into. Cancelling
            // the file dialog ends the command silently.
            if (doc == null) return;
            Editor ed = doc.Editor;
            string file = PickFile();
            if (string.IsNullOrEmpty(file)) return;
            RunWithFile(doc, ed, file);
        }

        [CommandMethod("ДОРОЖНЫЙПЛАНФАЙЛ")]
        [CommandMethod("ROADPLANFILE")]
        public void RunFile()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // AllowSpaces lets a path that contains spaces be typed; otherwise the space would end
            // the input.
            PromptResult pr = ed.GetString(new PromptStringOptions("\nПуть к съёмке (TXT/CSV/SDR): ") { AllowSpaces = true });
            if (pr.Status != PromptStatus.OK) return;
            // Trimming whitespace and then double quotes lets a path pasted in quotes, as Explorer
            // copies it, be accepted.
            RunWithFile(doc, ed, pr.StringResult.Trim().Trim('"'));
        }

        private static void RunWithFile(Document doc, Editor ed, string file)
        {
            List<FieldPoint> points = ReadSurvey(file, ed);
            // A null result means reading failed and was already reported. An empty list means the
            // file parsed to nothing; either way the command stops.
            if (points == null || points.Count == 0) { ed.WriteMessage("\nВ файле нет точек."); return; }

            // The registry is loaded first because both the library and the processor take it, and
            // the points are classified before any drawing prompt appears.
            CodeRegistry reg = CodeRegistry.LoadCached();
            CodeLibrary library = CodeImportV2.BuildLibrary(reg, "(реестр кодов v2)");
            CodeImportResult result = CodeProcessor.Process(points, library, null, null, reg);

            PromptPointResult ppr = ed.GetPoint("\nТочка вставки плана: ");
            // Cancelling the insert point aborts the command. The three number prompts never
            // abort, because AskDouble falls back to its default.
            if (ppr.Status != PromptStatus.OK) return;
            double scale = AskDouble(ed, "\nМасштаб (1 = координаты как есть): ", 1.0);
            double step = AskDouble(ed, "\nШаг пикетов, м: ", 20.0);
            double station = AskDouble(ed, "\nПикет начала (станция), м: ", 0.0);
            RoadPlanModel model = RoadPlanBuilder.Build(result, step, station);
            // Builder warnings are printed before drawing, so they stay visible even if drawing
            // then fails.
            foreach (string w in model.Warnings) ed.WriteMessage("\n  ! " + w);
            // A drawing exception is reported instead of propagated. The transaction is disposed
            // without Commit, so no partial plan is left in the drawing.
            try
            {
                Draw(doc, model, ppr.Value, scale);
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\nГотово: ось {0:F1} м, пикетов {1}, покрытий {2}, точек водоотвода {3}.",
                    model.AxisLength, model.Pickets.Count, model.Coverage.Count, model.Inlets.Count));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nОшибка рисования: " + ex.Message);
            }
        }

        private static List<FieldPoint> ReadSurvey(string file, Editor ed)
        {
            string[] lines;
            List<string> errors;
            List<FieldPoint> points;
            try { lines = SurveyFileReader.ReadAllLines(file); }
            catch (System.Exception ex) { ed.WriteMessage("\nНе удалось прочитать файл: " + ex.Message); return null; }
            // The reader is chosen by extension alone: ".sdr" in any letter case goes to ReadSdr,
            // and every other file, including .txt, .csv or unknown ones, goes to ReadTxt.
            bool isSdr = Path.GetExtension(file).ToLowerInvariant() == ".sdr";
            errors = new List<string>();
            points = isSdr ? SurveyFileReader.ReadSdr(lines, errors) : SurveyFileReader.ReadTxt(lines, errors);
            // Only the first five parse errors are shown, and the rest are dropped without a
            // count.
            foreach (string e in errors.Take(5)) ed.WriteMessage("\n  ! " + e);
            return points;
        }

        private static double AskDouble(Editor ed, string prompt, double def)
        {
            PromptDoubleOptions opt = new PromptDoubleOptions(prompt) { DefaultValue = def, UseDefaultValue = true, AllowNone = true };
            PromptDoubleResult r = ed.GetDouble(opt);
            // Any status other than OK returns the default, including None from Enter and Cancel
            // from Esc, so Esc here does not stop the command.
            return r.Status == PromptStatus.OK ? r.Value : def;
        }

        private static string PickFile()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Дорожный план — съёмка",
                Filter = "Съёмка (*.txt;*.csv;*.sdr)|*.txt;*.csv;*.sdr|Все файлы (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, and only an explicit true yields a path.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Shared text height in drawing units. Draw sets it before calling AddText, DrawPickets or
        /// DrawSpec, and it keeps its value between runs.
        /// </summary>
        private static double _textH = 0.4;

        private static void Draw(Document doc, RoadPlanModel model, Point3d insert, double scale)
        {
            Database db = doc.Database;
            // These minimums are taken over every vertex that will be drawn, so that the plan's
            // lower-left corner maps onto the insert point.
            double minX = double.MaxValue, minY = double.MaxValue;
            Action<CodeLineItem> extendMin = l =>
            {
                if (l == null) return;
                foreach (FieldPoint v in l.Vertices) { minX = Math.Min(minX, v.East); minY = Math.Min(minY, v.North); }
            };
            extendMin(model.Axis);
            foreach (CodeLineItem l in model.Edges) extendMin(l);
            foreach (CodeLineItem l in model.Brows) extendMin(l);
            foreach (CodeLineItem l in model.Sidewalks) extendMin(l);
            foreach (CodeLineItem l in model.Lots) extendMin(l);
            foreach (CodeLineItem l in model.Markings) extendMin(l);
            foreach (CodeLineItem l in model.Coverage) extendMin(l);
            foreach (CodePointItem p in model.Inlets) { minX = Math.Min(minX, p.Pt.East); minY = Math.Min(minY, p.Pt.North); }
            // When the model has nothing to draw, survey origin 0,0 maps to the insert point.
            if (minX == double.MaxValue) { minX = 0; minY = 0; }
            double totalLen = 1.0;
            foreach (CodeLineItem e in model.Edges) totalLen = Math.Max(totalLen, RoadPlanBuilder.Length(e));
            if (model.Axis != null) totalLen = Math.Max(totalLen, model.AxisLength);
            // Text height is the longest edge or axis length divided by 500, clamped to 0.3 to 2.5
            // and not multiplied by scale. For example, 600 m gives 1.2, 100 m gives 0.3 and 2000
            // m gives 2.5.
            _textH = Math.Max(0.3, Math.Min(2.5, totalLen / 500.0));
            // East maps to X and north maps to Y. For example, insert.X 100, minX 5000, east 5020
            // and scale 2 give X 140.
            Func<double, double> X = e => insert.X + (e - minX) * scale;
            Func<double, double> Y = n => insert.Y + (n - minY) * scale;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Drawing goes into whichever space is current, model or a layout.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // EnsureLayer keeps any existing layer as it is, so the colour index here only
                // applies to layers it creates.
                ObjectId layAxis = EnsureLayer(tr, db, "ДОРОГА_ОСЬ", 1);
                ObjectId layEdge = EnsureLayer(tr, db, "ДОРОГА_КРОМКА", 7);
                ObjectId layBrow = EnsureLayer(tr, db, "ДОРОГА_БРОВКА", 8);
                ObjectId laySide = EnsureLayer(tr, db, "ДОРОГА_ТРОТУАР", 3);
                ObjectId layLot = EnsureLayer(tr, db, "ДОРОГА_ЛОТОК", 4);
                ObjectId layMark = EnsureLayer(tr, db, "ДОРОГА_РАЗМЕТКА", 2);
                ObjectId layCover = EnsureLayer(tr, db, "ДОРОГА_ПОКРЫТИЕ", 5);
                ObjectId layGrn = EnsureLayer(tr, db, "ДОРОГА_ГАЗОН", 3);
                ObjectId layBord = EnsureLayer(tr, db, "ДОРОГА_БОРДЮР", 6);
                ObjectId layInlet = EnsureLayer(tr, db, "ДОРОГА_ДОЖДЕПРИЁМНИК", 5);
                ObjectId layPicket = EnsureLayer(tr, db, "ДОРОГА_ПИКЕТ", 8);
                ObjectId layText = EnsureLayer(tr, db, "ДОРОГА_ТЕКСТ", 7);
                ObjectId layTable = EnsureLayer(tr, db, "ДОРОГА_ВЕДОМОСТЬ", 7);
                ObjectId style = db.Textstyle;

                if (model.Axis != null) DrawLine(tr, space, model.Axis, X, Y, layAxis);
                foreach (CodeLineItem l in model.Edges) DrawLine(tr, space, l, X, Y, layEdge);
                foreach (CodeLineItem l in model.Brows) DrawLine(tr, space, l, X, Y, layBrow);
                foreach (CodeLineItem l in model.Sidewalks) DrawLine(tr, space, l, X, Y, laySide);
                foreach (CodeLineItem l in model.Lots) DrawLine(tr, space, l, X, Y, layLot);
                foreach (CodeLineItem l in model.Markings) DrawLine(tr, space, l, X, Y, layMark);
                foreach (CodeLineItem l in model.Coverage)
                {
                    string e = RoadPlanBuilder.Element(l);
                    // Coverage lines are split by element code: GRN goes to the lawn layer, BORD
                    // to the curb layer and every other code to the pavement layer.
                    ObjectId lay = e == "GRN" ? layGrn : e == "BORD" ? layBord : layCover;
                    DrawLine(tr, space, l, X, Y, lay);
                }
                foreach (CodePointItem p in model.Inlets)
                {
                    Point3d pt = new Point3d(X(p.Pt.East), Y(p.Pt.North), 0);
                    // The inlet circle radius is twice the text height, with 0.3 as the minimum;
                    // the "ДП" label sits one text height up and to the right.
                    Circle c = new Circle(pt, Vector3d.ZAxis, Math.Max(0.3, _textH * 2)) { LayerId = layInlet };
                    space.AppendEntity(c); tr.AddNewlyCreatedDBObject(c, true);
                    AddText(tr, space, "ДП", new Point3d(pt.X + _textH, pt.Y + _textH, 0), layText, style);
                }
                DrawPickets(tr, space, model, X, Y, layPicket, layText, style);
                DrawSpec(tr, space, model, insert, scale, layTable, layText, style);
                tr.Commit();
            }
        }

        private static void DrawPickets(Transaction tr, BlockTableRecord space, RoadPlanModel model,
            Func<double, double> X, Func<double, double> Y, ObjectId layPicket, ObjectId layText, ObjectId style)
        {
            // Pickets are placed along the axis, so without an axis none are drawn, even if the
            // list is not empty.
            if (model.Axis == null) return;
            for (int i = 0; i < model.Pickets.Count; i++)
            {
                RoadPlanPicket pk = model.Pickets[i];
                double x = X(pk.Position.X), y = Y(pk.Position.Y);
                // нормаль к оси в плане
                RoadPoint2 dir = DirectionAt(model.Axis, pk.Station);
                // Rotating the unit direction 90° counterclockwise gives the left-hand normal. The
                // tick spans h on each side of the picket, and the label sits one text height
                // beyond the left end.
                double nx = -dir.Y, ny = dir.X;
                double h = Math.Max(0.8, _textH * 2);
                Point3d a = new Point3d(x - nx * h, y - ny * h, 0);
                Point3d b = new Point3d(x + nx * h, y + ny * h, 0);
                Line ln = new Line(a, b) { LayerId = layPicket };
                space.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
                AddText(tr, space, pk.Label, new Point3d(x + nx * (h + _textH), y + ny * (h + _textH), 0), layText, style);
            }
        }

        private static RoadPoint2 DirectionAt(CodeLineItem axis, double station)
        {
            // Direction is a central difference over 1 m of station, measured in survey units
            // before scaling. At station 0 the window is clamped to 0..0.5.
            RoadPoint2 p0 = RoadPlanBuilder.PointAt(axis, Math.Max(0, station - 0.5));
            RoadPoint2 p1 = RoadPlanBuilder.PointAt(axis, station + 0.5);
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A degenerate span, such as coincident axis points, falls back to the +X direction
            // instead of dividing by zero.
            if (len < 1e-9) return new RoadPoint2(1, 0);
            return new RoadPoint2(dx / len, dy / len);
        }

        private const string RowSeparator = "  ";

        private static void DrawSpec(Transaction tr, BlockTableRecord space, RoadPlanModel model,
            Point3d insert, double scale, ObjectId laySpec, ObjectId layText, ObjectId style)
        {
            if (model.Spec.Count == 0) return;
            // The table starts 12 text heights plus 2 units below the insert point, whatever the
            // scale. With text height 0.4 that is 6.8 units down, below the plan, which extends up
            // and right from the insert point.
            double y = insert.Y - _textH * 12 - 2;
            double x = insert.X;
            AddText(tr, space, "Ведомость покрытий и водоотвода", new Point3d(x, y, 0), layText, style);
            y -= _textH * 3;
            foreach (RoadPlanSpecRow r in model.Spec)
            {
                // Each row reads name, value to one decimal with a dot and unit, joined by two
                // spaces. For example, value 12.34 becomes "12.3".
                string txt = r.Name + RowSeparator + r.Value.ToString("0.0", CultureInfo.InvariantCulture) + RowSeparator + r.Unit;
                AddText(tr, space, txt, new Point3d(x, y, 0), layText, style);
                // Each row gets an underline half a text height below its baseline and 120 text
                // heights long, and rows are three text heights apart.
                Line ln = new Line(new Point3d(x, y - _textH * 0.5, 0), new Point3d(x + _textH * 120, y - _textH * 0.5, 0)) { LayerId = laySpec };
                space.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
                y -= _textH * 3;
            }
        }

        private static void DrawLine(Transaction tr, BlockTableRecord space, CodeLineItem l,
            Func<double, double> X, Func<double, double> Y, ObjectId layer)
        {
            // Lines with fewer than two vertices cannot form a polyline and are skipped.
            if (l == null || l.Vertices.Count < 2) return;
            Polyline pl = new Polyline { LayerId = layer, Closed = l.Closed };
            for (int i = 0; i < l.Vertices.Count; i++)
                pl.AddVertexAt(i, new Point2d(X(l.Vertices[i].East), Y(l.Vertices[i].North)), 0, 0, 0);
            space.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
        }

        private static void AddText(Transaction tr, BlockTableRecord space, string s, Point3d pt, ObjectId layer, ObjectId style)
        {
            if (string.IsNullOrEmpty(s)) return;
            DBText t = new DBText { TextString = s, Height = _textH, Position = pt, LayerId = layer, TextStyleId = style };
            space.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
        }

        private static ObjectId EnsureLayer(Transaction tr, Database db, string name, short aci)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The layer table is opened only for reading when the layer already exists, and is
            // upgraded to write only when a new record has to be added.
            if (lt.Has(name)) return ((LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead)).ObjectId;
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci)
            };
            ObjectId id = lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }
    }
}
