/*
 * Registers AutoCAD commands for two diagnostic reports and for setting up a drawing. The setup
 * does some work at once under a document lock: units, the current text style, and calls to the
 * style and linetype helpers. The rest is command-line scripts queued with SendStringToExecute,
 * which run in the order they were queued. When UNDOCTL allows it, the queued scripts are wrapped
 * in one UNDO Begin/End group. Each dimension style is saved from the DIM* system variables set by
 * the SETVAR lines queued just before it, so the setup depends on the queue order. Both
 * diagnostics build a text report that goes to the command line and to a message window.
 */
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    /// <summary>
    /// Настройка чертежа: загрузка шрифтов ГОСТ, текстовых стилей и стиля мультивыносок.
    /// </summary>
    public class zenroZoCommands
    {
        /// <summary>
        /// Shown by PrintLoadMessage together with HelpCommands when the plugin is loaded.
        /// </summary>
        public const string HelpDescription = "Настройка чертежа под стандарт проекта: шрифты ГОСТ, текстовые стили и стиль выносок, единицы (м, ГМС), размерные стили GEO 0.000/GEO 0.00, вид точек, отключение сетки и регенерация";
        public const string HelpCommands = "ZENROZO, ZENROZOPING";

        /// <summary>
        /// The style name with three decimals. CreateGostDimStyle is called for it with
        /// decimalPlaces 3, which becomes DIMDEC 3.
        /// </summary>
        private const string DimStyleName3 = "GEO 0.000";
        /// <summary>
        /// The two-decimal style. It is created second and is the one GeodesAiCmd makes current
        /// through SetActiveStyles.
        /// </summary>
        private const string DimStyleName2 = "GEO 0.00";
        /// <summary>
        /// Used for both DIMTXT and DIMASZ, so arrows and dimension text keep the same size.
        /// </summary>
        private const double DimTextHeight = 0.25;
        /// <summary>
        /// Written into DIMBLK, so dimension lines end in ticks instead of the default arrowheads.
        /// </summary>
        private const string TickArrowBlockName = "_OBLIQUE";

        /// <summary>
        /// A null editor, for example when no document is open, makes this a no-op.
        /// </summary>
        public static void PrintLoadMessage(Editor? ed)
        {
            ed?.WriteMessage(
                "\nЗагружено: " + HelpDescription +
                ". Команды: " + HelpCommands);
        }

        /// <summary>
        /// Диагностика загрузки плагина: путь к сборке, ожидаемые панели ленты,
        /// состояние профиля zenroZo.profile.json и поиск иконок. Результат выводится
        /// в командную строку и в окно сообщения.
        /// </summary>
        [CommandMethod("ZENROZOPING")]
        [CommandMethod("ПРОВЕРКАПЛАГИНА")]
        [CommandMethod("PLUGINCHECK")]
        public void Ping()
        {
            // The editor may be null when no document is active; every write to it below uses ?.
            // so the report still reaches the message window.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Editor;

            var lines = new System.Collections.Generic.List<string>
            {
                "zenroZo 3.6.0: сборка загружена, команды зарегистрированы, дошли досюда без ошибок.",
                "Сборка: " + System.Reflection.Assembly.GetExecutingAssembly().Location,
                "",
                "Ожидаемые панели на ленте (вкладка \"zenroZo\"): zenroZo, " +
                "Маркировка (RSIZE/PLMARK/КВАРТИРОГРАФИЯ), Фасады (DEVSCHEME), Геоподгон (GEOPODGON), " +
                "Исполнительные схемы (DEVPTS/DEVPTS2), Объёмы (GEOVOL).",
                ""
            };

            // Если рядом с DLL лежит zenroZo.profile.json, он ограничивает видимые команды.
            var profileEnabled = BuildProfile.LoadEnabledCommands();
            // LoadEnabledCommands returns null when the profile file is absent. Any other result
            // is listed here as the set of commands left visible.
            lines.Add(profileEnabled is null
                ? "Профиль (zenroZo.profile.json): не найден рядом с DLL - показаны ВСЕ команды, " +
                  "это нормальный режим по умолчанию."
                : "ВНИМАНИЕ: рядом с DLL найден zenroZo.profile.json, он ОГРАНИЧИВАЕТ видимые на " +
                  "ленте команды до: " + string.Join(", ", profileEnabled) + " - остальные панели скрыты " +
                  "не из-за ошибки, а из-за этого файла. Удалите его (или расширьте список), " +
                  "чтобы видеть всё.");

            lines.Add("");
            lines.Add(ZenroZo.GeoVol.GeoVolIcons.DescribeSearch());

            var text = string.Join("\n", lines);
            // The command line gets the report on one line, with newlines turned into spaces. The
            // message window on the next line keeps the original line breaks.
            ed?.WriteMessage("\n[ZENROZO] " + text.Replace("\n", " "));
            Ui.GeoMessage.Info(text);
        }

        /// <summary>
        /// Диагностика привязки текста мультивыноски: перечисляет свойства и методы
        /// MLeaderStyle/MLeader с "Attach" в имени, публичные типы сборки с "Attach" и
        /// перечисления с "Leader", а затем показывает фактические значения у выбранной
        /// мультивыноски. Результат выводится в командную строку и в окно сообщения.
        /// </summary>
        [CommandMethod("ZENROZO_MLDIAG")]
        public void MLeaderStyleDiag()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            var sb = new StringBuilder();
            var mleaderStyleType = typeof(MLeaderStyle);

            System.Type[] targetTypes = { mleaderStyleType, typeof(MLeader) };
            foreach (var t in targetTypes)
            {
                sb.AppendLine($"=== {t.Name}: свойства с \"Attach\" в имени ===");
                foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // The match ignores case, so a name such as "TextAttachmentType" is listed.
                    if (prop.Name.IndexOf("Attach", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    sb.AppendLine($"  PROPERTY {prop.PropertyType.Name} {prop.Name} {{ get; {(prop.CanWrite ? "set; " : "")}}}");
                }

                sb.AppendLine($"=== {t.Name}: методы с \"Attach\" в имени ===");
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Skips special-name methods such as property accessors (get_/set_), so
                    // properties already listed above are not repeated as methods.
                    if (m.IsSpecialName) continue;
                    if (m.Name.IndexOf("Attach", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var sig = string.Join(", ", System.Array.ConvertAll(m.GetParameters(),
                        pi => pi.ParameterType.Name + " " + pi.Name));
                    sb.AppendLine($"  METHOD {m.ReturnType.Name} {m.Name}({sig})");
                }
            }

            sb.AppendLine("=== Типы сборки с \"Attach\" или enum с \"Leader\" в имени ===");
            // Scans every type in the assembly that defines MLeaderStyle, which is where the
            // leader enums live.
            foreach (var t in typeof(MLeaderStyle).Assembly.GetTypes())
            {
                // Only public types are reported. A public type passes if its name contains
                // "Attach", or if it is an enum whose name contains "Leader".
                if (!t.IsPublic) continue;
                var isEnumLeader = t.IsEnum &&
                                   t.Name.IndexOf("Leader", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (t.Name.IndexOf("Attach", System.StringComparison.OrdinalIgnoreCase) < 0 && !isEnumLeader)
                    continue;

                if (t.IsEnum)
                {
                    var values = new System.Collections.Generic.List<string>();
                    foreach (var name in System.Enum.GetNames(t))
                    {
                        // Each member is shown with its numeric value, for example "LeftLeader=1"
                        // style pairs. This makes the raw number stored on an object easy to match
                        // to a name.
                        values.Add($"{name}={System.Convert.ToInt32(System.Enum.Parse(t, name))}");
                    }
                    sb.AppendLine($"  ENUM {t.Name}: {string.Join(", ", values)}");
                }
                else
                {
                    sb.AppendLine($"  TYPE {t.Name} ({(t.IsInterface ? "interface" : "class")})");
                }
            }

            var docDiag = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (docDiag is not null)
            {
                var pickOpts = new PromptEntityOptions("\nВыберите мультивыноску (MLEADER) для проверки текущих значений, " +
                    "Enter - пропустить: ");
                pickOpts.SetRejectMessage("\nЭто не мультивыноска (MLeader).");
                // Passing true to AddAllowedClass accepts only MLeader itself; other picks show
                // the reject message.
                pickOpts.AddAllowedClass(typeof(MLeader), true);
                // With AllowNone, pressing Enter returns a status other than OK. The per-object
                // section is then skipped and only the reflection part is reported.
                pickOpts.AllowNone = true;
                var pickRes = docDiag.Editor.GetEntity(pickOpts);
                if (pickRes.Status == PromptStatus.OK)
                {
                    sb.AppendLine("=== Точные значения по направлениям на выбранной выноске ===");
                    using (var tr = docDiag.Database.TransactionManager.StartTransaction())
                    {
                        // The cast uses as, so an object that is not an MLeader adds nothing to
                        // the report.
                        var leader = tr.GetObject(pickRes.ObjectId, OpenMode.ForRead) as MLeader;
                        if (leader is not null)
                        {
                            sb.AppendLine($"  TextAttachmentDirection = {leader.TextAttachmentDirection}");
                            sb.AppendLine($"  TextAttachmentType (общее, без направления) = {leader.TextAttachmentType}");
                            // The same leader can hold different attachment types for its left and
                            // right directions. Both are read so they can be compared with the
                            // Properties palette.
                            sb.AppendLine($"  GetTextAttachmentType(LeftLeader)  = {leader.GetTextAttachmentType(LeaderDirectionType.LeftLeader)}   <- сверьте с тем, что сейчас видно слева в Свойствах");
                            sb.AppendLine($"  GetTextAttachmentType(RightLeader) = {leader.GetTextAttachmentType(LeaderDirectionType.RightLeader)}   <- сверьте с тем, что сейчас видно справа в Свойствах");
                            // MText is read inside its own try, so a leader with non-text content
                            // still keeps the lines written above.
                            try
                            {
                                var mtext = leader.MText;
                                if (mtext is not null)
                                {
                                    sb.AppendLine($"  MText.Attachment (то, что реально хранится на объекте) = {mtext.Attachment}");
                                    sb.AppendLine($"  MText.Location = ({mtext.Location.X:F3}, {mtext.Location.Y:F3})");
                                    sb.AppendLine($"  MText.Contents = \"{mtext.Contents}\"");
                                    // TextLocation has a separate try, so a failure there does not
                                    // drop the MText lines already added.
                                    try
                                    {
                                        sb.AppendLine($"  MLeader.TextLocation = ({leader.TextLocation.X:F3}, {leader.TextLocation.Y:F3})");
                                    }
                                    catch (System.Exception ex)
                                    {
                                        sb.AppendLine($"  MLeader.TextLocation прочитать не удалось: {ex.Message}");
                                    }
                                }
                                else
                                {
                                    sb.AppendLine("  MText внутри MLeader = null (ContentType не MTextContent?)");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                sb.AppendLine($"  Не удалось прочитать MText: {ex.Message}");
                            }
                        }
                        // The transaction only read objects; Commit ends it normally instead of
                        // aborting.
                        tr.Commit();
                    }
                }
            }

            var report = sb.ToString();
            ed?.WriteMessage("\n[ZENROZO_MLDIAG]\n" + report);
            Ui.GeoMessage.Info(report);
        }

        /// <summary>
        /// Настройка чертежа: типы линий, шрифты и стили, единицы, размерные стили
        /// "GEO 0.000"/"GEO 0.00", активные стили, вид точек и отключение сетки.
        /// Команды, отправляемые в командную строку, объединяются в одну UNDO-группу.
        /// </summary>
        [CommandMethod("ZENROZO")]
        [CommandMethod("НАСТРОЙКАЧЕРТЕЖА")]
        [CommandMethod("DRAWINGSETUP")]
        public void GeodesAiCmd()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // Called before the document lock below is taken.
            zenroZoLineTypes.EnsureInDocument(doc);

            // The lock covers the direct Database writes (styles, units, current text style). The
            // queued command strings run later, after this block.
            using (doc.LockDocument())
            {
                zenroZoStyles.EnsureAll(db);
                SetupDrawingUnits(db);

                // Скриптовая UNDO-группа: настройка отменяется одной операцией UNDO.
                var groupOpen = BeginScriptUndoGroup(doc);

                // Размерные стили создаются, только если их ещё нет в чертеже.
                if (!DimStyleExists(db, DimStyleName3))
                    CreateGostDimStyle(doc, DimStyleName3, 3);

                // Runs after the three-decimal script if that one was queued. Its SETVAR lines
                // then overwrite the same DIM* variables, including DIMDEC, which becomes 2.
                if (!DimStyleExists(db, DimStyleName2))
                    CreateGostDimStyle(doc, DimStyleName2, 2);

                // Queued after both creation scripts, so "-DIMSTYLE Restore" finds the styles they
                // saved.
                SetActiveStyles(db, doc, DimStyleName2);
                SetTemporaryPointStyle(doc);
                DisableGridMode(doc);

                // "UNDO E" is queued last and only when the group was opened, so the begin and end
                // always come as a pair.
                if (groupOpen)
                    doc.SendStringToExecute("_.UNDO\n_E\n", true, false, false);
            }

            ed.WriteMessage("\n[zenroZo] Готово: шрифты ГОСТ, стиль \"zenroZo_Выноски\", " +
                "единицы (м, ГМС, точность 0.000 / 0d00'00\"), размерные стили \"GEO 0.000\"/\"GEO 0.00\", " +
                "сетка выключена.");

            // NewlyInstalledForUser is set by zenroZoFonts during this session, when a font file
            // was copied or its registry value changed.
            if (zenroZoFonts.NewlyInstalledForUser)
                ed.WriteMessage("\n[zenroZo] Шрифты ГОСТ установлены в профиль пользователя " +
                    "ВПЕРВЫЕ - чтобы AutoCAD их увидел, один раз перезапустите AutoCAD и снова нажмите zenroZo.");
        }

        /// <summary>
        /// Единицы чертежа:
        ///   Insunits = 6 (Метры); Aunits = 1 (Градусы/Минуты/Секунды);
        ///   Luprec = 3; Auprec = 0.
        /// </summary>
        private static void SetupDrawingUnits(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Aunits 1 selects degrees/minutes/seconds. Luprec 3 gives three decimals for lengths,
            // for example 12.345. Auprec 4 gives angles as 0d00'00".
            db.Insunits = UnitsValue.Meters;
            // These are Database properties set directly, not through the command line, so they
            // apply at once under the lock.
            db.Aunits = 1;
            db.Luprec = 3;
            db.Auprec = 4;
        }

        /// <summary>
        /// Открывает скриптовую UNDO-группу ("UNDO Begin"), если по UNDOCTL отмена
        /// включена и не ограничена одной операцией. Возвращает, открылась ли группа,
        /// чтобы GeodesAiCmd закрыл её только в этом случае.
        /// </summary>
        private static bool BeginScriptUndoGroup(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            try
            {
                // GetSystemVariable returns an object; Convert.ToInt32 turns it into the bit flags
                // tested next.
                var ctl = System.Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("UNDOCTL"));
                // Bit 1 of UNDOCTL means undo is on, and bit 2 means undo is limited to one step.
                // For example, 5 passes and opens a group, 0 or 3 returns false.
                if ((ctl & 1) == 0 ||
                    (ctl & 2) != 0)
                {
                    return false;
                }
                doc.SendStringToExecute("_.UNDO\n_BE\n", true, false, false);
                return true;
            }
            catch
            {
                // Any failure reading the variable or queuing the string means no group is
                // reported as open. GeodesAiCmd then does not queue a matching "UNDO E".
                return false;
            }
        }

        /// <summary>
        /// Выключает сетку (GRIDMODE = 0) в текущем чертеже.
        /// </summary>
        private static void DisableGridMode(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Queued like the other setup scripts, so the change happens inside the UNDO group
            // when one is open.
            doc.SendStringToExecute("_.SETVAR\nGRIDMODE\n0\n", true, false, false);
        }

        /// <summary>
        /// Вид точек в текущем чертеже: PDMODE = 35, PDSIZE = -1 (размер относительно
        /// экрана), затем регенерация.
        /// </summary>
        private static void SetTemporaryPointStyle(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // The REGEN comes after both SETVARs, so existing points are redrawn with the new mode
            // and size.
            doc.SendStringToExecute(
                "_.SETVAR\nPDMODE\n35\n" +
                "_.SETVAR\nPDSIZE\n-1\n" +
                "_.REGEN\n",
                true, false, false);
        }

        private static bool DimStyleExists(Autodesk.AutoCAD.DatabaseServices.Database db, string name)
        {
            // A short read-only transaction that only asks whether the dimension style table has
            // the name.
            using var tr = db.TransactionManager.StartTransaction();
            var table = (Autodesk.AutoCAD.DatabaseServices.DimStyleTable)tr.GetObject(
                db.DimStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var exists = table.Has(name);
            tr.Commit();
            return exists;
        }

        private static void SetActiveStyles(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            string dimStyleName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var textStyles = (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)tr.GetObject(
                    db.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // If the drawing has no "ГОСТ" style, the current text style is left as it was.
                if (textStyles.Has("ГОСТ"))
                    db.Textstyle = textStyles["ГОСТ"];
                tr.Commit();
            }

            // The dimension style is restored and the multileader style made current through the
            // command line. Both therefore take effect only when the queue reaches them, after the
            // queued creation scripts.
            var code =
                "_.-DIMSTYLE\n_Restore\n" + dimStyleName + "\n" +
                "_.SETVAR\nCMLEADERSTYLE\n" + zenroZoStyles.MLeaderStyleName + "\n";

            doc.SendStringToExecute(code, true, false, false);
        }

        private static void CreateGostDimStyle(Autodesk.AutoCAD.ApplicationServices.Document doc, string name, int decimalPlaces)
        {
            // Formats with the invariant culture so numbers always use a dot. Under a Russian
            // locale, 0.25 would otherwise become "0,25" and be misread by SETVAR.
            string inv(double h) =>
                h.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var vars = new (string Name, string Value)[]
            {
                ("DIMADEC", "0"),          // угловой текст: целые градусы
                ("DIMALT", "0"),           // альтернативные единицы выключены
                ("DIMALTD", "3"),
                ("DIMALTF", inv(0.0393701)),  // значим только при DIMALT = 1
                ("DIMALTRND", "0.0"),
                ("DIMALTTD", "3"),
                ("DIMALTTZ", "0"),
                ("DIMALTU", "2"),
                ("DIMALTZ", "0"),
                ("DIMASZ", inv(DimTextHeight)),                      // размер стрелок равен высоте текста
                ("DIMATFIT", "3"),         // выносится текст или стрелки - что лучше помещается
                ("DIMAUNIT", "1"),
                ("DIMAZIN", "0"),
                ("DIMBLK", TickArrowBlockName),
                ("DIMCEN", inv(25.0 / 1000.0)),
                ("DIMCLRD", "0"), ("DIMCLRE", "0"), ("DIMCLRT", "0"),
                ("DIMDEC", decimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("DIMDLE", "0.0"),
                ("DIMDLI", "3.75"),
                // Десятичный разделитель - точка.
                ("DIMDSEP", "."),
                ("DIMEXE", "0.3"),
                ("DIMEXO", "0.0"),
                ("DIMFRAC", "0"),
                ("DIMFXLON", "0"),
                ("DIMGAP", "0.1"),         // зазор текста от размерной линии
                ("DIMJUST", "0"),          // горизонтально по центру
                ("DIMLFAC", "1.0"),
                ("DIMLIM", "0"),
                ("DIMLUNIT", "2"),         // десятичные линейные единицы
                ("DIMLWD", "-2"),
                ("DIMLWE", "-2"),
                ("DIMRND", "0.0"),
                ("DIMSAH", "0"),
                ("DIMSCALE", "1.0"),
                ("DIMSD1", "0"), ("DIMSD2", "0"),
                ("DIMSE1", "0"), ("DIMSE2", "0"),
                ("DIMSOXD", "0"),
                ("DIMTAD", "1"),           // текст над размерной линией в горизонтальном положении
                ("DIMTDEC", "2"),          // знаков после точки в допусках
                ("DIMTFAC", "1.0"),
                ("DIMTFILL", "0"),         // фон текста отключен
                ("DIMTFILLCLR", "0"),
                ("DIMTIH", "0"),
                ("DIMTIX", "0"),
                ("DIMTM", "0.0"),
                ("DIMTMOVE", "0"),
                ("DIMTOFL", "1"),
                ("DIMTOH", "0"),
                ("DIMTOL", "0"),
                ("DIMTOLJ", "0"),
                ("DIMTP", "0.0"),
                ("DIMTSZ", "0.0"),
                ("DIMTVP", "0.0"),
                ("DIMTXSTY", "ГОСТ"),
                ("DIMTXT", inv(DimTextHeight)),                   // высота размерного текста
                ("DIMTZIN", "8"),          // подавление конечных нулей в допусках
                ("DIMUPT", "0"),
                ("DIMZIN", "1"),
            };

            var sb = new System.Text.StringBuilder();
            foreach (var (varName, varValue) in vars)
                sb.Append("_.SETVAR\n").Append(varName).Append('\n').Append(varValue).Append('\n');
            // "-DIMSTYLE Save" stores the current DIM* variables under the name, so it must come
            // after every SETVAR above. For decimalPlaces 3 the saved style gets DIMDEC 3, DIMTXT
            // 0.25 and DIMCEN 0.025.
            sb.Append("_.-DIMSTYLE\n_Save\n").Append(name).Append('\n');

            // The SETVAR lines also change the drawing's current dimension variables, not only the
            // saved style. They stay in effect until the later "-DIMSTYLE Restore" in
            // SetActiveStyles.
            doc.SendStringToExecute(sb.ToString(), true, false, false);
        }
    }
}
