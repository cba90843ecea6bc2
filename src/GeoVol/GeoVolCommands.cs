/*
 * Implements the interactive commands that manage surface boundaries: registering a drawing curve
 * as a named boundary, applying or removing it on a surface, and deleting boundaries. The public
 * commands get the active document, hold its lock, prompt the user where needed, and then write
 * through BoundaryRegistry and SurfaceRegistry inside a transaction opened under
 * SurfaceWatcher.Suppress. When the set of boundaries applied to a surface changes, the mesh is
 * rebuilt by RebuildSurfaceGeometry from the surface's source point handles and the result is
 * passed to ReuniteWithMembers. RefreshSurfaceList runs at the end of the commands. Curves are
 * picked while HideTrianglesForPicking keeps the registered surface triangulations hidden;
 * disposing its result ends that scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Microsoft.Win32;
using Application=Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ZenroZo;
using ZenroZo.GeoVol.UI;
using ZenroZo.GeoVol.Workers;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        private static PaletteSet _paletteSet;
        private static GeoVolPanel _panel;
        /// <summary>
        /// Layer names for contour lines and their labels: one pair for the relief surface and one
        /// for the design surface.
        /// </summary>
        private const string ContourLayerRelief = "Горизонтали_рельеф";
        private const string ContourLabelRelief = "Горизонтали_рельеф_подписи";
        private const string ContourLayerDesign = "Горизонтали_проект";
        private const string ContourLabelDesign = "Горизонтали_проект_подписи";
        /// <summary>
        /// Registry subkey paths under Software. They are relative, so the root hive is chosen
        /// wherever they are opened.
        /// </summary>
        private const string SettingsPath = @"Software\zenroZo\Горизонтали";
        private const string KartogrammaLayerPrefix = "KARTOGRAMMA_";
        private const string KartRegPath = @"Software\zenroZo\GEOVOLKARTOGRAMMA";
        private const string SlopeTickLayer = "ОТКОС_штрихи";
        private const bool AskCheckGridStep = false;
        internal const double ZeroSearchStep = 0.25;

        #region GGRAN — Границы

        /// <summary>
        /// Создать новую (регистрируемую) границу поверхности: спрашивает её имя
        /// (Enter/пусто = автоматически), затем границу-объект (LWPOLYLINE,
        /// LINE или 3D-полилинию), затем тип (ГраницаРабот/Внутренняя/Отверстие).
        /// Если в реестре уже есть хотя бы одна поверхность, предлагает применить новую границу
        /// сразу к выбранной поверхности (тогда у неё перестраивается сетка); иначе она
        /// просто регистрируется для последующего применения.
        /// </summary>
        public static void CreateBoundaryInteractive()
        {
            // With no active drawing, the command returns silently without any message.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The lock covers every prompt and transaction of the command. RefreshSurfaceList is
            // called only after the lock scope has been left.
            using (doc.LockDocument())
            {
                var ed = doc.Editor;
                var db = doc.Database;

                string name;
                // This first transaction only reads the registry to validate the name. It is
                // committed on every exit path, including rejections, before the method returns.
                using (var tr1 = db.TransactionManager.StartTransaction())
                {
                    var nameOpts = new PromptStringOptions(
                        "\nИмя границы (Enter — автоматическое): ")
                    {
                        AllowSpaces = true,
                    };
                    var nameRes = ed.GetString(nameOpts);
                    if (nameRes.Status != PromptStatus.OK)
                    {
                        WriteLine("[GEOVOL] Отменено.");
                        tr1.Commit();
                        return;
                    }
                    // A null result becomes null after the null-conditional Trim and is treated
                    // like an empty answer. An automatic name from BoundaryRegistry.NextAutoName
                    // then replaces it, and that name still goes through the validity and
                    // duplicate checks below.
                    var nameUser = nameRes.StringResult?.Trim();
                    if (string.IsNullOrEmpty(nameUser))
                    {
                        nameUser = BoundaryRegistry.NextAutoName(tr1, db);
                    }
                    // Boundary names are checked with the surface-name validator, so boundaries
                    // follow the same naming rules as surfaces.
                    if (!SurfaceRegistry.ValidateSurfaceName(nameUser, out var nameError))
                    {
                        WriteLine($"[GEOVOL] Ошибка в имени «{nameUser}»: {nameError}");
                        tr1.Commit();
                        return;
                    }
                    // An existing name is rejected rather than overwritten, and the user has to
                    // run the command again.
                    if (BoundaryRegistry.Exists(tr1, db, nameUser))
                    {
                        WriteLine($"[GEOVOL] Граница «{nameUser}» уже существует. Выберите другое имя.");
                        tr1.Commit();
                        return;
                    }
                    name = nameUser;
                    tr1.Commit();
                }

                ObjectId boundaryId;
                // The restorer is disposed when this block ends, including the cancel path that
                // returns from inside it. Triangles are therefore visible again before the picked
                // entity is read.
                using (var pickHider = HideTrianglesForPicking(doc))
                {
                    var pick = PickSingleCurve(ed, db, "\nУкажите линию границы (LWPOLYLINE, LINE или 3D-полилиния): ");
                    if (pick == null) { WriteLine("[GEOVOL] Отменено."); return; }
                    boundaryId = pick.Value;
                }

                string handle;
                bool closed;
                using (var tr2 = db.TransactionManager.StartTransaction())
                {
                    // The type is checked again here because the layer-based path of
                    // PickSingleCurve does not use the class filter of PickCurveEntity. An old
                    // heavy 2D polyline is rejected at this point.
                    var ent = tr2.GetObject(boundaryId, OpenMode.ForRead);
                    if (ent is not Polyline && ent is not Line && ent is not Polyline3d)
                    {
                        WriteLine($"[GEOVOL] Ошибка: объект ({ent.GetType().Name}) не является " +
                                  "LWPOLYLINE, LINE или 3D-полилинией. Старый формат тяжёлой " +
                                  "2D POLYLINE пока не поддержан.");
                        tr2.Commit();
                        return;
                    }
                    // A Line is treated as open. For an LWPOLYLINE or a 3D polyline only the
                    // Closed flag counts, so a polyline whose last vertex merely coincides with
                    // the first is still reported as open.
                    closed = ent is Polyline pl2 ? pl2.Closed :
                             ent is Polyline3d pl3 ? pl3.Closed : false;
                    // The handle is stored as its hexadecimal string. TryHandleToId parses the
                    // same base-16 form back into an ObjectId.
                    handle = boundaryId.Handle.ToString();
                    tr2.Commit();
                }

                // An open contour only produces a warning; registration continues with whichever
                // type the user picks next.
                if (!closed)
                {
                    WriteLine("[GEOVOL] Предупреждение: контур не замкнут — для обрезки " +
                              "поверхности (ГраницаРабот/Отверстие) потребуется замкнутый контур; " +
                              "для Внутренней границы это не важно.");
                }

                // Pressing Enter returns PromptStatus.None, and that is mapped to the default
                // Внутренняя. Any other non-OK status cancels the command.
                var typeOpts = new PromptKeywordOptions(
                    "\nТип границы [ГраницаРабот/Внутренняя/Отверстие] <Внутренняя>: ");
                typeOpts.Keywords.Add("ГраницаРабот");
                typeOpts.Keywords.Add("Внутренняя");
                typeOpts.Keywords.Add("Отверстие");
                typeOpts.Keywords.Default = "Внутренняя";
                typeOpts.AllowNone = true;
                typeOpts.AppendKeywordsToMessage = false;

                var typeRes = ed.GetKeywords(typeOpts);
                if (typeRes.Status != PromptStatus.OK && typeRes.Status != PromptStatus.None)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                string kw = typeRes.Status == PromptStatus.None ? "Внутренняя" : typeRes.StringResult;
                // Keywords are mapped to the codes stored in the registry. For example,
                // "Отверстие" becomes "HOLE", and anything unmatched falls back to "INNER".
                string type = kw switch
                {
                    "ГраницаРабот" => "WORK",
                    "Отверстие" => "HOLE",
                    _ => "INNER"
                };

                string applyTarget = null;
                var surfaceNames = new List<string>();
                // Surfaces are listed in a separate short transaction before the optional apply
                // prompt, so the question is never asked when no surface is registered.
                using (var trList = db.TransactionManager.StartTransaction())
                {
                    surfaceNames = SurfaceRegistry.ListSurfaceNames(trList, db);
                    trList.Commit();
                }
                if (surfaceNames.Count > 0)
                {
                    applyTarget = PickSurfaceToApplyOnCreate(ed, surfaceNames);
                }

                // Registration and the optional apply share one transaction. If applying throws,
                // the transaction is disposed without Commit, and the registration is rolled back
                // with it.
                using (SurfaceWatcher.Suppress())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    BoundaryRegistry.Register(tr, db, name, handle, type);
                    // The stored code is converted back to the keyword only for the confirmation
                    // message.
                    string typeRu = type switch
                    {
                        "WORK" => "ГраницаРабот",
                        "HOLE" => "Отверстие",
                        _ => "Внутренняя"
                    };
                    WriteLine($"[GEOVOL] Граница «{name}» зарегистрирована, тип: {typeRu}.");
                    if (applyTarget != null)
                    {
                        ApplyRegisteredBoundary(tr, db, name, type, applyTarget);
                    }
                    tr.Commit();
                }
            }
            RefreshSurfaceList();
        }

        /// <summary>
        /// Спрашивает «применить ли границу сразу?», и если да — предлагает выбрать
        /// поверхность из текущего списка по номеру. Возвращает имя выбранной поверхности
        /// или <c>null</c>, если «Нет»/отмена.
        /// </summary>
        private static string PickSurfaceToApplyOnCreate(Editor ed, List<string> candidates)
        {
            // Enter defaults to Нет, and cancel is treated the same way. Both return null, so the
            // boundary is only registered.
            var yesNo = new PromptKeywordOptions(
                "\nПрименить новую границу сразу к поверхности? [Да/Нет] <Нет>: ");
            yesNo.Keywords.Add("Да");
            yesNo.Keywords.Add("Нет");
            yesNo.Keywords.Default = "Нет";
            yesNo.AllowNone = true;
            yesNo.AppendKeywordsToMessage = false;
            var r = ed.GetKeywords(yesNo);
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return null;
            string ans = r.Status == PromptStatus.None ? "Нет" : r.StringResult;
            if (ans != "Да") return null;

            WriteLine("[GEOVOL] Поверхность, к которой применить границу:");
            for (int i = 0; i < candidates.Count; i++)
                WriteLine($"  {i + 1}. {candidates[i]}");

            // No UpperLimit is set here, so GetInteger accepts any positive number and the range
            // is checked below. For example, with 3 candidates, entering 5 prints the error and
            // returns null.
            var opts = new PromptIntegerOptions($"\nНомер поверхности (1-{candidates.Count}): ")
            {
                AllowNegative = false,
                AllowZero = false
            };
            var res = ed.GetInteger(opts);
            if (res.Status != PromptStatus.OK) return null;
            if (res.Value < 1 || res.Value > candidates.Count)
            {
                WriteLine("[GEOVOL] Ошибка: номер вне списка — граница зарегистрирована без применения.");
                return null;
            }
            // The user's 1-based number is converted to a list index: answer 1 selects
            // candidates[0].
            return candidates[res.Value - 1];
        }

        /// <summary>
        /// Прикладывает уже зарегистрированную границу к поверхности: добавляет её в список
        /// применённых границ, перестраивает сетку и заново объединяет поверхность с её членами.
        /// </summary>
        private static void ApplyRegisteredBoundary(Transaction tr, Database db,
            string boundaryName, string type, string surfaceName)
        {
            // The caller's transaction is used and is not committed here; the caller commits it
            // after this returns.
            if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
            {
                WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре — граница не применена.");
                return;
            }
            // A true result from WarnIfLineSurface stops the apply. The string passed in is the
            // operation name used in its message.
            if (WarnIfLineSurface(tr, db, surfaceName, "Создать границу по объекту")) return;

            // The name is added only to the list handed to RebuildSurfaceGeometry; nothing in this
            // method writes the list back to the registry directly.
            var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
            // If the boundary is already applied, the method returns silently without a rebuild.
            // This differs from AddBoundaryInteractive, which reports the duplicate.
            if (applied.Contains(boundaryName)) return;
            applied.Add(boundaryName);

            var handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
            var (tris, pts) = RebuildSurfaceGeometry(tr, db, surfaceName, handles, applied);
            (tris, pts) = ReuniteWithMembers(tr, db, surfaceName, tris, pts);
            if (tris.HasValue)
            {
                WriteLine($"[GEOVOL] Граница «{boundaryName}» применена к «{surfaceName}»: " +
                          $"точек {pts}, треугольников {tris}.");
            }
            else
            {
                WriteLine($"[GEOVOL] Граница «{boundaryName}» применена, но построить сетку не удалось " +
                          $"(точек {pts}) — см. сообщение выше.");
            }
        }

        /// <summary>
        /// Добавить уже зарегистрированную границу в состав выбранной поверхности.
        /// </summary>
        public static void AddBoundaryInteractive(string surfaceName)
        {
            // The surface name comes from the caller. Empty or null means nothing is selected in
            // the list, so the command stops before touching the document.
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                return;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var ed = doc.Editor;
                var db = doc.Database;

                ObjectId? pick;
                // Picking happens before any transaction is opened, and the triangles are shown
                // again before the registry work starts.
                using (var pickHider = HideTrianglesForPicking(doc))
                {
                    pick = PickSingleCurve(ed, db, "\nУкажите линию уже зарегистрированной границы: ");
                }
                if (pick == null) { WriteLine("[GEOVOL] Отменено."); return; }

                using (SurfaceWatcher.Suppress())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The surface is checked only after the pick, inside the write transaction, so
                    // a surface removed in the meantime is still caught.
                    if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                        tr.Commit();
                        return;
                    }
                    if (WarnIfLineSurface(tr, db, surfaceName, "Добавить границу")) { tr.Commit(); return; }

                    // Only curves already registered are accepted. The lookup uses the hexadecimal
                    // handle string under which CreateBoundaryInteractive stored them.
                    var handle = pick.Value.Handle.ToString();
                    var boundaryName = BoundaryRegistry.FindNameByHandle(tr, db, handle);
                    if (boundaryName == null)
                    {
                        WriteLine("[GEOVOL] Этот объект не зарегистрирован как граница — сначала " +
                                  "«Создать границу по объекту».");
                        tr.Commit();
                        return;
                    }

                    var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
                    // A boundary that is already applied is reported and nothing is rebuilt.
                    if (applied.Contains(boundaryName))
                    {
                        WriteLine($"[GEOVOL] Граница «{boundaryName}» уже применена к поверхности «{surfaceName}».");
                        tr.Commit();
                        return;
                    }
                    applied.Add(boundaryName);

                    var handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
                    var (tris, pts) = RebuildSurfaceGeometry(tr, db, surfaceName, handles, applied);
                    (tris, pts) = ReuniteWithMembers(tr, db, surfaceName, tris, pts);
                    // The commit comes before the messages; they only use the counts already
                    // returned by the rebuild.
                    tr.Commit();
                    if (tris.HasValue)
                    {
                        WriteLine($"[GEOVOL] Граница «{boundaryName}» применена к «{surfaceName}»: " +
                                  $"точек {pts}, треугольников {tris}.");
                    }
                    else
                    {
                        WriteLine($"[GEOVOL] Граница «{boundaryName}» применена, но построить сетку не удалось " +
                                  $"(точек {pts}) — см. сообщение выше.");
                    }
                }
            }
            RefreshSurfaceList();
        }

        /// <summary>
        /// Снять/применить галочку одной границы у выбранной поверхности.
        /// </summary>
        public static void SetBoundaryAppliedInteractive(string surfaceName, string boundaryName, bool apply)
        {
            // RefreshSurfaceList is called on this rejected path too, so the list is refreshed
            // even when the toggle is not carried out.
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                RefreshSurfaceList();
                return;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The lock, watcher suppression and transaction end together when this using chain
            // exits. Before db is assigned, doc.Database is used directly.
            using (doc.LockDocument())
            using (SurfaceWatcher.Suppress())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var db = doc.Database;
                if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                {
                    WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                    tr.Commit();
                    RefreshSurfaceList();
                    return;
                }
                // A boundary name that is missing from the registry is rejected before the applied
                // list is read.
                if (!BoundaryRegistry.Exists(tr, db, boundaryName))
                {
                    WriteLine($"[GEOVOL] Граница «{boundaryName}» не найдена в реестре.");
                    tr.Commit();
                    RefreshSurfaceList();
                    return;
                }

                var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
                // Turning on a boundary that is already applied, or turning off one that is not,
                // commits and returns without a rebuild. These exits also return before the final
                // RefreshSurfaceList.
                if (apply)
                {
                    if (applied.Contains(boundaryName)) { tr.Commit(); return; }
                    applied.Add(boundaryName);
                }
                else
                {
                    // List.Remove returns false when the name is absent, which is the no-op case
                    // for removal.
                    if (!applied.Remove(boundaryName)) { tr.Commit(); return; }
                }

                var handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
                var (rtris, rpts) = RebuildSurfaceGeometry(tr, db, surfaceName, handles, applied);
                var (tris, pts) = ReuniteWithMembers(tr, db, surfaceName, rtris, rpts);
                tr.Commit();
                if (tris.HasValue)
                {
                    WriteLine($"[GEOVOL] Граница «{boundaryName}» {(apply ? "применена к" : "снята с")} " +
                              $"«{surfaceName}»: точек {pts}, треугольников {tris}.");
                }
                else
                {
                    WriteLine($"[GEOVOL] Граница «{boundaryName}» {(apply ? "применена" : "снята")}, но построить сетку не удалось " +
                              $"(точек {pts}) — см. сообщение выше.");
                }
            }
            RefreshSurfaceList();
        }

        /// <summary>
        /// Удалить из реестра зарегистрированную границу (по имени, без выбора
        /// на экране) или одну/несколько границ по выбору на экране или по слою. Если поверхности
        /// применяли эти границы — перестраивает их сетки без этих границ.
        /// </summary>
        public static void DeleteBoundaryInteractive(string boundaryName = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var ed = doc.Editor;
                var db = doc.Database;

                // When a name is given, no prompt or picking happens. The name is checked against
                // BoundaryRegistry.ListNames and then deleted directly.
                if (boundaryName != null)
                {
                    using (SurfaceWatcher.Suppress())
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        if (!BoundaryRegistry.ListNames(tr, db).Contains(boundaryName))
                        {
                            WriteLine($"[GEOVOL] Граница «{boundaryName}» не найдена в реестре (возможно, уже удалена).");
                            tr.Commit();
                            return;
                        }
                        DeleteBoundariesAndRebuild(tr, db, new List<string> { boundaryName });
                        tr.Commit();
                    }
                    RefreshSurfaceList();
                    return;
                }

                // Enter selects Экран; any other non-OK status cancels the command.
                var modeOpts = new PromptKeywordOptions("\nСпособ выбора границ для удаления [Экран/Слой] <Экран>: ");
                modeOpts.Keywords.Add("Экран");
                modeOpts.Keywords.Add("Слой");
                modeOpts.Keywords.Default = "Экран";
                modeOpts.AllowNone = true;
                modeOpts.AppendKeywordsToMessage = false;
                var modeRes = ed.GetKeywords(modeOpts);
                if (modeRes.Status != PromptStatus.OK && modeRes.Status != PromptStatus.None)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                string mode = modeRes.Status == PromptStatus.None ? "Экран" : modeRes.StringResult;

                ObjectId[] picked;
                using (var pickHider = HideTrianglesForPicking(doc))
                {
                    picked = mode == "Слой"
                        ? CollectCurveIdsByLayer(ed, db)
                        : CollectCurveIdsByScreen(ed);
                }
                // A null result from either collector is handled the same way as an empty
                // selection.
                if (picked == null || picked.Length == 0) { WriteLine("[GEOVOL] Ничего не выбрано."); return; }

                using (SurfaceWatcher.Suppress())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var namesToDelete = new List<string>();
                    // Picked objects that are not registered are skipped without a message, and a
                    // name is added only once. For example, picking three curves of which two are
                    // registered deletes those two boundaries.
                    foreach (var id in picked)
                    {
                        var bname = BoundaryRegistry.FindNameByHandle(tr, db, id.Handle.ToString());
                        if (bname != null && !namesToDelete.Contains(bname)) namesToDelete.Add(bname);
                    }
                    // Only when none of the picked objects is registered is a message printed, and
                    // the transaction is committed unchanged.
                    if (namesToDelete.Count == 0)
                    {
                        WriteLine("[GEOVOL] Ни один из выбранных объектов не зарегистрирован как граница.");
                        tr.Commit();
                        return;
                    }
                    DeleteBoundariesAndRebuild(tr, db, namesToDelete);
                    tr.Commit();
                }
            }
            RefreshSurfaceList();
        }

        /// <summary>
        /// Снимает указанные границы со всех поверхностей, которым они были применены,
        /// удаляет границы из реестра и перестраивает сетки затронутых поверхностей без них.
        /// </summary>
        private static void DeleteBoundariesAndRebuild(Transaction tr, Database db, List<string> namesToDelete)
        {
            // This runs in three passes. First, for every surface, the deleted names are removed
            // from its applied list, and only surfaces whose list actually changed are kept. Then
            // the registry entries are deleted. Finally the kept surfaces are rebuilt from their
            // remaining lists.
            var allSurfaces = SurfaceRegistry.ListSurfaceNames(tr, db);
            var remainingBoundariesBySurface = new Dictionary<string, List<string>>();
            foreach (var s in allSurfaces)
            {
                var bs = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, s);
                bool changed = false;
                foreach (var bn in namesToDelete)
                {
                    // Remove drops one occurrence per call. A surface counts as changed if any of
                    // the names was found in its list.
                    if (bs.Remove(bn)) changed = true;
                }
                if (changed) remainingBoundariesBySurface[s] = bs;
            }

            // Registry entries are deleted even for boundaries that no surface had applied.
            foreach (var bn in namesToDelete)
            {
                BoundaryRegistry.Delete(tr, db, bn);
            }

            // Surfaces that used none of the deleted boundaries are not rebuilt.
            foreach (var kv in remainingBoundariesBySurface)
            {
                var handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, kv.Key);
                var (trisRB, ptsRB) = RebuildSurfaceGeometry(tr, db, kv.Key, handles, kv.Value);
                var (tris, pts) = ReuniteWithMembers(tr, db, kv.Key, trisRB, ptsRB);
                if (tris.HasValue)
                {
                    WriteLine($"[GEOVOL] Поверхность «{kv.Key}» перестроена без удалённых границ: " +
                              $"точек {pts}, треугольников {tris}.");
                }
                else
                {
                    WriteLine($"[GEOVOL] Поверхность «{kv.Key}»: после удаления границ построить сетку не удалось " +
                              $"(точек {pts}).");
                }
            }

            // The affected count is the number of rebuilt surfaces. For example, deleting A and B,
            // where A was on S1 and S2 and B on no surface, reports 2 boundaries and 2 surfaces.
            WriteLine($"[GEOVOL] Удалено границ: {namesToDelete.Count} ({string.Join(", ", namesToDelete)}). Затронуто поверхностей: {remainingBoundariesBySurface.Count}.");
        }

        /// <summary>
        /// На время интерактивного выбора объекта на чертеже скрывает триангуляции
        /// всех поверхностей, чтобы их сетка не мешала указать линию границы.
        /// Меняется только флаг <c>Visible</c>; при выходе из <c>using</c> видимость
        /// возвращается поверхностям с режимом видимости «ALL».
        /// </summary>
        private static IDisposable HideTrianglesForPicking(Document doc)
        {
            // Hiding happens before the restorer is created. The caller's using statement must
            // dispose the returned object to show the triangles again.
            SetAllTrianglesVisible(doc, false);
            return new TriangleVisibilityRestorer(doc);
        }

        /// <summary>
        /// With visible false, every resolvable triangle entity is hidden. With visible true, only
        /// surfaces whose visibility mode is "ALL" are shown; the entities of other surfaces are
        /// set hidden.
        /// </summary>
        private static void SetAllTrianglesVisible(Document doc, bool visible)
        {
            var db = doc.Database;
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var name in SurfaceRegistry.ListSurfaceNames(tr, db))
                {
                    bool v = visible && SurfaceRegistry.GetVisibilityMode(tr, db, name) == "ALL";
                    foreach (var h in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
                    {
                        // Handles that cannot be parsed or resolved are skipped, as are erased
                        // objects, so stale registry entries do not stop the loop.
                        if (!TryHandleToId(db, h, out var id)) continue;
                        if (id.IsErased) continue;
                        // Objects are opened for write, and anything that is not an Entity is
                        // ignored.
                        if (tr.GetObject(id, OpenMode.ForWrite) is Entity ent) ent.Visible = v;
                    }
                }
                tr.Commit();
            }
            // Regen runs after the commit so that the display picks up the changed Visible flags.
            doc.Editor.Regen();
        }

        private static bool TryHandleToId(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                // The handle string is read as hexadecimal; for example, "1A3" gives 419.
                // Malformed or overflowing text is caught, and the method returns false with id
                // left as ObjectId.Null.
                var h = new Handle(Convert.ToInt64(handleStr, 16));
                return db.TryGetObjectId(h, out id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Одиночный GetEntity: только <see cref="Polyline"/> (LWPOLYLINE),
        /// <see cref="Line"/> и <see cref="Polyline3d"/> — триангуляция (3DFACE) в допустимые классы
        /// не входит, GetEntity просто не даст её выбрать.
        /// </summary>
        private static PromptEntityResult PickCurveEntity(Editor ed, string message)
        {
            var opts = new PromptEntityOptions(message);
            opts.SetRejectMessage("\nНужно указать линию (LWPOLYLINE, LINE или 3D-полилиния) — 3DFACE сетки поверхности сюда не считаются.");
            // The false argument is exactMatch, so classes derived from these types are accepted
            // too.
            opts.AddAllowedClass(typeof(Polyline), false);
            opts.AddAllowedClass(typeof(Line), false);
            opts.AddAllowedClass(typeof(Polyline3d), false);
            return ed.GetEntity(opts);
        }

        /// <summary>
        /// Выбор одной линии: указанием на экране или по слою. Если на выбранных слоях
        /// несколько линий — выводит их список и просит номер. Возвращает <c>null</c> при отмене.
        /// </summary>
        private static ObjectId? PickSingleCurve(Editor ed, Database db, string pickMessage)
        {
            // Enter selects Экран; cancel returns null to the caller.
            var modeOpts = new PromptKeywordOptions("\nСпособ выбора линии [Экран/Слой] <Экран>: ");
            modeOpts.Keywords.Add("Экран");
            modeOpts.Keywords.Add("Слой");
            modeOpts.Keywords.Default = "Экран";
            modeOpts.AllowNone = true;
            modeOpts.AppendKeywordsToMessage = false;
            var modeRes = ed.GetKeywords(modeOpts);
            if (modeRes.Status != PromptStatus.OK && modeRes.Status != PromptStatus.None) return null;
            string mode = modeRes.Status == PromptStatus.None ? "Экран" : modeRes.StringResult;

            if (mode == "Экран")
            {
                // Only screen picking uses the class filter of PickCurveEntity.
                var entRes = PickCurveEntity(ed, pickMessage);
                if (entRes.Status != PromptStatus.OK) return null;
                return entRes.ObjectId;
            }

            // With a single match the line is returned without a prompt. With none, a message is
            // printed and null is returned.
            var ids = CollectCurveIdsByLayer(ed, db);
            if (ids == null || ids.Length == 0)
            {
                WriteLine("[GEOVOL] На выбранных слоях не найдено ни одной LWPOLYLINE/LINE/3D-полилинии.");
                return null;
            }
            if (ids.Length == 1) return ids[0];

            WriteLine($"[GEOVOL] На выбранных слоях найдено {ids.Length} линий:");
            // Candidates are listed from 1 with their type, layer and handle in a read-only
            // transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    var ent = (Entity)tr.GetObject(ids[i], OpenMode.ForRead);
                    WriteLine($"  {i + 1}. {ent.GetType().Name}, слой «{ent.Layer}», хендл {ids[i].Handle}");
                }
                tr.Commit();
            }

            // Here LowerLimit and UpperLimit make GetInteger reject numbers out of range itself.
            // For example, with 4 lines, entering 2 returns ids[1].
            var numOpts = new PromptIntegerOptions($"\nВведите номер линии (1-{ids.Length}): ")
            {
                LowerLimit = 1,
                UpperLimit = ids.Length,
                AllowNegative = false,
                AllowZero = false
            };
            var numRes = ed.GetInteger(numOpts);
            // Any non-OK status, such as cancel, returns null.
            if (numRes.Status == PromptStatus.OK) return ids[numRes.Value - 1];
            return null;
        }

        #endregion
    }
}
