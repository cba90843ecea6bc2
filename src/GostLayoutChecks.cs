/*
 * Scans every entity of one block table record in the caller's transaction and sorts it into a
 * Scan: closed four-vertex polylines, viewports, recognised block references with their texts and
 * attributes, and single-line and multiline text. The scope flags then choose which check groups
 * read that Scan. Each check appends GostIssue entries to a shared list, and Sort orders the list
 * with errors first. The Scan is filled once and only read afterwards, so the checks do not depend
 * on each other's order. Sizes in drawing units are converted to paper millimetres by multiplying
 * by opt.PaperK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

namespace zenroZo
{
    /// <summary>Проверки оформления чертежа по ГОСТ Р 21.101, ГОСТ Р 51872 и ГОСТ 2.301/304/307.</summary>
    public static class GostLayoutChecks
    {
        /// <summary>
        /// Sheet sizes in millimetres, given with the width as the first value. CheckFrame also
        /// accepts the two values swapped, each within 1 mm.
        /// </summary>
        private static readonly (string Name, double W, double H)[] Formats = new (string Name, double W, double H)[]
        {
            ("А4", 210, 297), ("А3", 420, 297), ("А2", 594, 420), ("А1", 841, 594), ("А0", 1189, 841)
        };
        // Ряд шрифтов ГОСТ 2.304
        private static readonly double[] FontRow = { 2.5, 3.5, 5.0, 7.0, 10.0, 14.0, 20.0, 28.0, 40.0 };

        /// <summary>
        /// MarkPrefix tests these in order with ordinal, case-sensitive StartsWith and returns the
        /// first match. None of them is a prefix of another, so the order does not change the
        /// result.
        /// </summary>
        internal static readonly string[] MarkPrefixes = { "DEVPTS2_", "DEVPTS_", "VDOTK_", "VDPAIR_", "GP_MARK_" };

        /// <summary>
        /// Holds the entity references collected by Run. They are only valid while the transaction
        /// passed to Run stays open.
        /// </summary>
        private sealed class Scan
        {
            /// <summary>
            /// These are only candidates. Whether the sides run along the axes is checked later by
            /// RectBox.
            /// </summary>
            public readonly List<Polyline> Rects = new List<Polyline>();
            /// <summary>
            /// Keeps the definition and the matched prefix with each insert, so later checks need
            /// not reopen the definition or test its name again.
            /// </summary>
            public readonly List<(BlockReference Br, BlockTableRecord Def, string Prefix)> Marks = new List<(BlockReference, BlockTableRecord, string)>();
            public readonly List<BlockReference> Stamps = new List<BlockReference>();
            public readonly List<BlockReference> LeftStamps = new List<BlockReference>();
            public readonly List<BlockReference> ViewTitles = new List<BlockReference>();
            public readonly List<Viewport> Viewports = new List<Viewport>();
            /// <summary>
            /// Id is the block reference for texts taken from a mark definition or an attribute, so
            /// a font issue points at the insert rather than at the text inside the definition.
            /// </summary>
            public readonly List<(ObjectId Id, double H)> Texts = new List<(ObjectId, double)>();
            /// <summary>
            /// Can hold null text values, which CheckAgreement and CheckSystems filter out.
            /// </summary>
            public readonly List<string> AllText = new List<string>();
            public readonly List<DBText> ElevTexts = new List<DBText>(); // подписи отклонений
        }

        /// <summary>Префикс блока-метки из перечня, иначе null.</summary>
        internal static string MarkPrefix(string blockName)
        {
            foreach (string p in MarkPrefixes)
                if (blockName.StartsWith(p, StringComparison.Ordinal)) return p;
            return null;
        }

        /// <summary>
        /// Runs every check group.
        /// </summary>
        public static List<GostIssue> Run(Transaction tr, Database db, ObjectId spaceId,
            GostCheckOptions opt)
        {
            return Run(tr, db, spaceId, opt, GostScope.All);
        }

        /// <summary>
        /// spaceId must name a BlockTableRecord, otherwise the cast below throws. The returned list
        /// is already sorted by severity.
        /// </summary>
        public static List<GostIssue> Run(Transaction tr, Database db, ObjectId spaceId,
            GostCheckOptions opt, GostScope scope)
        {
            var issues = new List<GostIssue>();
            var s = new Scan();
            var ms = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);

            foreach (ObjectId id in ms)
            {
                try
                {
                    // Non-entity objects in the record are skipped.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    // The if/else chain puts each entity into at most one bucket.
                    if (ent is Polyline pl && pl.Closed && pl.NumberOfVertices == 4) s.Rects.Add(pl);
                    else if (ent is Viewport vp) { if (vp.Number != 1) s.Viewports.Add(vp); }
                    else if (ent is BlockReference br)
                    {
                        // The definition is opened only to read its name and, for marks, its
                        // DBText entities.
                        var bd = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        string markPrefix = MarkPrefix(bd.Name);
                        if (markPrefix != null)
                        {
                            s.Marks.Add((br, bd, markPrefix));
                            // The absolute X scale is used, so a mirrored insert does not give a
                            // negative text height.
                            double mk = Math.Abs(br.ScaleFactors.X);
                            // Only DBText inside the definition is counted. MText in a mark
                            // definition is not collected.
                            foreach (ObjectId tid in bd)
                                if (tr.GetObject(tid, OpenMode.ForRead) is DBText tt)
                                { s.Texts.Add((br.ObjectId, tt.Height * mk * opt.PaperK)); s.AllText.Add(tt.TextString); }
                        }
                        else if (bd.Name == "GEODESAI_ДОП_ФОРМА3") s.LeftStamps.Add(br);
                        else if (bd.Name == "GEODESAI_НАИМЕНОВАНИЕ_СХЕМЫ") s.ViewTitles.Add(br);
                        else if (bd.Name.StartsWith("GEODESAI_ФОРМА", StringComparison.Ordinal)) s.Stamps.Add(br);
                        // Attributes are read for every block reference, including marks and
                        // stamps. Their height is multiplied by PaperK only, not by the insert
                        // scale.
                        foreach (ObjectId aid in br.AttributeCollection)
                            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference at)
                            { s.Texts.Add((br.ObjectId, at.Height * opt.PaperK)); s.AllText.Add(at.TextString); }
                    }
                    else if (ent is DBText t)
                    {
                        s.Texts.Add((id, t.Height * opt.PaperK));
                        s.AllText.Add(t.TextString);
                        // Exact, case-sensitive layer-name match.
                        if (t.Layer == "Откл_высот") s.ElevTexts.Add(t);
                    }
                    else if (ent is MText mt)
                    {
                        s.Texts.Add((id, mt.TextHeight * opt.PaperK));
                        s.AllText.Add(mt.Text);
                    }
                }
                catch { /* объект в процессе удаления / не читается - пропускаем */ }
            }

            // GostScope is tested as bit flags, so several groups can run in one call.
            if ((scope & GostScope.SheetContent) != 0)
            {
                CheckFrame(s, opt, issues);
                CheckStamp(tr, s, issues);
                CheckSheetContent(tr, s, issues);
            }
            if ((scope & GostScope.ModelContent) != 0)
            {
                CheckArrows(tr, s, opt, issues);
                CheckDeviationLabels(tr, s, issues);
                CheckAgreement(tr, s, issues);
            }
            CheckFonts(s, issues);   // шрифт проверяется и там, где надписей отклонений нет
            if ((scope & GostScope.SheetContent) != 0)
                CheckSystems(s, issues);
            // The returned list is a new sorted copy.
            return Sort(issues);
        }

        /// <summary>Сортировка по важности: сначала ошибки, затем замечания.</summary>
        internal static List<GostIssue> Sort(List<GostIssue> list)
        {
            // OrderBy is stable, so issues with the same severity keep the order in which the
            // checks added them.
            return list.OrderBy(i => SeverityOrder(i.Severity)).ToList(); // Ошибка, затем Замечание
        }
        /// <summary>
        /// Any severity other than the two known ones sorts last with rank 2.
        /// </summary>
        internal static int SeverityOrder(string sev) { if (sev == "Ошибка") return 0; if (sev == "Замечание") return 1; return 2; }

        internal static bool ContainsIgnoreCase(string t, string w) { return t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Formats a value with one decimal and a comma separator, for example 2.449 becomes "2,4".
        /// </summary>
        private static string Mm(double v) => v.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU"));

        /// <summary>Габарит полилинии с четырьмя вершинами, если её стороны идут по осям.</summary>
        private static bool RectBox(Polyline pl, out Extents3d box)
        {
            // box stays empty when the method returns false.
            box = new Extents3d();
            Point2d p0 = pl.GetPoint2dAt(0), p1 = pl.GetPoint2dAt(1), p2 = pl.GetPoint2dAt(2), p3 = pl.GetPoint2dAt(3);
            // Each of the sides 0–1, 1–2 and 2–3 must be vertical or horizontal within 1e-6.
            bool rectGeom = (Math.Abs(p0.X - p1.X) < 1e-6 || Math.Abs(p0.Y - p1.Y) < 1e-6)
                         && (Math.Abs(p1.X - p2.X) < 1e-6 || Math.Abs(p1.Y - p2.Y) < 1e-6)
                         && (Math.Abs(p2.X - p3.X) < 1e-6 || Math.Abs(p2.Y - p3.Y) < 1e-6);
            if (!rectGeom) return false;
            // The extents come from the polyline's geometry, not from the vertices read above.
            box = pl.GeometricExtents;
            return true;
        }

        private static void CheckFrame(Scan s, GostCheckOptions opt, List<GostIssue> issues)
        {
            // Only boxes that pass RectBox take part, both as outer frames and as inner-frame
            // candidates.
            var boxes = new List<(Polyline Pl, Extents3d Box)>();
            foreach (var pl in s.Rects)
                if (RectBox(pl, out var ex)) boxes.Add((pl, ex));

            // Counts the boxes that matched a sheet size. Inner frames are smaller than any
            // format, so they do not normally add to it.
            int frameParts = 0;
            foreach (var (pl, box) in boxes)
            {
                // Example: with PaperK 1, a box of 420 × 297 units matches A3 in the landscape
                // test.
                double w = (box.MaxPoint.X - box.MinPoint.X) * opt.PaperK, h = (box.MaxPoint.Y - box.MinPoint.Y) * opt.PaperK;
                foreach (var (name, fw, fh) in Formats)
                {
                    bool land = Math.Abs(w - fw) <= 1 && Math.Abs(h - fh) <= 1;   // альбомная: fw × fh
                    bool port = Math.Abs(w - fh) <= 1 && Math.Abs(h - fw) <= 1;   // книжная: fh × fw
                    if (!land && !port) continue;
                    // For an A4 outer box of 210 × 297 mm, the inner frame searched for below is
                    // 185 × 287 mm. It is offset by 20 mm on the left and 5 mm on each other side,
                    // each within 1 mm.
                    frameParts++;
                    // ГОСТ Р 21.101: внутренняя рамка с полями 20 мм слева и 5 мм с остальных сторон
                    bool inner = boxes.Any(o =>
                        Math.Abs((o.Box.MinPoint.X - box.MinPoint.X) * opt.PaperK - 20) <= 1 &&
                        Math.Abs((box.MaxPoint.X - o.Box.MaxPoint.X) * opt.PaperK - 5)  <= 1 &&
                        Math.Abs((o.Box.MinPoint.Y - box.MinPoint.Y) * opt.PaperK - 5)  <= 1 &&
                        Math.Abs((box.MaxPoint.Y - o.Box.MaxPoint.Y) * opt.PaperK - 5)  <= 1);
                    if (!inner)
                        issues.Add(new GostIssue { Severity = "Ошибка", Category = "Рамка", Id = pl.ObjectId,
                            Text = $"Формат {name}: нет внутренней рамки с полями 20/5/5/5 мм (ГОСТ Р 21.101)" });
                    // Only the first matching format is used, so each outer box yields at most one
                    // frame issue.
                    break;
                }
            }
            if (frameParts == 0)
            {
                // The scale label is 1000 / PaperK, so PaperK 2 gives "масштаб 1:500".
                string sc = Math.Abs(opt.PaperK - 1.0) < 1e-9 ? "лист 1:1"
                    : "масштаб 1:" + (1000.0 / opt.PaperK).ToString("0.###", CultureInfo.InvariantCulture);
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Рамка",
                    Text = $"Не найдена рамка формата А4–А0 ({sc}; ГОСТ 2.301)" });
            }
        }

        private static void CheckStamp(Transaction tr, Scan s, List<GostIssue> issues)
        {
            // Without any stamp there is a single error and the attribute checks are skipped.
            if (s.Stamps.Count == 0)
            {
                issues.Add(new GostIssue { Severity = "Ошибка", Category = "Основная надпись",
                    Text = "Нет основной надписи (форма 3 ГОСТ Р 21.101, ГОСТ Р 51872 п. 5.6) - кнопка «Штамп ГОСТ»" });
                return;
            }
            // обязательные графы основной надписи
            var req = new Dictionary<string, string> {
                {"SHIFR","Обозначение"}, {"OBJ","Объект/изделие"}, {"TITLE","Наименование исполнительной схемы"},
                {"SHEET","Лист"}, {"SHEETS","Листов"}, {"ORG","Организация"}, {"R1_NAME","Фамилия разработчика"} };
            // Each stamp is checked separately, so several stamps can report the same empty field.
            // A required tag that is missing from a stamp raises nothing; only a present but blank
            // value does.
            foreach (var br in s.Stamps)
            {
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    try
                    {
                        // An attribute that cannot be read is skipped by the empty catch.
                        var at = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                        if (!req.TryGetValue(at.Tag, out var gname)) continue;
                        if (string.IsNullOrWhiteSpace(at.TextString))
                            issues.Add(new GostIssue { Severity = "Замечание", Category = "Основная надпись", Id = br.ObjectId,
                                Text = $"Не заполнена графа «{gname}»" });
                    }
                    catch { }
                }
            }
        }

        private static void CheckSheetContent(Transaction tr, Scan s, List<GostIssue> issues)
        {
            // Returns an empty string when the tag is absent, so a missing TITLE is treated like a
            // blank one.
            string Attr(BlockReference br, string tag)
            {
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference at && at.Tag == tag)
                        return at.TextString;
                return "";
            }
            // The left-field block GEODESAI_ДОП_ФОРМА3 lands in LeftStamps in Run, not in Stamps,
            // so it does not count here even though its name contains ФОРМА3.
            bool hasOrient = s.Stamps.Any(br => ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                .Name.IndexOf("ФОРМА3", StringComparison.OrdinalIgnoreCase) >= 0);
            if (hasOrient && s.LeftStamps.Count == 0)
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Основная надпись",
                    Text = "Нет дополнительных граф 10–13 и 20–22 на поле для подшивки у левой линии рамки (форма 3 ГОСТ Р 21.101)" });

            // Графа 4 - наименование схемы; над видом размещают его название
            if (s.Stamps.Any(br => !string.IsNullOrWhiteSpace(Attr(br, "TITLE"))) && s.Viewports.Count > 0 && s.ViewTitles.Count == 0)
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Наименование схемы",
                    Text = "Наименование из графы 4 не продублировано над основным видовым экраном" });
            // Fires once if any view-title block has an empty or missing TITLE attribute.
            if (s.ViewTitles.Any(br => string.IsNullOrWhiteSpace(Attr(br, "TITLE"))))
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Наименование схемы",
                    Text = "Пустая надпись наименования схемы над видовым экраном" });
        }

        /// <summary>
        /// Measures arrowheads in every mark definition. It reports each head whose angle or paper
        /// length is out of range, then compares head sizes across the whole drawing.
        /// </summary>
        private static void CheckArrows(Transaction tr, Scan s, GostCheckOptions opt, List<GostIssue> issues)
        {
            // Стрелки линии выноски: у Polyline - сегмент с шириной, у GP_MARK_ - Solid
            var sizes = new List<double>();
            foreach (var (br, def, prefix) in s.Marks)
            {
                // Converts definition units to paper millimetres through the insert's scale and
                // PaperK.
                double k = Math.Abs(br.ScaleFactors.X) * opt.PaperK;
                var pts = new List<(double L, double Ang)>();
                try
                {
                    foreach (ObjectId fid in def)
                    {
                        var ent = tr.GetObject(fid, OpenMode.ForRead);
                        // For a three-vertex polyline, the segment from vertex 1 to vertex 2 is
                        // the head. Its start width is the base, and the full angle is 2·atan(half
                        // width / length). Example: width 1 and length 2.75 give 2·atan(0.182) ≈
                        // 20.6°.
                        if (ent is Polyline p && p.NumberOfVertices == 3 && p.GetStartWidthAt(1) > 0)
                        {
                            double chord = p.GetPoint2dAt(1).GetDistanceTo(p.GetPoint2dAt(2));
                            double half = p.GetStartWidthAt(1) / 2;
                            if (chord > 1e-9)
                                pts.Add((chord * k, 2 * Math.Atan(half / chord) * 180 / Math.PI));
                        }
                        else if (ent is Solid sol && prefix == "GP_MARK_")
                        {
                            // ось стрелки - от третьей вершины к первой, длина и полуширина - по второй вершине
                            var pA = sol.GetPointAt(0); var pB = sol.GetPointAt(1); var pC = sol.GetPointAt(2);
                            // A degenerate axis skips only this Solid, not the whole mark.
                            var axis = new Vector2d(pA.X - pC.X, pA.Y - pC.Y);
                            if (axis.Length < 1e-9) continue;
                            axis = axis.GetNormal();
                            var ba = new Vector2d(pA.X - pB.X, pA.Y - pB.Y);
                            // Projecting B→A onto the unit axis gives the head length, and the
                            // cross product with the unit axis gives the half width.
                            double chord = ba.DotProduct(axis);
                            double halfW = Math.Abs(ba.X * axis.Y - ba.Y * axis.X);
                            if (chord > 1e-9)
                                pts.Add((chord * k, 2 * Math.Atan(halfW / chord) * 180 / Math.PI));
                        }
                    }
                }
                catch { continue; }

                // Heads with the same paper length, rounded to 0.01 mm, count once per mark. Equal
                // heads in different marks are all added to sizes.
                foreach (var (L, ang) in pts.GroupBy(x => Math.Round(x.L, 2)).Select(g => g.First()))
                {
                    sizes.Add(L);
                    // The accepted band is 17° to 23° inclusive.
                    if (ang < 17 || ang > 23)
                        issues.Add(new GostIssue { Severity = "Ошибка", Category = "Стрелки", Id = br.ObjectId,
                            Text = $"Угол стрелки {ang:0}° (по ГОСТ 2.307 ≈20°)" });
                    // The 2.45 mm threshold keeps a nominal 2.5 mm head from failing on rounding.
                    if (L < 2.45)
                        issues.Add(new GostIssue { Severity = "Ошибка", Category = "Стрелки", Id = br.ObjectId,
                            Text = $"Длина наконечника {Mm(L)} мм на бумаге (по ГОСТ 2.307 не менее 2,5 мм)" });
                }
            }
            // Стрелки на чертеже - всех примерно одинакового размера
            if (sizes.Count > 1 && sizes.Max() / sizes.Min() > 1.25)
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Стрелки",
                    Text = $"Стрелки разного размера: от {Mm(sizes.Min())} до {Mm(sizes.Max())} мм (ГОСТ 2.307 п. 5.20: примерно одинаковые на всём чертеже)" });
        }

        /// <summary>
        /// Groups the collected text heights and reports each group whose height is 1.8 mm or lies
        /// outside the font row.
        /// </summary>
        private static void CheckFonts(Scan s, List<GostIssue> issues)
        {
            // Zero and negative heights are ignored. Heights are rounded to 0.1 mm, and each group
            // gives at most one issue, pointing at its first text.
            var groups = s.Texts.Where(t => t.H > 0).GroupBy(t => Math.Round(t.H, 1)).OrderBy(g => g.Key);
            foreach (var g in groups)
            {
                double h = g.Key; int cnt = g.Count();
                if (Math.Abs(h - 1.8) <= 0.05)
                {
                    issues.Add(new GostIssue { Severity = "Замечание", Category = "Шрифт", Id = g.First().Id,
                        Text = $"Шрифт 1,8 мм у {cnt} надписей - по ГОСТ 2.304 не рекомендуется" });
                    continue;
                }
                // When two row values are equally near, the smaller one is taken because OrderBy
                // is stable. Example: 2.6 against 2.5 is 4% and is reported, while 3.6 against 3.5
                // is 2.9% and passes.
                double nearest = FontRow.OrderBy(r => Math.Abs(r - h)).First();
                if (Math.Abs(h - nearest) / nearest > 0.03)
                    issues.Add(new GostIssue { Severity = "Замечание", Category = "Шрифт", Id = g.First().Id,
                        Text = $"Высота шрифта {Mm(h)} мм у {cnt} надписей - нет в ряду ГОСТ 2.304 (2,5; 3,5; 5; 7...)" });
            }
        }

        /// <summary>
        /// Reports decimal values in mark texts, and height deviations on the Откл_высот layer that
        /// have no sign.
        /// </summary>
        private static void CheckDeviationLabels(Transaction tr, Scan s, List<GostIssue> issues)
        {
            // Отклонения в метках указывают в мм целым числом
            foreach (var (br, def, _) in s.Marks)
            {
                try
                {
                    foreach (ObjectId tid in def)
                        if (tr.GetObject(tid, OpenMode.ForRead) is DBText t)
                        {
                            string txt = t.TextString.Trim();
                            // Only texts made solely of digits, commas and dots with at least one
                            // separator are reported. "12,5" is reported, while "12" and "-1,5"
                            // are not.
                            if (txt.Length > 0 && txt.All(ch => char.IsDigit(ch) || ch == ',' || ch == '.')
                                && (txt.Contains(',') || txt.Contains('.')))
                                issues.Add(new GostIssue { Severity = "Замечание", Category = "Подписи отклонений", Id = br.ObjectId,
                                    Text = $"Отклонение «{txt}» - в мм указывают целым числом" });
                        }
                }
                catch { }
            }

            foreach (var t in s.ElevTexts)
            {
                // After trimming, an empty string is not accepted and is reported.
                string v = t.TextString.Trim();
                // Accepts a leading ASCII hyphen as well as the U+2212 minus sign. "5" is reported
                // and "+5" passes.
                bool ok = v == "0" || v == "±0" || string.Equals(v, "н.с.", StringComparison.OrdinalIgnoreCase)
                          || v.StartsWith("+") || v.StartsWith("-") || v.StartsWith("−");
                if (!ok)
                    issues.Add(new GostIssue { Severity = "Ошибка", Category = "Подписи отклонений", Id = t.ObjectId,
                        Text = $"Отклонение по высоте «{v}» без знака + или − (ГОСТ Р 51872, Б.3)" });
            }
        }

        /// <summary>Метка работ красным цветом (ACI 1) - сигнал выхода за допуск на этой точке.</summary>
        internal static bool IsRedMark(Transaction tr, BlockTableRecord def)
        {
            // Only an explicit ColorIndex of 1 counts. Entities whose colour is ByLayer or ByBlock
            // are not red here, whatever their layer colour. An entity that cannot be read is
            // skipped.
            foreach (ObjectId fid in def)
                try { if (tr.GetObject(fid, OpenMode.ForRead) is Entity e && e.ColorIndex == 1) return true; }
                catch { }
            return false;
        }

        /// <summary>
        /// When any mark is red, the drawing must contain text with the word stem "согласов" in any
        /// case. Otherwise one error is attached to the first red mark.
        /// </summary>
        private static void CheckAgreement(Transaction tr, Scan s, List<GostIssue> issues)
        {
            var red = s.Marks.Where(m => IsRedMark(tr, m.Def)).ToList();
            if (red.Count == 0) return;
            // The search runs over all collected text, including attributes and mark texts, as a
            // case-insensitive substring.
            bool has = s.AllText.Any(t => t != null && t.IndexOf("согласов", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!has)
                issues.Add(new GostIssue { Severity = "Ошибка", Category = "Согласование", Id = red[0].Br.ObjectId,
                    Text = $"Есть отклонения больше допуска ({red.Count} меток), но нет надписи о согласовании с проектировщиком (ГОСТ Р 51872, п. 5.5)" });
        }

        private static void CheckSystems(Scan s, List<GostIssue> issues)
        {
            // Each system is found by case-insensitive substring tests over all collected text,
            // and a missing one adds one remark.
            var all = s.AllText.Where(t => t != null).ToList();
            // "СК " needs a trailing space, so a bare "СК" at the end of a text does not count
            // unless "СК42", "МСК" or "Датум" also appears.
            bool coord = all.Any(t => ContainsIgnoreCase(t, "СК ") || ContainsIgnoreCase(t, "СК42") || ContainsIgnoreCase(t, "МСК") || ContainsIgnoreCase(t, "Датум"));
            bool height = all.Any(t => ContainsIgnoreCase(t, "Балтийск") || ContainsIgnoreCase(t, "указана отн") || ContainsIgnoreCase(t, "отн. уровня") || ContainsIgnoreCase(t, "уровня моря"));
            if (!coord)
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Системы координат", Text = "Не указана система координат (ГОСТ Р 51872, п. 5.10)" });
            if (!height)
                issues.Add(new GostIssue { Severity = "Замечание", Category = "Системы координат", Text = "Не указана система высот (ГОСТ Р 51872, п. 5.10)" });
        }
    }
}
