/*
 * Converts code registry data into the legacy structures used by the programmer and the checks.
 * BuildLibrary turns each registry element into a point or line CodeObject keyed by its code.
 * ToLegacy maps one parsed field code to a FieldCode with a single end letter. AddAspectPairs
 * scans an import result, groups aspect-tagged points by code and number, and appends height and
 * cut pairs. The methods share no state and work only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using zenroZo.Codes;

namespace zenroZo
{
    /// <summary>
    /// Мост между реестром кодов (Codes.CodeRegistry) и библиотекой
    /// CodeLibrary / FieldCode / CodeImportResult, с которой работают
    /// программатор и проверка.
    /// </summary>
    internal static class CodeImportV2
    {
        /// <summary>Реестр кодов → библиотека развёртки.</summary>
        public static CodeLibrary BuildLibrary(CodeRegistry registry, string filePath = "(реестр кодов v2)")
        {
            var lib = new CodeLibrary { FilePath = filePath };
            // A null registry gives an empty library that carries the given path and no warnings.
            if (registry == null) return lib;
            foreach (var el in registry.Elements)
            {
                // Only a Geometry of exactly "NONE" makes a point; any other value, including
                // null, makes a line. NumberRequired is set only for the exact string "required".
                var obj = new CodeObject
                {
                    Code = el.Code,
                    Name = el.Name,
                    Layer = el.Layer,
                    Color = el.Color,
                    Geom = el.Geometry,
                    Kind = el.Geometry == "NONE"
                           ? CodeObjKind.Point
                           : CodeObjKind.Line,
                    NumberRequired = el.Number == "required",
                };
                CodeLibrary.ApplyGeom(obj);
                if (obj.Kind == CodeObjKind.Line)
                {
                    // For a duplicate code the first element wins and later ones are dropped. A
                    // point and a line may share a code because they sit in separate dictionaries.
                    if (!lib.Lines.ContainsKey(obj.Code)) lib.Lines[obj.Code] = obj;
                }
                else if (!lib.Points.ContainsKey(obj.Code)) lib.Points[obj.Code] = obj;
            }
            lib.Warnings.AddRange(registry.Errors);
            return lib;
        }

        /// <summary>Разбор кода → кодовая строка развёртки (V/D/O/K + номер).</summary>
        public static FieldCode ToLegacy(ParsedFieldCode p)
        {
            // A null or failed parse yields null rather than a partial code.
            if (p == null || !p.Ok) return null;
            // Close takes precedence over End, and End over Arc. For example, a parse with both
            // Close and Arc set gives "O".
            var end = p.Close ? "O" : (p.End ? "K" : (p.Arc ? "D" : ""));
            return new FieldCode
            {
                NewStyle = true,
                Obj = p.Element.Code,
                Num = p.Number,
                Aspect = p.Aspect ?? "",
                End = end,
                Height = p.Height,
                // высота без V/D/O/K — только высотная точка
                HeightOnly = p.Height && end.Length == 0,
                PlanOnly = p.PlanOnly,
                Aux = p.Aux,
            };
        }

        /// <summary>
        /// Собирает пары по аспектам V/N/S одного кода и номера:
        /// высота элемента (верх/низ, с наклоном) и величина срезки.
        /// </summary>
        public static void AddAspectPairs(CodeImportResult r)
        {
            if (r == null) return;
            // Keys are compared case-insensitively, so points coded "grv" and "GRV" with the same
            // number fall into one group.
            var groups = new Dictionary<string, List<CodePointItem>>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var it in r.Points)
            {
                if (it.Obj == null || it.Fc == null || it.Pt.Synthetic
                    || string.IsNullOrEmpty(it.Fc.Aspect)) continue;
                // For example, code GRV with number 3 gives the key "GRV#3". A point without a
                // number gives "GRV#".
                var key = it.Obj.Code + "#" + (it.Fc.Num.HasValue
                        ? it.Fc.Num.Value.ToString(CultureInfo.InvariantCulture) : "");
                List<CodePointItem> g;
                if (!groups.TryGetValue(key, out g)) groups[key] = g = new List<CodePointItem>();
                g.Add(it);
            }
            foreach (var kv in groups)
            {
                CodePointItem v = null, nv = null, s = null;
                // If a group holds several points with the same aspect, the last one wins. Aspect
                // letters are matched case-sensitively here.
                foreach (var it in kv.Value)
                {
                    var a = it.Fc.Aspect;
                    if (a == "V") v = it;
                    else if (a == "N") nv = it;
                    else if (a == "S") s = it;
                }
                if (v != null && nv != null)
                {
                    var dz = v.Pt.Z - nv.Pt.Z;
                    var dE = v.Pt.East - nv.Pt.East;
                    var dN = v.Pt.North - nv.Pt.North;
                    var note = "высота элемента";
                    // The slope is skipped when the height difference is effectively zero, which
                    // avoids dividing by zero.
                    if (Math.Abs(dz) > 1e-9)
                    {
                        // This is horizontal offset per metre of height, in millimetres. For
                        // example, dE 0.003 and dN 0.004 give 0.005 m of offset; with dz 0.5 that
                        // is 0.005 / 0.5 × 1000 = "10 мм/м".
                        var slope = Math.Sqrt(dE * dE + dN * dN) / Math.Abs(dz) * 1000.0;
                        note += ", наклон " + slope.ToString("0", CultureInfo.InvariantCulture) + " мм/м";
                    }
                    r.Pairs.Add(new CodePair
                    {
                        Kind = "Высота " + kv.Key, Number = kv.Key,
                        A = "низ " + nv.Pt.ZStr, B = "верх " + v.Pt.ZStr,
                        DZ = dz.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture),
                        Note = note,
                    });
                }
                // The cut difference is S minus V, so a lowered surface gives a negative value.
                // For example, V 10.500 and S 10.350 give "-0.150". A group with V, N and S gets
                // both a height pair and a cut pair.
                if (v != null && s != null)
                {
                    var dz = s.Pt.Z - v.Pt.Z;
                    r.Pairs.Add(new CodePair
                    {
                        Kind = "Срезка " + kv.Key, Number = kv.Key,
                        A = "до срезки " + v.Pt.ZStr, B = "после срезки " + s.Pt.ZStr,
                        DZ = dz.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture),
                        Note = "величина срезки, со знаком −",
                    });
                }
            }
        }
    }
}
