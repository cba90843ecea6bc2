/*
 * Reads an Excel .xlsx workbook by opening it as a ZIP archive and resolving sheet names to
 * worksheet XML through workbook.xml and its relationships file. The shared string table is loaded
 * once and passed into every sheet read, so string cells come back as text. Each of the five named
 * sheets becomes rows of cell strings. A parser for each sheet finds its header row by keywords,
 * maps columns by header substring, and fills the project parameters, layers, cross sections,
 * profile and axis of one RoadSectionsData. A missing file or sheet, or a missing sections or
 * profile header, is recorded in Warnings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace zenroZo.Codes;

internal sealed class RoadSectionPoint
{
    public double Picket, Offset, DesignZ, FactZ;
    /// <summary>
    /// Fact minus design, scaled by 1000 into millimetres: design 100.250 and fact 100.235 give
    /// -15.
    /// </summary>
    public double DeltaMm => (FactZ - DesignZ) * 1000.0;
    public string Type = "", Code = "";
}

internal sealed class RoadSection
{
    public double Picket;
    public readonly List<RoadSectionPoint> Points = new List<RoadSectionPoint>();
    /// <summary>
    /// An empty section reports 0 for both extremes instead of calling Min or Max on an empty
    /// sequence.
    /// </summary>
    public double MinDeltaMm => Points.Count == 0 ? 0 : Points.Min(p => p.DeltaMm);
    public double MaxDeltaMm => Points.Count == 0 ? 0 : Points.Max(p => p.DeltaMm);
}

internal sealed class RoadProfilePoint
{
    public double Picket, DesignZ, FactZ, DesignSlope;
    public double DeltaMm => (FactZ - DesignZ) * 1000.0;
}

internal sealed class RoadAxisPoint
{
    public double Picket, X, Y;
}

internal sealed class RoadLayer
{
    public string Name = "";
    public double Thickness;
    public string Material = "";
}

internal sealed class RoadProjectInfo
{
    /// <summary>
    /// Nullable, so a parameter absent from the «Проект» sheet stays null rather than reading as 0.
    /// </summary>
    public double? StartPicket, EndPicket, Step, AxisZ, DesignSlope, CarriageWidth, ShoulderWidth;
}

internal sealed class RoadSectionsData
{
    public string Source = "";
    public RoadProjectInfo Project = new RoadProjectInfo();
    public readonly List<RoadLayer> Layers = new List<RoadLayer>();
    public readonly List<RoadSection> Sections = new List<RoadSection>();
    public readonly List<RoadProfilePoint> Profile = new List<RoadProfilePoint>();
    public readonly List<RoadAxisPoint> Axis = new List<RoadAxisPoint>();
    public readonly List<string> Warnings = new List<string>();

    /// <summary>
    /// Counts only cross-section points, while MaxAbsDeviationMm and CountOutside also include
    /// profile points.
    /// </summary>
    public int PointCount => Sections.Sum(s => s.Points.Count);
    public double MaxAbsDeviationMm
    {
        get
        {
            // Starting from 0 means data with no points reports a maximum deviation of 0.
            double m = 0;
            foreach (var s in Sections) foreach (var p in s.Points) m = Math.Max(m, Math.Abs(p.DeltaMm));
            foreach (var p in Profile) m = Math.Max(m, Math.Abs(p.DeltaMm));
            return m;
        }
    }

    /// <summary>Сколько точек выходит за допуск (по модулю).</summary>
    public int CountOutside(double toleranceMm)
    {
        int n = 0;
        // The comparison is strict, so a point exactly at the tolerance counts as inside.
        foreach (var s in Sections) foreach (var p in s.Points) if (Math.Abs(p.DeltaMm) > toleranceMm) n++;
        foreach (var p in Profile) if (Math.Abs(p.DeltaMm) > toleranceMm) n++;
        return n;
    }

    /// <summary>Фактический уклон между соседними точками профиля, в промилле.</summary>
    public List<double> FactSlopesPermille()
    {
        var list = new List<double>();
        for (int i = 1; i < Profile.Count; i++)
        {
            // Relies on Profile being sorted by picket in ReadProfile. Pickets 20 and 40 with fact
            // 100.10 and 100.14 give 0.04 / 20 * 1000 = 2 permille. Repeated pickets are skipped
            // to avoid dividing by zero.
            double ds = Profile[i].Picket - Profile[i - 1].Picket;
            if (Math.Abs(ds) < 1e-9) continue;
            list.Add((Profile[i].FactZ - Profile[i - 1].FactZ) / ds * 1000.0);
        }
        return list;
    }
}

/// <summary>
/// Читает ведомость поперечников и профиля из Excel-файла без сторонних библиотек:
/// .xlsx — это ZIP с XML внутри, берём напрямую через System.IO.Compression.
/// </summary>
internal static class RoadSectionsReader
{
    /// <summary>
    /// Invariant culture makes parsing independent of the machine's decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static RoadSectionsData Read(string path)
    {
        // Source keeps the given path even when reading fails, so the caller can show which file
        // was meant.
        var data = new RoadSectionsData { Source = path ?? "" };
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            data.Warnings.Add("файл не найден: " + path);
            return data;
        }

        // All reading happens inside this block because the archive and stream are closed on
        // leaving it.
        using (var fs = File.OpenRead(path))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
        {
            var shared = ReadSharedStrings(zip);
            var sheetMap = ReadSheetMap(zip); // имя листа -> путь в архиве

            // Sheet names are looked up case-insensitively through the map's comparer. A missing
            // sheet yields an empty row list plus a warning, in this call order.
            var psec = ReadTable(zip, sheetMap, "Поперечники", shared, data.Warnings);
            var plong = ReadTable(zip, sheetMap, "Продольный", shared, data.Warnings);
            var paxis = ReadTable(zip, sheetMap, "Ось", shared, data.Warnings);
            var pproj = ReadTable(zip, sheetMap, "Проект", shared, data.Warnings);
            var pconstr = ReadTable(zip, sheetMap, "Конструкция", shared, data.Warnings);

            // Every parser runs even on an empty table. ReadSections and ReadProfile then add a
            // header warning, while the project, layer and axis parsers just leave their data
            // empty.
            ReadProject(pproj, data);
            ReadLayers(pconstr, data);
            ReadSections(psec, data);
            ReadProfile(plong, data);
            ReadAxis(paxis, data);
        }
        return data;
    }

    private static void ReadProject(List<List<string>> rows, RoadSectionsData data)
    {
        var p = data.Project;
        foreach (var r in rows)
        {
            if (r.Count < 2) continue;
            // Labels are matched by substring in the order below, and the first matching branch
            // wins. A later row with the same label overwrites an earlier value. Rows whose second
            // cell is not numeric are ignored.
            string key = (r[0] ?? "").Trim().ToLowerInvariant();
            double? v = Num(r[1]);
            if (v == null) continue;
            if (key.Contains("пикет начала")) p.StartPicket = v;
            else if (key.Contains("пикет конца")) p.EndPicket = v;
            else if (key.Contains("шаг")) p.Step = v;
            else if (key.Contains("отметка оси")) p.AxisZ = v;
            else if (key.Contains("продольный уклон")) p.DesignSlope = v;
            else if (key.Contains("ширина проезжей")) p.CarriageWidth = v;
            else if (key.Contains("ширина обочины")) p.ShoulderWidth = v;
        }
    }

    private static void ReadLayers(List<List<string>> rows, RoadSectionsData data)
    {
        // The header row must contain all three words somewhere in the first ten rows, or no
        // layers are read.
        int start = Header(rows, "Слой", "Толщина", "Материал");
        if (start < 0) return;
        var map = MapHeader(rows[start]);
        for (int i = start + 1; i < rows.Count; i++)
        {
            var r = rows[i];
            string name = Get(r, map, "слой");
            if (string.IsNullOrWhiteSpace(name)) continue;
            data.Layers.Add(new RoadLayer
            {
                Name = name.Trim(),
                Thickness = Num(Get(r, map, "толщина")) ?? 0,
                Material = Get(r, map, "материал").Trim()
            });
        }
    }

    private static void ReadSections(List<List<string>> rows, RoadSectionsData data)
    {
        // The picket column is required here, and rows lacking it are skipped below.
        int start = Header(rows, "Пикет", "Смещение", "Проект");
        if (start < 0) { data.Warnings.Add("лист «Поперечники»: не найдена шапка"); return; }
        var map = MapHeader(rows[start]);
        var bypicket = new Dictionary<double, RoadSection>();
        for (int i = start + 1; i < rows.Count; i++)
        {
            var r = rows[i];
            double? pk = Num(Get(r, map, "пикет"));
            if (pk == null) continue;
            // A blank offset becomes 0, so several such points in one section all sit at offset 0.
            double? off = Num(Get(r, map, "смещение")) ?? 0;
            double? dz = Num(Get(r, map, "проект"));
            double? fz = Num(Get(r, map, "факт"));
            // Only rows with both design and fact elevations become points.
            if (dz == null || fz == null) continue;
            // Points are grouped by the exact picket value, so 20 and 20.0001 form two separate
            // sections.
            if (!bypicket.TryGetValue(pk.Value, out var sec))
            {
                sec = new RoadSection { Picket = pk.Value };
                bypicket[pk.Value] = sec;
            }
            sec.Points.Add(new RoadSectionPoint
            {
                Picket = pk.Value, Offset = off.Value, DesignZ = dz.Value, FactZ = fz.Value,
                Type = Get(r, map, "тип").Trim(), Code = Get(r, map, "код").Trim()
            });
        }
        foreach (var s in bypicket.Values)
        {
            // Points are ordered by ascending offset within each section.
            s.Points.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            data.Sections.Add(s);
        }
        // Sections are sorted by picket because the dictionary does not provide a meaningful
        // order.
        data.Sections.Sort((a, b) => a.Picket.CompareTo(b.Picket));
    }

    private static void ReadProfile(List<List<string>> rows, RoadSectionsData data)
    {
        // The header test needs only «Пикет» and «Проект», but rows without a numeric fact
        // elevation are still dropped. A blank design slope becomes 0.
        int start = Header(rows, "Пикет", "Проект");
        if (start < 0) { data.Warnings.Add("лист «Продольный»: не найдена шапка"); return; }
        var map = MapHeader(rows[start]);
        for (int i = start + 1; i < rows.Count; i++)
        {
            var r = rows[i];
            double? pk = Num(Get(r, map, "пикет"));
            double? dz = Num(Get(r, map, "проект"));
            double? fz = Num(Get(r, map, "факт"));
            if (pk == null || dz == null || fz == null) continue;
            data.Profile.Add(new RoadProfilePoint
            {
                Picket = pk.Value, DesignZ = dz.Value, FactZ = fz.Value,
                DesignSlope = Num(Get(r, map, "уклон")) ?? 0
            });
        }
        // Sorting by picket is what lets FactSlopesPermille difference neighbouring stations.
        data.Profile.Sort((a, b) => a.Picket.CompareTo(b.Picket));
    }

    private static void ReadAxis(List<List<string>> rows, RoadSectionsData data)
    {
        // X and Y are matched as substrings, so any header cell containing those letters satisfies
        // them.
        int start = Header(rows, "Пикет", "X", "Y");
        if (start < 0) return;
        var map = MapHeader(rows[start]);
        for (int i = start + 1; i < rows.Count; i++)
        {
            var r = rows[i];
            double? pk = Num(Get(r, map, "пикет"));
            double? x = Num(Get(r, map, "x"));
            double? y = Num(Get(r, map, "y"));
            if (pk == null || x == null || y == null) continue;
            data.Axis.Add(new RoadAxisPoint { Picket = pk.Value, X = x.Value, Y = y.Value });
        }
        data.Axis.Sort((a, b) => a.Picket.CompareTo(b.Picket));
    }

    /// <summary>Номер строки, чья шапка содержит все слова must.</summary>
    private static int Header(List<List<string>> rows, params string[] must)
    {
        // Only the first ten rows are searched, and empty rows are passed over.
        for (int i = 0; i < rows.Count && i < 10; i++)
        {
            var r = rows[i];
            if (r.Count == 0) continue;
            bool all = true;
            foreach (string m in must)
                if (!r.Any(c => (c ?? "").ToLowerInvariant().Contains(m.ToLowerInvariant()))) { all = false; break; }
            if (all) return i;
        }
        return -1;
    }

    private static Dictionary<string, int> MapHeader(List<string> row)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < row.Count; i++)
        {
            string name = (row[i] ?? "").Trim();
            // Blank header cells are not mapped. For a repeated header text, the first column
            // keeps the name.
            if (name.Length > 0 && !map.ContainsKey(name)) map[name] = i;
        }
        return map;
    }

    /// <summary>Значение по подстроке заголовка («пикет» найдёт «Пикет», «Пикет, м»).</summary>
    private static string Get(List<string> row, Dictionary<string, int> map, string key)
    {
        // Returns the first mapped header whose text contains the key. It returns an empty string
        // when the row is shorter than that column, since rows only reach their last filled cell.
        foreach (var kv in map)
            if (kv.Key.ToLowerInvariant().Contains(key.ToLowerInvariant()))
                return kv.Value < row.Count ? (row[kv.Value] ?? "") : "";
        return "";
    }

    private static double? Num(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A comma is turned into a dot, so "1,25" parses as 1.25. Text that still fails to parse
        // gives null, which callers treat as a missing value.
        s = s.Trim().Replace(',', '.').Replace('\u00A0', ' ');
        return double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : (double?)null;
    }

    private static XDocument Xml(ZipArchive zip, string name)
    {
        var e = zip.GetEntry(name);
        // A missing archive entry yields null, and callers treat it as an absent sheet or table.
        if (e == null) return null;
        using (var s = e.Open()) return XDocument.Load(s);
    }

    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var list = new List<string>();
        var doc = Xml(zip, "xl/sharedStrings.xml");
        if (doc == null) return list;
        // Each si element becomes one entry, with the text of all its t descendants joined. The
        // list position therefore matches the index stored in cells of type "s".
        foreach (var si in doc.Descendants())
        {
            if (si.Name.LocalName != "si") continue;
            var sb = new System.Text.StringBuilder();
            foreach (var t in si.Descendants())
                if (t.Name.LocalName == "t") sb.Append(t.Value);
            list.Add(sb.ToString());
        }
        return list;
    }

    /// <summary>Имя листа -> путь внутри архива (xl/worksheets/sheetN.xml).</summary>
    private static Dictionary<string, string> ReadSheetMap(ZipArchive zip)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var wb = Xml(zip, "xl/workbook.xml");
        var rels = Xml(zip, "xl/_rels/workbook.xml.rels");
        if (wb == null || rels == null) return map;

        var relMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rel in rels.Descendants())
        {
            if (rel.Name.LocalName != "Relationship") continue;
            // Maps each relationship Id to its target path, for matching against the sheet
            // elements.
            string id = (string)rel.Attribute("Id");
            string target = (string)rel.Attribute("Target");
            if (id != null && target != null) relMap[id] = target;
        }
        foreach (var sheet in wb.Descendants())
        {
            if (sheet.Name.LocalName != "sheet") continue;
            string name = (string)sheet.Attribute("name");
            // The sheet's relationship id is a namespaced attribute, so it is found by local name
            // "id" rather than by a plain name.
            var ridAttr = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id");
            string rid = ridAttr != null ? ridAttr.Value : "";
            if (name != null && relMap.TryGetValue(rid, out var target))
            {
                // Target в workbook.xml.rels относительно xl/
                if (target.StartsWith("/")) target = target.TrimStart('/');
                else target = "xl/" + target;
                map[name] = target.Replace('\\', '/');
            }
        }
        return map;
    }

    private static List<List<string>> ReadTable(ZipArchive zip, Dictionary<string, string> sheets, string sheet, List<string> shared, List<string> warnings)
    {
        var rows = new List<List<string>>();
        // A missing sheet returns an empty table after recording a warning, so later parsing still
        // runs.
        if (!sheets.TryGetValue(sheet, out var path)) { warnings.Add("нет листа «" + sheet + "»"); return rows; }
        var doc = Xml(zip, path);
        if (doc == null) { warnings.Add("не читается лист «" + sheet + "»"); return rows; }
        foreach (var rowEl in doc.Descendants())
        {
            if (rowEl.Name.LocalName != "row") continue;
            var cells = new List<string>();
            foreach (var c in rowEl.Elements())
            {
                if (c.Name.LocalName != "c") continue;
                string refAttr = (string)c.Attribute("r");
                // Cells are placed by the column in their reference, and omitted blank cells are
                // padded with "". A lone cell at "D5" yields four entries with the value at index
                // 3, which keeps columns aligned with the header map.
                int idx = ColumnIndex(refAttr);
                while (cells.Count <= idx) cells.Add("");
                cells[idx] = CellValue(c, shared);
            }
            // Every row element is kept in document order, including ones that produce no cells.
            rows.Add(cells);
        }
        return rows;
    }

    private static string CellValue(XElement c, List<string> shared)
    {
        string type = (string)c.Attribute("t");
        var v = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
        // Type "s" stores an index into the shared strings, and an index that is unparsable or out
        // of range gives an empty string.
        if (type == "s")
        {
            if (v != null && int.TryParse(v.Value, NumberStyles.Integer, Inv, out int si) && si >= 0 && si < shared.Count)
                return shared[si];
            return "";
        }
        if (type == "inlineStr")
        {
            var isEl = c.Elements().FirstOrDefault(e => e.Name.LocalName == "is");
            if (isEl != null)
                return string.Concat(isEl.Descendants().Where(d => d.Name.LocalName == "t").Select(d => d.Value));
            return "";
        }
        // Every other cell type returns the raw v text, so numbers arrive in invariant format for
        // Num.
        return v != null ? v.Value : "";
    }

    /// <summary>«B12» -> 1 (индекс колонки с нуля). Пустая ссылка -> 0.</summary>
    private static int ColumnIndex(string cellRef)
    {
        // A cell without a reference lands in column A and overwrites whatever is there.
        if (string.IsNullOrEmpty(cellRef)) return 0;
        int n = 0;
        foreach (char ch in cellRef)
        {
            // Letters are read as base-26 digits until the first non-letter: "AB7" gives 1*26+2 =
            // 28, which is index 27.
            if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1);
            else if (ch >= 'a' && ch <= 'z') n = n * 26 + (ch - 'a' + 1);
            else break;
        }
        return Math.Max(0, n - 1);
    }
}
