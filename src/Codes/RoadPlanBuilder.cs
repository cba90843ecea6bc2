namespace zenroZo.Codes;

/// <summary>
/// Строит проект трассы (план) из разбора съёмки.
///
/// Вход — CodeImportResult: линии и точки с вершинами в основной СК.
/// Пикетаж строится по линии оси дороги (RAX), ведомость — по кодам.
/// </summary>
internal static class RoadPlanBuilder
{
    /// <param name="imp">Разбор прогона съёмки.</param>
    /// <param name="picketStep">Шаг пикетажа, м. Пикет ставится на каждом шаге вдоль оси.</param>
    /// <param name="startStation">Пикет начала оси, м (ПК0 = 0).</param>
    public static RoadPlanModel Build(CodeImportResult imp, double picketStep = 20.0, double startStation = 0.0)
    {
        var model = new RoadPlanModel();
        if (imp == null) { model.Warnings.Add("нет результата импорта"); return model; }

        // Линии с геометрией не менее чем из двух вершин.
        var lines = imp.Lines.Where(l => l != null && l.Obj != null && l.Vertices.Count >= 2).ToList();

        foreach (var l in lines)
        {
            switch (Element(l))
            {
                case "RED": model.Edges.Add(l); break;      // кромка
                case "RSH": model.Brows.Add(l); break;      // бровка
                case "TRT": model.Sidewalks.Add(l); break;
                case "LOT": model.Lots.Add(l); break;
                case "MRK": model.Markings.Add(l); break;
                case "PAV":
                case "GRN":
                case "BORD": model.Coverage.Add(l); break;   // асфальт/газон/окаймление
            }
        }

        // Ось дороги — самая длинная из RAX.
        var axes = lines.Where(l => Element(l) == "RAX").ToList();
        // OrderByDescending is stable, so among axes of equal length the first in file order is
        // taken.
        model.Axis = axes.OrderByDescending(Length).FirstOrDefault();
        if (model.Axis == null)
        {
            model.Warnings.Add("в съёмке нет оси дороги (RAX) — пикетаж не построен");
        }
        else
        {
            model.AxisLength = Length(model.Axis);
            BuildPickets(model, picketStep, startStation);
        }

        // Дождеприёмники: точки с кодом DRP.
        foreach (var p in imp.Points)
        {
            // Points use the same element prefix as lines, so "DRP.1" and "drp-2" both count as
            // inlets.
            if (p != null && p.Obj != null && Element(p.Obj.Code) == "DRP")
                model.Inlets.Add(p);
        }

        // The spec is built even without an axis, from whatever codes were found.
        BuildSpec(model);
        return model;
    }

    /// <summary>
    /// Ведомость: код -> площадь (для зон) или длина (для линий), суммарно
    /// по одинаковым кодам.
    /// </summary>
    public static void BuildSpec(RoadPlanModel model)
    {
        var zones = new Dictionary<string, double>();   // м², код -> сумма
        var lines = new Dictionary<string, double>();   // м,  код -> сумма

        foreach (var l in model.Coverage)
        {
            // PAV/GRN — зоны (площадь), остальное — по длине.
            string el = Element(l);
            // Lines with the same element but different object names get separate rows. An empty
            // name leaves just the element once the key is trimmed.
            string key = el + " " + l.Obj.Name;
            if (el == "PAV" || el == "GRN")
                Add(zones, key, Math.Abs(Area(l)));
            else
                Add(lines, key, Length(l));
        }
        foreach (var l in model.Edges) Add(lines, "Кромка " + l.Obj.Name, Length(l));
        foreach (var l in model.Brows) Add(lines, "Бровка " + l.Obj.Name, Length(l));
        foreach (var l in model.Sidewalks) Add(lines, "Тротуар " + l.Obj.Name, Length(l));
        foreach (var l in model.Lots) Add(lines, "Лоток " + l.Obj.Name, Length(l));
        foreach (var l in model.Markings) Add(lines, "Разметка " + l.Obj.Name, Length(l));

        // Clearing first makes a repeated call rebuild the spec instead of appending duplicate
        // rows.
        model.Spec.Clear();
        // Сначала зоны, затем линии, затем дождеприёмники; внутри — по алфавиту.
        foreach (var kv in zones.OrderBy(k => k.Key))
            model.Spec.Add(new RoadPlanSpecRow { Name = kv.Key.Trim(), Unit = "м²", Value = kv.Value });
        foreach (var kv in lines.OrderBy(k => k.Key))
            model.Spec.Add(new RoadPlanSpecRow { Name = kv.Key.Trim(), Unit = "м", Value = kv.Value });
        if (model.Inlets.Count > 0)
            model.Spec.Add(new RoadPlanSpecRow { Name = "Дождеприёмник", Unit = "шт", Value = model.Inlets.Count });
    }

    private static void Add(Dictionary<string, double> d, string key, double v)
    {
        // Trimming makes "PAV " and "PAV" the same key.
        key = key.Trim();
        if (!d.ContainsKey(key)) d[key] = 0;
        d[key] += v;
    }

    /// <summary>Пикеты вдоль оси с шагом step, начало — startStation. Последний
    /// пикет принудительно на полной длине оси (даже если шаг не укладывается).</summary>
    private static void BuildPickets(RoadPlanModel model, double step, double start)
    {
        // A non-positive step would never advance the loop, so it falls back to 20 m.
        if (step <= 0) step = 20;
        double len = model.AxisLength;
        // The 1e-9 slack lets a station that reaches the axis end through accumulated rounding
        // still be emitted by the loop.
        for (double s = 0; s <= len + 1e-9; s += step)
        {
            // Station is measured from the axis start, and only the label adds startStation: with
            // start 100, station 20 is labelled as 120.
            model.Pickets.Add(new RoadPlanPicket
            {
                Station = s,
                Position = PointAt(model.Axis, s),
                Label = RoadDrawing.PicketText(start + s)
            });
        }
        // Adds the end station when the step does not divide the length: length 50 and step 20
        // give 0, 20, 40 and then 50. The 1e-6 test avoids a duplicate end station when the last
        // step already reached the end.
        if (model.Pickets.Count == 0 || Math.Abs(model.Pickets[model.Pickets.Count - 1].Station - len) > 1e-6)
        {
            model.Pickets.Add(new RoadPlanPicket
            {
                Station = len,
                Position = PointAt(model.Axis, len),
                Label = RoadDrawing.PicketText(start + len)
            });
        }
    }

    /// <summary>Элемент кода линии: буквенный префикс до первого '.', '-' или '#'
    /// («RAX2» -> «RAX», «LOT-П» -> «LOT»).</summary>
    public static string Element(CodeLineItem l)
    {
        if (l != null && l.Obj != null) return Element(l.Obj.Code);
        return "";
    }
    /// <summary>Element-только у самой строки кода — для точечных объектов,
    /// у которых нет геометрии в CodeLineItem.</summary>
    public static string Element(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        string t = code.Trim().ToUpperInvariant();
        // A separator at position 0 is not cut here, and the letter scan below decides the result.
        int cut = t.IndexOfAny(new[] { '.', '-', '#' });
        if (cut > 0) t = t.Substring(0, cut);
        // Only ASCII A–Z count as letters, so the prefix stops at a digit or a Cyrillic letter. A
        // code with no leading ASCII letter is returned whole, upper-cased.
        int i = 0;
        while (i < t.Length && t[i] >= 'A' && t[i] <= 'Z') i++;
        return i > 0 ? t.Substring(0, i) : t;
    }

    /// <summary>Длина полилинии, с замыкающим сегментом у замкнутых линий.</summary>
    public static double Length(CodeLineItem l)
    {
        if (l == null || l.Vertices.Count < 2) return 0;
        double sum = 0;
        for (int i = 1; i < l.Vertices.Count; i++)
        {
            var a = l.Vertices[i - 1]; var b = l.Vertices[i];
            sum += Math.Sqrt(Sq(b.East - a.East) + Sq(b.North - a.North));
        }
        // The closing segment needs at least three vertices, because a closed two-vertex line
        // would only repeat its single segment.
        if (l.Closed && l.Vertices.Count > 2)
        {
            var last = l.Vertices[l.Vertices.Count - 1];
            var first = l.Vertices[0];
            sum += Math.Sqrt(Sq(first.East - last.East) + Sq(first.North - last.North));
        }
        return sum;
    }

    /// <summary>Площадь полигона по формуле шнурка, знаковая — по порядку
    /// вершин в файле (как есть, без приведения к положительному знаку).</summary>
    public static double Area(CodeLineItem l)
    {
        if (l == null || l.Vertices.Count < 3) return 0;
        double sum = 0;
        // The modulo index wraps the last vertex back to the first, so the polygon is closed
        // whatever the Closed flag says. With East right and North up, counter-clockwise order
        // gives a positive area.
        for (int i = 0; i < l.Vertices.Count; i++)
        {
            var p = l.Vertices[i];
            var q = l.Vertices[(i + 1) % l.Vertices.Count];
            sum += p.East * q.North - q.East * p.North;
        }
        return sum / 2.0;
    }

    /// <summary>Точка на расстоянии dist вдоль полилинии от первой вершины.</summary>
    public static RoadPoint2 PointAt(CodeLineItem l, double dist)
    {
        if (l == null || l.Vertices.Count == 0) return new RoadPoint2();
        if (dist <= 0) return ToPoint(l.Vertices[0]);
        double d = dist;
        for (int i = 1; i < l.Vertices.Count; i++)
        {
            var a = l.Vertices[i - 1]; var b = l.Vertices[i];
            double seg = Math.Sqrt(Sq(b.East - a.East) + Sq(b.North - a.North));
            // Zero-length segments from repeated vertices are skipped to avoid dividing by zero.
            if (seg <= 1e-9) continue;
            if (d <= seg)
            {
                double f = d / seg;
                return new RoadPoint2(a.East + (b.East - a.East) * f, a.North + (b.North - a.North) * f);
            }
            d -= seg;
        }
        // The closing segment of a closed line is walked last, as Length counts it; a distance
        // past its end clamps to the first vertex.
        if (l.Closed && l.Vertices.Count > 2)
        {
            var a = l.Vertices[l.Vertices.Count - 1]; var b = l.Vertices[0];
            double seg = Math.Sqrt(Sq(b.East - a.East) + Sq(b.North - a.North));
            if (seg > 1e-9)
            {
                double f = Math.Min(1.0, d / seg);
                return new RoadPoint2(a.East + (b.East - a.East) * f, a.North + (b.North - a.North) * f);
            }
        }
        // A distance past the polyline end clamps to the last vertex.
        return ToPoint(l.Vertices[l.Vertices.Count - 1]);
    }

    private static RoadPoint2 ToPoint(FieldPoint p) => new RoadPoint2(p.East, p.North);

    private static double Sq(double v) => v * v;
}
