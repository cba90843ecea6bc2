using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo;

/// <summary>
/// Единая локация хранения геодезического контекста в чертеже.
///
/// Раньше данные жили в двух отдельных корнях NOD:
///   GEODESAI_CARD     — карточка объекта
///   ZENROZO_PROGRAMS — программы вычислений
///
/// Теперь оба перенесены в единый корень ZENROZO_DATA
/// как подсловари:
///   ZENROZO_DATA/CARD     — карточка
///   ZENROZO_DATA/PROGRAMS — программы
///
/// Миграция выполняется прозрачно: при чтении без нового подсловаря
/// используется legacy-корень, а при создании подсловаря данные из
/// legacy-корня копируются в него.
/// Старый корень остается нетронутым.
/// </summary>
internal static class ZenrozoStorage {
    public const string RootName = "ZENROZO_DATA";
    public const string CardName = "CARD";
    public const string ProgramsName = "PROGRAMS";

    // Для миграции:
    public const string LegacyCardRoot = "GEODESAI_CARD";
    public const string LegacyProgramsRoot = "ZENROZO_PROGRAMS";

    /// <summary>Главный словарь ZENROZO_DATA в NOD. create=true — создать если нет.</summary>
    public static DBDictionary Root(Transaction tr, Database db, bool create) {
        // The named objects dictionary is opened for read and upgraded only when a new root must
        // be added, so a pure read never opens it for write.
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(RootName)) {
            // With create=true an existing root is opened for write, so the caller can add
            // subdictionaries without upgrading it again.
            return (DBDictionary)tr.GetObject(nod.GetAt(RootName),
                create ? OpenMode.ForWrite : OpenMode.ForRead);
        }
        // A null result means the drawing has no ZENROZO_DATA root yet; callers must handle it.
        if (!create) return null;

        nod.UpgradeOpen();
        DBDictionary root = new();
        nod.SetAt(RootName, root);
        tr.AddNewlyCreatedDBObject(root, true);
        return root;
    }

    /// <summary>Подсловарь по имени. create=true — создать если нет.</summary>
    public static DBDictionary Sub(Transaction tr, Database db, string name, bool create) {
        DBDictionary root = Root(tr, db, create);
        // Without a root there can be no subdictionary either, so read mode returns null here.
        if (root is null) return null;

        if (root.Contains(name)) {
            return (DBDictionary)tr.GetObject(root.GetAt(name),
                create ? OpenMode.ForWrite : OpenMode.ForRead);
        }
        if (!create) return null;

        DBDictionary sub = new();
        root.SetAt(name, sub);
        tr.AddNewlyCreatedDBObject(sub, true);
        return sub;
    }

    /// <summary>
    /// Подсловарь карточки в новом корне. При первом создании
    /// автоматически переносит данные из legacy GEODESAI_CARD.
    /// </summary>
    public static DBDictionary Card(Transaction tr, Database db, bool create) {
        DBDictionary neu = Sub(tr, db, CardName, false);

        // The subdictionary is looked up without creating it: once it exists it always wins and
        // the legacy root is no longer consulted; a missing one is created below with the legacy entries.
        if (neu is not null) { if (create) neu.UpgradeOpen(); return neu; }   // уже в новом корне

        // legacy-корень только читаем, не создаём
        DBDictionary legacy = LegacyRoot(tr, db, LegacyCardRoot, false);
        // Read-only fallback: the returned legacy dictionary is opened for read, so callers must
        // not write to it.
        if (legacy is not null && !create) return legacy;   // fallback на чтение legacy

        // Neither the new nor the legacy location exists.
        if (!create) return null;

        // create=true и нового нет: создаём новый и мигрируем из legacy если он есть
        neu = Sub(tr, db, CardName, true);
        if (legacy is not null) CopyEntries(tr, legacy, neu);
        return neu;
    }

    /// <summary>
    /// Same lookup order as Card, using the PROGRAMS subdictionary and the ZENROZO_PROGRAMS legacy
    /// root.
    /// </summary>
    public static DBDictionary Programs(Transaction tr, Database db, bool create) {
        DBDictionary neu = Sub(tr, db, ProgramsName, false);
        if (neu is not null) { if (create) neu.UpgradeOpen(); return neu; }

        DBDictionary legacy = LegacyRoot(tr, db, LegacyProgramsRoot, false);
        if (legacy is not null && !create) return legacy;
        if (!create) return null;

        neu = Sub(tr, db, ProgramsName, true);
        if (legacy is not null) CopyEntries(tr, legacy, neu);
        return neu;
    }

    /// <summary>Вспомогательное: legacy-корень GEODESAI_CARD / ZENROZO_PROGRAMS.</summary>
    private static DBDictionary LegacyRoot(Transaction tr, Database db, string name, bool create) {
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(name)) {
            return (DBDictionary)tr.GetObject(nod.GetAt(name),
                create ? OpenMode.ForWrite : OpenMode.ForRead);
        }
        if (!create) return null;

        nod.UpgradeOpen();
        DBDictionary legacy = new();
        nod.SetAt(name, legacy);
        tr.AddNewlyCreatedDBObject(legacy, true);
        return legacy;
    }

    /// <summary>Копируем записи из legacy в new (не перезаписываем существующие ключи).</summary>
    private static void CopyEntries(Transaction tr, DBDictionary from, DBDictionary to) {
        foreach (DBDictionaryEntry entry in from) {
            // Keys already in the target win, so repeating the copy neither duplicates nor
            // overwrites entries.
            if (to.Contains(entry.Key)) continue;
            Xrecord src = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
            // Entries that are not Xrecords, such as nested dictionaries, and Xrecords without
            // data are not carried over.
            if (src is null || src.Data is null) continue;

            // Копируем ResultBuffer по-честному: создаём новый с теми же TypedValue
            ResultBuffer rbCopy = new();
            // Each value goes into a fresh ResultBuffer, so the new Xrecord is not handed the
            // legacy record's buffer object.
            foreach (TypedValue tv in src.Data.AsArray())
                rbCopy.Add(new TypedValue((int)tv.TypeCode, tv.Value));

            Xrecord dst = new() { Data = rbCopy };
            to.SetAt(entry.Key, dst);
            tr.AddNewlyCreatedDBObject(dst, true);
        }
    }
}
