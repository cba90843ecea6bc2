using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace zenroZo;

/// <summary>
/// Общие настройки команд «Исполнительные схемы» (DEVPTS, DEVPTS2, DEVELEV, VD_OTK, PILEDEV):
/// единицы, слои меток, высоты текста, допуски, режим и оформление Вертикальности, выбор окна
/// ОТКЛОНЕНИЯ. Хранятся в HKCU\Software\zenroZo\DeviationSettings; без реестра действуют
/// значения по умолчанию. Плюс состояние автозапуска (ОТКЛОНЕНИЯ, ИМПОРТСХЕМА), не сохраняется.
/// </summary>
internal static class DeviationSettings
{
    private const string RegPath = @"Software\zenroZo\DeviationSettings";

    private static bool _loaded;

    // ---- Общее ----
    /// <summary>Единицы подписей отклонений: "ММ" или "СМ".</summary>
    public static string Units = "ММ";
    /// <summary>Множитель мм -> единицы подписи.</summary>
    public static double UnitMult => Units == "СМ" ? 0.1 : 1.0;
    /// <summary>Подпись за наконечником в линию (иначе сбоку от наконечника).</summary>
    public static bool LabelBehindArrow = false;
    /// <summary>Отступ подписи, в высотах текста.</summary>
    public static double LabelOffsetK = 0.75;

    // ---- Отклонения (DEVPTS) ----
    public static string PtsLayer = "Откл_точек";
    public static double PtsTxtH = 0.3;
    public static double PtsTolMm = 20;

    // ---- Отклонения 2 (DEVPTS2, PILEDEV) ----
    public static string CentersLayer = "Откл_центров";
    public static double CentersTxtH = 0.3;
    public static double CentersTolMm = 20;

    // ---- Высота (DEVELEV, PILEDEV) ----
    public static string ElevLayer = "Откл_высот";
    public static double ElevTxtH = 0.3;
    public static double ElevTolUpMm = 10;
    public static double ElevTolDownMm = 10;

    // ---- Вертикальность (VD_OTK): с отметками и «верх и низ» ----
    public static string VdLayer = "Откл_вертикальности";
    public static double VdTxtH = 0.03;
    /// <summary>Допуск (внизу), мм.</summary>
    public static double VdTolMm = 20;
    /// <summary>Допуск вверху (режим НиВ), мм.</summary>
    public static double VdUpTolMm = 20;

    // ---- Вертикальность «верх от низа» (ВотН) ----
    public static string VdOLayer = "Откл_вертикальности";
    public static double VdOTxtH = 0.03;
    public static double VdOTolLowMm = 20;
    public static double VdOTolTiltMm = 20;

    /// <summary>"ДвеСтроки" или "ЧерезСлеш".</summary>
    public static string VdFormat = "ДвеСтроки";
    /// <summary>"КакЕсть", "НиВ" или "ВотН".</summary>
    public static string VdMode = "КакЕсть";
    /// <summary>Граница низ/верх, м; NaN - авто.</summary>
    public static double VdSplitZ = double.NaN;
    /// <summary>Радиус пары низ-верх, м.</summary>
    public static double VdPairDist = 0.5;

    // ---- Окно ОТКЛОНЕНИЯ ----
    /// <summary>0 - план, 1 - по двум осям, 2 - вертикальность, 3 - высота.</summary>
    public static int RunKind = 0;
    public static List<string> RunProjLayers = new List<string>();
    public static List<string> RunPtLayers = new List<string>();

    // ---- Формат подписей (ФОРМАТ_ПОДПИСЕЙ) ----
    public static bool TwoLineLabels = true;
    /// <summary>0 - две строки, 1 - одна строка, 2 - по оси, 3 - у наконечника.</summary>
    public static int ArrowLabelMode = 0;

    // ---- Автозапуск (не сохраняется) ----
    public static bool Auto;
    public static List<string> AutoProjLayers;
    public static List<string> AutoPtLayers;
    public static List<ObjectId> AutoPtIds;
    /// <summary>Проектная отметка для DEVELEV в автозапуске; NaN - не задана.</summary>
    public static double AutoElev = double.NaN;

    public static void EnsureLoaded()
    {
        if (_loaded)
            return;
        // Set before reading, so a failed or partial read is not retried and the remaining fields
        // keep their defaults.
        _loaded = true;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key == null)
                return;
            Units = Str(key, "Units", Units) == "СМ" ? "СМ" : "ММ";
            LabelBehindArrow = Num(key, "LabelBehindArrow", LabelBehindArrow ? 1 : 0) != 0;
            LabelOffsetK = Num(key, "LabelOffsetK", LabelOffsetK);
            PtsLayer = Str(key, "PtsLayer", PtsLayer);
            PtsTxtH = Num(key, "PtsTxtH", PtsTxtH);
            PtsTolMm = Num(key, "PtsTolMm", PtsTolMm);
            CentersLayer = Str(key, "CentersLayer", CentersLayer);
            CentersTxtH = Num(key, "CentersTxtH", CentersTxtH);
            CentersTolMm = Num(key, "CentersTolMm", CentersTolMm);
            ElevLayer = Str(key, "ElevLayer", ElevLayer);
            ElevTxtH = Num(key, "ElevTxtH", ElevTxtH);
            ElevTolUpMm = Num(key, "ElevTolUpMm", ElevTolUpMm);
            ElevTolDownMm = Num(key, "ElevTolDownMm", ElevTolDownMm);
            VdLayer = Str(key, "VdLayer", VdLayer);
            VdTxtH = Num(key, "VdTxtH", VdTxtH);
            VdTolMm = Num(key, "VdTolMm", VdTolMm);
            VdUpTolMm = Num(key, "VdUpTolMm", VdUpTolMm);
            VdOLayer = Str(key, "VdOLayer", VdOLayer);
            VdOTxtH = Num(key, "VdOTxtH", VdOTxtH);
            VdOTolLowMm = Num(key, "VdOTolLowMm", VdOTolLowMm);
            VdOTolTiltMm = Num(key, "VdOTolTiltMm", VdOTolTiltMm);
            VdFormat = Str(key, "VdFormat", VdFormat);
            VdMode = Str(key, "VdMode", VdMode);
            // An empty stored value is "auto".
            string sz = Str(key, "VdSplitZ", "");
            VdSplitZ = double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out double z) ? z : double.NaN;
            VdPairDist = Num(key, "VdPairDist", VdPairDist);
            RunKind = (int)Num(key, "RunKind", RunKind);
            RunProjLayers = List(key, "RunProjLayers", RunProjLayers);
            RunPtLayers = List(key, "RunPtLayers", RunPtLayers);
            TwoLineLabels = Num(key, "TwoLineLabels", TwoLineLabels ? 1 : 0) != 0;
            ArrowLabelMode = (int)Num(key, "ArrowLabelMode", ArrowLabelMode);
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            if (key == null)
                return;
            key.SetValue("Units", Units);
            key.SetValue("LabelBehindArrow", LabelBehindArrow ? "1" : "0");
            key.SetValue("LabelOffsetK", F(LabelOffsetK));
            key.SetValue("PtsLayer", PtsLayer);
            key.SetValue("PtsTxtH", F(PtsTxtH));
            key.SetValue("PtsTolMm", F(PtsTolMm));
            key.SetValue("CentersLayer", CentersLayer);
            key.SetValue("CentersTxtH", F(CentersTxtH));
            key.SetValue("CentersTolMm", F(CentersTolMm));
            key.SetValue("ElevLayer", ElevLayer);
            key.SetValue("ElevTxtH", F(ElevTxtH));
            key.SetValue("ElevTolUpMm", F(ElevTolUpMm));
            key.SetValue("ElevTolDownMm", F(ElevTolDownMm));
            key.SetValue("VdLayer", VdLayer);
            key.SetValue("VdTxtH", F(VdTxtH));
            key.SetValue("VdTolMm", F(VdTolMm));
            key.SetValue("VdUpTolMm", F(VdUpTolMm));
            key.SetValue("VdOLayer", VdOLayer);
            key.SetValue("VdOTxtH", F(VdOTxtH));
            key.SetValue("VdOTolLowMm", F(VdOTolLowMm));
            key.SetValue("VdOTolTiltMm", F(VdOTolTiltMm));
            key.SetValue("VdFormat", VdFormat);
            key.SetValue("VdMode", VdMode);
            key.SetValue("VdSplitZ", double.IsNaN(VdSplitZ) ? "" : F(VdSplitZ));
            key.SetValue("VdPairDist", F(VdPairDist));
            key.SetValue("RunKind", RunKind.ToString(CultureInfo.InvariantCulture));
            key.SetValue("RunProjLayers", string.Join("\n", RunProjLayers ?? new List<string>()));
            key.SetValue("RunPtLayers", string.Join("\n", RunPtLayers ?? new List<string>()));
            key.SetValue("TwoLineLabels", TwoLineLabels ? "1" : "0");
            key.SetValue("ArrowLabelMode", ArrowLabelMode.ToString(CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// Выбор без вопросов в автозапуске: false, если Auto выключен. Для точек (фильтр только
    /// POINT) - переданные id, иначе все точки слоёв съёмки; для проектных объектов - все объекты
    /// этих типов на слоях проекта.
    /// </summary>
    public static bool TryAutoSelect(Editor ed, string[] types, out List<ObjectId> ids)
    {
        ids = null;
        if (!Auto)
            return false;
        bool points = types != null && types.Length > 0
            && types.All(t => t.Equals("POINT", StringComparison.OrdinalIgnoreCase));
        if (points && AutoPtIds != null)
        {
            ids = new List<ObjectId>(AutoPtIds);
            return true;
        }
        List<string> layers = points ? AutoPtLayers : AutoProjLayers;
        ids = new List<ObjectId>();
        if (layers == null || layers.Count == 0)
            return true;
        var filter = new SelectionFilter(new[]
        {
            new TypedValue((int)DxfCode.Start, string.Join(",", types)),
            new TypedValue((int)DxfCode.LayerName, string.Join(",", layers))
        });
        PromptSelectionResult all = ed.SelectAll(filter);
        if (all.Status == PromptStatus.OK)
            ids = all.Value.GetObjectIds().ToList();
        return true;
    }

    private static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static string Str(RegistryKey key, string name, string def) =>
        key.GetValue(name) as string ?? def;

    private static double Num(RegistryKey key, string name, double def) =>
        double.TryParse(Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;

    private static List<string> List(RegistryKey key, string name, List<string> def)
    {
        string s = key.GetValue(name) as string;
        if (s == null)
            return def;
        return s.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
