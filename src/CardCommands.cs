using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo;

/// <summary>
/// КАРТОЧКАПРОЕКТА: общие данные для штампов СПДС и ЕСКД и документов (стандарт, шифр, объект,
/// здание, стадия, организация, подписи, условный ноль и система высот) и список поверенных
/// приборов. Хранится в самом чертеже (CardStore, EquipStore).
/// </summary>
public static class CardCommands
{
    public const string CmdCard = "MELRADEXCARD";
    public const string HelpDescription = "Карточка проекта: стандарт, шифр, объект, здание, стадия, организация, подписи и приборы для штампов и документов; хранится в чертеже";
    public const string HelpCommands = "КАРТОЧКАПРОЕКТА (" + CmdCard + ")";

    public static void PrintLoadMessage(Editor ed)
    {
        ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
    }

    /// <summary>Поля карточки: ключ CardStore и подпись в окне.</summary>
    internal static readonly (string Key, string Label)[] Fields =
    {
        ("STD", "Стандарт (СПДС / ЕСКД)"),
        ("SHIFR", "Обозначение (шифр)"),
        ("OBJ", "Объект"),
        ("BLD", "Здание (сооружение)"),
        ("STAGE", "Стадия"),
        ("ORG", "Организация"),
        ("TITLE", "Наименование схемы"),
        ("ZERO", "Абс. отметка условного 0,000"),
        ("BSV", "Система высот"),
        ("R1_ROLE", "Подпись 1: роль"), ("R1_NAME", "Подпись 1: фамилия"), ("R1_DATE", "Подпись 1: дата"),
        ("R2_ROLE", "Подпись 2: роль"), ("R2_NAME", "Подпись 2: фамилия"), ("R2_DATE", "Подпись 2: дата"),
        ("R3_ROLE", "Подпись 3: роль"), ("R3_NAME", "Подпись 3: фамилия"), ("R3_DATE", "Подпись 3: дата"),
        ("R4_ROLE", "Подпись 4: роль"), ("R4_NAME", "Подпись 4: фамилия"), ("R4_DATE", "Подпись 4: дата"),
        ("R5_ROLE", "Подпись 5: роль"), ("R5_NAME", "Подпись 5: фамилия"), ("R5_DATE", "Подпись 5: дата"),
        ("INV", "Инв. № подлинника"),
        ("STORE_SIGN", "Подпись и дата (хранение)"),
        ("REPLACE_INV", "Взам. инв. №"),
        ("AGR_ROLE", "Согласовано: должность"),
        ("AGR_NAME", "Согласовано: фамилия"),
        ("AGR_DATE", "Согласовано: дата"),
    };

    [CommandMethod(CmdCard)]
    [CommandMethod("КАРТОЧКАПРОЕКТА")]
    [CommandMethod("КАРТОЧКА")]
    public static void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        // Карточка чертежа, а в новом чертеже - последняя за сеанс: её остаётся поправить.
        var card = CardStore.ReadOrLast(db) ?? new List<KeyValuePair<string, string>>();
        var equip = EquipStore.Read(db);
        var form = new CardForm(card, equip);
        if (!form.ShowModal()) { ed.WriteMessage("\nОтменено."); return; }
        using (doc.LockDocument())
            Save(db, card, form.Values, form.Equipment, ed);
    }

    /// <summary>
    /// Записывает поля карточки (прочие ключи карточки, например TYPE и CODES, сохраняются) и
    /// список приборов; предупреждает о приборах в документах с просроченной поверкой.
    /// </summary>
    internal static void Save(Database db, List<KeyValuePair<string, string>> old, IDictionary<string, string> values,
        List<EquipItem> equip, Editor ed)
    {
        var pairs = (old ?? new List<KeyValuePair<string, string>>()).Where(kv => !Fields.Any(f => f.Key == kv.Key)).ToList();
        foreach (var f in Fields)
            pairs.Add(new(f.Key, values.TryGetValue(f.Key, out var v) ? (v ?? "").Trim() : ""));
        CardStore.Write(db, pairs);
        EquipStore.Write(db, equip ?? new List<EquipItem>());
        int filled = pairs.Count(kv => Fields.Any(f => f.Key == kv.Key) && kv.Value != "");
        ed?.WriteMessage($"\nКарточка проекта сохранена в чертеже: заполнено полей {filled} из {Fields.Length}, приборов {equip?.Count ?? 0}.");
        foreach (var it in EquipStore.Expired(equip ?? new List<EquipItem>(), DateTime.Today))
            ed?.WriteMessage("\nВНИМАНИЕ: поверка прибора просрочена - " + it.Type + " " + it.Model + " зав. № " + it.Serial + " (до " + it.ValidTo + ")");
    }
}

/// <summary>Окно карточки: поля на первой вкладке, приборы (EquipPanel) на второй.</summary>
internal sealed class CardForm : GeoWindow
{
    private readonly Dictionary<string, System.Windows.Controls.TextBox> _boxes = new();
    private readonly EquipPanel _equip;

    public Dictionary<string, string> Values => _boxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim());
    public List<EquipItem> Equipment => _equip.Items;

    public CardForm(List<KeyValuePair<string, string>> card, List<EquipItem> equip) : base("Карточка проекта")
    {
        var f = new GeoForm(240);
        foreach (var (key, label) in CardCommands.Fields)
        {
            var box = GeoUi.TextBox(card.LastOrDefault(kv => kv.Key == key).Value ?? "");
            _boxes[key] = box;
            f.Add(label, box);
        }
        _equip = new EquipPanel { Items = equip };
        var tabs = new System.Windows.Controls.TabControl { Height = 560 };
        tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Карточка",
            Content = new System.Windows.Controls.ScrollViewer { Content = f } });
        tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Приборы", Content = _equip });
        Body = tabs;
        AddOkCancel(null, "Сохранить", "Отмена");
    }
}
