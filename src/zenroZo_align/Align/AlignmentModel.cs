using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace zenroZo_align.Align;

/// <summary>
/// Одна опорная точка оси.
/// </summary>
public sealed class AxisPoint
{
    /// <summary>Координата точки (в WCS).</summary>
    public Point3d Point { get; set; }

    /// <summary>Метка оси, если найдена атрибутом блока AXIS_LABEL, иначе null.</summary>
    public string? Label { get; set; }

    /// <summary>Тип источника: "Line", "Polyline", "BlockReference", ...</summary>
    public string SourceKind { get; set; } = "";

    /// <summary>Слой, где лежала найденная геометрия.</summary>
    public string Layer { get; set; } = "";
}

/// <summary>
/// Набор опорных точек одного эталона или target-чертежа.
/// </summary>
public sealed class AxisSet
{
    /// <summary>Все найденные на оси точки.</summary>
    public List<AxisPoint> Points { get; } = new List<AxisPoint>();

    /// <summary>Центроид всех точек.</summary>
    public Point3d Centroid { get; set; }

    /// <summary>Минимальная точка ограничивающего прямоугольника по всем точкам.</summary>
    public Point3d MinPoint { get; set; }

    /// <summary>Максимальная точка ограничивающего прямоугольника по всем точкам.</summary>
    public Point3d MaxPoint { get; set; }

    /// <summary>Диагональ ограничивающего прямоугольника (размер осевой выборки).</summary>
    public double BoundingDiagonal { get; set; }
}

/// <summary>
/// Данные, извлечённые из эталонного чертежа.
/// </summary>
public sealed class ReferenceData
{
    /// <summary>Единицы вставки (INSUNITS) эталона.</summary>
    public int InsUnits { get; set; }

    /// <summary>0 = Imperial, 1 = Metric.</summary>
    public int Measurement { get; set; }

    /// <summary>Линейные единицы (LUNITS).</summary>
    public int Lunits { get; set; }

    /// <summary>Точность линейных единиц 0..8.</summary>
    public int Luprec { get; set; }

    /// <summary>Активный DimStyle в эталоне. Можно скопировать в target.</summary>
    public string? DimStyleName { get; set; }

    /// <summary>Активный TextStyle в эталоне.</summary>
    public string? TextStyleName { get; set; }

    /// <summary>Имя блока штампа эталона.</summary>
    public string? StampBlockName { get; set; }

    /// <summary>Полный путь к эталону.</summary>
    public string FilePath { get; set; } = "";

    /// <summary>Опорные точки осей эталона, в WCS.</summary>
    public AxisSet Axes { get; set; } = new AxisSet();

    /// <summary>Критические несоответствия.</summary>
    public List<string> CriticalIssues { get; } = new List<string>();

    /// <summary>Предупреждения.</summary>
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>Какие слои считать осевыми.</summary>
    public string[] AxesLayers { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Вывод алгоритма выравнивания — что делать с target, чтобы он совпал с эталоном.
/// </summary>
public sealed class AlignmentResult
{
    /// <summary>Вектор смещения в WCS: target + offset = target aligned.</summary>
    public Vector3d Offset { get; set; }

    /// <summary>Коэффициент масштабирования.</summary>
    public double ScaleFactor { get; set; }

    /// <summary>true если scaleFactor нужно показать пользователю на подтверждение
    /// перед применением.</summary>
    public bool NeedsConfirmation { get; set; }

    /// <summary>Округлённый масштаб.</summary>
    public double RoundedScale { get; set; }

    /// <summary>Отклонение от эталонного масштаба в процентах.</summary>
    public double DeviationPercent { get; set; }

    /// <summary>Центроид эталона (для сверки).</summary>
    public Point3d RefCentroid { get; set; }

    /// <summary>Центроид target (для сверки).</summary>
    public Point3d TargetCentroid { get; set; }

    /// <summary>Габариты эталона по X (для отчёта).</summary>
    public double RefBoundingWidth { get; set; }

    /// <summary>Габариты эталона по Y.</summary>
    public double RefBoundingHeight { get; set; }

    /// <summary>Габариты target по X.</summary>
    public double TargetBoundingWidth { get; set; }

    /// <summary>Габариты target по Y.</summary>
    public double TargetBoundingHeight { get; set; }

    /// <summary>Масштабирование по оси X.</summary>
    public double ScaleX { get; set; }

    /// <summary>Масштабирование по оси Y.</summary>
    public double ScaleY { get; set; }

    /// <summary>Процент расхождения ScaleX vs ScaleY.</summary>
    public double AspectMismatchPercent { get; set; }

    /// <summary>Средняя невыравненность в мм после применения (по осям).</summary>
    public double ResidualAvgMm { get; set; }

    /// <summary>Максимальная невыравненность в мм после применения (по осям).</summary>
    public double ResidualMaxMm { get; set; }

    /// <summary>Угол поворота чертежа (рад), чтобы ось target совпала
    /// с эталонным направлением.</summary>
    public double AngleRadians { get; set; }

    /// <summary>Остаточная средняя невязка после финального alignment в target-scale единицах.</summary>
    public double ResidualAvgMmAtTargetScale { get; set; }

    /// <summary>Остаточная максимальная невязка после финального alignment в target-scale единицах.</summary>
    public double ResidualMaxMmAtTargetScale { get; set; }
}
