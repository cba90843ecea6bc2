/*
 * Stores the instrument list in the drawing database as one Xrecord under a card dictionary from
 * ZenrozoStorage.Card, and derives status and document text from the items. Write replaces the
 * record as a whole. Read parses it back as a flat run of key/value pairs with type codes 1 and
 * 300, where an ITEM key starts each new item. Status and TryDate read ValidTo as a day-first
 * date. EquipPanel colours rows by Status, Expired picks document-listed items whose verification
 * has passed, and DocsText builds one line per listed item.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace zenroZo
{
    // Поверенные приборы: тип/модель/№, точность, № свидетельства (ФГИС Аршин),
    // дата поверки, действительно до, владелец.
    public static class EquipStore
    {
        public const string DictName = "ZENROZO_DATA";
        public const string XrecName = "EQUIP";

        public static List<EquipItem> Read(Database db)
        {
            // Read-only access; nothing is modified, so the transaction is disposed without a
            // commit.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The card can be null here and is checked, while Write passes true and uses its
                // result without a check.
                DBDictionary card = ZenrozoStorage.Card(tr, db, false);
                if (card == null || !card.Contains(XrecName))
                    return new List<EquipItem>();
                var xr = tr.GetObject(card.GetAt(XrecName), OpenMode.ForRead) as Xrecord;
                if (xr?.Data == null)
                    return new List<EquipItem>();
                var arr = xr.Data.AsArray();
                var list = new List<EquipItem>();
                EquipItem cur = null;
                // Stops one short of the end because each step needs a key and the value after it;
                // a slot that does not start a 1/300 pair is skipped alone, which lets parsing
                // resynchronise.
                for (int i = 0; i + 1 < arr.Length; i++)
                {
                    if (arr[i].TypeCode != 1 || arr[i + 1].TypeCode != 300)
                        continue;
                    string k = Convert.ToString(arr[i].Value);
                    string v = Convert.ToString(arr[i + 1].Value) ?? "";
                    // Together with the loop's own increment, this moves past the whole pair.
                    i++;
                    // The value after ITEM is ignored. Pairs before the first ITEM are dropped,
                    // unknown keys are ignored, and a repeated key within one item keeps its last
                    // value.
                    if (k == "ITEM") { cur = new EquipItem(); list.Add(cur); continue; }
                    if (cur == null) continue;
                    switch (k)
                    {
                        case "TYPE":   cur.Type = v;       break;
                        case "MODEL":  cur.Model = v;      break;
                        case "SERIAL": cur.Serial = v;     break;
                        case "ACC":    cur.Accuracy = v;   break;
                        case "CERT":   cur.CertNo = v;     break;
                        case "CHECK":  cur.CheckDate = v;  break;
                        case "VALID":  cur.ValidTo = v;    break;
                        case "OWNER":  cur.Owner = v;      break;
                        case "NOTE":   cur.Note = v;       break;
                        // Only the exact text "1" gives true.
                        case "DOCS":   cur.InDocs = v == "1"; break;
                    }
                }
                return list;
            }
        }

        public static void Write(Database db, IList<EquipItem> items)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary card = ZenrozoStorage.Card(tr, db, true);
                // The old record is removed from the dictionary and erased, so only the record
                // built below remains under the key.
                if (card.Contains(XrecName))
                {
                    var old = card.GetAt(XrecName);
                    card.Remove(XrecName);
                    tr.GetObject(old, OpenMode.ForWrite).Erase();
                }
                // Each item becomes 11 pairs (22 values) in a fixed order: ITEM with "", then TYPE
                // through NOTE, then DOCS with "1" or "0".
                var buf = new ResultBuffer();
                // An empty list writes a record with no pairs, and Read returns an empty list for
                // it.
                foreach (var e in items)
                {
                    buf.Add(new TypedValue(1, "ITEM"));    buf.Add(new TypedValue(300, ""));
                    buf.Add(new TypedValue(1, "TYPE"));    buf.Add(new TypedValue(300, e.Type));
                    buf.Add(new TypedValue(1, "MODEL"));   buf.Add(new TypedValue(300, e.Model));
                    buf.Add(new TypedValue(1, "SERIAL"));  buf.Add(new TypedValue(300, e.Serial));
                    buf.Add(new TypedValue(1, "ACC"));     buf.Add(new TypedValue(300, e.Accuracy));
                    buf.Add(new TypedValue(1, "CERT"));    buf.Add(new TypedValue(300, e.CertNo));
                    buf.Add(new TypedValue(1, "CHECK"));   buf.Add(new TypedValue(300, e.CheckDate));
                    buf.Add(new TypedValue(1, "VALID"));   buf.Add(new TypedValue(300, e.ValidTo));
                    buf.Add(new TypedValue(1, "OWNER"));   buf.Add(new TypedValue(300, e.Owner));
                    buf.Add(new TypedValue(1, "NOTE"));    buf.Add(new TypedValue(300, e.Note));
                    buf.Add(new TypedValue(1, "DOCS"));    buf.Add(new TypedValue(300, e.InDocs ? "1" : "0"));
                }
                var xr = new Xrecord { Data = buf };
                card.SetAt(XrecName, xr);
                // The new record must be registered with the transaction; without Commit,
                // disposing the transaction discards the whole write.
                tr.AddNewlyCreatedDBObject(xr, true);
                tr.Commit();
            }
        }

        // -1 дата не указана, 0 зелёный, 1 жёлт. (< 30 дн.), 2 красный (просрочено)
        public static int Status(EquipItem it, DateTime today)
        {
            // If ValidTo is today, the result is 1 (not before today, but within 30 days). If it
            // is exactly 30 days ahead, the result is 0. If it is yesterday, the result is 2.
            if (string.IsNullOrEmpty(it.ValidTo)) return -1;
            if (!TryDate(it.ValidTo, out var d)) return -1;
            if (d < today.Date) return 2;
            if (d < today.Date.AddDays(30)) return 1;
            return 0;
        }

        public static bool TryDate(string s, out DateTime d)
        {
            // Surrounding spaces are trimmed. The second pattern accepts one-digit day and month;
            // slash or year-first forms fail.
            return DateTime.TryParseExact((s ?? "").Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Uses only items marked InDocs. The type gets an upper-case first letter and is joined
        /// with the model. The serial, certificate number and ValidTo text follow, joined by ", ",
        /// with empty parts left out. An item with all these empty gives no line, and lines are
        /// joined by CRLF.
        /// </summary>
        public static string DocsText(IEnumerable<EquipItem> items)
        {
            var lines = new List<string>();
            foreach (var it in items.Where(x => x.InDocs))
            {
                string type = (it.Type ?? "").Trim();
                if (type.Length > 0) type = char.ToUpper(type[0]) + type.Substring(1);
                string what = string.Join(" ", new[] { type, (it.Model ?? "").Trim() }.Where(x => x != ""));
                var parts = new List<string>();
                if (what != "") parts.Add(what);
                if ((it.Serial ?? "").Trim() != "") parts.Add("зав. № " + it.Serial.Trim());
                if ((it.CertNo ?? "").Trim() != "") parts.Add("свидетельство о поверке № " + it.CertNo.Trim());
                if ((it.ValidTo ?? "").Trim() != "") parts.Add("действительно до " + it.ValidTo.Trim());
                if (parts.Count > 0) lines.Add(string.Join(", ", parts));
            }
            return string.Join("\r\n", lines);
        }

        // предупреждение при записи: прибор в док. с просроченной поверкой
        public static List<EquipItem> Expired(IEnumerable<EquipItem> items, DateTime today)
        {
            // Items with a missing or unparsable ValidTo have status -1 and are not included.
            return items.Where(it => it.InDocs && Status(it, today) == 2).ToList();
        }
    }
}
