/*
 * Stores program records as text in the drawing and reads them back. Save turns a ProgramRecord
 * into text and splits it into Text values of up to 2000 characters in one Xrecord. It files that
 * Xrecord under a timestamp key in the dictionary returned by ZenrozoStorage.Programs. All joins
 * the values back in order and rebuilds each record with ProgramRecord.FromText, newest first, and
 * Latest takes the head of that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using zenroZo.Codes;

namespace zenroZo
{
    /// <summary>
    /// Сохранение созданных программ в чертеже: словарь NamedObjects →
    /// ZENROZO_PROGRAMS, внутри по записи на каждую программу (ключ – время
    /// сохранения; запись с тем же ключом заменяется).
    /// Текст программы режется на части по 2000 символов и сохраняется
    /// в Xrecord частями, при чтении склеивается.
    /// </summary>
    internal static class CodeProgramStore
    {
        private const string DictName = "ZENROZO_PROGRAMS";
        private const int Chunk = 2000;

        public static string Save(Database db, ProgramRecord rec)
        {
            // Null input writes nothing and returns an empty key.
            if (db == null || rec == null) { return ""; }
            // The key has one-second resolution, so two saves within the same second share a key
            // and the later one replaces the earlier.
            string key = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string text = rec.ToText();

            using Transaction tr = db.TransactionManager.StartTransaction();
            DBDictionary dict = ZenrozoStorage.Programs(tr, db, create: true);
            // The old entry is detached from the dictionary and its object erased, so the key is
            // free for the new Xrecord.
            if (dict.Contains(key))
            {
                ObjectId old = dict.GetAt(key);
                dict.Remove(key);
                tr.GetObject(old, OpenMode.ForWrite).Erase();
            }

            Xrecord record = new Xrecord();
            ResultBuffer buf = new ResultBuffer();
            // Each pass takes at most Chunk characters: a 4500-character text gives pieces of
            // 2000, 2000 and 500. An empty text adds no values.
            for (int i = 0; i < text.Length; i += Chunk)
            {
                buf.Add(new TypedValue((int)DxfCode.Text,
                    text.Substring(i, Math.Min(Chunk, text.Length - i))));
            }
            record.Data = buf;
            dict.SetAt(key, record);
            tr.AddNewlyCreatedDBObject(record, true);
            tr.Commit();
            return key;
        }

        /// <summary>Все сохраненные программы по убыванию ключа (новые первыми).</summary>
        public static List<KeyValuePair<string, ProgramRecord>> All(Database db)
        {
            List<KeyValuePair<string, ProgramRecord>> list =
                new List<KeyValuePair<string, ProgramRecord>>();
            if (db == null) { return list; }

            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary dict = ZenrozoStorage.Programs(tr, db, create: false);
            // If the programs dictionary does not exist yet, nothing has been saved, so the empty
            // list is returned.
            if (dict == null) { return list; }

            foreach (DBDictionaryEntry entry in dict)
            {
                Xrecord rec = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                if (rec == null || rec.Data == null) { continue; }
                StringBuilder sb = new StringBuilder();
                foreach (TypedValue tv in rec.Data.AsArray())
                {
                    // Only Text values are joined, in stored order, which restores the text that
                    // Save split up.
                    if (tv.TypeCode == (int)DxfCode.Text)
                    {
                        sb.Append(Convert.ToString(tv.Value, CultureInfo.InvariantCulture));
                    }
                }
                list.Add(new KeyValuePair<string, ProgramRecord>(entry.Key, ProgramRecord.FromText(sb.ToString())));
            }
            // Keys are zero-padded and ordered year first, so a reverse ordinal compare puts the
            // newest save first.
            list.Sort((a, b) => string.CompareOrdinal(b.Key, a.Key));
            return list;
        }

        public static ProgramRecord Latest(Database db)
        {
            List<KeyValuePair<string, ProgramRecord>> all = All(db);
            // Returns null when nothing is stored.
            return all.Count > 0 ? all[0].Value : null;
        }
    }
}
