/*
 * Turns an ordered list of surveyed field points into drawing items by parsing each point's code.
 * The items are single points, polylines, elements built from runs of consecutive points, and
 * pairs of related points with plan and height deviations. Process walks the points once and holds
 * three pieces of state: the element being accumulated, one new-style line, and a dictionary of
 * open old-style lines keyed by object and number. After the walk it auto-closes or finishes
 * leftover lines, completes three-corner rectangles, builds pairs by number and by proximity, and
 * sorts the issues. Circle, arc and least-squares helpers supply the geometry, and ReportCsv
 * renders the result as semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace zenroZo;

/// <summary>Разбор точек съёмки по кодам: точки, линии, элементы и пары.</summary>
internal static class CodeProcessor
{
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot in keys, messages and the report,
    /// whatever the machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Верхняя граница расстояния (м) между двумя точками, при котором
    /// они считаются парой (разбивка ПРОЕКТ-ФАКТ, до/после срезки).
    /// </summary>
    public const double MaxPairDist = 0.5;

    /// <summary>Допустимое отклонение угла прямоугольника от 90° (градусы).</summary>
    public const double RectAngleTol = 3d;

    /// <summary>
    /// The order of pts matters, because runs, starts and ends are read from consecutive points.
    /// With a registry, codes go through the V2 parser and the registry can supply layers;
    /// otherwise FieldCodeParser uses lib and rules. existing holds points already in the drawing
    /// and is used only for proximity pairing.
    /// </summary>
    public static CodeImportResult Process(List<FieldPoint> pts, CodeLibrary lib,
        IReadOnlyList<FieldPoint> existing = null, CodeRuleSet rules = null,
        Codes.CodeRegistry registry = null)
    {
        // The rule set is needed later for the auto-close distances as well as for parsing.
        rules = rules ?? CodeRules.Defaults();
        // Total counts every input point, including the ones that are later dropped.
        var r = new CodeImportResult { Total = pts.Count };
        // открытые линии старой записи; ключ «объект#номер»
        var open = new Dictionary<string, CodeLineItem>(StringComparer.OrdinalIgnoreCase);

        // ---- элементы (объёмники) — накапливаются подряд идущими точками ----
        CodeLineItem curElem = null;          // текущий накапливаемый элемент
        // curElemH and curElemFc run parallel to curElem.Vertices, one entry per accumulated
        // point. The static FinishElement indexes all three lists with the same i, so they must
        // grow together.
        List<bool> curElemH = null;           // для точки: только высотная (H)
        List<FieldCode> curElemFc = null;     // разобранные коды точек
        // Only one new-style line is open at a time. Old-style lines can interleave because they
        // live in the open dictionary.
        CodeLineItem curNewLine = null;       // текущая линия нового стиля (с O/K)
        // объекты новой записи — по журнальному коду
        var newObjects = new Dictionary<string, CodeObject>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in pts)
        {
            // A null code is treated like an empty one.
            var code = (p.Code ?? "").Trim();
            // A point without a code breaks any running element or new-style line, so the next
            // coded point starts fresh. The point itself is still kept through Drop.
            if (code == "") // без кода — точка только с описанием
            {
                FinishElement();
                FinishNewLine();
                Drop(p, "");
                continue;
            }

            FieldCode fc;
            // The V2 result is converted to the legacy FieldCode, so the rest of the loop handles
            // both parsers alike.
            if (registry != null)
            {
                var parsedField = Codes.FieldCodeParserV2.Parse(code, registry);
                if (!parsedField.Ok)
                {
                    FinishElement();
                    FinishNewLine();
                    // The suggestion is appended in parentheses only when it is non-empty.
                    Drop(p, parsedField.Error + (parsedField.Suggestion.Length > 0
                        ? " (возможно: " + parsedField.Suggestion + ")" : ""));
                    continue;
                }
                fc = CodeImportV2.ToLegacy(parsedField);
                // Warnings from a successful V2 parse become warning issues on this point; the
                // point is still processed.
                foreach (var w in parsedField.Warnings) AddIssue(IssueLevel.Warning, p, w);
            }
            else
            {
                fc = FieldCodeParser.Parse(code, lib, rules);
                if (fc.Error != null)
                {
                    FinishElement();
                    FinishNewLine();
                    Drop(p, fc.Error);
                    continue;
                }
            }
            // New-style codes are handled entirely in this branch, which ends with continue.
            // Old-style codes fall through to the branch below.
            if (fc.NewStyle)
            {
                // ResolveNewStyleObject decides whether this object is an element, a line or, when
                // both flags are false, a point object.
                var obj = ResolveNewStyleObject(fc, out var isElement, out var isLine);
                // An auxiliary point ends any running element or line and is recorded as a single
                // point with its optional layer override.
                if (fc.Aux)
                {
                    // вспомогательная точка — записывается отдельной точкой
                    FinishElement();
                    FinishNewLine();
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj, LayerOverride = ResolveLayerOverride(fc) });
                }
                else if (isElement)
                {
                    FinishNewLine();
                    // The D ending is ignored for elements with a warning; the point is still
                    // added to the element.
                    if (fc.End == "D")
                        AddIssue(IssueLevel.Warning, p, obj.Code + ": элементу окончание D не нужно - дуга не построена");
                    // Consecutive points with the same object code join one element, and a
                    // different code closes it and starts another. Example: codes X, X, Y give a
                    // two-point X element followed by a new Y element. The number is taken from
                    // the first point of the run.
                    var key = "E:" + obj.Code;
                    if (curElem == null || curElem.Key != key)
                    {
                        FinishElement();
                        curElem = new CodeLineItem { Obj = obj, Key = key, Num = fc.Num, Element = true };
                        curElemH = new List<bool>();
                        curElemFc = new List<FieldCode>();
                    }
                    curElem.Vertices.Add(p);
                    curElemH.Add(fc.HeightOnly);
                    curElemFc.Add(fc);
                    // O/K — последняя точка элемента — закрываем; следующий код откроет новый
                    if (fc.End == "O" || fc.End == "K") FinishElement();
                }
                else if (isLine)
                {
                    FinishElement();
                    // The "N:" prefix keeps new-style line keys apart from the "E:" element keys
                    // and the old-style "code#number" keys.
                    var nlKey = "N:" + obj.Code;            // линия #N не путается с #M
                    if (curNewLine == null || curNewLine.Key != nlKey)
                    {
                        FinishNewLine();
                        curNewLine = new CodeLineItem { Obj = obj, Key = nlKey, Num = fc.Num, NewStyleLine = true };
                    }
                    // An arc flag on the first vertex cannot be built, because an arc needs a
                    // previous point.
                    if (fc.End == "D" && curNewLine.Vertices.Count == 0)
                        AddIssue(IssueLevel.Warning, p, "линия " + obj.Code + ": дуга (D) первой точкой - дуга не построена");
                    curNewLine.Vertices.Add(p);
                    // Arc stays parallel to Vertices; entry i tells whether vertex i is an arc
                    // point.
                    curNewLine.Arc.Add(fc.End == "D");
                    // Vertex = true marks the point as part of a line, and both pairing passes
                    // skip such points.
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj, Vertex = true });
                    // O asks for a closed contour, which FinishLine grants only with three or more
                    // vertices. K ends the line open and sets EndedWithK, so auto-close later
                    // leaves the line alone.
                    if (fc.End == "O")
                        FinishNewLine(closed: true);
                    else if (fc.End == "K")
                    {
                        curNewLine.EndedWithK = true;
                        FinishNewLine();
                    }
                }
                else
                {
                    FinishElement();
                    FinishNewLine();
                    if (fc.End != "")
                        AddIssue(IssueLevel.Warning, p, obj.Code + ": точечному объекту окончание " + fc.End + " не нужно - пропущено");
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj, LayerOverride = ResolveLayerOverride(fc) });
                }
                continue;
            }

            // Any old-style code ends a running new-style element or line, so mixing the two
            // styles splits them.
            FinishElement();
            FinishNewLine();
            if (!fc.IsLine)
            {
                // When the point lookup fails, a second lookup among lines turns the error into a
                // more specific message.
                var obj = lib.Find(CodeObjKind.Point, fc.Obj);
                if (obj == null)
                    Drop(p, lib.Find(CodeObjKind.Line, fc.Obj) != null
                        ? fc.Obj + " в библиотеке - линия, а точки PT_" + fc.Obj + " в ней нет"
                        : "объекта " + fc.Obj + " (точка) нет в библиотеке");
                else
                {
                    // A missing required number only produces a warning; the point is still kept.
                    if (obj.NumberRequired && fc.Num == null)
                        AddIssue(IssueLevel.Warning, p, $"для {obj.Code} ({obj.Name}) нужен номер #N");
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj });
                }
            }
            else
            {
                var obj = lib.Find(CodeObjKind.Line, fc.Obj);
                if (obj == null)
                {
                    Drop(p, lib.Find(CodeObjKind.Point, fc.Obj) != null
                        ? fc.Obj + " в библиотеке - точка (PT_" + fc.Obj + "), линией её не снимают"
                        : "объекта " + fc.Obj + " (линия) нет в библиотеке");
                    continue;
                }
                // The key is the object code, "#" and the invariant-formatted number, or just "#"
                // when there is no number. Numbered and unnumbered lines of one object are
                // therefore separate open lines.
                var key = obj.Code + "#" + (fc.Num?.ToString(Inv) ?? "");
                // The title for messages omits "#" entirely when there is no number.
                var title = obj.Code + (fc.Num != null ? "#" + fc.Num : "");
                open.TryGetValue(key, out var line);
                // ST starts a line. If a line with the same key is already open, it is first
                // finished without closing, and a warning is raised.
                if (fc.Cmd == "ST")
                {
                    if (line != null)
                    {
                        AddIssue(IssueLevel.Warning, p, "повторное начало " + title + ": прежняя линия не была завершена - завершена без замыкания");
                        FinishLine(line, closed: false);
                    }
                    if (obj.NumberRequired && fc.Num == null)
                        AddIssue(IssueLevel.Warning, p, $"для {obj.Code} ({obj.Name}) нужен номер #N");
                    // The material from the start point is the reference that later vertices are
                    // compared against.
                    line = new CodeLineItem { Obj = obj, Key = key, Mat = fc.Mat, Num = fc.Num };
                    line.Vertices.Add(p);
                    // A start vertex is never an arc point.
                    line.Arc.Add(false);
                    open[key] = line;
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj, Vertex = true });
                }
                else
                {
                    // Any command without an open line under its key drops the point with an
                    // error. The command is not added as a vertex.
                    if (line == null)
                    {
                        // Any command other than CN, CL and BR is named as an arc in the message.
                        var verb = fc.Cmd == "CN" ? "продолжение" : fc.Cmd == "CL" ? "замыкание" : fc.Cmd == "BR" ? "завершение" : "дуга";
                        Drop(p, $"{verb} без начала: нет открытой линии {title} (нужно сначала ST_{title})");
                        continue;
                    }
                    // A material mismatch is only warned about when both the start point and this
                    // point state a material.
                    if (fc.Mat != "" && line.Mat != "" && fc.Mat != line.Mat)
                        AddIssue(IssueLevel.Warning, p, "материал -" + fc.Mat + " не совпадает с началом линии " + line.Title);
                    line.Vertices.Add(p);
                    // Only AR marks the vertex as an arc point.
                    line.Arc.Add(fc.Cmd == "AR");
                    r.Points.Add(new CodePointItem { Pt = p, Fc = fc, Obj = obj, Vertex = true });
                    // CL finishes the line closed and BR finishes it open. CN only appends, so the
                    // line stays in open.
                    if (fc.Cmd == "CL") FinishLine(line, closed: true);
                    else if (fc.Cmd == "BR") FinishLine(line, closed: false);
                }
            }
        }

        // Flushes an element or new-style line still running at the end of input. The new-style
        // line is finished open here and may be auto-closed below.
        FinishElement();         // хвост последнего элемента (без точки O)
        FinishNewLine();

        // ---- автозамыкание линий нового стиля ----
        // Если линия не закрыта O и не закрыта явно K (т.е. не было намеренного
        // обрыва) и первая/последняя точки на расстоянии <= AutoCloseDist — замыкаем.
        // Между AutoCloseDist и AutoCloseWarnDist — предупреждение «почти замкнута».
        double closeD = rules.AutoCloseDist ?? 0.5;
        // nearD never drops below closeD, so the warning band is empty when the warn distance does
        // not exceed the close distance. With the defaults of 0.5 and 2.0, a gap of 0.3 m closes
        // the line, 1.2 m warns "almost closed", and 3 m reports it as unfinished.
        double nearD = Math.Max(closeD, rules.AutoCloseWarnDist ?? 2.0);
        // The method itself returns at once for lines that are not new-style, so passing the
        // old-style open lines has no effect on them.
        foreach (var ln in open.Values) TryAutoCloseNewStyle(ln);
        // New-style lines are already in r.Lines after FinishNewLine, so auto-close sets their
        // Closed flag in place.
        foreach (var ln in r.Lines) TryAutoCloseNewStyle(ln);

        // ToList takes a copy because FinishLine removes each line from open during this loop.
        foreach (var ln in open.Values.ToList())
        {
            // Lines with one vertex are warned about by FinishLine instead.
            if (ln.Vertices.Count >= 2 && !ln.Closed)
            {
                // для FNC и STR предупреждение не выводится
                if (ln.Obj.Code != "FNC" && ln.Obj.Code != "STR")
                    AddIssue(IssueLevel.Warning, ln.Vertices.Last(),
                        $"линия {ln.Title} не завершена до конца файла (нет {(ln.NewStyleLine ? "O/K" : "CL_/BR_")}) - построена без замыкания");
            }
            // The line's current Closed flag is passed through, so the loop only finishes the line
            // and does not change whether it is closed.
            FinishLine(ln, ln.Closed);
        }

        // дуга первой/последней точкой не строится
        foreach (var ln in r.Lines)
        {
            // This relies on Arc having one entry per vertex.
            var n = ln.Vertices.Count;
            if (ln.Arc.Count > 0 && ln.Arc[0])
                AddIssue(IssueLevel.Warning, ln.Vertices[0], "линия " + ln.Title + ": AR_ первой точкой - дуга не построена");
            // The last-point check applies only to open lines, because on a closed line the last
            // vertex is followed by the first.
            if (!ln.Closed && n > 0 && ln.Arc[n - 1])
                AddIssue(IssueLevel.Warning, ln.Vertices[n - 1], "линия " + ln.Title + ": AR_ последней точкой - дуга не построена");
        }

        // прямоугольники и квадраты — линия из трёх углов: достраиваем 4-й угол
        foreach (var ln in r.Lines)
            if (ln.Obj.Rect && !ln.Element) MakeRect(ln, AddIssue);

        // BuildPairs pairs old-style numbered points by number, and BuildPairsNear pairs new-style
        // points by distance. Both append to r.Pairs and run after every point has been recorded.
        BuildPairs(r, lib, existing, rules);
        BuildPairsNear(r, lib, existing, rules);
        // замечания — по порядку строк файла
        r.Issues.Sort((a, b) => a.Line.CompareTo(b.Line));
        return r;

        // This is the single collector for issues. It is captured by the local functions and
        // passed as a delegate to the static geometry helpers.
        void AddIssue(IssueLevel lv, FieldPoint p, string text)
            => r.Issues.Add(new CodeIssue { Level = lv, Pt = p, Text = text });

        // The dropped point is kept with no object. Its description is still drawn, but it is left
        // out of pairing and of the object table in the report.
        void Drop(FieldPoint p, string text)
        {
            AddIssue(IssueLevel.Error, p, text);
            r.Points.Add(new CodePointItem { Pt = p });   // описание точки на чертёж есть всегда
        }

        void FinishLine(CodeLineItem ln, bool closed)
        {
            // A contour is closed only with at least three vertices. Example: CL on the second
            // vertex gives a two-point segment and a warning.
            ln.Closed = closed && ln.Vertices.Count >= 3;
            if (closed && ln.Vertices.Count < 3 && ln.Vertices.Count >= 2)
                AddIssue(IssueLevel.Warning, ln.Vertices.Last(), "линия " + ln.Title + ": замыкание по двум точкам невозможно - построен отрезок");
            // A one-point line is not added to r.Lines; its point has already been recorded as a
            // vertex point.
            if (ln.Vertices.Count >= 2) r.Lines.Add(ln);
            else
                AddIssue(IssueLevel.Warning, ln.Vertices.FirstOrDefault(),
                    "линия " + ln.Title + " из одной точки - линия не построена, точка оставлена");
            // New-style lines never enter open, so for them Remove finds nothing.
            open.Remove(ln.Key);
        }

        // The static overload builds the geometry; this wrapper only checks for and clears the
        // running element.
        void FinishElement()
        {
            if (curElem == null) return;
            CodeProcessor.FinishElement(curElem, curElemH, curElemFc, r, AddIssue);
            curElem = null;
        }

        // The default is open, because only the O ending asks for closing.
        void FinishNewLine(bool closed = false)
        {
            if (curNewLine == null) return;
            FinishLine(curNewLine, closed);
            curNewLine = null;
        }

        void TryAutoCloseNewStyle(CodeLineItem ln)
        {
            // Skips old-style lines, lines already closed, and lines deliberately ended with K.
            if (!ln.NewStyleLine || ln.Closed || ln.EndedWithK) return;
            // Fewer than three vertices cannot form a closed contour, and no warning is raised
            // here.
            if (ln.Vertices.Count < 3) return;
            var first = ln.Vertices[0];
            var last = ln.Vertices[^1];
            double dN = last.North - first.North;
            double dE = last.East - first.East;
            // Only the plan distance counts; heights are ignored.
            double dist = Math.Sqrt(dN * dN + dE * dE);
            if (dist <= closeD)
            {
                ln.Closed = true;
                AddIssue(IssueLevel.Warning, last, $"линия {ln.Title} автоматически замкнута: первая и последняя точки на расстоянии " +
                    $"{dist.ToString("0.###", CodeProcessor.Inv)} м (порог {closeD.ToString("0.##", CodeProcessor.Inv)} м). " +
                    $"Чтобы оставить открытой - завершайте кодом с K");
            }
            else if (dist <= nearD)
            {
                AddIssue(IssueLevel.Warning, last, $"линия {ln.Title} почти замкнута: первая и последняя точки на расстоянии " +
                    $"{dist.ToString("0.###", CodeProcessor.Inv)} м (порог замыкания {closeD.ToString("0.##", CodeProcessor.Inv)} м) - " +
                    $"если контур должен быть замкнут, добавьте к последней точке O");
            }
            else
            {
                AddIssue(IssueLevel.Warning, last, "линия " + ln.Title + " не завершена до конца файла (нет O/K) - построена без замыкания");
            }
        }

        /// <summary>Слой из поля кода (PRIZ#1) по журналу, если такое поле есть, иначе null.</summary>
        string ResolveLayerOverride(FieldCode f)
        {
            // Without a registry or an aspect, null means the object's own layer is used.
            if (registry == null || string.IsNullOrEmpty(f.Aspect)) return null;
            var elem = registry.FindElement(f.Obj);
            return elem == null ? null : registry.ResolveLayer(elem, f.Aspect);
        }

        /// <summary>Объект нового стиля из строки CODE с журнальным именем и подкодом.</summary>
        CodeObject ResolveNewStyleObject(FieldCode fc, out bool isElement, out bool isLine)
        {
            // With a registry and an aspect, the library entry for the base code is used directly,
            // or a new point object when it is missing. Both flags are false, so Process treats
            // the point as a point object, and this result is not cached in newObjects.
            if (registry != null && !string.IsNullOrEmpty(fc.Aspect))
            {
                var raw = lib.Find(CodeObjKind.Line, fc.Obj) ?? lib.Find(CodeObjKind.Point, fc.Obj);
                if (raw == null)
                    raw = new CodeObject { Kind = CodeObjKind.Point, Code = fc.Obj, Layer = "74_КОД_" + fc.Obj, Color = 7 };
                isElement = false;
                isLine = false;
                return raw;
            }
            // Caching by journal code makes every point with the same journal code share one
            // CodeObject instance. ReportCsv relies on this when it groups points by object and
            // counts lines with ReferenceEquals.
            var key = fc.JournalCode;
            if (newObjects.TryGetValue(key, out var o)) { isElement = o.IsElement; isLine = !isElement && o.Kind == CodeObjKind.Line; return o; }

            // журнальный вариант из библиотеки, иначе — базовый объект
            lib.Lines.TryGetValue(key, out var fromLines);
            lib.Points.TryGetValue(key, out var fromPoints);
            var src = fromLines ?? fromPoints;
            if (src == null)   // журнального варианта нет — тогда базовый
            {
                lib.Lines.TryGetValue(fc.Obj, out fromLines); lib.Points.TryGetValue(fc.Obj, out fromPoints);
                src = fromLines ?? fromPoints;
            }
            // Fallback: a point object named with the journal code, on a layer built from the base
            // code, with colour 7.
            if (src == null) src = new CodeObject { Kind = CodeObjKind.Point, Code = key, Layer = "74_КОД_" + fc.Obj, Color = 7 };
            // Cloning lets the kind be changed below without altering the library entry.
            o = CloneObj(src, key);
            // Without a registry, the kind comes from the code's shape. An all-letter code with no
            // number, unless it is an element, becomes a point, and any numbered code becomes a
            // line. With a registry, the library kind stays as it is.
            if (registry == null && fc.Num == null
                && System.Linq.Enumerable.All(fc.Obj, char.IsLetter) && !o.IsElement) o.Kind = CodeObjKind.Point;   // буквенный код без номера — точка
            else if (registry == null && fc.Num != null) o.Kind = CodeObjKind.Line; // с номером — контур
            newObjects[key] = o;
            isElement = o.IsElement;
            isLine = !isElement && o.Kind == CodeObjKind.Line;
            return o;
        }
    }

    /// <summary>
    /// Прямоугольник или квадрат, снятый тремя углами, — достраивает 4-й угол
    /// (четвёртый угол параллелограмма). 4 точки — замыкает как есть;
    /// остальные случаи — как есть с предупреждением.
    /// </summary>
    static void MakeRect(CodeLineItem ln, Action<IssueLevel, FieldPoint, string> issue)
    {
        // v is the line's own vertex list, so clearing and refilling it below rewrites the line.
        var v = ln.Vertices;
        // Any arc vertex leaves the contour unchanged with a warning.
        if (ln.Arc.Any(a => a))
        {
            issue(IssueLevel.Warning, v[0], ln.Title + " - прямоугольник, а в нём дуга AR_ - построено как есть");
            return;
        }
        // Four points are closed as surveyed; their angles are not checked.
        if (v.Count == 4)                  // все четыре угла сняты
        {
            ln.Closed = true;
            return;
        }
        // Elements get the wording that lists the one-to-four-point options.
        if (v.Count != 3)                  // меньше или больше трёх точек — контур как есть
        {
            issue(IssueLevel.Warning, v.Last(), ln.Element
                ? $"{ln.Title}: элемент снимают 1-4 точками (1 - центр, 2 - диагональ, 3 - три угла, 4 - как есть), а точек {v.Count} - построено как есть"
                : $"{ln.Title} - прямоугольник снимают тремя углами, а точек {v.Count} - построено как есть");
            return;
        }
        // 3 точки: угол, ближайший к прямому, — вершина B, 4-й угол A+C-B
        int best = -1;
        // Each vertex is tried as the right-angle corner B. Its angle comes from the dot product
        // of BA and BC, clamped to [-1, 1] so rounding cannot make Acos fail. Example: for (0,0),
        // (10,0), (10,5), the corner at (10,0) has vectors (-10,0) and (0,5), a dot product of 0,
        // so 90° and deviation 0.
        double minDev = double.MaxValue, bestAng = 0;
        for (int i = 0; i < 3; i++)
        {
            var B = v[i]; var A = v[(i + 1) % 3]; var C = v[(i + 2) % 3];
            double ax = A.East - B.East, ay = A.North - B.North;
            double cx = C.East - B.East, cy = C.North - B.North;
            double la = Math.Sqrt(ax * ax + ay * ay), lc = Math.Sqrt(cx * cx + cy * cy);
            if (la < 1e-6 || lc < 1e-6) continue;
            double ang = Math.Acos(Math.Max(-1, Math.Min(1, (ax * cx + ay * cy) / (la * lc))))
                         * 180.0 / Math.PI;
            double dev = Math.Abs(ang - 90.0);
            if (dev < minDev) { minDev = dev; best = i; bestAng = ang; }
        }
        // best stays -1 only when every candidate corner had a near-zero leg.
        if (best < 0) { issue(IssueLevel.Warning, v[0], ln.Title + ": точки совпадают - прямоугольник не построен"); return; }
        var B2 = v[best];
        // The two remaining points keep their original order.
        var rest = v.Where((_, i) => i != best).ToList();
        var A2 = rest[0]; var C2 = rest[1];
        // Height follows the same parallelogram rule as plan. Continuing the example, the fourth
        // corner is (0,0) + (10,5) - (10,0) = (0,5).
        double z = A2.Z + C2.Z - B2.Z;
        // The synthetic corner takes its file line and date from B and leaves Num unset.
        var d = new FieldPoint
        {
            LineNo = B2.LineNo, North = A2.North + C2.North - B2.North,
            East = A2.East + C2.East - B2.East, Z = z, ZStr = z.ToString("0.000", CodeProcessor.Inv),
            Date = B2.Date, DateFromHeader = B2.DateFromHeader, Synthetic = true
        };
        // порядок обхода: A, вершина прямого угла B, C, достроенный угол
        v.Clear();
        // D is opposite B, so A, B, C, D walks the perimeter.
        v.Add(A2); v.Add(B2); v.Add(C2); v.Add(d);
        ln.Arc.Clear();
        // Four false entries keep Arc aligned with the four vertices.
        ln.Arc.AddRange(new[] { false, false, false, false });
        ln.Closed = true;
        ln.RectBuilt = true;
        // The corner is completed anyway; only deviations beyond RectAngleTol add a warning.
        if (minDev > RectAngleTol)
            issue(IssueLevel.Warning, B2, $"{ln.Title}: угол в точке {B2.Num} {bestAng.ToString("0.0", CodeProcessor.Inv)}° (не 90°) - 4-й угол достроен, проверьте точки");
    }

    /// <summary>
    /// Закрывает элемент: высотные точки выводятся как есть, плановые
    /// собираются в контур (круг по 3 точкам — точно, по 4+ — МНК-подгонка,
    /// по 2 — не строится; прямоугольник — 3 точки угла или 2 точки диагонали,
    /// остальное как есть). В центре ставится точка с кодом объекта.
    /// </summary>
    private static void FinishElement(CodeLineItem el, List<bool> hgt, List<FieldCode> fcs,
        CodeImportResult r, Action<IssueLevel, FieldPoint, string> issue)
    {
        // hgt, fcs and el.Vertices are indexed together, one entry per surveyed point.
        var v = el.Vertices;
        var o = el.Obj;
        var plan = new List<int>();                      // индексы плановых точек
        for (int i = 0; i < v.Count; i++)
        {
            // Height-only points are output as vertices and do not take part in the contour.
            if (hgt[i])
            {
                r.Points.Add(new CodePointItem { Pt = v[i], Fc = fcs[i], Obj = o, Vertex = true });
            }
            else plan.Add(i);
        }
        // An element made only of height points produces nothing more.
        if (plan.Count == 0) return;
        // A single plan point is stored as a non-vertex point, which keeps it eligible for
        // proximity pairing.
        if (plan.Count == 1)       // одна плановая точка — центр
        {
            int i = plan[0];
            r.Points.Add(new CodePointItem { Pt = v[i], Fc = fcs[i], Obj = o, Vertex = false });
            return;
        }
        // With two or more plan points, every plan point is stored as a contour vertex.
        foreach (int i in plan) r.Points.Add(new CodePointItem { Pt = v[i], Fc = fcs[i], Obj = o, Vertex = true });

        var cps = plan.Select(i => v[i]).ToList();
        // The mean height of the plan points becomes the Z of the centre point and of any
        // synthetic corners.
        double mz = cps.Average(p => p.Z);
        if (o.Round)
        {
            // Two points give a warning and no circle; their vertex points are already recorded.
            if (cps.Count == 2)
            {
                issue(IssueLevel.Warning, cps[0], o.Code + ": круглый объект по двум точкам не строится (диаметр в поле точно не снять) - снимите 3 точки по окружности");
                return;
            }
            double ccx, ccy, crr;
            if (cps.Count == 3)
            {
                if (!Circle(cps[0].East, cps[0].North, cps[1].East, cps[1].North, cps[2].East, cps[2].North,
                        out ccx, out ccy, out crr))
                { issue(IssueLevel.Warning, cps[0], o.Code + ": три точки на одной прямой - окружность не построена"); return; }
            }
            else   // больше трёх точек по окружности — подгонка по всем (МНК)
            {
                if (!CircleFit(cps, out ccx, out ccy, out crr, out double maxDev))
                { issue(IssueLevel.Warning, cps[0], $"{o.Code}: окружность по {cps.Count} точкам не построена"); return; }
                // Points are accepted up to 0.05 m off the fitted circle without a warning.
                if (maxDev > 0.05)
                    issue(IssueLevel.Warning, cps[0], o.Code + ": точки отходят от окружности до " + maxDev.ToString("0.000", CodeProcessor.Inv) + " м - окружность подогнана по всем точкам");
            }
            // The circle line keeps the surveyed points as vertices and also carries the centre
            // and radius.
            var cl = new CodeLineItem { Obj = o, Key = el.Key, Closed = true, IsCircle = true, Cx = ccx, Cy = ccy, Cr = crr, Element = true };
            cl.Vertices.AddRange(cps);
            cl.Arc.AddRange(Enumerable.Repeat(false, cps.Count));
            r.Lines.Add(cl);
            AddCenterPoint(ccx, ccy);
        }
        else
        {
            var cl = new CodeLineItem { Obj = o, Key = el.Key, Element = true };
            // The half-diagonal (dx, dy) is rotated by ±90° about the midpoint. Example: a = (0,0)
            // and b = (2,2) give c = (1,1) and (dx, dy) = (-1,-1), so the corners are (2,0) and
            // (0,2). The order a, (2,0), b, (0,2) walks the perimeter.
            if (cps.Count == 2)  // по диагонали — строится квадрат, центр = середина диагонали
            {
                var a = cps[0]; var b = cps[1];
                double cx = (a.East + b.East) / 2, cy = (a.North + b.North) / 2;
                double dx = a.East - cx, dy = a.North - cy;
                cl.Vertices.Add(a);
                cl.Vertices.Add(MakeRectPoint(cx - dy, cy + dx, a));
                cl.Vertices.Add(b);
                cl.Vertices.Add(MakeRectPoint(cx + dy, cy - dx, a));
                cl.Arc.AddRange(new[] { false, false, false, false });
                cl.Closed = true;
                cl.RectBuilt = true;
                issue(IssueLevel.Warning, b, o.Code + ": снято 2 точки - по диагонали построен квадрат, центр - середина диагонали (от него считаются отклонения)");
                r.Lines.Add(cl);
                AddCenterPoint(cx, cy);
                return;
            }
            // Non-round elements always pass through MakeRect, whatever the object's Rect flag.
            cl.Vertices.AddRange(cps);
            cl.Arc.AddRange(Enumerable.Repeat(false, cps.Count));
            // 3 точки угла — достроить 4-й (прямоугольник и квадрат); 4 — как есть; больше — контур
            MakeRect(cl, issue);
            // MakeRect only warns about more than four points, so the contour is closed here.
            if (cps.Count > 4) cl.Closed = true;
            r.Lines.Add(cl);
            // The centre is the mean of the vertices after MakeRect. For a rectangle completed
            // from three corners, this is the mean of all four corners, which is its centre.
            AddCenterPoint(cl.Vertices.Average(p => p.East), cl.Vertices.Average(p => p.North));
        }

        // центральная точка элемента с кодом объекта
        void AddCenterPoint(double cx, double cy)
        {
            // An empty Num makes Desc label this point as a centre. The new-style FieldCode with
            // the object code lets BuildPairsNear group it.
            var cp = new FieldPoint { LineNo = cps[0].LineNo, Num = "", North = cy, East = cx,
                Z = mz, ZStr = mz.ToString("0.000", CodeProcessor.Inv), Code = o.Code,
                Date = cps[0].Date, DateFromHeader = cps[0].DateFromHeader, Synthetic = true };
            var ccFc = new FieldCode { NewStyle = true, Obj = o.Code };
            r.Points.Add(new CodePointItem { Pt = cp, Fc = ccFc, Obj = o, Vertex = false });
        }

        // Synthetic square corners share the element's mean height.
        FieldPoint MakeRectPoint(double x, double y, FieldPoint like) => new()
        {
            LineNo = like.LineNo, Num = "", North = y, East = x, Z = mz,
            ZStr = mz.ToString("0.000", CodeProcessor.Inv), Code = o.Code,
            Date = like.Date, DateFromHeader = like.DateFromHeader, Synthetic = true
        };
    }

    /// <summary>МНК-подгонка окружности по точкам: центр и максимальное отклонение радиуса (м).</summary>
    static bool CircleFit(List<FieldPoint> pts, out double cx, out double cy, out double r, out double maxDev)
    {
        // The outputs stay zero on every failure path.
        cx = cy = r = maxDev = 0;
        int n = pts.Count;
        // центрированные координаты — устойчиво при больших координатах
        double mx = pts.Average(p => p.East), my = pts.Average(p => p.North);
        double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0, sz = 0;
        foreach (var p in pts)
        {
            double x = p.East - mx, y = p.North - my, z = x * x + y * y;
            sxx += x * x; sxy += x * y; syy += y * y;
            sxz += x * z; syz += y * z; sz += z;
        }
        // решаем 3x3 систему для (D, E, F): x²+y² + D x + E y + F = 0  (центрированная)
        var M = new[,] { { sxx, sxy, 0 }, { sxy, syy, 0 }, { 0, 0, n } };
        var R = new[] { -sxz, -syz, -sz };
        if (!Solve3(M, R, out double D, out double E, out double F)) return false;
        double ox = -D / 2, oy = -E / 2;             // центр (центрированный)
        // Completing the squares gives r² = (D² + E²) / 4 - F.
        double rr = (D * D + E * E) / 4 - F;
        // A non-positive r² means there is no real circle.
        if (rr <= 1e-12) return false;
        cx = ox + mx; cy = oy + my;
        r = Math.Sqrt(rr);
        // maxDev is the largest absolute gap between a point's distance from the centre and the
        // radius.
        foreach (var p in pts)
            maxDev = Math.Max(maxDev, Math.Abs(Math.Sqrt((p.East - cx) * (p.East - cx) + (p.North - cy) * (p.North - cy)) - r));
        // The same radius bounds as Circle.
        return r > 1e-9 && r < 1e7;
    }

    static bool Solve3(double[,] a, double[] b, out double x, out double y, out double z)
    {
        // Builds the augmented matrix [a | b] and solves it by Gauss-Jordan elimination with
        // partial pivoting.
        var m = new double[3, 4];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++) m[i, j] = a[i, j];
            m[i, 3] = b[i];
        }
        // It returns false as soon as a pivot is below 1e-12 in magnitude.
        for (int c = 0; c < 3; c++)
        {
            int p = c;
            for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
            if (Math.Abs(m[p, c]) < 1e-12) { x = y = z = 0; return false; }
            // The swap starts at column c because the earlier columns are already zero in both
            // rows.
            for (int k = c; k < 4; k++) { (m[c, k], m[p, k]) = (m[p, k], m[c, k]); }
            // Elimination clears the pivot column in every other row, so the matrix ends diagonal
            // and each unknown is one division.
            for (int r = 0; r < 3; r++)
                if (r != c) { double f = m[r, c] / m[c, c]; for (int k = c; k < 4; k++) m[r, k] -= f * m[c, k]; }
        }
        x = m[0, 3] / m[0, 0]; y = m[1, 3] / m[1, 1]; z = m[2, 3] / m[2, 2];
        return true;
    }

    /// <summary>
    /// Three decimals, which is millimetres when the units are metres.
    /// </summary>
    static string F(double v) => v.ToString("0.000", Inv);

    /// <summary>
    /// Пары: однотипные объекты с одним номером (разбивка ПРОЕКТ-ФАКТ, до/после срезки) —
    /// отклонения в плане и по Z.
    /// </summary>
    static void BuildPairs(CodeImportResult r, CodeLibrary lib, IReadOnlyList<FieldPoint> existing, CodeRuleSet rules)
    {
        // Only old-style, numbered, non-vertex points with an object take part. They are grouped
        // case-insensitively by "code#number", and nums is every number used, in ascending order.
        var byKey = r.Points                    // группы по объекту и номеру
            .Where(p => p.Obj != null && !p.Vertex && p.Fc != null && !p.Fc.NewStyle && p.Fc.Num != null)
            .GroupBy(p => p.Obj.Code + "#" + p.Fc.Num.Value)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // все номера по порядку
        var nums = r.Points
            .Where(p => p.Obj != null && !p.Vertex && p.Fc != null && !p.Fc.NewStyle && p.Fc.Num != null)
            .Select(p => p.Fc.Num.Value).Distinct().OrderBy(n => n).ToList();

        // Deviations are b minus a. Example: a at N 100.000, E 200.000, Z 10.000 and b at N
        // 100.030, E 199.960, Z 10.020 give ΔX 0.030, ΔY -0.040, plan 0.050 and ΔZ 0.020. ΔX is
        // the north difference and ΔY the east difference.
        void Pair(string kind, string a, string b, string aName, string bName, bool plan, string zNote)
        {
            foreach (int num in nums)
            {
                if (!byKey.TryGetValue(a + "#" + num, out var groupA)) continue;
                if (!byKey.TryGetValue(b + "#" + num, out var groupB)) continue;
                var pair = new CodePair { Kind = kind, Number = "#" + num.ToString(Inv) };
                // Duplicate numbers on either side give a row with counts and no deviations,
                // instead of an arbitrary choice.
                if (groupA.Count != 1 || groupB.Count != 1)
                {
                    pair.A = a + ": " + groupA.Count + " т."; pair.B = b + ": " + groupB.Count + " т.";
                    pair.Note = "несколько точек с одним номером - пара не определена";
                    r.Pairs.Add(pair);
                    continue;
                }
                var pa = groupA[0].Pt; var pb = groupB[0].Pt;
                pair.A = aName + ": тчк " + pa.Num + ", Z " + pa.ZStr;
                pair.B = bName + ": тчк " + pb.Num + ", Z " + pb.ZStr;
                double dn = pb.North - pa.North, dx = pb.East - pa.East, dz = pb.Z - pa.Z;
                double d = Math.Sqrt(dn * dn + dx * dx);
                pair.DPlan = plan ? F(d) + " (ΔX " + F(dn) + ", ΔY " + F(dx) + ")" : F(d);
                pair.DZ = F(dz);
                pair.Note = zNote;
                r.Pairs.Add(pair);
            }
        }

        // A pair appears only when both codes have a point with the same number.
        Pair("Разбивка: проект → факт", "STK", "ASB", "проект", "факт", plan: true, "отклонение факт − проект");
        Pair("Свая: до → после срезки", "PILU", "PILC", "несрезанная", "срезанная", plan: false, "ΔZ - величина срезки (со знаком −)");

        // верх/низ: «низ» — код с B на конце (VODB), «верх» — с T (VODT)
        foreach (var top in lib.Points.Values.Where(o => o.Code.Length > 2 && o.Code.EndsWith("T")).ToList())
        {
            // [..^1] drops the final T, so the bottom code is the top code with T replaced by B.
            // The bottom is passed as the first point, so ΔZ is top minus bottom.
            var bot = lib.Find(CodeObjKind.Point, top.Code[..^1] + "B");
            if (bot != null)
                Pair($"Верх/низ {top.Code}/{bot.Code}", bot.Code, top.Code, "низ", "верх", plan: false, "ΔZ - высота (верх − низ)");
        }
    }

    // ---------------- новый формат: пары по близости ----------------

    static string XyKeyC(double x, double y)
        => (Math.Round(x * 1000)).ToString("0", Inv) + "," + (Math.Round(y * 1000)).ToString("0", Inv);

    /// <summary>
    /// Unlike BuildPairs, points here are matched by plan distance, and drawing points can take
    /// part.
    /// </summary>
    static void BuildPairsNear(CodeImportResult r, CodeLibrary lib, IReadOnlyList<FieldPoint> existing,
        CodeRuleSet rules)
    {
        // Points from the drawing are tagged, with their date when they have one.
        string Desc(FieldPoint p, bool fromFile)
        {
            var s = (p.Num != "" ? "тчк " + p.Num : "центр") + ", Z " + p.ZStr;
            return fromFile ? s : s + " [чертёж" + (p.Date != "" ? " " + CodeImportResult.Rus(p.Date) : "") + "]";
        }

        // сначала точки из файла
        var byObj = new Dictionary<string, List<Tuple<FieldPoint, bool>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in r.Points)
        {
            // Only new-style non-vertex points qualify; this includes element centre points and
            // single-point elements.
            if (c.Obj == null || c.Fc == null || !c.Fc.NewStyle || c.Vertex) continue;
            if (!byObj.TryGetValue(c.Fc.Obj, out var gl)) byObj[c.Fc.Obj] = gl = new();
            gl.Add(Tuple.Create(c.Pt, true));
        }
        // точки из чертежа: те, что совпадают с точками файла, не считаем
        if (existing != null && existing.Count > 0)
        {
            // The key joins the object code with the coordinates rounded to millimetres. Example:
            // East 1234.5678 becomes 1234568. A drawing point with the same key counts as already
            // imported and is not paired with its own copy.
            var taken = new HashSet<string>(r.Points.Where(p => p.Obj != null)
                .Select(p => (p.Fc?.Obj ?? p.Obj.Code) + "|" + XyKeyC(p.Pt.East, p.Pt.North)), StringComparer.OrdinalIgnoreCase);
            foreach (var p in existing)
            {
                if (string.IsNullOrWhiteSpace(p.Code)) continue;
                // Drawing codes are always parsed with the legacy parser, whether or not a
                // registry was used for the file.
                var fc = FieldCodeParser.Parse(p.Code, lib, rules);
                if (fc.Error != null) continue;
                if (taken.Contains(fc.Obj + "|" + XyKeyC(p.East, p.North))) continue;
                if (!byObj.TryGetValue(fc.Obj, out var gl)) byObj[fc.Obj] = gl = new();
                gl.Add(Tuple.Create(p, false));
            }
        }
        // With no qualifying points, no proximity pairs are added.
        if (byObj.Count == 0) return;

        // Matching is greedy. Each A in list order takes the nearest unused B within MaxPairDist,
        // inclusive, and each B is used at most once. Example: with candidates at 0.30 m and 0.45
        // m, A takes the 0.30 m point, and a later A can only get the other one.
        void PairNear(string kind, string a, string b, string aName, string bName, bool plan, string zNote)
        {
            if (!byObj.TryGetValue(a, out var ga)) return;            // нет «раньше» — нечего сопоставлять
            // A missing "after" group makes every file point on the "before" side a row without a
            // pair.
            if (!byObj.TryGetValue(b, out var gb)) gb = new();
            var used = new bool[gb.Count];
            foreach (var A in ga)
            {
                int bi = -1; double best = MaxPairDist;                // 0.5 м = 500 мм
                for (int i = 0; i < gb.Count; i++)
                {
                    if (used[i]) continue;
                    double dn = gb[i].Item1.North - A.Item1.North, dx = gb[i].Item1.East - A.Item1.East;
                    double d = Math.Sqrt(dn * dn + dx * dx);
                    if (d <= best) { best = d; bi = i; }
                }
                // An unmatched A from the drawing adds no row.
                if (bi < 0) // пары нет — отмечаем только точки из файла
                {
                    if (A.Item2) r.Pairs.Add(new CodePair { Kind = kind, Number = "—",
                        A = aName + ": " + Desc(A.Item1, true), B = "—", Note = "пары в пределах " + MaxPairDist.ToString("0.0", Inv) + " м нет" });
                    continue;
                }
                used[bi] = true;
                var B = gb[bi].Item1;
                var pair = new CodePair { Kind = kind, Number = "—" };
                pair.A = aName + ": " + Desc(A.Item1, A.Item2);
                pair.B = bName + ": " + Desc(B, gb[bi].Item2);
                double dn2 = B.North - A.Item1.North, dx2 = B.East - A.Item1.East;
                double dd = Math.Sqrt(dn2 * dn2 + dx2 * dx2);
                pair.DPlan = plan ? F(dd) + " (ΔX " + F(dn2) + ", ΔY " + F(dx2) + ")" : F(dd);
                pair.DZ = F(B.Z - A.Item1.Z);
                pair.Note = zNote;
                r.Pairs.Add(pair);
            }
            // Unmatched B points are listed only when they come from the file.
            for (int i = 0; i < gb.Count; i++)                         // «после» без «до» — отдельно
                if (!used[i] && gb[i].Item2)
                    r.Pairs.Add(new CodePair { Kind = kind, Number = "—", A = "—",
                        B = bName + ": " + Desc(gb[i].Item1, true), Note = "пары в пределах " + MaxPairDist.ToString("0.0", Inv) + " м нет" });
        }

        PairNear("Разбивка: проект → факт", "STK", "ASB", "проект", "факт", plan: true, "отклонение факт − проект (по близости)");
        PairNear("Свая: до → после срезки", "PILU", "PILC", "несрезанная", "срезанная", plan: false, "ΔZ - величина срезки (по близости, со знаком −)");
        // Finds top/bottom code pairs the same way as BuildPairs.
        foreach (var top in lib.Points.Values.Where(o => o.Code.Length > 2 && o.Code.EndsWith("T")).ToList())
        {
            var bot = top.Code[..^1] + "B";
            if (lib.Find(CodeObjKind.Point, bot) != null)
                PairNear($"Верх/низ {top.Code}/{bot}", bot, top.Code, "низ", "верх", plan: false, "ΔZ - высота, верх − низ (по близости)");
        }
    }

    // ---------------- геометрия ----------------

    /// <summary>Bulge дуги из A в B через M (отрицательный — дуга по часовой стрелке).</summary>
    public static double Bulge(double ax, double ay, double mx, double my, double bx, double by)
    {
        // The result is tan(sweep / 4), the bulge convention of polyline arcs. Collinear points
        // give 0, which is a straight segment.
        if (!Circle(ax, ay, mx, my, bx, by, out double cx, out double cy, out _)) return 0;
        double a0 = Math.Atan2(ay - cy, ax - cx);
        double am = Math.Atan2(my - cy, mx - cx);
        // dPos is the counter-clockwise angle from A to B in [0, 2π).
        double dPos = Norm(Math.Atan2(by - cy, bx - cx) - a0);            // CCW
        // If M lies within that counter-clockwise sweep, the sweep is positive; otherwise the arc
        // runs clockwise through 2π - dPos. Example: A = (1,0), M = (0,1), B = (-1,0) give sweep π
        // and bulge tan(π/4) = 1, a semicircle.
        return Math.Tan((Norm(am - a0) < dPos ? dPos : -(2 * Math.PI - dPos)) / 4);
    }

    /// <summary>Точки дуги из A через M в B: окружность по 3 точкам, segs сегментов.</summary>
    public static List<double[]> ArcPoints(FieldPoint a, FieldPoint m, FieldPoint b, int segs = 12)
    {
        // Collinear points return only M.
        var pts = new List<double[]>();
        if (!Circle(a.East, a.North, m.East, m.North, b.East, b.North, out double cx, out double cy, out double r))
        { pts.Add(new[] { m.East, m.North, m.Z }); return pts; }
        double a0 = Math.Atan2(a.North - cy, a.East - cx);
        double am = Math.Atan2(m.North - cy, m.East - cx);
        double dPos = Norm(Math.Atan2(b.North - cy, b.East - cx) - a0);
        double sweep = Norm(am - a0) < dPos ? dPos : -(2 * Math.PI - dPos);    // сквозь M
        // Only interior points are produced: segs - 1 of them, 11 for the default, without A and
        // B.
        for (int i = 1; i < segs; i++)
        {
            double t = (double)i / segs;
            double ang = a0 + sweep * t;
            // Z is interpolated linearly from A to B; M's height is not used.
            pts.Add(new[] { cx + r * Math.Cos(ang), cy + r * Math.Sin(ang), a.Z + (b.Z - a.Z) * t });
        }
        return pts;
    }

    /// <summary>
    /// Wraps an angle into [0, 2π).
    /// </summary>
    static double Norm(double a) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }

    static bool Circle(double ax, double ay, double bx, double by, double cx, double cy, out double ox, out double oy, out double r)
    {
        ox = oy = r = 0;
        // d is zero exactly when the three points are collinear, so a near-zero d means there is
        // no circle.
        double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        if (Math.Abs(d) < 1e-12) return false;
        double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
        ox = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
        oy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
        r = Math.Sqrt((ax - ox) * (ax - ox) + (ay - oy) * (ay - oy));
        // Very small or very large radii count as failure.
        return r > 1e-9 && r < 1e7;
    }

    /// <summary>
    /// Writes sections in order: a summary, the issues followed by file problems and library
    /// warnings, the pairs, then an object table.
    /// </summary>
    public static string ReportCsv(CodeImportResult r, CodeLibrary lib)
    {
        // A value containing ';' or '"' is wrapped in quotes with inner quotes doubled, and null
        // becomes empty.
        static string Q(string s) => (s ?? "").Contains(';') || (s ?? "").Contains('"')
            ? "\"" + (s ?? "").Replace("\"", "\"\"") + "\"" : (s ?? "");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Импорт по кодам - отчёт;" + Q(r.File));
        sb.AppendLine("Точек в файле;" + r.Total);
        sb.AppendLine("Распознано;" + r.Recognized);
        sb.AppendLine("В 99_НЕРАСПОЗНАНО;" + r.Unrecognized);
        sb.AppendLine("Линий построено;" + r.Lines.Count);
        sb.AppendLine("Прямоугольников/квадратов достроено;" + r.RectBuilt);
        sb.AppendLine("Окружностей построено;" + r.Circles);
        // The repeat-import line appears only when at least one of the three counters is non-zero.
        if (r.SkippedPoints + r.SkippedLines + r.ReplacedLines > 0)
            sb.AppendLine("Повторный импорт;уже были в чертеже: точек " + r.SkippedPoints + ", линий "
                + r.SkippedLines + "; линий дополнено новыми точками: " + r.ReplacedLines);
        sb.AppendLine("Дата съёмки;" + Q(r.Dates));
        sb.AppendLine();
        sb.AppendLine("Замечания");
        sb.AppendLine("Уровень;Строка файла;Точка;Код;Что не так;X (север);Y (восток);Z");
        foreach (var issue in r.Issues)
            sb.AppendLine(string.Join(";", Q(issue.LevelText), issue.Line, Q(issue.Num), Q(issue.Code), Q(issue.Text), issue.X, issue.Y, Q(issue.Z)));
        foreach (var fpLine in r.FileProblems) sb.AppendLine("Ошибка;;;;" + Q(fpLine));
        foreach (var w in lib.Warnings) sb.AppendLine("Внимание;;;;" + Q(w));
        sb.AppendLine();
        sb.AppendLine("Пары (старая запись - по номеру, новая - по близости до " + MaxPairDist.ToString("0.0", CultureInfo.InvariantCulture) + " м, в т.ч. с точками из чертежа)");
        sb.AppendLine("Что;Номер;Первая точка;Вторая точка;В плане;ΔZ;Примечание");
        foreach (var p in r.Pairs)
            sb.AppendLine(string.Join(";", Q(p.Kind), Q(p.Number), Q(p.A), Q(p.B), Q(p.DPlan), Q(p.DZ), Q(p.Note)));
        sb.AppendLine();
        sb.AppendLine("Объекты");
        sb.AppendLine("Тип;Код;Что снимаем;Слой;Точек;Линий");
        // Points are grouped by their CodeObject, and lines are counted by reference to the same
        // object.
        foreach (var g in r.Points.Where(p => p.Obj != null).GroupBy(p => p.Obj).OrderBy(g => g.Key.Layer))
            sb.AppendLine(string.Join(";", g.Key.Kind == CodeObjKind.Line ? "Линия" : "Точка",
                g.Key.Code, Q(g.Key.Name), Q(g.Key.Layer), g.Count(),
                r.Lines.Count(l => ReferenceEquals(l.Obj, g.Key))));
        return sb.ToString();
    }

    // ---------------- объект нового стиля из строки CODE ----------------

    /// <summary>
    /// Копия объекта под журнальный код: тот же тип, слой и свойства,
    /// альтернативные отметки копируются.
    /// </summary>
    internal static CodeObject CloneObj(CodeObject src, string code) => new()
    {
        Kind = src.Kind, Code = code, Name = src.Name, Layer = src.Layer,
        NumberRequired = src.NumberRequired, Color = src.Color, Rect = src.Rect,
        Round = src.Round, Geom = src.Geom, Group = src.Group,
        DesignZ = src.DesignZ, DesignExpr = src.DesignExpr, TolMm = src.TolMm,
        Alts = src.Alts?.Select(a => a.Clone()).ToList()
    };
}
