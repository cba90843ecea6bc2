using System.Globalization;

namespace zenroZo.Codes;

/// <summary>Поперечник, разложенный в координатах ячейки схемы (начало - левый нижний угол).</summary>
internal sealed class RoadSectionLayout
{
    public RoadSection Section;
    public readonly List<RoadPoint2> Design = new List<RoadPoint2>();
    public readonly List<RoadPoint2> Fact = new List<RoadPoint2>();
    public double Width, Height;
    /// <summary>Стрелки от проекта к факту у точек вне допуска.</summary>
    public readonly List<RoadArrow> Arrows = new List<RoadArrow>();
}

/// <summary>Стрелка отклонения: от проектной точки к фактической.</summary>
internal sealed class RoadArrow
{
    public RoadPoint2 From, To;
    public double DeltaMm;
}

/// <summary>Продольный профиль в координатах схемы: по вершине на точку профиля.</summary>
internal sealed class RoadProfileLayout
{
    public readonly List<RoadPoint2> Design = new List<RoadPoint2>();
    public readonly List<RoadPoint2> Fact = new List<RoadPoint2>();
    public double Width, Height;
}

/// <summary>Раскладка схем дороги: пикеты, подписи отклонений, поперечники, сетка, профиль.</summary>
internal static class RoadDrawing
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Пикет в записи ПК&lt;сотни&gt;+&lt;метры&gt;: 120.5 -> «ПК1+20.50».</summary>
    public static string PicketText(double m)
    {
        // Rounded to centimetres first, so 199.999 gives ПК2+00.00 and not ПК1+100.00.
        long cm = (long)Math.Round(m * 100.0, MidpointRounding.AwayFromZero);
        long pk = (long)Math.Floor(cm / 10000.0);
        double rest = (cm - pk * 10000) / 100.0;
        return "ПК" + pk.ToString(Inv) + "+" + rest.ToString("00.00", Inv);
    }

    /// <summary>Отклонение в мм со знаком, целое: 15.4 -> «+15», -7.6 -> «-8», 0 -> «0».</summary>
    public static string DeltaText(double mm)
    {
        return Math.Round(mm, MidpointRounding.AwayFromZero).ToString("+0;-0;0", Inv);
    }

    /// <summary>
    /// Поперечник: смещение по горизонтали в масштабе hScale, отметки от наименьшей в масштабе
    /// hScale × vScale (вертикальное преувеличение). Стрелки - у точек, где |Δ| больше tolMm.
    /// </summary>
    public static RoadSectionLayout LayoutSection(RoadSection s, double hScale, double vScale, double tolMm)
    {
        RoadSectionLayout l = new RoadSectionLayout { Section = s };
        if (s == null || s.Points.Count == 0) return l;
        double minOff = s.Points.Min(p => p.Offset), maxOff = s.Points.Max(p => p.Offset);
        double minZ = s.Points.Min(p => Math.Min(p.DesignZ, p.FactZ));
        double maxZ = s.Points.Max(p => Math.Max(p.DesignZ, p.FactZ));
        double ky = hScale * vScale;
        foreach (RoadSectionPoint p in s.Points)
        {
            double x = (p.Offset - minOff) * hScale;
            RoadPoint2 d = new RoadPoint2(x, (p.DesignZ - minZ) * ky);
            RoadPoint2 f = new RoadPoint2(x, (p.FactZ - minZ) * ky);
            l.Design.Add(d);
            l.Fact.Add(f);
            // Strictly greater, as RoadSectionsData.CountOutside counts.
            if (Math.Abs(p.DeltaMm) > tolMm) l.Arrows.Add(new RoadArrow { From = d, To = f, DeltaMm = p.DeltaMm });
        }
        l.Width = (maxOff - minOff) * hScale;
        l.Height = (maxZ - minZ) * ky;
        return l;
    }

    /// <summary>Начала ячеек сетки: по cols в ряд слева направо, ряды вниз.</summary>
    public static List<RoadPoint2> GridOrigins(int n, int cols, double cellW, double cellH, double gapX, double gapY)
    {
        List<RoadPoint2> list = new List<RoadPoint2>();
        if (cols < 1) cols = 1;
        for (int i = 0; i < n; i++)
            list.Add(new RoadPoint2((i % cols) * (cellW + gapX), -(i / cols) * (cellH + gapY)));
        return list;
    }

    /// <summary>
    /// Профиль: пикет от первого в масштабе h, отметки от наименьшей в масштабе h × v;
    /// Design и Fact - по вершине на каждую точку профиля, в том же порядке.
    /// </summary>
    public static RoadProfileLayout LayoutProfile(List<RoadProfilePoint> points, double h, double v)
    {
        RoadProfileLayout l = new RoadProfileLayout();
        if (points == null || points.Count == 0) return l;
        double pk0 = points.Min(p => p.Picket), pk1 = points.Max(p => p.Picket);
        double minZ = points.Min(p => Math.Min(p.DesignZ, p.FactZ));
        double maxZ = points.Max(p => Math.Max(p.DesignZ, p.FactZ));
        double ky = h * v;
        foreach (RoadProfilePoint p in points)
        {
            double x = (p.Picket - pk0) * h;
            l.Design.Add(new RoadPoint2(x, (p.DesignZ - minZ) * ky));
            l.Fact.Add(new RoadPoint2(x, (p.FactZ - minZ) * ky));
        }
        l.Width = (pk1 - pk0) * h;
        l.Height = (maxZ - minZ) * ky;
        return l;
    }
}
