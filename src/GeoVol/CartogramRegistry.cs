using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.GeoVol
{
    /// <summary>
    /// Built cartograms: one Xrecord per cartogram name holding its layer prefix (code 1), in a
    /// dictionary under the drawing's named objects dictionary (like SurfaceRegistry).
    /// Every method works inside the caller's transaction.
    /// </summary>
    internal static class CartogramRegistry
    {
        private const string RootDictName = "GEOVOL_CARTOGRAMS";

        /// <summary>The layer suffixes a cartogram draws on (GEOVOLKARTOGRAMMA).</summary>
        private static readonly string[] LayerSuffixes =
            { "СЕТКА", "ОТМЕТКИ", "ВЫЕМКА", "НАСЫПЬ", "НУЛЕВАЯ", "ИТОГО", "ТАБЛИЦЫ", "ГРАНИЦА" };

        /// <summary>Adds the cartogram or replaces the prefix of an existing one.</summary>
        public static void RegisterCartogram(Transaction tr, Database db, string name, string layerPrefix)
        {
            var dict = GetRootDictionary(tr, db, true);
            var data = new ResultBuffer(new TypedValue(1, layerPrefix ?? ""));
            if (dict.Contains(name))
            {
                ((Xrecord)tr.GetObject(dict.GetAt(name), OpenMode.ForWrite)).Data = data;
                return;
            }
            var rec = new Xrecord { Data = data };
            dict.SetAt(name, rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        public static bool CartogramExists(Transaction tr, Database db, string name)
            => !string.IsNullOrEmpty(name) && GetRootDictionary(tr, db, false).Contains(name);

        /// <summary>The stored layer prefix; null when the cartogram or its prefix is missing.</summary>
        public static string GetLayerPrefix(Transaction tr, Database db, string name)
        {
            if (!CartogramExists(tr, db, name)) return null;
            var dict = GetRootDictionary(tr, db, false);
            if (tr.GetObject(dict.GetAt(name), OpenMode.ForRead) is not Xrecord xrec || xrec.Data == null) return null;
            foreach (TypedValue tv in xrec.Data)
                if (tv.TypeCode == 1 && tv.Value is string s && s.Length > 0) return s;
            return null;
        }

        /// <summary>Removes the record; a missing name is a no-op.</summary>
        public static void DeleteCartogram(Transaction tr, Database db, string name)
        {
            var dict = GetRootDictionary(tr, db, true);
            if (!dict.Contains(name)) return;
            var id = dict.GetAt(name);
            dict.Remove(name);
            tr.GetObject(id, OpenMode.ForWrite).Erase();
        }

        /// <summary>All layers of a cartogram with this prefix.</summary>
        public static List<string> GetLayerNames(string prefix)
        {
            var list = new List<string>(LayerSuffixes.Length);
            foreach (string s in LayerSuffixes) list.Add(prefix + s);
            return list;
        }

        /// <summary>Names sorted ordinal, case-insensitive.</summary>
        public static List<string> ListCartogramNames(Transaction tr, Database db)
        {
            var names = new List<string>();
            foreach (DBDictionaryEntry e in GetRootDictionary(tr, db, false)) names.Add(e.Key);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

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
    }
}
