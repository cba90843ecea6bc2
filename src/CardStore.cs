using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo;

/// <summary>
/// Карточка проекта в чертеже: пары ключ/значение в Xrecord "DATA" подсловаря карточки
/// (ZenrozoStorage.Card), код 1 - ключ, код 300 - значение. Ключи: OBJ, BLD, ORG, R1_NAME,
/// TITLE, ZERO, BSV, SHIFR, TYPE, CODES.
/// </summary>
public static class CardStore
{
    public const string XrecName = "DATA";

    /// <summary>Приложение XData точек съёмки (номер, код).</summary>
    public const string PointXdataApp = "ZENROZO_PT";

    // The last card read from or written to a drawing in this session, for a drawing that has none.
    private static List<KeyValuePair<string, string>>? _last;

    /// <summary>Пары карточки или null, если в чертеже её нет.</summary>
    public static List<KeyValuePair<string, string>>? Read(Database db)
    {
        // An open-close transaction also works while the caller has its own transaction open.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        DBDictionary card = ZenrozoStorage.Card(tr, db, false);
        if (card == null || !card.Contains(XrecName)) return null;
        var xr = tr.GetObject(card.GetAt(XrecName), OpenMode.ForRead) as Xrecord;
        if (xr?.Data == null) return null;
        var arr = xr.Data.AsArray();
        var pairs = new List<KeyValuePair<string, string>>();
        for (int i = 0; i + 1 < arr.Length; i++)
        {
            if (arr[i].TypeCode != 1 || arr[i + 1].TypeCode != 300) continue;
            pairs.Add(new(Convert.ToString(arr[i].Value) ?? "", Convert.ToString(arr[i + 1].Value) ?? ""));
            i++;
        }
        _last = pairs;
        return pairs;
    }

    /// <summary>Карточка чертежа, а без неё - последняя прочитанная или записанная за сеанс.</summary>
    public static List<KeyValuePair<string, string>>? ReadOrLast(Database db) => Read(db) ?? _last;

    /// <summary>Значение по ключу; "" если ключа или карточки нет.</summary>
    public static string Get(Database db, string key)
    {
        var pairs = Read(db);
        if (pairs == null) return "";
        foreach (var kv in pairs)
            if (kv.Key == key) return kv.Value;
        return "";
    }

    public static void Write(Database db, IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var list = pairs.ToList();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            DBDictionary card = ZenrozoStorage.Card(tr, db, true);
            var buf = new ResultBuffer();
            foreach (var kv in list)
            {
                buf.Add(new TypedValue(1, kv.Key));
                buf.Add(new TypedValue(300, kv.Value ?? ""));
            }
            if (card.Contains(XrecName))
            {
                var xr = (Xrecord)tr.GetObject(card.GetAt(XrecName), OpenMode.ForWrite);
                xr.Data = buf;
            }
            else
            {
                var xr = new Xrecord { Data = buf };
                card.SetAt(XrecName, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            tr.Commit();
        }
        _last = list;
    }
}
