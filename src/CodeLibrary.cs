/*
 * Reads a code library from delimited text into two case-insensitive dictionaries, Lines and
 * Points, keyed by object code, so the same code may exist once as a line and once as a point.
 * Parse walks the rows and sends typed rows and command-prefixed rows down separate branches.
 * Every candidate passes through Add, which validates the code and layer and keeps the first entry
 * per code; rejected rows become Warnings with their line number. With the upgrade flag on,
 * DefaultCsv is parsed again to add shapes, the AddedLater codes and missing DesignCodes.
 * GeomFlags and GeomNames translate geometry flags and display names.
 */
using System.Text.RegularExpressions;

namespace zenroZo;

/// <summary>Запасная пара «задание+допуск» для объекта библиотеки.</summary>
internal sealed class CodeAltElev
{
    public double? DesignZ;
    public double? TolMm;
    public string DesignExpr = "";
    public string DesignError = "";

    /// <summary>
    /// Returns a new instance carrying the same expression, error text, design elevation and
    /// tolerance.
    /// </summary>
    public CodeAltElev Clone() => new() { DesignExpr = DesignExpr, DesignError = DesignError, DesignZ = DesignZ, TolMm = TolMm };
}

/// <summary>Объект библиотеки кодов: код, what/where, как рисуется.</summary>
internal sealed class CodeObject
{
    public string Code = "";
    public string Name = "";
    public CodeObjKind Kind;
    public string Layer = "";
    public bool NumberRequired;
    public short Color = 7;
    public bool Rect;     // рисовать прямоугольником
    public bool Round;    // рисовать окружностью
    public string Geom = "";    // форма геометрии (флаг из GeomFlags)
    public string Group = "";    // группа объекта
    public double? DesignZ;    // заданная отметка объекта, м - из библиотеки
    public double? TolMm;    // допуск «факт минус заданная», мм, ± - из библиотеки
    /// <summary>Запасные пары «задание+допуск».</summary>
    public List<CodeAltElev> Alts;
    /// <summary>Формула заданной отметки.</summary>
    public string DesignExpr = "";
    /// <summary>
    /// An object counts as an element when it is drawn as a rectangle or a circle, whatever its
    /// Kind.
    /// </summary>
    public bool IsElement => Rect || Round;
}

/// <summary>Библиотека кодов: наборы Lines и Points по коду объекта.
/// Неизвестный код - слой UnrecognizedLayer.</summary>
internal sealed class CodeLibrary
{
    /// <summary>
    /// Lines and Points are separate key spaces, so TMPB or EXC can be both a line and a point;
    /// lookups ignore case, so fnc finds FNC.
    /// </summary>
    public readonly Dictionary<string, CodeObject> Lines = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, CodeObject> Points = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Warnings = [];
    public string FilePath = "";
    public const string UnrecognizedLayer = "99_НЕРАСПОЗНАНО";
    /// <summary>
    /// GeomFlags and GeomNames must stay index-aligned: GeomName and GeomFlag translate by
    /// position, so inserting into one array without the other shifts every mapping after that
    /// index.
    /// </summary>
    public static readonly string[] GeomFlags = ["NONE", "LINE_3D", "LINE_3D2D", "LINE_2D", "RECT_3D", "RECT_2D", "CIRCLE_3PT"];
    public static readonly string[] GeomNames = ["Точка (NONE)", "3D полилиния", "3D + 2D полилиния", "2D полилиния", "Достройка прямоугольника 3D", "Достройка прямоугольника 2D", "Окружность (3 точки)"];
    /// <summary>
    /// Sums both dictionaries, so a code present as a line and as a point counts twice.
    /// </summary>
    public int Count => Lines.Count + Points.Count;

    /// <summary>Код формы из поля библиотеки → её название.</summary>
    public static string GeomName(string flag)
    {
        // Exact, case-sensitive match: LINE_2D is at index 3 and returns the fourth name, while
        // line_2d or an unknown flag gives an empty string.
        int i = Array.IndexOf(GeomFlags, flag ?? "");
        return i >= 0 ? GeomNames[i] : "";
    }

    /// <summary>Название формы или её код → код; не распознано - пусто.</summary>
    public static string GeomFlag(string name)
    {
        // The display name is matched first without trimming; only if that fails is the input
        // trimmed, uppercased and checked as a flag, so " rect_3d " yields RECT_3D.
        int i = Array.IndexOf(GeomNames, name ?? "");
        if (i >= 0) return GeomFlags[i];
        string u = (name ?? "").Trim().ToUpperInvariant();
        return Array.IndexOf(GeomFlags, u) >= 0 ? u : "";
    }

    /// <summary>Применяет геометрию к объекту: тип и форма.</summary>
    public static void ApplyGeom(CodeObject o)
    {
        // An empty or unrecognised Geom leaves the object untouched; rectangle and circle
        // geometries force Kind to Line even for an object that was a point.
        switch (o.Geom)
        {
            case "NONE": o.Kind = CodeObjKind.Point; o.Rect = o.Round = false; break;
            case "LINE_3D": case "LINE_2D": case "LINE_3D2D": o.Kind = CodeObjKind.Line; o.Rect = o.Round = false; break;
            case "RECT_3D": case "RECT_2D": o.Kind = CodeObjKind.Line; o.Rect = true; o.Round = false; break;
            case "CIRCLE_3PT": o.Kind = CodeObjKind.Line; o.Round = true; o.Rect = false; break;
        }
    }

    /// <summary>Объект библиотеки по коду; нет - null.</summary>
    public CodeObject Find(CodeObjKind kind, string code) => (kind == CodeObjKind.Line ? Lines : Points).TryGetValue(code ?? "", out var o) ? o : null;

    /// <summary>Разбор CSV библиотеки кодов; старый файл дополняется формами и обязательными кодами.</summary>
    public static CodeLibrary Parse(string text, string path = "") => Parse(text, path, true);

    /// <summary>
    /// Codes that an old file without a shape column receives from the defaults when it lacks them;
    /// other absent default codes are not copied in that step.
    /// </summary>
    private static readonly string[] AddedLater = ["FNCV", "EXCP"];
    /// <summary>
    /// Built-in library in the typed format, starting with Header; it is also the source of shapes
    /// and missing codes when another file is upgraded. Header is a const, so its position after
    /// this field does not matter.
    /// </summary>
    public static readonly string DefaultCsv = string.Join("\r\n", new string[]
    {
        Header,
        "Линия;FNC;Забор ПОС (участок);20_ПОС_ЗАБОР;Да;8",
        "Линия;FNCV;Забор (второй вид);20_ПОС_ЗАБОР;Да;8",
        "Линия;TMPB;Бытгородок, временная постройка (контур);21_ПОС_БЫТ;Да;8;Прямоугольник",
        "Линия;WSH;Мойка колёс;22_ПОС_МОЙКА;Нет;8",
        "Линия;TRD;Временная дорога;23_ПОС_ДОРОГИ;Нет;8",
        "Линия;SPL;Ось шпунта;30_ШПУНТ_ОСИ;Да;1",
        "Линия;DBM;Распредпояс;31_РАСПРЕДПОЯС;Да;30",
        "Линия;STR;Распорка;32_РАСПОРКИ;Да;40",
        "Линия;PITF;Ограждение котлована;33_ОГРАЖДЕНИЕ_КОТЛ;Нет;6",
        "Линия;EXC;Низ котлована (окопка);40_КОТЛОВАН_НИЗ;Нет;32",
        "Линия;FND;Фундаментная плита;50_ФУНДАМЕНТ_ПЛИТА;Да;4",
        "Линия;PIT;Приямок;51_ПРИЯМКИ;Да;5",
        "Линия;FRM;Опалубка плиты;53_ОПАЛУБКА_ПЛИТЫ;Да;140",
        "Линия;FRP;Опалубка приямка;54_ОПАЛУБКА_ПРИЯМКОВ;Да;150",
        "Линия;WLB;Стена подвала;55_СТЕНЫ_ПОДВАЛ;Да;3",
        "Точка;CTRL;Точка планово-высотного обоснования;02_ГРО;Нет;1",
        "Точка;REL;Точка рельефа;13_РЕЛЬЕФ;Нет;7",
        "Точка;FNCP;Столб забора;20_ПОС_ЗАБОР;Да;8",
        "Точка;TMPB;Точка бытовки;21_ПОС_БЫТ;Да;8",
        "Точка;SPLT;Верх шпунта;30_ШПУНТ_ОТМ;Да;1",
        "Точка;SPLB;Низ шпунта;30_ШПУНТ_ОТМ;Да;1",
        "Точка;DBMT;Распредпояс — верх;31_РАСПРЕДПОЯС_ОТМ;Да;30",
        "Точка;DBMB;Распредпояс — низ;31_РАСПРЕДПОЯС_ОТМ;Да;30",
        "Точка;STRT;Распорка — верх;32_РАСПОРКИ_ОТМ;Да;40",
        "Точка;STRB;Распорка — низ;32_РАСПОРКИ_ОТМ;Да;40",
        "Точка;EXC;Точка низа котлована;40_КОТЛОВАН_НИЗ;Нет;32",
        "Точка;EXCP;Точка низа котлована (одиночная, новая запись - EXC занят контуром);40_КОТЛОВАН_НИЗ;Нет;32",
        "Точка;GRV;Отметка щебня;41_ЩЕБЕНЬ;Нет;9",
        "Точка;PILU;Свая несрезанная;42_СВАИ;Да;2;Прямоугольник",
        "Точка;PILC;Свая срезанная;42_СВАИ;Да;2;Прямоугольник",
        "Линия;SV;Свая срезанная, круг (3–4 точки);42_СВАИ;Нет;2;Круг;CIRCLE_3PT;POINTOBJ",
        "Линия;SW;Свая несрезанная, круг (3–4 точки);42_СВАИ;Нет;2;Круг;CIRCLE_3PT;POINTOBJ",
        "Точка;FNDT;Плита — верх;50_ФУНДАМЕНТ_ОТМ;Да;4",
        "Точка;FNDB;Плита — низ;50_ФУНДАМЕНТ_ОТМ;Да;4",
        "Точка;PITT;Приямок — верх;51_ПРИЯМКИ_ОТМ;Да;5",
        "Точка;PITB;Приямок — низ;51_ПРИЯМКИ_ОТМ;Да;5",
        "Точка;RBR;Выпуск арматуры;52_ВЫПУСКА_АРМ;Нет;3",
        "Точка;FRMT;Опалубка плиты — верх;53_ОПАЛУБКА_ОТМ;Да;140",
        "Точка;FRMB;Опалубка плиты — низ;53_ОПАЛУБКА_ОТМ;Да;140",
        "Точка;FRPT;Опалубка приямка — верх;54_ОПАЛУБКА_ОТМ;Да;150",
        "Точка;WLBT;Стена подвала — верх;55_СТЕНЫ_ПОДВАЛ_ОТМ;Да;3",
        "Точка;WLBB;Стена подвала — низ;55_СТЕНЫ_ПОДВАЛ_ОТМ;Да;3",
        "Точка;COLT;Колонна паркинга — верх;56_КОЛОННЫ_ПАРКИНГ;Да;6;Прямоугольник",
        "Точка;COLB;Колонна паркинга — низ;56_КОЛОННЫ_ПАРКИНГ;Да;6;Прямоугольник",
        "Точка;STK;Точка разбивки по проекту;60_РАЗБИВКА_ПРОЕКТ;Да;210",
        "Точка;ASB;Точка разбивки фактическая;60_РАЗБИВКА_ФАКТ;Да;3",
        "Точка;AXS;Закрепление разбивочной оси;61_РАЗБИВКА_ОСИ;Да;1",
        "Точка;RPR;Репер / знак разбивочной сети;62_РАЗБИВКА_РЕПЕРЫ;Да;2",
        "Точка;PARK;Разметка парковочного места;63_РАЗБИВКА_ПАРКИНГ;Да;4",
        "Точка;RAMP;Точка разбивки рампы;64_РАЗБИВКА_РАМПА;Да;5",
        "Точка;RS;Растительный слой;70_ЗЕМЛЯ_RS;Нет;34;;NONE;EARTH",
        "Точка;GH;Грунт в котловане;70_ЗЕМЛЯ_GH;Нет;40;;NONE;EARTH",
        "Точка;NP;Начальная поверхность;70_ЗЕМЛЯ_NP;Нет;32;;NONE;EARTH",
        "Линия;VK;Верх котлована;70_ЗЕМЛЯ_VK;Нет;30;;LINE_3D;EARTH",
        "Линия;DK;Дно котлована;70_ЗЕМЛЯ_DK;Нет;40;;LINE_3D;EARTH",
        "Линия;PP;Песчаная подушка;70_ЗЕМЛЯ_PP;Нет;50;;LINE_3D;EARTH",
        "Линия;SH;Щебеночная подготовка;70_ЗЕМЛЯ_SH;Нет;9;;LINE_3D;EARTH",
        "Линия;PB;Подбетонка;43_ПОДБЕТОНКА;Нет;8;;LINE_3D;EARTH",
        "Линия;FP;Фундаментная плита;50_ФУНДАМЕНТ_ПЛИТА;Нет;4;;LINE_3D2D;CONCRETE",
        "Линия;OP;Опалубка плиты;53_ОПАЛУБКА_ПЛИТЫ;Нет;140;Прямоугольник;RECT_3D;CONCRETE",
        "Линия;VP;Верх перекрытия;71_КОНСТР_VP;Нет;5;;LINE_3D;CONCRETE",
        "Линия;PV;Верх приямка;51_ПРИЯМКИ;Нет;6;;LINE_2D;PIT",
        "Линия;PN;Низ приямка;51_ПРИЯМКИ;Нет;6;;LINE_2D;PIT",
        "Линия;KL;Колодец;73_ТОЧЕЧН_KL;Нет;3;Круг;CIRCLE_3PT;POINTOBJ",
        "Точка;KD;Дно колодца;73_ТОЧЕЧН_KD;Нет;3;;NONE;POINTOBJ",
        "Точка;FN;Фонарь;73_ТОЧЕЧН_FN;Нет;2;;NONE;POINTOBJ",
        "Линия;B;Бытовка;21_ПОС_БЫТ;Нет;8;Прямоугольник;RECT_2D;POINTOBJ",
    }) + "\r\n";

    /// <summary>Коды, которые добавляются к библиотеке, если их нет в файле.</summary>
    public static readonly string[] DesignCodes = ["RS", "GH", "NP", "VK", "DK", "PP", "SH", "PB", "FP", "OP", "VP", "PV", "PN", "KL", "KD", "FN", "B", "SV", "SW"];

    /// <summary>
    /// upgradeOld is passed as false when DefaultCsv itself is parsed, which stops the upgrade
    /// steps from recursing.
    /// </summary>
    private static CodeLibrary Parse(string text, string path, bool upgradeOld)
    {
        var lib = new CodeLibrary { FilePath = path };
        var haveShape = false;
        // Normalises CRLF and lone CR to LF so ln counts physical lines the same way for every
        // line-ending style.
        var split = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var seen = false; var ln = 0;
        foreach (var raw0 in split)
        {
            ln++;
            // Removes a byte order mark at the start of a file, so the first field of the header
            // still compares as a keyword.
            var raw = raw0.Trim().TrimStart('\uFEFF');
            if (raw.Length == 0 || raw.StartsWith("//")) continue;
            // The separator is chosen per row: a semicolon anywhere wins, then a tab, otherwise a
            // comma; a comma row containing a semicolon in a name therefore splits on the
            // semicolon.
            char sep = raw.Contains(';') ? ';' : raw.Contains('\t') ? '\t' : ',';
            // Each field is trimmed, stripped of surrounding double quotes and trimmed again, so "
            // "FNC" " becomes FNC; separators inside quotes still split the field.
            var f = raw.Split(sep).Select(s => s.Trim().Trim('"').Trim()).ToArray();
            // Rows such as ";;;" that hold only empty fields are skipped without a warning.
            if (f.All(s => s.Length == 0)) continue;
            var first = f[0].ToLowerInvariant();
            // A header row only records whether a shape column exists (a cell starting with форм
            // or shape); a later header row overwrites the earlier result.
            if (first is "тип" or "type") { haveShape = f.Any(x => x.StartsWith("форм", StringComparison.OrdinalIgnoreCase) || x.StartsWith("shape", StringComparison.OrdinalIgnoreCase)); continue; }
            // After a row whose first field is code, every later row goes to the command-prefix
            // branch, even one that does not start with a prefix.
            if (first == "code") { seen = true; continue; }
            // Command-prefix rows: code in field 0, layer in field 2, role in field 4, name in
            // field 5; duplicates here are dropped silently because merge is true.
            if (seen || Regex.IsMatch(f[0], "^(ST|CN|CL|BR|AR|PT)_", RegexOptions.IgnoreCase))
            {
                if (f.Length < 3) { lib.Warnings.Add($"Библиотека, строка {ln}: мало столбцов - «{raw}»"); continue; }
                // The object part takes letters only and the pattern is not anchored at the end,
                // so PT_REL1 yields a point REL; the command only decides line versus point.
                var m = Regex.Match(f[0], "^(ST|CN|CL|BR|AR|PT)_([A-Za-z]+)", RegexOptions.IgnoreCase);
                if (!m.Success) { lib.Warnings.Add($"Библиотека, строка {ln}: не код - «{f[0]}»"); continue; }
                bool point = m.Groups[1].Value.ToUpperInvariant() == "PT";
                var role = f.Length > 4 ? f[4].ToLowerInvariant() : "";
                // A number is required only when the role is line_id or element_id, case ignored;
                // colour, shape and geometry keep their defaults.
                lib.Add(new CodeObject { Kind = point ? CodeObjKind.Point : CodeObjKind.Line, Code = m.Groups[2].Value.ToUpperInvariant(), Layer = f[2], Name = f.Length > 5 ? f[5] : "", NumberRequired = role == "line_id" || role == "element_id" }, ln, true);
                continue;
            }
            // Typed rows need Type;Code;Name;Layer at least; fields 4 to 8 are optional and read
            // only when present.
            if (f.Length < 4) { lib.Warnings.Add($"Библиотека, строка {ln}: нужно минимум 4 столбца (Тип;Код;Что снимаем;Слой) - «{raw}»"); continue; }

            CodeObjKind kind;
            switch (first)
            {
                // Anything starting with лин or line, or exactly l, is a line; точ, point or p is
                // a point; first was lowercased above, so case does not matter.
                case var t when t.StartsWith("лин") || t.StartsWith("line") || t == "l": kind = CodeObjKind.Line; break;
                case var t when t.StartsWith("точ") || t.StartsWith("point") || t == "p": kind = CodeObjKind.Point; break;
                default: lib.Warnings.Add($"Библиотека, строка {ln}: тип «{f[0]}» - нужно «Линия» или «Точка»"); continue;
            }
            // Number required is true when field 4 starts with д or y in any case, or is exactly
            // 1: Да gives true, Нет or an empty field gives false.
            var o = new CodeObject { Kind = kind, Code = f[1].ToUpperInvariant(), Name = f[2], Layer = f[3], NumberRequired = f.Length > 4 && (f[4].StartsWith("д", StringComparison.OrdinalIgnoreCase) || f[4].StartsWith("y", StringComparison.OrdinalIgnoreCase) || f[4] == "1") };
            // A colour outside 1–255 or not a number is ignored and the default 7 stays.
            if (f.Length > 5 && short.TryParse(f[5], out var color) && color is >= 1 and <= 255) o.Color = color;
            if (f.Length > 6)
            {
                // Only one shape is set: a value starting with прям sets Rect, one starting with
                // круг or circ sets Round, anything else leaves both false.
                if (f[6].StartsWith("прям", StringComparison.OrdinalIgnoreCase)) o.Rect = true;
                else if (f[6].StartsWith("круг", StringComparison.OrdinalIgnoreCase) || f[6].StartsWith("circ", StringComparison.OrdinalIgnoreCase)) o.Round = true;
            }
            // Accepts either the display name or the flag; an unrecognised value stores an empty
            // Geom, which ApplyGeom then ignores.
            if (f.Length > 7) o.Geom = GeomFlag(f[7]);
            if (f.Length > 8) o.Group = f[8].Trim().ToUpperInvariant();
            lib.Add(o, ln, false);
        }
        // файл без столбца «Форма»: формы берутся из библиотеки по умолчанию, добавленные позже коды дописываются
        if (upgradeOld && !haveShape)
        {
            // For an old file with no shape column, existing codes can only gain Rect or Round
            // from the default entry of the same kind and code, never lose them; among absent
            // defaults only AddedLater codes are inserted.
            var cur = Parse(DefaultCsv, "", false);
            foreach (var nw in cur.Lines.Values.Concat(cur.Points.Values))
            {
                var ex = lib.Find(nw.Kind, nw.Code);
                if (ex != null) { if (nw.Rect) ex.Rect = true; if (nw.Round) ex.Round = true; }
                else if (AddedLater.Contains(nw.Code)) (nw.Kind == CodeObjKind.Line ? lib.Lines : lib.Points)[nw.Code] = nw;
            }
        }
        // обязательные коды, которых нет в файле
        if (upgradeOld)
        {
            // A DesignCodes entry is added only when its code is absent as both a line and a
            // point, so a file defining KL as a point keeps the default line KL out; this step
            // runs for every upgraded file.
            var cur = Parse(DefaultCsv, "", false);
            foreach (var nw in cur.Lines.Values.Concat(cur.Points.Values))
                if (DesignCodes.Contains(nw.Code) && lib.Find(CodeObjKind.Line, nw.Code) == null && lib.Find(CodeObjKind.Point, nw.Code) == null)
                    (nw.Kind == CodeObjKind.Line ? lib.Lines : lib.Points)[nw.Code] = nw;
        }
        if (lib.Count == 0) lib.Warnings.Add("В библиотеке нет ни одного кода.");
        return lib;
    }

    private void Add(CodeObject o, int lineNo, bool merge)
    {
        // A code must be a Latin letter followed by up to 11 letters or digits; since callers
        // uppercase it first, FND1 passes while 1FND or a 13-character code is rejected with a
        // warning.
        if (!Regex.IsMatch(o.Code, "^[A-Z][A-Z0-9]{0,11}$"))
        {
            Warnings.Add($"Библиотека, строка {lineNo}: код объекта «{o.Code}» - нужно 1–12 знаков: латинская буква, дальше буквы или цифры");
            return;
        }
        // Empty layer names and names containing any BadLayerChars character are refused.
        if (o.Layer.Length == 0 || o.Layer.IndexOfAny(BadLayerChars) >= 0)
        {
            Warnings.Add($"Библиотека, строка {lineNo}: недопустимое имя слоя «{o.Layer}» (нельзя < > / \\ \" : ; ? * | , = `)");
            return;
        }
        var dict = o.Kind == CodeObjKind.Line ? Lines : Points;
        // The first row for a code wins; a later duplicate in the typed format is reported, while
        // one in the command-prefix format is dropped without a warning.
        if (dict.ContainsKey(o.Code))
        {
            if (!merge) Warnings.Add($"Библиотека, строка {lineNo}: {(o.Kind == CodeObjKind.Line ? "линия" : "точка")} {o.Code} уже есть выше - строка пропущена");
            return;
        }
        dict[o.Code] = o;
    }

    /// <summary>
    /// Characters Add refuses in a layer name; the same list is quoted in its warning text.
    /// </summary>
    private static readonly char[] BadLayerChars = "<>/\\\":;?*|,=`".ToCharArray();
    public const string Header = "Тип;Код объекта;Что снимаем;Слой;Номер обязателен;Цвет;Форма;Геометрия;Группа";
    public const string RectShape = "Прямоугольник";
    public const string RoundShape = "Круг";
}
