/*
 * Moves TIN surfaces between the drawing and LandXML 1.2 files in both directions. Export takes
 * the surface names from SurfaceRegistry and lets the user pick some and a save path. It then
 * reads each surface's Face entities by stored handle in one transaction, welds coincident
 * vertices into a shared point list, and writes Pnts and Faces blocks with 1-based ids. Import
 * loads the whole file and keeps each Surface whose Definition has Pnts and Faces, at least three
 * points and one usable face. For each picked surface it asks for a free name, draws DBPoints and
 * Faces with the surface watcher suppressed, then registers the surface in a second transaction.
 * Dialog helpers turn any exception into null, which callers treat as cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;
using ZenroZo.GeoVol;
using Exception = System.Exception;

namespace zenroZo
{
    /// <summary>
    /// Обмен TIN-поверхностями с Civil 3D через LandXML.
    ///
    ///   ЭКСПXML (EXPXML) - выгрузка выбранных поверхностей чертежа в файл .xml.
    ///   ИМПXML  (IMPXML) - загрузка .xml; из него строятся объекты Face на слой с именем поверхности,
    ///                      точки - на свой слой, поверхность записывается в реестр.
    /// </summary>
    public static class LandXmlCommands
    {
        /// <summary>
        /// These constants feed PrintLoadMessage. CmdExportXml and CmdImportXml hold only the Latin
        /// names, while the CommandMethod attributes below register four aliases per command.
        /// </summary>
        public const string HelpDescription = "Обмен TIN-поверхностями с Civil 3D через LandXML";
        public const string CmdExportXml = "EXPXML";
        public const string CmdImportXml = "IMPXML";
        public const string HelpCommands =
            "ЭКСПXML, EXPXML (выгрузка), ИМПXML, IMPXML (загрузка)";

        /// <summary>
        /// Namespace given to every element the writer emits. The reader ignores namespaces and
        /// matches LocalName only, so it also reads files whose namespace differs.
        /// </summary>
        private const string LandXmlNs = "http://www.landxml.org/schema/LandXML-1.2";
        // сваривание совпадающих точек по округлению до этого шага
        private const double WeldTol = 0.0001; // 0.1 мм

        /// <summary>
        /// The null-conditional call means that without an editor nothing is printed and no
        /// exception is thrown.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }

        // =================================================================
        // ЭКСПОРТ: объекты Face чертежа -> LandXML
        // =================================================================
        [CommandMethod("EXPXML")]
        [CommandMethod("ЭКСПXML")]
        [CommandMethod("ЭКСПОРТXML")]
        [CommandMethod("EXPORTLANDXML")]
        public static void Export()
        {
            // Without an active document there is no database or editor, so the command returns
            // silently.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // 1) какие поверхности выгружать
            List<string> all;
            // Names are read in a short transaction that is committed before any dialog opens, so
            // no transaction is held while the user chooses.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                all = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                tr.Commit();
            }
            // A null or empty list ends the command before any dialog is shown.
            if (all == null || all.Count == 0) { ed.WriteMessage("\n[ЭКСПXML] В чертеже нет поверхностей. Выход."); return; }

            // ChooseSurfaces returns null when the dialog throws; both null and an empty pick
            // count as cancel.
            var pick = ChooseSurfaces(all, "Выгрузка в LandXML - какие поверхности?");
            if (pick == null || pick.Count == 0) { ed.WriteMessage("\nОтменено."); return; }

            // The default file name is the drawing name without extension, or surface when that is
            // blank.
            string path = AskSavePath(SafeDrawingName(doc));
            if (string.IsNullOrEmpty(path)) { ed.WriteMessage("\nОтменено."); return; }

            // 2) собираем TIN: уникальные вершины (со сваркой) + треугольники
            var surfaces = new List<(string Name, List<Point3d> Pts, List<(int, int, int)> Tris)>();
            // skippedDeleted counts handles that no longer resolve to a readable Face.
            // skippedBroken counts faces whose corners weld together. Both are summed over all
            // picked surfaces and reported once at the end.
            int skippedDeleted = 0, skippedBroken = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var name in pick)
                {
                    // A null handle list is treated as empty, which leads to the no-triangles
                    // message for that surface.
                    var handles = SurfaceRegistry.GetSurfaceHandles(tr, db, name) ?? new List<string>();
                    var pts = new List<Point3d>();
                    var tris = new List<(int, int, int)>();
                    // Maps rounded coordinates to an index in pts. It is recreated per surface, so
                    // vertex numbering restarts at zero for each Surface element.
                    var index = new Dictionary<(long, long, long), int>();

                    // Returns the index of the first point that falls into the same rounding cell,
                    // appending p when the cell is new.
                    int IndexOf(Point3d p)
                    {
                        // Each coordinate is divided by WeldTol and rounded to a long. Example: X
                        // 12.34567 gives 123456.7, rounded to 123457, and X 12.34571 gives
                        // 123457.1, also 123457. With equal Y and Z both points share one index.
                        // Math.Round rounds exact halves to even.
                        var k = ((long)Math.Round(p.X / WeldTol), (long)Math.Round(p.Y / WeldTol), (long)Math.Round(p.Z / WeldTol));
                        if (index.TryGetValue(k, out int i)) return i;
                        pts.Add(p); index[k] = pts.Count - 1; return pts.Count - 1;
                    }

                    foreach (var h in handles)
                    {
                        // Handles are stored as hex strings; TryId gives ObjectId.Null for blank,
                        // unparsable or unknown handles.
                        ObjectId id = TryId(db, h);
                        if (id.IsNull || id.IsErased) { skippedDeleted++; continue; }
                        // An entity that exists but is not a Face is counted together with the
                        // deleted ones.
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Face f)) { skippedDeleted++; continue; }
                        Point3d p0, p1, p2;
                        // Only vertices 0 to 2 are read, so each Face contributes one triangle and
                        // its fourth corner is not used.
                        try { p0 = f.GetVertexAt(0); p1 = f.GetVertexAt(1); p2 = f.GetVertexAt(2); }
                        catch (Exception) { skippedDeleted++; continue; }
                        // Welding happens before the degeneracy test, so two corners in the same
                        // rounding cell get equal indices. Points added for a rejected triangle
                        // stay in pts and are still written out.
                        int a = IndexOf(p0), b = IndexOf(p1), c = IndexOf(p2);
                        // вырожденные треугольники (схлопнувшиеся вершины) LandXML не любит - отбрасываем
                        if (a == b || b == c || a == c) { skippedBroken++; continue; }
                        tris.Add((a, b, c));
                    }
                    // A surface with no surviving triangle is left out of the file rather than
                    // written as an empty Definition.
                    if (tris.Count == 0)
                    {
                        ed.WriteMessage($"\n[ЭКСПXML] Поверхность \"{name}\": треугольников нет, пропущена.");
                        continue;
                    }
                    surfaces.Add((name, pts, tris));
                }
                // This transaction only reads; export changes nothing in the drawing.
                tr.Commit();
            }

            // When every picked surface was skipped, no file is created.
            if (surfaces.Count == 0)
            {
                ed.WriteMessage("\n[ЭКСПXML] Выгружать нечего. Выход.");
                return;
            }

            // Any exception from writing is reported and ends the command before the summary is
            // printed.
            try
            {
                WriteLandXml(path, surfaces);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[ЭКСПXML] Не удалось записать файл: " + ex.Message);
                return;
            }

            foreach (var s in surfaces)
                ed.WriteMessage($"\n[ЭКСПXML] \"{s.Name}\": точек {s.Pts.Count}, треугольников {s.Tris.Count}.");
            // Counts are printed only after the file was written.
            if (skippedDeleted > 0)
                ed.WriteMessage($"\n[ЭКСПXML] Пропущено граней, которых уже нет в чертеже: {skippedDeleted} " +
                                "(поверхность стоит перестроить).");
            if (skippedBroken > 0)
                ed.WriteMessage($"\n[ЭКСПXML] Пропущено вырожденных треугольников: {skippedBroken}.");
            ed.WriteMessage("\n[ЭКСПXML] Файл: " + path);
            ed.WriteMessage("\n[ЭКСПXML] В Civil 3D: Insert -> LandXML (команда _LANDXMLIN).");
        }

        /// <summary>
        /// Streams all surfaces into one document: root attributes, metric Units, Application, then
        /// one Surface with Pnts and Faces per tuple, in list order.
        /// </summary>
        private static void WriteLandXml(string path, List<(string Name, List<Point3d> Pts, List<(int, int, int)> Tris)> surfaces)
        {
            // UTF8Encoding(false) writes no byte order mark; output is indented with two spaces.
            var settings = new XmlWriterSettings
            {
                Indent = true, IndentChars = "  ",
                Encoding = new UTF8Encoding(false)
            };
            // Disposing the writer at the end of the using block flushes and closes the file.
            using (var w = XmlWriter.Create(path, settings))
            {
                // Local time is read once, so the date and time attributes describe the same
                // instant.
                var now = DateTime.Now;
                w.WriteStartDocument();
                w.WriteStartElement("LandXML", LandXmlNs);
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteAttributeString("version", "1.2");
                // Invariant culture keeps digits and separators fixed whatever the user's regional
                // settings are.
                w.WriteAttributeString("date", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                w.WriteAttributeString("time", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                w.WriteAttributeString("readOnly", "false");

                // единицы измерения - метрические
                w.WriteStartElement("Units", LandXmlNs);
                // Units declares meters; coordinates are written as stored in the drawing, with no
                // scaling.
                w.WriteStartElement("Metric", LandXmlNs);
                w.WriteAttributeString("linearUnit", "meter");
                w.WriteAttributeString("areaUnit", "squareMeter");
                w.WriteAttributeString("volumeUnit", "cubicMeter");
                w.WriteAttributeString("elevationUnit", "meter");
                w.WriteAttributeString("angularUnit", "decimal degrees");
                w.WriteAttributeString("directionUnit", "decimal degrees");
                w.WriteAttributeString("temperatureUnit", "celsius");
                w.WriteAttributeString("pressureUnit", "milliBars");
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("Application", LandXmlNs);
                w.WriteAttributeString("name", "zenroZo");
                w.WriteAttributeString("manufacturer", "zenroZo");
                w.WriteAttributeString("version", "1.0");
                w.WriteEndElement();

                w.WriteStartElement("Surfaces", LandXmlNs);
                foreach (var s in surfaces)
                {
                    w.WriteStartElement("Surface", LandXmlNs);
                    w.WriteAttributeString("name", s.Name);
                    w.WriteStartElement("Definition", LandXmlNs);
                    w.WriteAttributeString("surfType", "TIN");

                    // Point ids are 1-based: the point at index i gets id i+1, and coordinates are
                    // written as Y, X, Z. Example: drawing point X 500, Y 1200, Z 35.5 at index 0
                    // becomes P id 1 with text 1200 500 35.5.
                    w.WriteStartElement("Pnts", LandXmlNs);
                    for (int i = 0; i < s.Pts.Count; i++)
                    {
                        w.WriteStartElement("P", LandXmlNs);
                        w.WriteAttributeString("id", (i + 1).ToString(CultureInfo.InvariantCulture));
                        // Y X Z (Northing, Easting, высота) - стандарт LandXML
                        w.WriteString($"{Num(s.Pts[i].Y)} {Num(s.Pts[i].X)} {Num(s.Pts[i].Z)}");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();

                    w.WriteStartElement("Faces", LandXmlNs);
                    foreach (var t in s.Tris)
                    {
                        w.WriteStartElement("F", LandXmlNs);
                        // Faces use the same +1 shift so they refer to the ids above: triangle (0,
                        // 1, 2) is written as 1 2 3.
                        w.WriteString($"{t.Item1 + 1} {t.Item2 + 1} {t.Item3 + 1}");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();

                    w.WriteEndElement(); // Definition
                    w.WriteEndElement(); // Surface
                }
                w.WriteEndElement(); // Surfaces
                w.WriteEndElement(); // LandXML
                w.WriteEndDocument();
            }
        }

        /// <summary>
        /// Keeps up to four decimal places, drops trailing zeros and uses a dot separator: 12.34567
        /// becomes 12.3457, and 5.0 becomes 5. This precision matches the 0.0001 weld step.
        /// </summary>
        private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        // =================================================================
        // ИМПОРТ: LandXML -> объекты Face + регистр
        // =================================================================
        [CommandMethod("IMPXML")]
        [CommandMethod("ИМПXML")]
        [CommandMethod("ИМПОРТXML")]
        [CommandMethod("IMPORTLANDXML")]
        public static void Import()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Path dialog errors come back as null and count as cancel.
            string path = AskOpenPath();
            if (string.IsNullOrEmpty(path)) { ed.WriteMessage("\nОтменено."); return; }

            List<ParsedSurface> found;
            try
            {
                // Parse errors and XML errors both land in the catch below. warn holds only the
                // count of Surface elements without a TIN definition.
                found = ParseLandXml(path, out string warn);
                if (!string.IsNullOrEmpty(warn)) ed.WriteMessage(warn);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[ИМПXML] Не удалось разобрать файл: " + ex.Message);
                return;
            }
            // ParseLandXml has already dropped surfaces with fewer than three points or no valid
            // face, so they never reach the chooser.
            if (found.Count == 0)
            {
                ed.WriteMessage("\n[ИМПXML] В файле не найдено ни одной TIN-поверхности " +
                                "(ожидались элементы Surface/Definition/Pnts и Faces). Выход.");
                return;
            }

            // Only names are offered, and the pick is matched back to the parsed surfaces by name.
            var pick = ChooseSurfaces(found.Select(p => p.Name).ToList(), "Загрузка LandXML - какие поверхности взять?");
            if (pick == null || pick.Count == 0) { ed.WriteMessage("\nОтменено."); return; }

            // Because matching is by name, picking a name that several Surface elements share
            // imports all of them, each with its own name prompt. Cancelling one prompt skips only
            // that surface.
            foreach (var p in found.Where(q => pick.Contains(q.Name)))
                ImportOne(doc, db, ed, p);
        }

        /// <summary>
        /// Result of parsing one Surface element: points in drawing axes, triangles as indices into
        /// Points, and counts of faces dropped for the summary.
        /// </summary>
        private class ParsedSurface
        {
            public string Name = "";
            public List<Point3d> Points = new List<Point3d>();
            public List<(int, int, int)> Tris = new List<(int, int, int)>();
            /// <summary>
            /// Per-surface counters filled by the face loop and printed by ImportOne.
            /// </summary>
            public int SkippedInvisible, SkippedBadIndex;
        }

        /// <summary>
        /// Reads every Surface element at any depth, matching names by LocalName. The out warning
        /// stays empty unless some Surface lacked Definition, Pnts or Faces. Load and XML errors
        /// propagate to the caller.
        /// </summary>
        private static List<ParsedSurface> ParseLandXml(string path, out string warning)
        {
            warning = "";
            var result = new List<ParsedSurface>();
            // XDocument загружает файл в память целиком
            var doc = XDocument.Load(path);
            // Descendants is lazy; the query runs inside the foreach below.
            var surfaces = doc.Descendants().Where(e => e.Name.LocalName == "Surface");
            int skippedNoTin = 0;

            foreach (var surf in surfaces)
            {
                // Only the first Definition, Pnts and Faces child is read; any further ones are
                // ignored.
                var def = surf.Elements().FirstOrDefault(e => e.Name.LocalName == "Definition");
                if (def == null) { skippedNoTin++; continue; }
                var pnts = def.Elements().FirstOrDefault(e => e.Name.LocalName == "Pnts");
                var faces = def.Elements().FirstOrDefault(e => e.Name.LocalName == "Faces");
                if (pnts == null || faces == null) { skippedNoTin++; continue; }

                // A Surface without a name attribute is named LandXML, and ImportOne later lets
                // the user change it.
                var ps = new ParsedSurface
                {
                    Name = (string)surf.Attribute("name") ?? "LandXML"
                };

                // точки: номер (id)->индекс; порядок координат в файле Y X Z (Northing, Easting, высота)
                var idToIdx = new Dictionary<string, int>();
                foreach (var p in pnts.Elements().Where(e => e.Name.LocalName == "P"))
                {
                    // Text is split on spaces, tabs and line breaks, and empty tokens are dropped,
                    // so a run of whitespace counts as one separator.
                    var toks = (p.Value ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // A point with fewer than three numeric tokens is skipped without being
                    // counted. Faces that use its id then fail the lookup and count as bad index.
                    // Tokens after the third are ignored.
                    if (toks.Length < 3) continue;
                    if (!double.TryParse(toks[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double north)) continue;
                    if (!double.TryParse(toks[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double east)) continue;
                    if (!double.TryParse(toks[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z)) continue;
                    // Ids are compared as exact strings, so 1 and 01 are different ids.
                    string pid = (string)p.Attribute("id");
                    // Without an id, a point gets its 1-based position among accepted points, the
                    // same numbering the exporter writes.
                    if (pid == null) pid = (ps.Points.Count + 1).ToString(CultureInfo.InvariantCulture);
                    // For a repeated id the first point keeps the mapping. The later point is
                    // still added to Points, but no face can reach it.
                    if (!idToIdx.ContainsKey(pid)) idToIdx[pid] = ps.Points.Count;
                    // File order is north, east, height, and Point3d takes east as X. Example:
                    // text 1200 500 35.5 gives Point3d(500, 1200, 35.5).
                    ps.Points.Add(new Point3d(east, north, z));
                }

                // грани
                foreach (var f in faces.Elements().Where(e => e.Name.LocalName == "F"))
                {
                    // атрибут i="1" - грань помечена невидимой: такие грани не переносим
                    if ((((string)f.Attribute("i")) ?? "").Trim() == "1") { ps.SkippedInvisible++; continue; }
                    var toks = (f.Value ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // A face with fewer than three tokens counts as bad; any token after the third
                    // is ignored.
                    if (toks.Length < 3) { ps.SkippedBadIndex++; continue; }
                    // A face fails when any id is unknown or two ids map to the same index.
                    // Example: with ids 1, 2, 3 mapped to 0, 1, 2, F 1 2 3 becomes (0, 1, 2),
                    // while F 1 2 1 counts as bad.
                    if (!idToIdx.TryGetValue(toks[0], out int a) || !idToIdx.TryGetValue(toks[1], out int b) ||
                        !idToIdx.TryGetValue(toks[2], out int c) || a == b || b == c || a == c)
                    {
                        ps.SkippedBadIndex++;
                        continue;
                    }
                    ps.Tris.Add((a, b, c));
                }

                // Surfaces with fewer than three points or no triangles are dropped without a
                // message; only Definition-less ones are counted in the warning.
                if (ps.Points.Count >= 3 && ps.Tris.Count > 0) result.Add(ps);
            }

            if (skippedNoTin > 0)
                warning = $"\n[ИМПXML] Пропущено элементов Surface без TIN-определения (Pnts/Faces): {skippedNoTin}.";
            return result;
        }

        /// <summary>
        /// Geometry is committed first. The group and surface record are then written in a second
        /// transaction from the handles collected in the first.
        /// </summary>
        private static void ImportOne(Document doc, Database db, Editor ed, ParsedSurface ps)
        {
            // имя поверхности: берём из файла, спрашиваем, проверяем занятость;
            // слои называются по поверхности (грани и отдельный слой точек)
            string name = AskSurfaceName(ed, db, ps.Name);
            if (string.IsNullOrEmpty(name)) { ed.WriteMessage("\nОтменено."); return; }

            // Both layer names come from the sanitized surface name; the point layer adds a fixed
            // suffix.
            string gridLayer = SurfaceBuilder.SanitizeLayerName(name);
            string pointLayer = gridLayer + "_Точки";

            // handles collects DBPoint handles in the same order as ps.Points.
            var handles = new List<string>();
            List<string> faceHandles;
            // The file's triangulation is drawn as it is: the surface watcher must not rebuild it.
            using var suppress = SurfaceWatcher.Suppress();
            // The suppress scope opened above lasts until the method ends, so it also covers the
            // registry transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                SurfaceBuilder.EnsureLayer(tr, db, gridLayer);
                SurfaceBuilder.EnsureLayer(tr, db, pointLayer);
                // Entities go into whichever space is current.
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // Every parsed point is drawn, including points that no triangle uses.
                foreach (var p in ps.Points)
                {
                    var dbp = new DBPoint(p) { Layer = pointLayer };
                    btr.AppendEntity(dbp);
                    tr.AddNewlyCreatedDBObject(dbp, true);
                    handles.Add(dbp.Handle.ToString());
                }

                // Triangle indices are passed unchanged because they index ps.Points, the same
                // list handed to MakeFaces.
                var tris = ps.Tris.Select(t => new DelaunayTriangulator.Triangle(t.Item1, t.Item2, t.Item3)).ToList();
                faceHandles = SurfaceBuilder.MakeFaces(tr, btr, ps.Points, tris, gridLayer);
                tr.Commit();
            }

            // регистр - отдельная транзакция
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The group is built from the face handles, and its handle is stored in the
                // surface record along with the face and point handles.
                string groupHandle = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, faceHandles);
                SurfaceRegistry.WriteSurfaceRecord(tr, db, name, faceHandles, handles, null, groupHandle);
                tr.Commit();
            }

            ed.WriteMessage($"\n[ИМПXML] Поверхность \"{name}\": точек {ps.Points.Count}, " +
                            $"треугольников {ps.Tris.Count}. Точки - на слое {pointLayer}, грани - на {gridLayer}.");
            // Skip counts are printed only when they are nonzero.
            if (ps.SkippedInvisible > 0)
                ed.WriteMessage($"\n[ИМПXML] Пропущено граней, помеченных в файле как невидимые: {ps.SkippedInvisible} " +
                                "(обычно это куски, вырезанные границей).");
            if (ps.SkippedBadIndex > 0)
                ed.WriteMessage($"\n[ИМПXML] Пропущено граней с непонятными индексами вершин: {ps.SkippedBadIndex}.");
            // Warns that a full rebuild replaces the file's triangulation with a Delaunay one
            // built from the points.
            ed.WriteMessage("\n[ИМПXML] ВАЖНО: сейчас показана ТРИАНГУЛЯЦИЯ ИЗ ФАЙЛА. При полной перестройке поверхности " +
                            "она заменится нашей (Делоне по точкам) - рёбра по структурным линиям и вырезы границ " +
                            "при этом потеряются. Если поверхность нужна ровно как в файле - не перестраивайте её.");
        }

        // ----------------------------------------------------------------
        // общие мелкие вспомогательные
        // ----------------------------------------------------------------
        private static List<string> ChooseSurfaces(List<string> names, string title)
        {
            // Any exception from the chooser becomes null, which both commands treat as cancel.
            try { return GeoChoose.Many(names, title, true, null); } catch (Exception) { return null; }
        }

        // именование поверхности: просим имя, отклоняем пустое/недопустимое/занятое
        private static string AskSurfaceName(Editor ed, Database db, string suggested)
        {
            // The default starts from the file's trimmed name, or LandXML when that is blank.
            string def = string.IsNullOrWhiteSpace(suggested) ? "LandXML" : suggested.Trim();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A name the registry rejects is replaced by LandXML before the search for a free
                // name.
                if (!SurfaceRegistry.ValidateSurfaceName(def, out _)) def = "LandXML";
                if (SurfaceRegistry.SurfaceExists(tr, db, def))
                {
                    // Appends the first free counter from 2 upward. Example: if Ground and Ground
                    // (2) exist, the default becomes Ground (3).
                    int i = 2; while (SurfaceRegistry.SurfaceExists(tr, db, $"{def} ({i})")) i++;
                    def = $"{def} ({i})";
                }
                tr.Commit();
            }
            // Loops until the user enters a valid, unused name or cancels; an empty entry takes
            // the default.
            while (true)
            {
                var pso = new PromptStringOptions("\nИмя поверхности <" + def + ">: ") { AllowSpaces = true };
                var res = ed.GetString(pso);
                // Escape or any other non-OK status cancels and returns null.
                if (res.Status != PromptStatus.OK) return null;
                string name = string.IsNullOrWhiteSpace(res.StringResult) ? def : res.StringResult.Trim();
                if (!SurfaceRegistry.ValidateSurfaceName(name, out string error))
                {
                    ed.WriteMessage("\nНедопустимое имя: " + error);
                    continue;
                }
                // Existence is checked again for the entered name, since it can differ from the
                // default.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    bool exists = SurfaceRegistry.SurfaceExists(tr, db, name);
                    tr.Commit();
                    if (exists)
                    {
                        ed.WriteMessage($"\nПоверхность \"{name}\" уже есть. Введите другое имя.");
                        continue;
                    }
                }
                return name;
            }
        }

        private static string AskSavePath(string defName)
        {
            // Any exception from the save dialog is turned into null, which Export treats as
            // cancel.
            try { return GeoLastFolder.SaveFile("Сохранить LandXML", "LandXML (*.xml)|*.xml", defName + ".xml", "xml"); }
            catch (Exception) { return null; }
        }

        private static string AskOpenPath()
        {
            // Unlike the save dialog, the open dialog also offers an all-files filter.
            try { return GeoLastFolder.OpenFile("Открыть LandXML", "LandXML (*.xml)|*.xml|Все файлы (*.*)|*.*"); }
            catch (Exception) { return null; }
        }

        private static string SafeDrawingName(Document doc)
        {
            try
            {
                // doc.Name can be a full path, so only the file name without extension is kept.
                string nm = System.IO.Path.GetFileNameWithoutExtension(doc.Name);
                return string.IsNullOrWhiteSpace(nm) ? "surface" : nm;
            }
            catch (Exception) { return "surface"; }
        }

        /// <summary>
        /// Turns a stored handle string into an ObjectId of this database. It returns ObjectId.Null
        /// on blank input, a parse error, overflow or an unknown handle.
        /// </summary>
        private static ObjectId TryId(Database db, string handleStr)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handleStr)) return ObjectId.Null;
                // Handles are parsed as base 16: the string 1A3 gives 419.
                var h = new Handle(Convert.ToInt64(handleStr, 16));
                // Erased objects are filtered afterwards by the caller's IsErased check.
                return db.TryGetObjectId(h, out ObjectId id) ? id : ObjectId.Null;
            }
            catch (Exception) { return ObjectId.Null; }
        }
    }
}
