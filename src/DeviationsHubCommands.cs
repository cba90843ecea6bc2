using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ADS = Autodesk.AutoCAD.ApplicationServices;

namespace zenroZo
{
    /// <summary>
    /// ОТКЛОНЕНИЯ - одна команда на все виды: высоты (DEVELEV), точки от проекта (DEVPTS),
    /// две оси (DEVPTS2), вертикальность (VD_OTK). Окно настроек открывает слои один раз -
    /// дальше без вопросов: что считать, какие слои проекта и какие слои текущей съёмки.
    /// </summary>
    public class DeviationsHubCommands
    {
        public const string CmdDeviations    = "ОТКЛОНЕНИЯ";

        // для справки (сайдбар команд)
        public const string HelpDescription = "Отклонения: окно настроек + что считать (точки, две оси, вертикальность) и слои проекта и съёмки; дальше всё считается само";
        public const string HelpCommands    = "ОТКЛОНЕНИЯ / DEVIATIONS";

        private const string RegPath = @"Software\zenroZo\Deviations";

        [CommandMethod(CmdDeviations)]
        [CommandMethod("DEVIATIONS")]
        public static void Run()
        {
            ADS.Document doc = ADS.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            List<string> layers = ReadLayers(doc.Database);

            // настройки из реестра; окно настроек спрашивается ВСЕГДА в начале -
            // что-то меняем или просто "ОК" и пошло считать
            DeviationSettings.EnsureLoaded();
            var dlg = new DeviationSettingsForm(layers, true);
            // Cancel exits before anything is saved or run.
            if (!dlg.ShowModal()) return;
            // Settings are saved before the run, so the choices persist even if the check fails.
            DeviationSettings.Save();
            // Sync runs after Save so VD_OTK uses the mode just chosen in the window.
            VdOtkCommands.SyncFromSettings();   // VdOtkSettings - из общих настроек

            int runKind = DeviationSettings.RunKind;   // что считать - выбрано в окне
            // откуда грузится эта DLL и когда собрана - чтоб старую DLL среди файлов не принять за новую
            string sig = "?";
            try
            {
                System.DateTime built = System.IO.File.GetLastWriteTime(typeof(zenroZo.DeviationsHubCommands).Assembly.Location);
                sig = built.ToString("dd.MM.yyyy HH:mm:ss");
            }
            catch { }
            ed.WriteMessage($"\n[ОТКЛОНЕНИЯ] Сборка от {sig}. Вид: {(runKind == 0 ? "точки от проекта" : runKind == 1 ? "по двум осям" : runKind == 3 ? "высота" : "вертикальность")}; " +
                            $"режим вертикальности: {DeviationSettings.VdMode}; слоёв проекта {DeviationSettings.RunProjLayers.Count} ({string.Join(", ", DeviationSettings.RunProjLayers)}), " +
                            $"слоёв съёмки {DeviationSettings.RunPtLayers.Count} ({string.Join(", ", DeviationSettings.RunPtLayers)}).");

            // слои в начале, в окне - отмечены нужные, дальше считают без вопросов
            DeviationSettings.Auto            = true;
            // These are copies, so a step that changes the auto lists leaves the saved
            // RunProjLayers and RunPtLayers untouched.
            DeviationSettings.AutoProjLayers  = new List<string>(DeviationSettings.RunProjLayers);
            DeviationSettings.AutoPtLayers    = new List<string>(DeviationSettings.RunPtLayers);
            try
            {
                switch (runKind)
                {
                    case 0:  Step(ed, "DEVPTS",  DevptsCommands.Run);         break;
                    case 1:  Step(ed, "DEVPTS2", DevPts2Commands.Run);        break;
                    case 3:  Step(ed, "DEVELEV", DevElevCommands.Run);        break;
                    // Kind 2 and any unknown value both run VD_OTK. The message above likewise
                    // reports every value except 0, 1 and 3 as verticality.
                    default: Step(ed, "VD_OTK",  VdOtkCommands.Run);          break;
                }
            }
            finally
            {
                // Reset in finally so that running DEVPTS, DEVPTS2, DEVELEV or VD_OTK on its own
                // afterwards asks for layers again instead of reusing this run's choice.
                DeviationSettings.Auto           = false;
                DeviationSettings.AutoProjLayers = null;
                DeviationSettings.AutoPtLayers   = null;
            }
            ed.WriteMessage("\n[ОТКЛОНЕНИЯ] Готово.");
        }

        private static void Step(Editor ed, string name, System.Action run)
        {
            ed.WriteMessage("\n[ОТКЛОНЕНИЯ] --- " + name + " ---");
            // A failing step is reported by its exception message only, and "Готово" is still
            // printed afterwards.
            try { run(); }
            catch (System.Exception ex) { ed.WriteMessage("\n[ОТКЛОНЕНИЯ] " + name + ": ошибка - " + ex.Message); }
        }

        private static List<string> ReadLayers(Database db)
        {
            List<string> layers = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Erased layers are left out so the window never offers them.
                    if (!ltr.IsErased) layers.Add(ltr.Name);
                }
                tr.Commit();
            }
            // Sorted ordinally and ignoring case, so "a1" and "A1" keep their relative order.
            layers.Sort(StringComparer.OrdinalIgnoreCase);
            return layers;
        }

        // 0 = точки от проекта (DEVPTS), 1 = по двум осям (DEVPTS2), 2 = вертикальность (VD_OTK), 3 = высота (DEVELEV)
        internal static readonly string[][] Kinds =
        {
            new[] { "Отклонения точек от проекта (план)", "DEVPTS"  },
            new[] { "Отклонения по двум осям, центры (спросит ось здания)", "DEVPTS2" },
            new[] { "Вертикальность стен и колонн (режим - в настройках)",  "VD_OTK" },
        };

        // диалог AutoCAD - владелец главное окно AutoCAD
        private sealed class AcadWindowHandle : System.Windows.Forms.IWin32Window
        {
            public AcadWindowHandle(System.IntPtr handle) { Handle = handle; }
            public System.IntPtr Handle { get; }
        }
    }
}
