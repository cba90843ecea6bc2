// The host's own commands (not AutoCAD's): drawing entities to make input drawings, the current
// layer, LIST to read results, and the native commands the plug-in sends through the command line.
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Hosting
{
    public static partial class Host
    {
        private static readonly Dictionary<string, Action> Native = new(StringComparer.OrdinalIgnoreCase)
        {
            ["POINT"] = PointCmd, ["LINE"] = LineCmd, ["PLINE"] = () => PolyCmd(false), ["3DPOLY"] = () => PolyCmd(true),
            ["CIRCLE"] = CircleCmd, ["TEXT"] = TextCmd, ["3DFACE"] = FaceCmd, ["LAYER"] = LayerCmd, ["-LAYER"] = LayerCmd,
            ["LIST"] = ListCmd, ["SETVAR"] = SetVarCmd, ["-DIMSTYLE"] = DimStyleCmd, ["UNDO"] = UndoCmd, ["REGEN"] = () => { },
            ["UCS"] = UcsCmd, ["PLAN"] = PlanCmd, ["ERASE"] = EraseCmd,
        };

        /// <summary>Host commands written in other files: static methods marked [HostCommand].</summary>
        private static Dictionary<string, Action> Natives()
        {
            if (_extraDone) return Native;
            Type[] types;
            try { types = typeof(Host).Assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var m in types.SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)))
                foreach (HostCommandAttribute a in m.GetCustomAttributes(typeof(HostCommandAttribute), false))
                    Native[a.Name] = () => m.Invoke(null, null);
            _extraDone = true;
            return Native;
        }
        private static bool _extraDone;

        private static Editor Ed => Doc.Editor;
        private static string F(double d) => Math.Round(d, 4).ToString("0.####", Inv);
        private static string P(Point3d p) => $"({F(p.X)},{F(p.Y)},{F(p.Z)})";

        private static void Append(Entity e)
        {
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            tr.Commit();
            Out.Write($"\n  -> {e.DxfName} {e.Handle}");
        }

        private static void PointCmd()
        {
            var r = Ed.GetPoint("Укажите точку: ");
            if (r.Status == PromptStatus.OK) Append(new DBPoint(r.Value));
        }

        private static void LineCmd()
        {
            var a = Ed.GetPoint("Первая точка: "); if (a.Status != PromptStatus.OK) return;
            var prev = a.Value;
            while (true)
            {
                var b = Ed.GetPoint(new PromptPointOptions("Следующая точка: ") { AllowNone = true, BasePoint = prev, UseBasePoint = true });
                if (b.Status != PromptStatus.OK) return;
                Append(new Line(prev, b.Value)); prev = b.Value;
            }
        }

        private static void PolyCmd(bool is3d)
        {
            var pts = new List<Point3d>(); bool closed = false;
            while (true)
            {
                var o = new PromptPointOptions(pts.Count == 0 ? "Начальная точка: " : "Следующая точка или [Замкнуть]: ") { AllowNone = true };
                if (pts.Count > 0) { o.Keywords.Add("Close", "Замкнуть"); o.AppendKeywordsToMessage = false; o.BasePoint = pts[^1]; o.UseBasePoint = true; }
                var r = Ed.GetPoint(o);
                if (r.Status == PromptStatus.Keyword) { closed = true; break; }
                if (r.Status != PromptStatus.OK) break;
                pts.Add(r.Value);
            }
            if (pts.Count < 2) return;
            if (is3d) Append(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.ToArray()), closed));
            else
            {
                var pl = new Polyline { Elevation = pts[0].Z, Closed = closed };
                for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                Append(pl);
            }
        }

        private static void CircleCmd()
        {
            var c = Ed.GetPoint("Центр круга: "); if (c.Status != PromptStatus.OK) return;
            var r = Ed.GetDistance(new PromptDistanceOptions("Радиус круга: ") { BasePoint = c.Value, UseBasePoint = true, AllowZero = false, AllowNegative = false });
            if (r.Status == PromptStatus.OK) Append(new Circle(c.Value, Vector3d.ZAxis, r.Value));
        }

        private static void TextCmd()
        {
            var p = Ed.GetPoint("Начальная точка текста: "); if (p.Status != PromptStatus.OK) return;
            var h = Ed.GetDistance(new PromptDistanceOptions("Высота <2.5>: ") { DefaultValue = 2.5, AllowNone = true });
            if (h.Status != PromptStatus.OK) return;
            var a = Ed.GetAngle(new PromptAngleOptions("Угол поворота текста <0>: ") { DefaultValue = 0, AllowNone = true });
            if (a.Status != PromptStatus.OK) return;
            var s = Ed.GetString(new PromptStringOptions("Текст: ") { AllowSpaces = true });
            if (s.Status != PromptStatus.OK) return;
            Append(new DBText { Position = p.Value, Height = h.Value, Rotation = a.Value, TextString = s.StringResult, TextStyleId = Doc.Database.Textstyle });
        }

        private static void FaceCmd()
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < 4; i++)
            {
                var r = Ed.GetPoint(new PromptPointOptions($"Точка {i + 1}: ") { AllowNone = i == 3 });
                if (r.Status == PromptStatus.None && i == 3) break;
                if (r.Status != PromptStatus.OK) return;
                pts.Add(r.Value);
            }
            if (pts.Count == 3) pts.Add(pts[2]);
            Append(new Face(pts[0], pts[1], pts[2], pts[3], true, true, true, true));
        }

        /// <summary>Makes a layer current, creating it when missing.</summary>
        private static void LayerCmd()
        {
            var s = Ed.GetString(new PromptStringOptions("Имя текущего слоя: ") { AllowSpaces = true });
            if (s.Status != PromptStatus.OK || s.StringResult.Length == 0) return;
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(s.StringResult))
            {
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = s.StringResult };
                lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
            }
            db.Clayer = lt[s.StringResult];
            tr.Commit();
        }

        private static void EraseCmd()
        {
            var r = Ed.GetSelection();
            if (r.Status != PromptStatus.OK) return;
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var id in r.Value.GetObjectIds()) tr.GetObject(id, OpenMode.ForWrite).Erase();
            tr.Commit();
        }

        private static void SetVarCmd()
        {
            var n = Ed.GetString("Имя переменной: ");
            if (n.Status == PromptStatus.OK && n.StringResult.Length > 0) SetVarPrompt(n.StringResult);
        }

        private static void SetVarPrompt(string name)
        {
            object cur;
            try { cur = Application.GetSystemVariable(name); }
            catch (ArgumentException) { Out.Write($"\nНеизвестная переменная \"{name}\"."); return; }
            var v = Ed.GetString(new PromptStringOptions($"Новое значение для {name.ToUpperInvariant()} <{Convert.ToString(cur, Inv)}>: ") { AllowSpaces = true });
            if (v.Status != PromptStatus.OK || v.StringResult.Length == 0) return;
            try { Application.SetSystemVariable(name, v.StringResult); }
            catch (System.Exception ex) when (ex is ArgumentException || ex is Runtime.Exception) { Out.Write($"\nНедопустимое значение: {ex.Message}"); }
        }

        /// <summary>-DIMSTYLE Save copies the current DIM* variables into a named style; Restore makes one current.</summary>
        private static void DimStyleCmd()
        {
            var k = Ed.GetKeywords(WithKw(new PromptKeywordOptions("Параметр [Сохранить/Восстановить]: ")));
            if (k.Status != PromptStatus.OK) return;
            var name = Ed.GetString(new PromptStringOptions("Имя размерного стиля: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK || name.StringResult.Length == 0) return;
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var t = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForWrite);
            if (k.StringResult == "Save")
            {
                DimStyleTableRecord r;
                if (t.Has(name.StringResult)) r = (DimStyleTableRecord)tr.GetObject(t[name.StringResult], OpenMode.ForWrite);
                else { r = new DimStyleTableRecord { Name = name.StringResult }; t.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                r.CopyFrom(db);
                var sty = (TextStyleTable)db.TextStyleTableId.Obj;
                var txsty = Convert.ToString(DimVars.Get(db, "DIMTXSTY"), Inv);
                if (sty.Has(txsty)) r.Dimtxsty = sty[txsty];
                db.Dimstyle = r.ObjectId;
            }
            else
            {
                if (!t.Has(name.StringResult)) { Out.Write($"\nРазмерный стиль \"{name.StringResult}\" не найден."); return; }
                var r = (DimStyleTableRecord)tr.GetObject(t[name.StringResult], OpenMode.ForRead);
                r.CopyTo(db); db.Dimstyle = r.ObjectId;
            }
            tr.Commit();
        }

        private static PromptKeywordOptions WithKw(PromptKeywordOptions o)
        {
            o.Keywords.Add("Save", "Сохранить"); o.Keywords.Add("Restore", "Восстановить"); o.AppendKeywordsToMessage = false;
            return o;
        }

        private static int _undoDepth;
        private static void UndoCmd()
        {
            var o = new PromptKeywordOptions("Параметр [Начало/Конец]: ") { AppendKeywordsToMessage = false };
            o.Keywords.Add("BEgin", "НАчало"); o.Keywords.Add("End", "Конец");
            var k = Ed.GetKeywords(o);
            if (k.Status != PromptStatus.OK) return;
            if (k.StringResult == "BEgin") _undoDepth++; else if (_undoDepth > 0) _undoDepth--;
            Out.Write($"\n(группа отмены: {(_undoDepth > 0 ? "открыта" : "закрыта")})");
        }

        /// <summary>UCS Named Restore: the named UCS from the UCS table becomes current.</summary>
        private static void UcsCmd()
        {
            var o = new PromptKeywordOptions("Параметр [Именованная/Мир]: ") { AppendKeywordsToMessage = false };
            o.Keywords.Add("NAmed", "ИМенованная"); o.Keywords.Add("World", "Мир");
            var k = Ed.GetKeywords(o);
            if (k.Status != PromptStatus.OK) return;
            if (k.StringResult == "World") { Ed.CurrentUserCoordinateSystem = Matrix3d.Identity; return; }
            var o2 = new PromptKeywordOptions("Параметр [Восстановить]: ") { AppendKeywordsToMessage = false };
            o2.Keywords.Add("Restore", "Восстановить");
            if (Ed.GetKeywords(o2).Status != PromptStatus.OK) return;
            var n = Ed.GetString("Имя ПСК: ");
            var db = Doc.Database; var t = (UcsTable)db.UcsTableId.Obj;
            if (!t.Has(n.StringResult)) { Out.Write($"\nПСК \"{n.StringResult}\" не найдена."); return; }
            var u = (UcsTableRecord)t[n.StringResult].Obj;
            Ed.CurrentUserCoordinateSystem = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                u.Origin, u.XAxis, u.YAxis, u.XAxis.CrossProduct(u.YAxis));
        }

        private static void PlanCmd()
        {
            var o = new PromptKeywordOptions("Параметр [Текущая/Мир]: ") { AppendKeywordsToMessage = false };
            o.Keywords.Add("Current", "Текущая"); o.Keywords.Add("World", "Мир");
            var k = Ed.GetKeywords(o);
            if (k.Status == PromptStatus.OK) View.ViewDirection = Vector3d.ZAxis;
        }

        // ----- LIST -----
        private static void ListCmd()
        {
            var db = Doc.Database; var sb = new StringBuilder();
            foreach (var bid in (BlockTable)db.BlockTableId.Obj)
            {
                if (bid.Obj is not BlockTableRecord b || !b.IsLayout) continue;
                foreach (var id in b) if (id.Obj is Entity e) sb.Append(Describe(e, "\n"));
            }
            sb.Append("\n-- Слои:");
            foreach (var id in (LayerTable)db.LayerTableId.Obj)
            {
                var l = (LayerTableRecord)id.Obj;
                sb.Append($"\n  {l.Name} цвет={l.Color} тип={(l.LinetypeObjectId.Obj as SymbolTableRecord)?.Name}{(l.IsLocked ? " блок." : "")}{(l.IsFrozen ? " замор." : "")}{(l.IsOff ? " откл." : "")}{(db.Clayer == id ? " (текущий)" : "")}");
            }
            sb.Append("\n-- Типы линий: " + string.Join(", ", ((LinetypeTable)db.LinetypeTableId.Obj).Select(i => ((SymbolTableRecord)i.Obj).Name)));
            sb.Append("\n-- Текстовые стили:");
            foreach (var id in (TextStyleTable)db.TextStyleTableId.Obj)
            {
                var s = (TextStyleTableRecord)id.Obj;
                sb.Append($"\n  {s.Name} шрифт={(s.FileName.Length > 0 ? s.FileName : s.Font.TypeFace)} высота={F(s.TextSize)} ширина={F(s.XScale)} наклон={F(s.ObliquingAngle * 180 / Math.PI)}{(db.Textstyle == id ? " (текущий)" : "")}");
            }
            sb.Append("\n-- Размерные стили:");
            foreach (var id in (DimStyleTable)db.DimStyleTableId.Obj)
            {
                var d = (DimStyleTableRecord)id.Obj;
                var diff = d.Vars.Where(kv => !Equals(kv.Value, DimVars.Defaults[kv.Key])).OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={Convert.ToString(kv.Value, Inv)}");
                sb.Append($"\n  {d.Name}{(db.Dimstyle == id ? " (текущий)" : "")}: {string.Join(" ", diff)}");
            }
            sb.Append("\n-- Стили мультивыносок:");
            foreach (var e in (DBDictionary)db.MLeaderStyleDictionaryId.Obj)
            {
                var m = (MLeaderStyle)e.Value.Obj;
                sb.Append($"\n  {e.Key} текст={(m.TextStyleId.Obj as SymbolTableRecord)?.Name} высота={F(m.TextHeight)} стрелка={F(m.ArrowSize)}{(db.MLeaderstyle == e.Value ? " (текущий)" : "")}");
            }
            sb.Append($"\n-- Переменные: INSUNITS={(int)db.Insunits} LUPREC={db.Luprec} AUNITS={db.Aunits} AUPREC={db.Auprec} PDMODE={db.Pdmode} PDSIZE={F(db.Pdsize)} GRIDMODE={Application.GetSystemVariable("GRIDMODE")}");
            sb.Append("\n-- Словарь именованных объектов:");
            DescribeDict((DBDictionary)db.NamedObjectsDictionaryId.Obj, "  ", sb);
            Out.Write(sb.ToString());
        }

        internal static string Describe(Entity e, string nl)
        {
            var sb = new StringBuilder();
            sb.Append($"{nl}{e.DxfName} {e.Handle} слой={e.Layer}");
            if (!e.Color.IsByLayer) sb.Append($" цвет={e.Color}");
            if (e.LinetypeIdValue.Obj is LinetypeTableRecord lt && !lt.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) sb.Append($" тип={lt.Name}");
            switch (e)
            {
                case Line l: sb.Append($" {P(l.StartPoint)}-{P(l.EndPoint)}"); break;
                case Polyline pl:
                    sb.Append($" {(pl.Closed ? "замкн." : "")} отм={F(pl.Elevation)}");
                    for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); sb.Append($" ({F(p.X)},{F(p.Y)}{(pl.GetBulgeAt(i) != 0 ? " b=" + F(pl.GetBulgeAt(i)) : "")})"); }
                    break;
                case Polyline3d p3: sb.Append(p3.Closed ? " замкн." : ""); foreach (var v in p3.Live) sb.Append(" " + P(v.Position)); break;
                case Polyline2d p2: sb.Append(p2.Closed ? " замкн." : ""); foreach (var v in p2.Live) sb.Append(" " + P(v.Position)); break;
                case Circle c: sb.Append($" центр={P(c.Center)} R={F(c.Radius)}"); break;
                case Arc a: sb.Append($" центр={P(a.Center)} R={F(a.Radius)} углы={F(a.StartAngle * 180 / Math.PI)}..{F(a.EndAngle * 180 / Math.PI)}"); break;
                case DBPoint pt: sb.Append(" " + P(pt.Position)); break;
                case AttributeReference ar: sb.Append($" {ar.Tag}=\"{ar.TextString}\""); break;
                case DBText t: sb.Append($" {P(t.Position)} h={F(t.Height)} угол={F(t.Rotation * 180 / Math.PI)} стиль={t.TextStyleName} \"{t.TextString}\""); break;
                case MText m: sb.Append($" {P(m.Location)} h={F(m.TextHeight)} \"{m.Contents}\""); break;
                case Table tb: sb.Append(tb.Describe()); break;
                case BlockReference br:
                    sb.Append($" блок={br.Name} {P(br.Position)} угол={F(br.Rotation * 180 / Math.PI)} масштаб={F(br.ScaleFactors.X)}");
                    foreach (var a in br.Atts.Where(x => !x.IsErased)) sb.Append($" {a.Tag}=\"{a.TextString}\"");
                    break;
                case Face f: for (short i = 0; i < 4; i++) sb.Append(" " + P(f.GetVertexAt(i))); break;
                default:
                    try { var x = e.GeometricExtents; sb.Append($" габариты={P(x.MinPoint)}-{P(x.MaxPoint)}"); } catch (Runtime.Exception) { }
                    sb.Append(e.DescribeExtra()); break;
            }
            if (e.XDataValue != null) sb.Append(" XData[" + string.Join(" ", e.XDataValue.Select(tv => tv.TypeCode == 1001 ? "| " + tv.Value + ":" : Convert.ToString(tv.Value, Inv))) + "]");
            return sb.ToString();
        }

        private static void DescribeDict(DBDictionary d, string indent, StringBuilder sb)
        {
            foreach (var e in d)
            {
                sb.Append($"\n{indent}{e.Key}");
                switch (e.Value.Obj)
                {
                    case DBDictionary sub: DescribeDict(sub, indent + "  ", sb); break;
                    case Xrecord x: sb.Append(" = " + string.Join(" ", (x.Data?.AsArray() ?? Array.Empty<TypedValue>()).Select(tv => $"({tv.TypeCode} {Convert.ToString(tv.Value, Inv)})"))); break;
                    case Group g: sb.Append($" группа: {string.Join(" ", g.GetAllEntityIds().Select(i => i.Handle.ToString()))}"); break;
                }
            }
        }
    }
}

namespace Autodesk.AutoCAD.Hosting
{
    /// <summary>Marks a static method of the stand-in as a host command with this name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class HostCommandAttribute : Attribute
    {
        public HostCommandAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static partial class DescribeExt
    {
        /// <summary>Extra text that LIST prints for entity types it has no case for.</summary>
        public static string DescribeExtra(this Entity e) => e switch
        {
            Viewport v => $" №{v.Number} центр вида=({v.ViewCenter.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},{v.ViewCenter.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}) масштаб={v.CustomScale.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)}",
            _ => "",
        };
    }
}
