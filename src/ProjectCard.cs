/*
 * Maps a drawing's card pairs from CardStore onto a ProjectCard and back. The Fields table pairs
 * each key with a getter and a setter. Read fills an empty card from the pairs it matches, and
 * Write replaces those keys while carrying the other keys through.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo;

/// <summary>Карточка проекта в виде полей (те же пары CardStore).</summary>
public class ProjectCard
{
    public string Obj { get; set; } = "";
    /// <summary>ROAD, BUILDING или "" (общий объект).</summary>
    public string Type { get; set; } = "";
    public string Shifr { get; set; } = "";
    public string Org { get; set; } = "";
    /// <summary>Коды, применённые в чертеже, через запятую.</summary>
    public string CodesUsed { get; set; } = "";

    public string TypeTitle => Type switch { "ROAD" => "Дорога", "BUILDING" => "Здание", _ => "" };
}

public static class ProjectCardStore
{
    private static readonly (string Key, Func<ProjectCard, string> Get, Action<ProjectCard, string> Set)[] Fields =
    {
        ("OBJ", c => c.Obj, (c, v) => c.Obj = v),
        ("TYPE", c => c.Type, (c, v) => c.Type = v),
        ("SHIFR", c => c.Shifr, (c, v) => c.Shifr = v),
        ("ORG", c => c.Org, (c, v) => c.Org = v),
        ("CODES", c => c.CodesUsed, (c, v) => c.CodesUsed = v),
    };

    /// <summary>Карточка чертежа; пустая, если её нет.</summary>
    public static ProjectCard Read(Database db)
    {
        var card = new ProjectCard();
        // A null from CardStore.Read means no pairs, so the card stays blank; unknown keys are
        // skipped, and a repeated key ends with its last value.
        foreach (var kv in CardStore.Read(db) ?? new List<KeyValuePair<string, string>>())
            foreach (var f in Fields)
                if (f.Key == kv.Key) f.Set(card, kv.Value);
        return card;
    }

    /// <summary>Записывает поля карточки, сохраняя остальные ключи CardStore.</summary>
    public static void Write(Database db, ProjectCard card)
    {
        // The card's own keys are dropped first, so appending them below leaves no duplicates.
        var pairs = (CardStore.Read(db) ?? new List<KeyValuePair<string, string>>())
            .Where(kv => !Fields.Any(f => f.Key == kv.Key)).ToList();
        // All five keys are written, even empty ones, in Fields order after the kept pairs.
        foreach (var f in Fields) pairs.Add(new(f.Key, f.Get(card)));
        CardStore.Write(db, pairs);
    }
}
