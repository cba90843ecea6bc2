using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace zenroZo;

/// <summary>
/// Создание и обеспечение существования геодезических стилей в чертеже:
///   — текстовые стили ГОСТ (обычный, наклонный, жирный);
///   — стиль мультивыносок «zenroZo_Выноски»;
///   — стиль таблиц.
///
/// Идемпотентно: каждый Ensure* проверяет существование записи в соответствующей
/// таблице и возвращает её ObjectId, не создавая дубликат.
/// </summary>
public static class zenroZoStyles {

    /// <summary>Имя текстового стиля ГОСТ.</summary>
    public const string TextStyleName = "ГОСТ";
    /// <summary>Имя наклонного текстового стиля ГОСТ.</summary>
    public const string TextStyleNameOblique = "ГОСТ (наклонный)";
    /// <summary>Имя жирного текстового стиля ГОСТ.</summary>
    public const string TextStyleNameBold = "ГОСТ (жирный)";
    /// <summary>Имя стиля мультивыносок.</summary>
    public const string MLeaderStyleName = "zenroZo_Выноски";
    /// <summary>Имя стиля таблиц.</summary>
    public const string TableStyleName = "zenroZo_Таблицы";

    // Шрифты ГОСТ (TrueType).
    private const string FontFamilyTypeA = "ГОСТ тип А";
    private const string FontFamilyTypeB = "ГОСТ тип В";
    /// <summary>
    /// 204 is the Windows GDI code for the Cyrillic (RUSSIAN_CHARSET) character set.
    /// </summary>
    private const int RussianCharset = 204;

    /// <summary>Создать ГОСТ-стили (идемпотентно). Перед этим
    /// обеспечивается установка шрифтов ГОСТ.</summary>
    public static void EnsureAll(Database db) {
        // The fonts are installed before any style refers to their typefaces.
        zenroZoFonts.EnsureInstalled();
        using Transaction tr = db.TransactionManager.StartTransaction();
        EnsureGostTextStyle(tr, db, TextStyleName, FontFamilyTypeA, false, false);
        EnsureGostTextStyle(tr, db, TextStyleNameOblique, FontFamilyTypeA, false, true);
        EnsureGostTextStyle(tr, db, TextStyleNameBold, FontFamilyTypeB, false, false);
        // With a text height of 0.25 the gap is 0.025, the dogleg is 0.125 and the arrow is 0.225.
        EnsureMLeaderStyle(tr, db, MLeaderStyleName, 0.25, TextStyleName);
        tr.Commit();
    }

    // =========================================================
    //  Текстовый стиль
    // =========================================================

    /// <summary>
    /// Создать текстовый стиль по имени shx-файла (например "Isocpeur.shx"), если его нет.
    /// </summary>
    /// <returns>ObjectId созданного или имеющегося стиля.</returns>
    public static ObjectId EnsureTextStyle(Transaction tr, Database db, string name,
                                           string shxFileName = "Isocpeur.shx") {
        TextStyleTable table =
            (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

        // An existing style is returned unchanged even if it uses another font. This differs from
        // EnsureGostTextStyle, which reconfigures it.
        if (table.Has(name)) return table[name];

        table.UpgradeOpen();

        using TextStyleTableRecord record = new() {
            Name     = name,
            FileName = shxFileName,           // только имя файла, без пути
        };

        // The record must be added to the table before it is registered with the transaction.
        ObjectId id = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }

    /// <summary>
    /// Текстовый стиль на TrueType-шрифте ГОСТ.
    /// Если стиль уже есть, но указывает на другой шрифт или на shx-файл,
    /// он перенастраивается на заданный шрифт.
    /// </summary>
    public static ObjectId EnsureGostTextStyle(Transaction tr, Database db, string name,
                                               string typeface, bool bold, bool italic) {
        TextStyleTable table =
            (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

        if (table.Has(name)) {
            ObjectId id = table[name];
            TextStyleTableRecord existing =
                (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);

            FontDescriptor fd = existing.Font;
            // The typeface is compared case-insensitively. Charset and pitch are not compared, so
            // a style that differs only in those is left as is.
            bool matches = string.Equals(fd.TypeFace, typeface,
                    StringComparison.OrdinalIgnoreCase)
                && fd.Italic == italic && fd.Bold == bold;
            // Стиль с другим шрифтом или с shx-файлом переводится на шрифт ГОСТ.
            if (!matches || !string.IsNullOrEmpty(existing.FileName)) {
                existing.UpgradeOpen();
                existing.FileName = string.Empty;
                existing.Font = new FontDescriptor(typeface, bold, italic,
                    RussianCharset, 0);
            }
            return id;
        }

        table.UpgradeOpen();

        using TextStyleTableRecord record = new() {
            Name     = name,
            FileName = string.Empty,
        };

        ObjectId added = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);

        record.Font = new FontDescriptor(typeface, bold, italic, RussianCharset, 0);

        return added;
    }

    // =========================================================
    //  Мультивыноска
    // =========================================================

    /// <summary>
    /// Создать стиль мультивыноски заданного имени (идемпотентно).
    ///
    /// Параметры:
    ///   Высота текста = txtH, Зазор полки = txtH/10, Длина полки = txtH/2,
    ///   Полка включена, Размер стрелки = 0.9·txtH,
    ///   Присоединение текста слева и справа — подчёркивание верхней строки,
    ///   Содержимое выноски = многострочный текст.
    /// </summary>
    public static ObjectId EnsureMLeaderStyle(Transaction tr, Database db,
                                              string name, double txtH,
                                              string textStyleName = TextStyleName) {
        DBDictionary dict =
            (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);

        // An existing leader style is returned as is, even when txtH or the text style differ from
        // the arguments.
        if (dict.Contains(name)) return dict.GetAt(name);

        // Whatever name is passed, that style is forced to upright ГОСТ тип А. Passing the oblique
        // name would therefore rewrite the oblique style.
        ObjectId textStyleId =
            EnsureGostTextStyle(tr, db, textStyleName, FontFamilyTypeA, false, false);

        dict.UpgradeOpen();

        using MLeaderStyle style = new() {
            ContentType = ContentType.MTextContent,
            TextStyleId = textStyleId,
            TextHeight  = txtH,
            LandingGap  = txtH * 0.1,
            DoglegLength = txtH * 0.5,
            EnableDogleg = true,
            ArrowSize   = txtH * 0.9,

            // присоединение текста горизонтальное
            TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal,
        };
        // Both leader directions get the same attachment, so text sits on its underline whichever
        // side the leader comes from.
        style.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfTopLine,
                                    LeaderDirectionType.LeftLeader);
        style.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfTopLine,
                                    LeaderDirectionType.RightLeader);

        ObjectId id = dict.SetAt(name, style);
        tr.AddNewlyCreatedDBObject(style, true);
        return id;
    }

    // =========================================================
    //  Стиль таблиц
    // =========================================================

    /// <summary>
    /// Создать стиль таблиц заданного имени (идемпотентно).
    /// Создаётся стиль с настройками по умолчанию.
    /// </summary>
    public static ObjectId EnsureTableStyle(Transaction tr, Database db, string name) {
        DBDictionary dict =
            (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);

        // The table style keeps all of its default settings, because no properties are set.
        if (dict.Contains(name)) return dict.GetAt(name);

        dict.UpgradeOpen();

        using TableStyle style = new();

        ObjectId id = dict.SetAt(name, style);
        tr.AddNewlyCreatedDBObject(style, true);
        return id;
    }
}
