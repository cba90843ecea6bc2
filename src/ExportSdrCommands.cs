using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// Команда экспорта вершин 2D/3D-полилиний в файл тахеометра SDR33.
    /// Полилинии выбираются по слою, на экране или поштучно; код точки -
    /// первые 4 символа транслитерированного имени слоя.
    /// </summary>
    public static class ExportSdrCommands
    {
        /// <summary>Описание команды экспорта в SDR33.</summary>
        public const string HelpDescription =
            "Экспорт углов поворота 2D/3D-полилиний в файл тахеометра SDR33, код точки - из имени слоя";

        /// <summary>Основная команда. Кириллический вариант - <c>ЭКСПSDR</c>.</summary>
        public const string CmdExportSdr = "EXPSDR";

        /// <summary>Все обозначения команды через запятую.</summary>
        public const string HelpCommands = "EXPSDR, ЭКСПSDR";

        /// <summary>
        /// The null-conditional call skips the message when there is no editor.
        /// </summary>
        public static void PrintLoadMessage(Editor ed) =>
            ed?.WriteMessage(
                "\nЗагружено: " + HelpDescription +
                ". Команды: " + HelpCommands);

        // Код точки в SDR ограничен 4 символами - в него идут первые 4 буквы имени слоя.
        private const int CodeLength = 4;

        // Ширина полей записи SDR.
        private const int FieldWidth = 16;

        // Номер точки - счётчик на сессию: продолжается со следующего номера
        // после каждого успешного экспорта, чтобы номера не повторялись.
        private static int _nextStartNum = 1;

        // Транслитерация для имён слоёв/заданий (ГОСТ 7.79-2000, система Б).
        private static readonly Dictionary<char, string> TranslitMap = BuildTranslit();

        /// <summary>
        /// Each vertex keeps its layer so the code can be looked up while writing.
        /// </summary>
        private struct VertexRec
        {
            public Point3d Point;
            public string Layer;
        }

        /// <summary>Точка входа команды экспорта в SDR33.</summary>
        [CommandMethod(CmdExportSdr)]
        [CommandMethod("ЭКСПSDR")]
        [CommandMethod("ЭКСПОРТSDR")]
        [CommandMethod("EXPORTSDR")]
        public static void Run()
        {
            // There is no active document when no drawing is open.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            var db = doc.Database;
            var ed = doc.Editor;

            // 1. Выбор полилиний (по слою / экран / поштучно).
            var idsList = SelectSet(ed, db, "Выберите полилинии для экспорта",
                new[] { "LWPOLYLINE", "POLYLINE" });

            if (idsList is null || idsList.Count == 0)
            {
                ed.WriteMessage("\nПолилинии не выбраны. Выход.");
                return;
            }

            // 2. Начальный номер точек - запоминается на всю сессию.
            _nextStartNum = GetIntDefault(ed, $"\nНачальный номер точек <{_nextStartNum}>: ",
                _nextStartNum);

            // 3. Имя задания - транслитерация имени чертежа, можно поправить.
            string jobDefault = Translit(SafeDrawingName(doc));
            // PadRight in the header never shortens, so any trimming has to happen before that
            // point.
            if (jobDefault.Length > FieldWidth)
                jobDefault = jobDefault[..FieldWidth];
            // The name is empty when the drawing name could not be read, or when it held only
            // letters that map to nothing ("Ъ", "Ь").
            if (jobDefault.Length == 0)
                jobDefault = "ZENROZO";

            // With spaces disallowed, a space ends input just like Enter does.
            var jobOpts = new PromptStringOptions($"\nИмя задания <{jobDefault}>: ")
            {
                AllowSpaces = false,
            };
            var jobRes = ed.GetString(jobOpts);
            // Cancelled or blank input keeps the default, which has already been transliterated
            // and trimmed.
            string job = jobRes.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(jobRes.StringResult)
                ? jobRes.StringResult
                : jobDefault;
            // Набранное вручную (кириллица, пробелы) снова проходит транслитерацию.
            job = Translit(job);
            // Trimming happens after transliteration because one Cyrillic letter can become up to
            // three Latin ones, e.g. "Щ" becomes "SCH". Without it, the 10NM job field could run
            // past its 16 columns.
            if (job.Length > FieldWidth)
                job = job[..FieldWidth];

            // 4. Сбор вершин со всех выбранных полилиний; объекты, не давшие
            //    ни одной вершины, считаются пропущенными.
            var allVerts = new List<VertexRec>();
            int polyCount = 0;
            int skipped = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idsList)
                {
                    // An id that does not open as an Entity adds no vertices and counts as
                    // skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent)
                    {
                        skipped++;
                        continue;
                    }

                    int before = allVerts.Count;
                    CollectVertices(tr, ent, allVerts);
                    // A polyline counts only if it added at least one vertex. Anything else,
                    // including an empty one, counts as skipped.
                    if (allVerts.Count > before)
                        polyCount++;
                    else
                        skipped++;
                }

                tr.Commit();
            }

            if (allVerts.Count == 0)
            {
                ed.WriteMessage("\nНи одной вершины не собрано - экспортировать нечего. Выход.");
                return;
            }

            // 5. Код точки для каждого слоя: первые 4 транслит-символа имени слоя.
            var layerToCode = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each layer's code is built once and reused for every vertex on that layer.
            foreach (var v in allVerts)
                if (!layerToCode.ContainsKey(v.Layer))
                    layerToCode[v.Layer] = MakeCode(v.Layer);

            ReportCodes(ed, layerToCode);

            // 6. Имя файла: <имя задания>.sdr, путь - из диалога сохранения.
            string? savePath = AskSavePath(doc, job);
            if (string.IsNullOrEmpty(savePath))
            {
                ed.WriteMessage("\nОтменено.");
                return;
            }

            // 7. Запись файла: заголовок + [номер, северо-южная, восточно-западная, высота, код].
            //    Отметки берутся без пересчёта.
            int nextNum = _nextStartNum;
            int tooWide = 0;
            var sb = new StringBuilder();
            WriteHeader(sb, job);
            foreach (var v in allVerts)
            {
                var num = nextNum.ToString(CultureInfo.InvariantCulture);
                // Y goes into the north field and X into the east field, because SDR records list
                // N before E. For example, X=500, Y=1200 is written as N=1200, E=500.
                var line = DataLine(num, v.Point.Y, v.Point.X, v.Point.Z, layerToCode[v.Layer], ref tooWide);
                // Data records end with CRLF like the header, whatever the platform.
                sb.Append(line).Append("\r\n");
                nextNum++;
            }

            try
            {
                // Every character written is ASCII (transliterated text, invariant numbers), and a
                // BOM would put three extra bytes before the first 00NM record. An existing file
                // at the path is overwritten.
                File.WriteAllText(savePath, sb.ToString(),
                    new UTF8Encoding(false)); // без BOM
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[EXPSDR] Не удалось записать файл: {ex.Message}");
                return;
            }

            // The counter moves on only after the file is written. If the save dialog is cancelled
            // or the write fails, the same numbers are offered again next time.
            _nextStartNum = nextNum;

            ed.WriteMessage(
                $"\n[EXPSDR] Записано точек: {allVerts.Count} (номера {_nextStartNum - allVerts.Count}..{nextNum - 1}) " +
                $"из полилиний: {polyCount}.");
            if (skipped > 0)
                ed.WriteMessage($"\n[EXPSDR] Пропущено объектов без вершин: {skipped}.");
            // Нулевой Z почти всегда значит, что 2D-полилиния держит отметку в свойстве «Уровень», а не в вершинах.
            int zeroZ = allVerts.Count(v => Math.Abs(v.Point.Z) < 1e-9);
            if (zeroZ > 0)
                ed.WriteMessage(
                    $"\n[EXPSDR] Внимание: вершин с нулевой отметкой - {zeroZ}. " +
                    "У 2D-полилинии отметка одна на всю линию (свойство \"Уровень\"); " +
                    "если нужны разные отметки по вершинам - линия должна быть 3D-полилинией.");
            if (tooWide > 0)
                ed.WriteMessage(
                    $"\n[EXPSDR] ВНИМАНИЕ: значений, не влезших в поле {FieldWidth} символов - {tooWide}. " +
                    "Такие координаты обрезаны - проверьте файл.");
            ed.WriteMessage($"\n[EXPSDR] Файл: {savePath}");
        }

        /// <summary>
        /// Собирает вершины полилинии (LW, 2D, 3D) вместе с именем её слоя.
        /// </summary>
        private static void CollectVertices(Transaction tr, Entity ent,
            List<VertexRec> outList)
        {
            // A vertex with an empty layer name gets an empty point code.
            string layer = ent.Layer ?? string.Empty;

            switch (ent)
            {
                case Polyline lw:
                    // Only vertices are exported. Arc segments add nothing between their ends, and
                    // a closed polyline does not repeat its first vertex.
                    for (int i = 0; i < lw.NumberOfVertices; i++)
                        outList.Add(new VertexRec
                        {
                            Point = lw.GetPoint3dAt(i),
                            Layer = layer,
                        });
                    break;

                // Вершины у 3D-полилинии - объекты PolylineVertex3d;
                // управляющие вершины сплайна пропускаются.
                case Polyline3d p3:
                    // Enumerating a Polyline3d yields the ObjectIds of its vertices, and each one
                    // has to be opened through the transaction.
                    foreach (ObjectId id in p3)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is PolylineVertex3d v
                            && v.VertexType != Vertex3dType.ControlVertex)
                            // У 3D-полилинии каждая вершина несёт свою отметку.
                            outList.Add(new VertexRec
                            {
                                Point = v.Position,
                                Layer = layer,
                            });
                    }
                    break;

                // Вершины 2D-полилинии: точки сглаживания пропускаются.
                case Polyline2d p2:
                    foreach (ObjectId id in p2)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is Vertex2d v
                            && v.VertexType != Vertex2dType.SplineFitVertex
                            && v.VertexType != Vertex2dType.SplineControlVertex
                            && v.VertexType != Vertex2dType.CurveFitVertex)
                            // У 2D-полилинии отметка одна на весь объект.
                            outList.Add(new VertexRec
                            {
                                Point = new Point3d(v.Position.X, v.Position.Y, p2.Elevation),
                                Layer = layer,
                            });
                    }
                    break;
            }
        }

        /// <summary>Код точки из имени слоя: транслитерация, первые 4 символа.</summary>
        private static string MakeCode(string layer)
        {
            string t = Translit(layer);
            // The cut comes after transliteration. "Щебень" becomes "SCHEBEN" and then "SCHE". A
            // short result such as "ZHD" from "ЖД" is kept as is.
            return t.Length > CodeLength ? t[..CodeLength] : t;
        }

        /// <summary>
        /// Карта кирилл→латиница по ГОСТ 7.79-2000 (система Б).
        /// </summary>
        private static Dictionary<char, string> BuildTranslit()
        {
            // ГОСТ 7.79-2000 (система Б).
            var gost = new[]
            {
                "А", "A", "Б", "B", "В", "V", "Г", "G", "Д", "D", "Е", "E",
                "Ё", "E", "Ж", "ZH", "З", "Z", "И", "I", "Й", "Y", "К", "K",
                "Л", "L", "М", "M", "Н", "N", "О", "O", "П", "P", "Р", "R",
                "С", "S", "Т", "T", "У", "U", "Ф", "F", "Х", "KH", "Ц", "TS",
                "Ч", "CH", "Ш", "SH", "Щ", "SCH", "Ъ", "", "Ы", "Y", "Ь", "",
                "Э", "E", "Ю", "YU", "Я", "YA",
            };

            var dict = new Dictionary<char, string>();
            for (int i = 0; i < gost.Length; i += 2)
            {
                char upper = gost[i][0];          // всегда один символ: кириллическая буква
                string latin = gost[i + 1];
                dict[upper] = latin;
                // Lowercase Cyrillic maps to lowercase Latin, so "Жд" becomes "ZHd". Case is kept
                // per source letter.
                dict[char.ToLowerInvariant(upper)] = latin.ToLowerInvariant();
            }

            return dict;
        }

        /// <summary>
        /// Транслитерация в латиницу. Кириллица - по карте; латинские буквы, цифры,
        /// "_" и "-" остаются без изменений, всё остальное - в "_".
        /// </summary>
        private static string Translit(string src)
        {
            if (string.IsNullOrEmpty(src))
                return string.Empty;

            var sb = new StringBuilder(src.Length);
            foreach (char ch in src)
            {
                // Characters that are not in the map and are not ASCII letters, digits, "_" or "-"
                // become "_". Spaces and accented Latin letters are included, so "Дом 1" gives
                // "Dom_1".
                if (TranslitMap.TryGetValue(ch, out var latin))
                    sb.Append(latin);
                else if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                         || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Печатает соответствие слой → код и предупреждает, если у разных слоёв
        /// получился одинаковый код.
        /// </summary>
        private static void ReportCodes(Editor ed, Dictionary<string, string> layerToCode)
        {
            ed.WriteMessage($"\n[EXPSDR] Коды точек (первые {CodeLength} символа имени слоя):");
            foreach (var kv in layerToCode.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // The code is compared with the raw first four characters, so any Cyrillic letter
                // or replaced symbol marks a row as changed. For example, "Дорога" gives "Доро"
                // against "Doro".
                string plain = kv.Key.Length > CodeLength ? kv.Key[..CodeLength] : kv.Key;
                bool changed = !string.Equals(kv.Value, plain, StringComparison.Ordinal);
                ed.WriteMessage("\n    " + kv.Key + "  ->  " + kv.Value + (changed ? "   (изменено)" : ""));
            }

            // Truncation can merge layers. "Забор" and "Заборы" both give "Zabo", and that is
            // reported here.
            var clashes = layerToCode
                .GroupBy(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .ToList();
            foreach (var group in clashes)
            {
                ed.WriteMessage("\n[EXPSDR] ВНИМАНИЕ: один код \"" + group.Key + "\" получился у слоёв: " +
                                string.Join(", ", group.OrderBy(s => s, StringComparer.Ordinal)) +
                                " - в файле эти точки будут неразличимы.");
            }
        }

        // ============================================================
        //  Запись SDR33
        // ============================================================

        /// <summary>Заголовок SDR33: четыре служебные записи.</summary>
        private static void WriteHeader(StringBuilder sb, string job)
        {
            // 00NM - заголовок: версия формата, пустое поле, флаги.
            sb.Append("00NM")
              .Append("SDR33 V04-04.02".PadRight(20))
              .Append(string.Empty.PadRight(FieldWidth))
              .Append("111111")
              .Append("\r\n");

            // 10NM - имя задания и флаги.
            sb.Append("10NM")
              .Append(job.PadRight(FieldWidth))
              .Append("111111")
              .Append("\r\n");

            // 06NM - множитель 1.00000000.
            sb.Append("06NM")
              .Append("1.00000000".PadRight(FieldWidth))
              .Append("\r\n");

            // 03NM - значение 0.000.
            sb.Append("03NM")
              .Append("0.000".PadRight(FieldWidth))
              .Append("\r\n");
        }

        /// <summary>Одна 08CO-запись данных: [имя][N][E][H][код].</summary>
        /// <param name="tooWide">Счётчик значений шире поля.</param>
        private static string DataLine(string name, double north, double east, double elev,
            string code, ref int tooWide)
        {
            // Значения шире поля обрезаются и учитываются в счётчике.
            string n = Fit(Num(north), ref tooWide);
            string e = Fit(Num(east), ref tooWide);
            string h = Fit(Num(elev), ref tooWide);
            // Длинный номер режется слева: сохраняется его хвост.
            string nm = name.Length > FieldWidth ? name[^FieldWidth..] : name;

            // 08CO, потом пять полей по FieldWidth: номер, N, E, отметка, код.
            return "08CO"
                   + nm.PadLeft(FieldWidth)       // выравнивание по правому краю
                   + n.PadRight(FieldWidth)
                   + e.PadRight(FieldWidth)
                   + h.PadRight(FieldWidth)
                   + Fit(code, ref tooWide).PadRight(FieldWidth);
        }

        /// <summary>Число с точкой и не более чем тремя знаками после неё.</summary>
        private static string Num(double v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Подгоняет значение под поле: шире поля - обрезать и посчитать.</summary>
        private static string Fit(string s, ref int tooWide)
        {
            // The left part of the value is kept. A value longer than 16 characters loses its
            // rightmost digits, and tooWide counts each such cut.
            if (s.Length <= FieldWidth)
                return s;
            tooWide++;
            return s[..FieldWidth];
        }

        /// <summary>Диалог сохранения файла SDR33; имя по умолчанию - имя задания.</summary>
        private static string? AskSavePath(Document doc, string job)
        {
            try
            {
                // Any exception from the dialog is treated as a cancel, and the caller stops on
                // null.
                return GeoLastFolder.SaveFile(
                    "Сохранить файл SDR33",
                    "Файл SDR33 (*.sdr)|*.sdr",
                    job + ".sdr",
                    "sdr");
            }
            catch (System.Exception)
            {
                return null; // ошибка диалога - отмена
            }
        }

        /// <summary>Имя чертежа без расширения; при ошибке - пустая строка.</summary>
        private static string SafeDrawingName(Document doc)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(doc.Name);
                return string.IsNullOrWhiteSpace(name) ? string.Empty : name;
            }
            catch (System.Exception) { return string.Empty; }
        }

        // ============================================================
        //  Общие диалоги
        // ============================================================

        /// <summary>Выбор слоёв / на экране / поштучно - по типам объектов DXF.</summary>
        private static List<ObjectId>? SelectSet(Editor ed, Database db, string promptMsg,
            string[] typeFilter)
        {
            var kwOpts = new PromptKeywordOptions($"\n{promptMsg} [поСлою/наЭкране/поШтучно] <поСлою>: ");
            kwOpts.Keywords.Add("поСлою");
            kwOpts.Keywords.Add("наЭкране");
            kwOpts.Keywords.Add("поШтучно");
            kwOpts.Keywords.Default = "поСлою";
            kwOpts.AllowNone = true;
            var kw = ed.GetKeywords(kwOpts);
            // Any status other than OK, whether Enter or Esc, falls back to layer mode, so Esc
            // here still opens the layer dialog.
            string mode = kw.Status == PromptStatus.OK && kw.StringResult is not null
                ? kw.StringResult
                : "поСлою";

            // A comma list under DxfCode.Start matches any of the types. DXF "POLYLINE" also
            // covers polyface and polygon meshes; they are neither Polyline2d nor Polyline3d, so
            // they end up counted as skipped.
            string typeCsv = string.Join(",", typeFilter);

            if (mode == "поСлою")
            {
                var chosen = zenroZoDialogs.ChooseLayersDialog(db, null, "Выбор слоёв");
                if (chosen is null || chosen.Count == 0)
                {
                    ed.WriteMessage("\nСлои не выбраны.");
                    return null;
                }

                // Joined with commas, the filter matches objects on any of the chosen layers.
                string layerCsv = string.Join(",", chosen);
                var filter = new TypedValue[]
                {
                    new((int)DxfCode.Start, typeCsv),
                    new((int)DxfCode.LayerName, layerCsv),
                };
                var result = ed.SelectAll(new SelectionFilter(filter));
                // When nothing matches, the status is not OK, so the caller reports that nothing
                // was selected.
                if (result.Status != PromptStatus.OK)
                    return null;

                return result.Value.GetObjectIds().ToList();
            }

            if (mode == "наЭкране")
            {
                var psOpts = new PromptSelectionOptions
                {
                    MessageForAdding = $"\n{promptMsg} (укажите на экране, можно несколько объектов, Enter - завершить): ",
                };
                var filter = new TypedValue[]
                {
                    new((int)DxfCode.Start, typeCsv),
                };
                var res = ed.GetSelection(psOpts, new SelectionFilter(filter));
                if (res.Status != PromptStatus.OK)
                    return null;

                return res.Value.GetObjectIds().ToList();
            }

            // поШтучно - по одной, Enter - закончить
            var list = new List<ObjectId>();
            var peOpts = new PromptEntityOptions($"\n{promptMsg} (по одному, Enter - завершить): ");
            while (true)
            {
                var peRes = ed.GetEntity(peOpts);
                // Both Enter and Esc end picking, and the objects picked so far are kept.
                if (peRes.Status != PromptStatus.OK)
                    break;

                list.Add(peRes.ObjectId);
            }

            // An empty pick list becomes null so the caller handles it the same way as no
            // selection.
            return list.Count > 0 ? list : null;
        }

        /// <summary>Целое: Enter оставляет значение по умолчанию.</summary>
        private static int GetIntDefault(Editor ed, string msg, int def)
        {
            // Zero is accepted as a start number, but negatives are refused at the prompt. Enter
            // returns the default.
            var opts = new PromptIntegerOptions(msg)
            {
                AllowNone = true,
                AllowNegative = false,
            };
            var res = ed.GetInteger(opts);
            if (res.Status != PromptStatus.OK)
                return def;
            return res.Value;
        }
    }
}
