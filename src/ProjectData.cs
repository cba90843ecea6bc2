/*
 * Stores per-object records in a drawing's named object dictionary under a root entry with two
 * sub-dictionaries, each holding one Xrecord per entity keyed by the entity's hex handle. AddMark
 * and AddVolume encode fields as alternating name/value TypedValue pairs through Put, and
 * TryGetMark, TryGetVolume and UsedKinds decode them through Get. Each stored record carries a
 * fingerprint of the entity's text and red colour, so a reader can tell whether the drawing object
 * changed since the record was written. Records whose handle no longer resolves to a live object
 * are removed by Purge, and point names are matched from a point index that is cached per
 * transaction in static fields. All public operations take the caller's open Transaction and
 * swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace zenroZo
{
    /// <summary>
    /// Xranilishhe proekta: vnutrennij slovar' dokumenta `ZENROZO_DATA`
    /// s dvumja podslovarjami Xrecord-zapisej, kljuch - handle ob"ekta.
    ///
    ///   MARKS   - nanesennye Kontrol'-nadpisi: vid, tochka, znachenija,
    ///             dopusk, proshlo/ne proshlo, otmetka, data, fingerprint.
    ///   VOLUMES - itogovoe soobshhenie `Итоги`: vyemka, nasyp', balans,
    ///             ploshhadi, shag, ugol, data, fingerprint.
    /// </summary>
    static class ProjectData
    {
        const string RootName = "ZENROZO_DATA";
        const string MarksName = "MARKS";
        const string VolumesName = "VOLUMES";

        /// <summary>
        /// Cache owner for _idx: the index is reused only while the same Transaction instance is
        /// passed in, so a new transaction forces a rescan of the current space.
        /// </summary>
        static Transaction _idxTr;
        static List<(Point3d Pos, string Name)> _idx;

        internal static class MarkKind
        {
            public const string Plan = "plan"; public const string Axes = "axes";
            public const string Vertical = "vertical"; public const string Height = "height";
        }

        // ------------- nizkourovnevye Xrecord-operacii ------------

        static DBDictionary GetSub(Transaction tr, Database db, string sub, bool create)
        {
            // Opens the chain read-only first and upgrades only when a missing dictionary must be
            // added. With create false, a missing root or sub-dictionary returns null instead of
            // writing.
            DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary root;
            if (named.Contains(RootName)) root = (DBDictionary)tr.GetObject(named.GetAt(RootName), OpenMode.ForRead);
            else if (!create) return null;
            else
            {
                named.UpgradeOpen();
                root = new DBDictionary();
                named.SetAt(RootName, root);
                tr.AddNewlyCreatedDBObject(root, true);
            }
            if (root.Contains(sub)) return (DBDictionary)tr.GetObject(root.GetAt(sub), OpenMode.ForRead);
            if (!create) return null;
            // The root may already be write-enabled if it was created just above in this call, so
            // UpgradeOpen is skipped in that case.
            if (!root.IsWriteEnabled) root.UpgradeOpen();
            DBDictionary d = new DBDictionary();
            root.SetAt(sub, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        static void Put(Transaction tr, DBDictionary dict, string key, ResultBuffer data)
        {
            if (!dict.IsWriteEnabled) dict.UpgradeOpen();
            // An existing record under the same key is detached and erased rather than edited, so
            // a rewrite always replaces every field and drops optional ones that are not supplied
            // again.
            if (dict.Contains(key))
            {
                DBObject old = tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                dict.Remove(key); old.Erase();
            }
            var x = new Xrecord { Data = data };
            dict.SetAt(key, x);
            tr.AddNewlyCreatedDBObject(x, true);
        }

        /// <summary>
        /// Returns null when the dictionary is null, the key is absent or the Xrecord has no data,
        /// so callers can pass the result of GetSub(create: false) straight in.
        /// </summary>
        static List<KeyValuePair<string, object>> Get(Transaction tr, DBDictionary dict, string key)
        {
            if (dict == null || !dict.Contains(key)) return null;
            var x = tr.GetObject(dict.GetAt(key), OpenMode.ForRead) as Xrecord;
            if (x?.Data == null) return null;
            var list = new List<KeyValuePair<string, object>>();
            string name = null;
            // Pairs are decoded positionally. A Text item sets the pending name and the next
            // non-Text item becomes its value. A value without a pending name is skipped, and two
            // names in a row keep only the second. String values are written as XTextString, so
            // they are not mistaken for names. Repeated names such as "v" yield repeated entries
            // in order.
            foreach (TypedValue tv in x.Data)
            {
                if (tv.TypeCode == (int)DxfCode.Text) name = Convert.ToString(tv.Value);
                else if (name != null) { list.Add(new KeyValuePair<string, object>(name, tv.Value)); name = null; }
            }
            return list;
        }

        static void Purge(Transaction tr, Database db, DBDictionary dict)
        {
            // Keys are collected first and removed afterwards, because the dictionary is being
            // enumerated in the first loop.
            var gone = new List<string>();
            foreach (DBDictionaryEntry e in dict)
                if (!Alive(db, e.Key)) gone.Add(e.Key);
            if (gone.Count == 0) return;
            if (!dict.IsWriteEnabled) dict.UpgradeOpen();
            foreach (string k in gone)
            {
                DBObject o = tr.GetObject(dict.GetAt(k), OpenMode.ForWrite);
                dict.Remove(k); o.Erase();
            }
        }

        /// <summary>
        /// A key that is not valid hex, or that does not map to a live, non-erased object in this
        /// database, counts as dead. Format errors are caught and reported as false.
        /// </summary>
        static bool Alive(Database db, string handleHex)
        {
            try
            {
                long h = Convert.ToInt64(handleHex, 16);
                return db.TryGetObjectId(new Handle(h), out ObjectId id) && !id.IsNull && !id.IsErased;
            }
            catch { return false; }
        }

        /// <summary>
        /// The Handle string is hexadecimal, and Alive parses the key back with base 16.
        /// </summary>
        static string Key(Entity ent) => ent.Handle.ToString();
        /// <summary>
        /// Timestamp in the local clock with a fixed "dd.MM.yyyy HH:mm" layout, stored as text.
        /// </summary>
        static string Today() => DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

        static void Add(ResultBuffer rb, string key, string v) { rb.Add(new TypedValue((int)DxfCode.Text, key)); rb.Add(new TypedValue((int)DxfCode.XTextString, v ?? "")); }
        static void Add(ResultBuffer rb, string key, double v) { rb.Add(new TypedValue((int)DxfCode.Text, key)); rb.Add(new TypedValue((int)DxfCode.Real, v)); }
        /// <summary>
        /// Stored reals come back boxed as double. Other types are converted with the invariant
        /// culture.
        /// </summary>
        static double D(object o) { return o is double d ? d : Convert.ToDouble(o, CultureInfo.InvariantCulture); }

        // -------- otpechatok podlinnosti: tekst nadpisi i priznak krasnogo cveta --------

        internal static string Fingerprint(Transaction tr, Entity ent)
        {
            // Result is the text content followed by "#1" when red (colour index 1) and "#0"
            // otherwise. For example, a red DBText reading "12.5" gives "12.5#1". For MText only
            // the contents count and red is never set. For a block reference, each text or MText
            // in the block definition is appended with a trailing '|', and red is set if any
            // entity in the definition has colour index 1.
            var sb = new StringBuilder();
            bool red = false;
            if (ent is DBText t) { sb.Append(t.TextString); red = t.ColorIndex == 1; }
            else if (ent is MText m) { sb.Append(m.Contents); }
            else if (ent is BlockReference br)
            {
                BlockTableRecord def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId id in def)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    if (e.ColorIndex == 1) red = true;
                    if (e is DBText tt) sb.Append(tt.TextString).Append('|');
                    else if (e is MText mm) sb.Append(mm.Contents).Append('|');
                }
            }
            sb.Append('#').Append(red ? '1' : '0');
            return sb.ToString();
        }

        /// <summary>
        /// Indeks tochek: pozicija i imja iz XData ZENROZO_PT.
        /// Indeks stroitsja odin raz na tranzakciju.
        /// </summary>
        static List<(Point3d Pos, string Name)> PointIndex(Transaction tr, Database db)
        {
            // The cached list is returned without rescanning, so points added later within the
            // same transaction are not seen.
            if (_idx != null && _idxTr == tr) return _idx;
            var list = new List<(Point3d, string)>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
            {
                // Filtering on the DXF class name avoids opening every object in the current
                // space.
                if (!id.ObjectClass.DxfName.Equals("POINT", StringComparison.OrdinalIgnoreCase)) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is DBPoint pt)) continue;
                using (ResultBuffer rb = pt.GetXDataForApplication("ZENROZO_PT"))
                {
                    TypedValue[] tv = rb?.AsArray();
                    // Only XData whose second item is an ASCII string is used as the point name.
                    // Points without that XData, or with an empty name, are left out of the index.
                    if (tv != null && tv.Length > 1 && tv[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        string name = Convert.ToString(tv[1].Value);
                        if (!string.IsNullOrEmpty(name)) list.Add((pt.Position, name));
                    }
                }
            }
            _idxTr = tr; _idx = list;
            return list;
        }

        internal static string PointName(Transaction tr, Database db, Point3d pt)
        {
            string best = "";
            // Only index points within 0.001 drawing units in plan (Z is ignored) are candidates.
            // Because the comparison is <=, a later point at equal distance replaces an earlier
            // one. If nothing is that close, the result is the empty string.
            double bestD = 1e-3;
            foreach ((Point3d Pos, string Name) in PointIndex(tr, db))
            {
                double d = Math.Sqrt(Math.Pow(Pos.X - pt.X, 2) + Math.Pow(Pos.Y - pt.Y, 2));
                if (d <= bestD) { bestD = d; best = Name; }
            }
            return best;
        }

        internal sealed class MarkRec
        {
            public string Kind = "", Point = "";
            public List<double> ValuesMm = new List<double>();
            public double TolMm;
            public double? TolDownMm;
            public bool Exceed;
            public double? Z;
            public string Date = "", Finger = "";
        }

        internal sealed class VolumeRec
        {
            public string Kind = "", Name = "", From = "", To = "", Date = "", Finger = "";
            public double Cut, Fill, Balance; public double? CutArea, FillArea;
            public double Step, AngleDeg;
        }

        // ------------- Kontrol'-nadpisi -------------

        internal static void AddMark(Transaction tr, ObjectId markId, string kind, string point, IEnumerable<double> valuesMm, double tolMm, bool exceed, double? z = null, double? tolDownMm = null)
        {
            try
            {
                // A null id or a non-entity makes the call a no-op. Any later failure is
                // swallowed, so a mark may silently go unrecorded.
                if (markId.IsNull) return;
                if (!(tr.GetObject(markId, OpenMode.ForRead) is Entity ent)) return;
                Database db = ent.Database;
                DBDictionary dict = GetSub(tr, db, MarksName, create: true);
                var rb = new ResultBuffer();
                Add(rb, "kind", kind);
                Add(rb, "point", point ?? "");
                // Each measured value is written under the same name "v". Get keeps them as
                // separate entries, and TryGetMark re-collects them in order.
                foreach (double v in valuesMm) Add(rb, "v", v);
                Add(rb, "tol", tolMm);
                // Optional fields are written only when present. Readers then leave TolDownMm and
                // Z null for records that lack them.
                if (tolDownMm.HasValue) Add(rb, "tolDown", tolDownMm.Value);
                Add(rb, "exceed", exceed ? "1" : "0");
                if (z.HasValue) Add(rb, "z", z.Value);
                Add(rb, "date", Today());
                Add(rb, "finger", Fingerprint(tr, ent));
                Put(tr, dict, Key(ent), rb);
            }
            catch { }
        }

        /// <summary>
        /// Per-kind summary: Count is the number of live records, and the sorted sets hold distinct
        /// positive tolerances.
        /// </summary>
        internal sealed class KindUse { public int Count; public SortedSet<double> Tol = new SortedSet<double>(); public SortedSet<double> TolDown = new SortedSet<double>(); }

        /// <summary>
        /// Ispol'zovannye vidy poverki po zhivym nadpisjam chertezha:
        /// chislo nadpisej i vstrechennye dopuski (okrugleny do 0,001).
        /// </summary>
        internal static Dictionary<string, KindUse> UsedKinds(Transaction tr, Database db)
        {
            var result = new Dictionary<string, KindUse>();
            try
            {
                DBDictionary dict = GetSub(tr, db, MarksName, create: false);
                if (dict == null) return result;
                foreach (DBDictionaryEntry e in dict)
                {
                    // Records whose entity no longer exists are skipped here but not deleted.
                    // Deletion happens only in PurgeMarks.
                    if (!Alive(db, e.Key)) continue;
                    List<KeyValuePair<string, object>> rec = Get(tr, dict, e.Key);
                    if (rec == null) continue;
                    string kind = null; double? tol = null, tolDown = null;
                    foreach (var kv in rec)
                    {
                        if (kv.Key == "kind") kind = Convert.ToString(kv.Value);
                        else if (kv.Key == "tol") tol = D(kv.Value);
                        else if (kv.Key == "tolDown") tolDown = D(kv.Value);
                    }
                    if (string.IsNullOrEmpty(kind)) continue;
                    if (!result.TryGetValue(kind, out KindUse use)) result[kind] = use = new KindUse();
                    use.Count++;
                    // Tolerances are rounded to three decimals before being added to the set, so
                    // 2.0004 and 2.0 collapse into a single entry 2.0. Zero, negative and missing
                    // tolerances are not added but still count toward Count.
                    if (tol.HasValue && tol.Value > 0) use.Tol.Add(Math.Round(tol.Value, 3));
                    if (tolDown.HasValue && tolDown.Value > 0) use.TolDown.Add(Math.Round(tolDown.Value, 3));
                }
            }
            catch { }
            return result;
        }

        internal static void PurgeMarks(Transaction tr, Database db)
        {
            try
            {
                DBDictionary dict = GetSub(tr, db, MarksName, create: false);
                if (dict != null) Purge(tr, db, dict);
            }
            catch { }
        }

        /// <summary>
        /// Returns true whenever a record exists, even a stale one. fresh is true only when the
        /// stored fingerprint equals the entity's current one, so callers must check fresh
        /// themselves.
        /// </summary>
        internal static bool TryGetMark(Transaction tr, Entity ent, out MarkRec rec, out bool fresh)
        {
            rec = null; fresh = false;
            try
            {
                DBDictionary dict = GetSub(tr, ent.Database, MarksName, create: false);
                List<KeyValuePair<string, object>> raw = Get(tr, dict, Key(ent));
                if (raw == null) return false;
                rec = new MarkRec();
                foreach (var kv in raw)
                    switch (kv.Key)
                    {
                        case "kind": rec.Kind = Convert.ToString(kv.Value); break;
                        case "point": rec.Point = Convert.ToString(kv.Value); break;
                        case "v": rec.ValuesMm.Add(D(kv.Value)); break;
                        case "tol": rec.TolMm = D(kv.Value); break;
                        case "tolDown": rec.TolDownMm = D(kv.Value); break;
                        case "exceed": rec.Exceed = Convert.ToString(kv.Value) == "1"; break;
                        case "z": rec.Z = D(kv.Value); break;
                        case "date": rec.Date = Convert.ToString(kv.Value); break;
                        case "finger": rec.Finger = Convert.ToString(kv.Value); break;
                    }
                // Any change to the text, or a change of red colour index 1 to another colour,
                // makes the fingerprint differ and reports the mark as not fresh.
                fresh = rec.Finger == Fingerprint(tr, ent);
                return true;
            }
            catch { rec = null; return false; }
        }

        internal static void AddVolume(Transaction tr, MText totals, VolumeRec v)
        {
            try
            {
                if (totals == null) return;
                Database db = totals.Database;
                DBDictionary dict = GetSub(tr, db, VolumesName, create: true);
                // Dead volume records are purged on every write, unlike marks, which are purged
                // only through PurgeMarks.
                Purge(tr, db, dict);
                var rb = new ResultBuffer();
                Add(rb, "kind", v.Kind);
                Add(rb, "name", v.Name);
                Add(rb, "from", v.From);
                Add(rb, "to", v.To);
                Add(rb, "cut", v.Cut);
                Add(rb, "fill", v.Fill);
                Add(rb, "balance", v.Balance);
                // Areas are optional and written only when present, so TryGetVolume leaves them
                // null otherwise.
                if (v.CutArea.HasValue) Add(rb, "cutArea", v.CutArea.Value);
                if (v.FillArea.HasValue) Add(rb, "fillArea", v.FillArea.Value);
                Add(rb, "step", v.Step);
                Add(rb, "angle", v.AngleDeg);
                Add(rb, "date", Today());
                Add(rb, "finger", Fingerprint(tr, totals));
                Put(tr, dict, Key(totals), rb);
            }
            catch { }
        }

        internal static VolumeRec TryGetVolume(Transaction tr, MText totals)
        {
            try
            {
                DBDictionary dict = GetSub(tr, totals.Database, VolumesName, create: false);
                List<KeyValuePair<string, object>> raw = Get(tr, dict, Key(totals));
                if (raw == null) return null;
                var v = new VolumeRec();
                foreach (var kv in raw)
                    switch (kv.Key)
                    {
                        case "kind": v.Kind = Convert.ToString(kv.Value); break;
                        case "name": v.Name = Convert.ToString(kv.Value); break;
                        case "from": v.From = Convert.ToString(kv.Value); break;
                        case "to": v.To = Convert.ToString(kv.Value); break;
                        case "cut": v.Cut = D(kv.Value); break;
                        case "fill": v.Fill = D(kv.Value); break;
                        case "balance": v.Balance = D(kv.Value); break;
                        case "cutArea": v.CutArea = D(kv.Value); break;
                        case "fillArea": v.FillArea = D(kv.Value); break;
                        case "step": v.Step = D(kv.Value); break;
                        case "angle": v.AngleDeg = D(kv.Value); break;
                        case "date": v.Date = Convert.ToString(kv.Value); break;
                        case "finger": v.Finger = Convert.ToString(kv.Value); break;
                    }
                // Unlike TryGetMark, a stale record is reported as absent: a fingerprint mismatch
                // returns null, just as a missing record or an exception does.
                return v.Finger == Fingerprint(tr, totals) ? v : null;
            }
            catch { return null; }
        }
    }
}
