using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol
{
    /// <summary>
    /// Named surface boundaries: one Xrecord per boundary, keyed by name, in a dictionary under the
    /// drawing's named objects dictionary (like SurfaceRegistry). A record holds the hex handle of
    /// the source curve (code 1) and the type WORK, INNER or HOLE (code 2). The geometry is always
    /// read from the live curve. Every method works inside the caller's transaction.
    /// </summary>
    internal static class BoundaryRegistry
    {
        private const string RootDictName = "GEOVOL_BOUNDARIES";
        private const string AutoNamePrefix = "Граница_";

        /// <summary>First free name "Граница_N", N counting from 1.</summary>
        public static string NextAutoName(Transaction tr, Database db)
        {
            var dict = GetRootDictionary(tr, db, false);
            for (int n = 1; ; n++)
            {
                string name = AutoNamePrefix + n;
                if (!dict.Contains(name)) return name;
            }
        }

        public static bool Exists(Transaction tr, Database db, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return GetRootDictionary(tr, db, false).Contains(name);
        }

        /// <summary>Adds the boundary, or replaces the handle and type of an existing one.</summary>
        public static void Register(Transaction tr, Database db, string name, string handle, string type)
        {
            var dict = GetRootDictionary(tr, db, true);
            var data = new ResultBuffer(new TypedValue(1, handle ?? ""), new TypedValue(2, type ?? "INNER"));
            if (dict.Contains(name))
            {
                var xrec = (Xrecord)tr.GetObject(dict.GetAt(name), OpenMode.ForWrite);
                xrec.Data = data;
                return;
            }
            var rec = new Xrecord { Data = data };
            dict.SetAt(name, rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Name of the boundary whose source curve has this handle; null when none.</summary>
        public static string FindNameByHandle(Transaction tr, Database db, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            foreach (string name in ListNames(tr, db))
                if (string.Equals(GetHandle(tr, db, name), handle, StringComparison.OrdinalIgnoreCase))
                    return name;
            return null;
        }

        /// <summary>Names sorted ordinal, case-insensitive (as SurfaceRegistry lists surfaces).</summary>
        public static List<string> ListNames(Transaction tr, Database db)
        {
            var names = new List<string>();
            foreach (DBDictionaryEntry e in GetRootDictionary(tr, db, false)) names.Add(e.Key);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>Removes the record; the source curve stays in the drawing. A missing name is a no-op.</summary>
        public static void Delete(Transaction tr, Database db, string name)
        {
            var dict = GetRootDictionary(tr, db, true);
            if (!dict.Contains(name)) return;
            var id = dict.GetAt(name);
            dict.Remove(name);
            tr.GetObject(id, OpenMode.ForWrite).Erase();
        }

        public static string GetHandle(Transaction tr, Database db, string name)
        {
            var h = GetField(tr, db, name, 1);
            return string.IsNullOrEmpty(h) ? null : h;
        }

        /// <summary>WORK, INNER or HOLE; null for an unknown boundary.</summary>
        public static string GetType(Transaction tr, Database db, string name) => GetField(tr, db, name, 2);

        /// <summary>
        /// Vertices of the live source curve and whether it is closed; null when the boundary is
        /// unknown, its curve is missing or erased, or it has fewer than two vertices.
        /// </summary>
        public static (List<Point3d> Ring, bool Closed)? GetLiveGeometry(Transaction tr, Database db, string name)
        {
            string handle = GetHandle(tr, db, name);
            if (handle == null || !TryHandleToId(db, handle, out ObjectId id) || id.IsErased) return null;
            List<Point3d> ring = GeoVolCommands.ReadCurveVertices(tr, db, handle);
            if (ring.Count < 2) return null;
            return (ring, GeoVolCommands.IsCurveClosed(tr, db, handle));
        }

        /// <summary>The keyword of the type as the prompts name it.</summary>
        public static string TypeLabel(string type) => type switch
        {
            "WORK" => "ГраницаРабот",
            "HOLE" => "Отверстие",
            "INNER" => "Внутренняя",
            _ => "?",
        };

        /// <summary>Source curve as "ТИП хендл", or a note that it is missing.</summary>
        public static string DescribeSource(Transaction tr, Database db, string name)
        {
            string handle = GetHandle(tr, db, name);
            if (handle == null) return "объект не задан";
            if (!TryHandleToId(db, handle, out ObjectId id) || id.IsErased) return $"объект {handle} не найден/стёрт";
            string kind = tr.GetObject(id, OpenMode.ForRead) switch
            {
                Polyline => "LWPOLYLINE",
                Polyline3d => "3D-полилиния",
                Line => "LINE",
                var o => o.GetType().Name,
            };
            return $"{kind} {handle}";
        }

        /// <summary>Whether the source curve is live and visible in the drawing.</summary>
        public static bool IsVisible(Transaction tr, Database db, string name)
        {
            string handle = GetHandle(tr, db, name);
            if (handle == null || !TryHandleToId(db, handle, out ObjectId id) || id.IsErased) return false;
            return tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent.Visible;
        }

        private static string GetField(Transaction tr, Database db, string name, int code)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var dict = GetRootDictionary(tr, db, false);
            if (!dict.Contains(name)) return null;
            if (tr.GetObject(dict.GetAt(name), OpenMode.ForRead) is not Xrecord xrec || xrec.Data == null) return null;
            foreach (TypedValue tv in xrec.Data)
                if (tv.TypeCode == code) return tv.Value as string;
            return null;
        }

        /// <summary>Creates the root dictionary on first use.</summary>
        private static DBDictionary GetRootDictionary(Transaction tr, Database db, bool forWrite)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(RootDictName))
            {
                nod.UpgradeOpen();
                var newDict = new DBDictionary();
                nod.SetAt(RootDictName, newDict);
                tr.AddNewlyCreatedDBObject(newDict, true);
            }
            return (DBDictionary)tr.GetObject(nod.GetAt(RootDictName), forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
        }

        private static bool TryHandleToId(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                var h = new Handle(Convert.ToInt64(handleStr, 16));
                return db.TryGetObjectId(h, out id);
            }
            catch { return false; }
        }
    }
}
