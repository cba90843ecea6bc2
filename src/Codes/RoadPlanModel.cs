namespace zenroZo.Codes;

/// <summary>Точка плана дороги: X - восток, Y - север, м.</summary>
internal struct RoadPoint2
{
    public double X, Y;

    public RoadPoint2(double x, double y) { X = x; Y = y; }
}

/// <summary>Проект трассы, собранный RoadPlanBuilder из разбора съёмки.</summary>
internal sealed class RoadPlanModel
{
    public readonly List<string> Warnings = new List<string>();
    /// <summary>Ось дороги (RAX), null - оси нет.</summary>
    public CodeLineItem Axis;
    public double AxisLength;
    public readonly List<CodeLineItem> Edges = new List<CodeLineItem>();      // RED
    public readonly List<CodeLineItem> Brows = new List<CodeLineItem>();      // RSH
    public readonly List<CodeLineItem> Sidewalks = new List<CodeLineItem>();  // TRT
    public readonly List<CodeLineItem> Lots = new List<CodeLineItem>();       // LOT
    public readonly List<CodeLineItem> Markings = new List<CodeLineItem>();   // MRK
    public readonly List<CodeLineItem> Coverage = new List<CodeLineItem>();   // PAV, GRN, BORD
    public readonly List<RoadPlanPicket> Pickets = new List<RoadPlanPicket>();
    public readonly List<CodePointItem> Inlets = new List<CodePointItem>();   // DRP
    public readonly List<RoadPlanSpecRow> Spec = new List<RoadPlanSpecRow>();
}

/// <summary>Пикет на оси: расстояние от начала оси, точка и подпись.</summary>
internal sealed class RoadPlanPicket
{
    public double Station;
    public RoadPoint2 Position;
    public string Label = "";
}

/// <summary>Строка ведомости покрытий и водоотвода.</summary>
internal sealed class RoadPlanSpecRow
{
    public string Name = "";
    public string Unit = "";
    public double Value;
}
