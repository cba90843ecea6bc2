/*
 * Scans one block space for survey points (DBPoint entities tagged with a ZENROZO_PT number) and
 * for mark block references, then reports issues. It flags repeated point numbers, marks whose
 * stored calculation is missing, altered or no longer matches the geometry, and, when a survey
 * file is set, points that differ from that file. Run collects points and marks in a single pass
 * and keeps only the first point for each number. It passes that same dictionary to CheckMarks and
 * CheckSurveyFile, which append to one shared issue list. Differences are multiplied by 1000 and
 * compared in millimetres against TolMm, so drawing units are treated as metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace zenroZo
{
    /// <summary>
    /// Проверки готового чертежа (вкладка Чертеж): метки не должны быть изменены после
    /// расчёта; точки чертежа должны соответствовать файлу съёмки, если он задан.
    /// </summary>
    public static class GostTamperChecks
    {
        /// <summary>
        /// Shared by Same, the survey XY distance and the survey Z check; every compared value is
        /// in millimetres.
        /// </summary>
        const double TolMm = 1.0;   // допуск совпадения координат, мм

        public static List<GostIssue> Run(Transaction tr, Database db, ObjectId spaceId, GostCheckOptions opt)
        {
            var issues = new List<GostIssue>();
            // Maps a point number to the first DBPoint carrying it; later duplicates go only into
            // dups, so every later check uses the first point's position.
            var points = new Dictionary<string, (ObjectId Id, Point3d Pos)>(StringComparer.Ordinal);
            // Counts start at 2 on the first repeat because the stored first occurrence counts as
            // one, so three points named 5 give dups["5"] = 3.
            var dups = new Dictionary<string, int>(StringComparer.Ordinal);
            var marks = new List<(BlockReference br, BlockTableRecord def, string kind)>();

            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // Entities that cannot be opened, or whose block definition fails to open, are
                // skipped silently rather than aborting the whole check.
                try
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is DBPoint dp)
                    {
                        string pt = PointName(dp);
                        // Points without a number take no part in any check.
                        if (pt == "") continue;
                        if (points.ContainsKey(pt))
                            dups[pt] = dups.TryGetValue(pt, out int c) ? c + 1 : 2;
                        else
                            points[pt] = (id, dp.Position);
                    }
                    else if (ent is BlockReference br)
                    {
                        var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        // MarkPrefix gives null for blocks that are not marks; the returned prefix
                        // is kept as kind, and CheckMarks later skips GP_MARK_.
                        string kind = GostLayoutChecks.MarkPrefix(def.Name);
                        if (kind != null) marks.Add((br, def, kind));
                    }
                }
                catch { }
            }

            // One remark per repeated number, attached to the first point with that number.
            foreach (var kv in dups)
                issues.Add(new GostIssue
                {
                    Severity = "Замечание", Category = "Точки", Id = points[kv.Key].Id,
                    Text = $"Номер точки «{kv.Key}» встречается {kv.Value} раза"
                });

            // Mark checks run before the survey check; both read the points dictionary and neither
            // changes it.
            CheckMarks(tr, marks, points, issues);

            // A blank or whitespace-only path skips the survey comparison entirely.
            if (!string.IsNullOrWhiteSpace(opt.SurveyFile))
                CheckSurveyFile(opt.SurveyFile, points, issues);

            // Issues are returned through GostLayoutChecks.Sort rather than in the order they were
            // added.
            return GostLayoutChecks.Sort(issues);
        }

        /// <summary>Номер точки чертежа по XData ZENROZO_PT.</summary>
        static string PointName(DBPoint p)
        {
            using (var rb = p.GetXDataForApplication("ZENROZO_PT"))
            {
                // The number is taken only from the second XData value, after the application name
                // entry, and only when it is an ASCII string; anything else yields an empty name.
                TypedValue[] arr = rb?.AsArray();
                if (arr != null && arr.Length > 1 && arr[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    return Convert.ToString(arr[1].Value) ?? "";
            }
            return "";
        }

        /// <summary>
        /// Formats values as whole millimetres joined by " / ", rounding halves away from zero, so
        /// 12.5 and 3.49 become "13 / 3".
        /// </summary>
        static string Ints(IEnumerable<double> v) =>
            string.Join(" / ", v.Select(x => Math.Round(x, MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture)));

        /// <summary>Метки точек: числа метки против данных расчёта,
        /// а для меток plan и axes также положение против координат точки.</summary>
        static void CheckMarks(Transaction tr,
            List<(BlockReference br, BlockTableRecord def, string kind)> marks,
            Dictionary<string, (ObjectId Id, Point3d Pos)> points, List<GostIssue> issues)
        {
            // Marks that TryGetMark cannot match to stored calculation data are counted and
            // reported as one info issue at the end, pointing at the first such mark.
            int noRecs = 0;
            ObjectId firstNoRec = ObjectId.Null;
            foreach (var (br, def, kind) in marks)
            {
                // GP_MARK_ blocks are excluded from every check here.
                if (kind == "GP_MARK_") continue;
                if (!ProjectData.TryGetMark(tr, br, out var rec, out bool intact))
                {
                    noRecs++;
                    if (firstNoRec.IsNull) firstNoRec = br.ObjectId;
                    continue;
                }
                string who = rec.Point == "" ? "без номера" : "«" + rec.Point + "»";
                // A record that is no longer intact is reported with the originally calculated
                // values and gets no further geometric check.
                if (!intact)
                {
                    issues.Add(new GostIssue
                    {
                        Severity = "Ошибка", Category = "Правка чисел", Id = br.ObjectId,
                        Text = $"Метка точки {who} изменена после расчёта (Редактором или вручную). " +
                               $"Посчитано {rec.Date}: {Ints(rec.ValuesMm)} мм"
                    });
                    continue;
                }
                // Only plan and axes marks carry values that can be recomputed from the point
                // position; other kinds pass once intact.
                if (rec.Kind != "plan" && rec.Kind != "axes") continue;

                // Unnumbered records cannot be matched to a drawing point.
                if (rec.Point == "") continue;
                if (!points.TryGetValue(rec.Point, out var pt))
                {
                    issues.Add(new GostIssue
                    {
                        Severity = "Ошибка", Category = "Сдвиг точек", Id = br.ObjectId,
                        Text = $"Точка {who} из расчёта отсутствует в чертеже (удалена или переименована)"
                    });
                    continue;
                }
                // Sides come from three-vertex polylines in the block definition, each running
                // from vertex 0 to vertex 2 and moved into drawing coordinates by the reference's
                // BlockTransform; enumeration order of the definition decides which side is first.
                var segs = new List<(Point3d P0, Point3d P1)>();
                foreach (ObjectId sid in def)
                {
                    try
                    {
                        if (tr.GetObject(sid, OpenMode.ForRead) is Polyline pl && pl.NumberOfVertices == 3)
                            segs.Add((pl.GetPoint3dAt(0).TransformBy(br.BlockTransform),
                                      pl.GetPoint3dAt(2).TransformBy(br.BlockTransform)));
                    }
                    catch { }
                }
                // A definition without such polylines gives nothing to measure, so the mark is
                // accepted.
                if (segs.Count == 0) continue;
                List<double> now;
                // Plan is the planar distance in mm from the point to the start of the first side;
                // an offset of (0.3, 0.4) m gives 500.
                if (rec.Kind == "plan")   // расстояние до начала первой стороны
                {
                    Point3d q = segs[0].P0;
                    now = new List<double> { Math.Sqrt(Sq(pt.Pos.X - q.X) + Sq(pt.Pos.Y - q.Y)) * 1000.0 };
                }
                else                      // проекции на первые две стороны
                {
                    // Axes takes up to two sides and, for each, the absolute projection of the
                    // point's offset from the first side's start onto that side's unit direction,
                    // in mm; for a side along X, an offset of (0.25, 0.1) m gives 250. A
                    // zero-length side yields NaN.
                    Point3d origin = segs[0].P0;
                    now = new List<double>();
                    foreach (var (q0, q1) in segs.Take(2))
                    {
                        double bx = q1.X - q0.X, by = q1.Y - q0.Y;
                        double m = Math.Sqrt(bx * bx + by * by);
                        now.Add(m < 1e-12 ? double.NaN
                                          : Math.Abs((pt.Pos.X - origin.X) * bx / m + (pt.Pos.Y - origin.Y) * by / m) * 1000.0);
                    }
                }
                // Values are compared as sorted sets, so their order in the record does not
                // matter.
                if (!Same(rec.ValuesMm, now))
                    issues.Add(new GostIssue
                    {
                        Severity = "Ошибка", Category = "Сдвиг точек", Id = br.ObjectId,
                        Text = $"Точка {who} или метка сдвинута после расчёта: " +
                               $"в метке {Ints(rec.ValuesMm)} мм, сейчас {Ints(now)} мм"
                    });
            }
            // A single info issue covers every mark without a record.
            if (noRecs > 0)
                issues.Add(new GostIssue
                {
                    Severity = "Инфо", Category = "Правка чисел", Id = firstNoRec,
                    Text = $"{noRecs} меток без данных расчёта (созданы до 02.10.2026, скопированы или нарисованы вручную) - их числа проверить нельзя"
                });
        }

        /// <summary>Одинаковы ли наборы чисел с допуском, при одинаковом их числе.</summary>
        static bool Same(List<double> rec, List<double> now)
        {
            // Different counts or any NaN from a degenerate side mean a mismatch; both lists are
            // then sorted and compared pairwise, so recorded 120 / 340 against current 340.6 /
            // 119.2 matches because each difference is at most 1 mm.
            if (rec.Count != now.Count || now.Any(double.IsNaN)) return false;
            var a = rec.OrderBy(x => x).ToList();
            var b = now.OrderBy(x => x).ToList();
            for (int i = 0; i < a.Count; i++)
                if (Math.Abs(a[i] - b[i]) > TolMm) return false;
            return true;
        }

        /// <summary>Сверка точек чертежа с заранее выбранным файлом съёмки.</summary>
        static void CheckSurveyFile(string path,
            Dictionary<string, (ObjectId Id, Point3d Pos)> points, List<GostIssue> issues)
        {
            Dictionary<string, Point3d> survey;
            try
            {
                // Any read failure, including a missing file, becomes a single error and stops the
                // survey comparison.
                survey = ReadSurvey(path);
            }
            catch (Exception ex)
            {
                issues.Add(new GostIssue
                {
                    Severity = "Ошибка", Category = "Файл съёмки",
                    Text = "Не удалось прочитать файл съёмки: " + ex.Message
                });
                return;
            }
            // checkedN counts survey points found in the drawing; matched counts those passing
            // both the XY and Z tolerance.
            int matched = 0, checkedN = 0;
            foreach (var kv in survey)
            {
                if (!points.TryGetValue(kv.Key, out var pt))
                {
                    issues.Add(new GostIssue
                    {
                        Severity = "Замечание", Category = "Файл съёмки",
                        Text = "Точка «" + kv.Key + "» есть в файле съёмки, но нет в чертеже"
                    });
                    continue;
                }
                checkedN++;
                // в файле x=север, y=восток
                double dist = Math.Sqrt(Sq(pt.Pos.X - kv.Value.Y) + Sq(pt.Pos.Y - kv.Value.X)) * 1000.0;
                double dz = (pt.Pos.Z - kv.Value.Z) * 1000.0;
                bool ok = true;
                if (dist > TolMm)
                {
                    ok = false;
                    issues.Add(new GostIssue
                    {
                        Severity = "Ошибка", Category = "Файл съёмки", Id = pt.Id,
                        Text = $"Точка «{kv.Key}» сдвинута относительно файла съёмки на {Math.Round(dist):0} мм"
                    });
                }
                // Height is checked only when the file line had a parseable fourth field;
                // otherwise Z is NaN.
                if (!double.IsNaN(kv.Value.Z) && Math.Abs(dz) > TolMm)
                {
                    ok = false;
                    issues.Add(new GostIssue
                    {
                        Severity = "Ошибка", Category = "Файл съёмки", Id = pt.Id,
                        Text = $"Точка «{kv.Key}»: отметка изменена на " +
                               $"{(dz > 0 ? "+" : "-")}{Math.Round(Math.Abs(dz)):0} мм относительно файла съёмки"
                    });
                }
                if (ok) matched++;
            }
            // Drawing points missing from the file produce remarks, not errors.
            foreach (var kv in points)
                if (!survey.ContainsKey(kv.Key))
                    issues.Add(new GostIssue
                    {
                        Severity = "Замечание", Category = "Файл съёмки", Id = kv.Value.Id,
                        Text = "Точка «" + kv.Key + "» есть в чертеже, но нет в файле съёмки (добавлена вручную?)"
                    });
            // The summary is added after every successful read, even when the file held no points.
            issues.Add(new GostIssue
            {
                Severity = "Инфо", Category = "Файл съёмки",
                Text = $"Файл съёмки {Path.GetFileName(path)}: сверено точек {checkedN}, совпали {matched}"
            });
        }

        static double Sq(double v) => v * v;

        /// <summary>Файл съёмки: каждая строка "номер;x;y;z" (x=север, y=восток) либо
        /// "номер x y z" по одной точке в строке; разделитель выбирается сам.</summary>
        static Dictionary<string, Point3d> ReadSurvey(string path)
        {
            // Read first as UTF-8 without BOM; invalid bytes show up as the replacement character
            // checked below.
            string text = File.ReadAllText(path, new UTF8Encoding(false));
            if (text.IndexOf('�') >= 0) // не UTF-8 - перечитываем как Windows-кириллица
            {
                try
                {
                    // If registering or reading code page 1251 throws, the UTF-8 text with
                    // replacement characters is kept.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    text = File.ReadAllText(path, Encoding.GetEncoding(1251));
                }
                catch { }
            }
            // Blank lines are dropped before the separator is chosen, so the first remaining line
            // decides it.
            var lines = text.Replace("\r", "").Split('\n')
                            .Where(l => l.Trim() != "").ToList();
            var result = new Dictionary<string, Point3d>(StringComparer.Ordinal);
            if (lines.Count == 0) return result;

            string first = lines[0];
            // Priority is semicolon, then tab, then comma only when the first line splits into 4
            // or 5 parts, otherwise space; a header line with none of these characters therefore
            // selects space.
            char sep = first.Contains(';') ? ';'
                     : first.Contains('\t') ? '\t'
                     : first.Split(',').Length >= 4 && first.Split(',').Length <= 5 ? ','
                     : ' ';
            foreach (var line in lines)
            {
                // Space splitting collapses runs of spaces, while other separators keep empty
                // fields and trim each one.
                var f = sep == ' '
                    ? line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    : line.Split(sep).Select(x => x.Trim()).ToArray();
                // Lines whose second and third fields are not numbers are skipped.
                if (f.Length < 3 || !Num(f[1], sep, out double a) || !Num(f[2], sep, out double b))
                    continue; // шапка или мусор
                double z = f.Length > 3 && Num(f[3], sep, out double zz) ? zz : double.NaN;
                string name = f[0].Trim();
                // The first occurrence of a number wins; later duplicates and empty names are
                // ignored.
                if (name == "" || result.ContainsKey(name)) continue;
                result[name] = new Point3d(a, b, z);
            }
            return result;
        }

        static bool Num(string s, char sep, out double v)
        {
            s = s.Trim();
            // Outside comma-separated files a comma is read as a decimal point, so "12,5" parses
            // as 12.5.
            if (sep != ',') s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
