/*
 * Stores per-surface mesh edits (forced edges between two vertex references, and removed triangles
 * given by three) as an Xrecord inside a root dictionary of the drawing's named objects
 * dictionary, and replays them onto a freshly built triangulation. Each mutator reads both lists,
 * changes one and passes both to Write, which erases the old Xrecord and creates a new one only if
 * anything remains. Vertex references come from MakeRef and are turned back into coordinates by
 * Resolve, so an edit takes effect only while its reference still resolves. All calls need an open
 * Transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using static ZenroZo.GeoVol.DelaunayTriangulator;

namespace ZenroZo.GeoVol;

/// <summary>
/// Реестр пользовательских правок сетки: добавленные стороны треугольников
/// и удалённые треугольники. Хранится в именованном словаре базы чертежа (Xrecord на поверхность),
/// переживает сохранение и перезапуск.
/// </summary>
internal static class EdgeEditRegistry
{
    private const string RootDictName = "GEOVOL_EDGE_EDITS";
    /// <summary>
    /// Entries are split on ';' and fields on '|', so a reference must contain neither character.
    /// </summary>
    private const int CodeEdges = 300;          // "ref1|ref2;ref1|ref2;..."
    private const int CodeRemoved = 301;        // "ref1|ref2|ref3;..."

    /// <summary>
    /// The named objects dictionary is opened for read and upgraded only when the root entry is
    /// missing, so even a read-only call on a fresh drawing creates the empty root; forWrite only
    /// controls how the root itself is returned.
    /// </summary>
    private static DBDictionary GetRootDictionary(Transaction tr, Database db, bool forWrite)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(RootDictName))
        {
            nod.UpgradeOpen();
            var dict = new DBDictionary();
            nod.SetAt(RootDictName, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
        }
        var id = nod.GetAt(RootDictName);
        return (DBDictionary)tr.GetObject(id, forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
    }

    /// <summary>
    /// Returns null when the surface has no entry or the entry is not an Xrecord.
    /// </summary>
    private static Xrecord? GetRecord(Transaction tr, Database db, string surfaceName)
    {
        var root = GetRootDictionary(tr, db, forWrite: false);
        if (!root.Contains(surfaceName)) return null;
        return tr.GetObject(root.GetAt(surfaceName), OpenMode.ForRead) as Xrecord;
    }

    /// <summary>
    /// Takes the first value with the given group code; no record, no data or a non-string value
    /// all give null.
    /// </summary>
    private static string? GetField(Xrecord? xrec, int code)
    {
        if (xrec is null || xrec.Data is null) return null;
        foreach (var tv in xrec.Data)
        {
            if (tv.TypeCode == code) return tv.Value as string;
        }
        return null;
    }

    /// <summary>
    /// The record is replaced rather than updated: the old Xrecord is unlinked and erased first.
    /// With both lists empty nothing new is written, so clearing removes the entry entirely and
    /// HasAny then returns false.
    /// </summary>
    private static void Write(Transaction tr, Database db, string surfaceName, List<string> edges, List<string> removed)
    {
        var root = GetRootDictionary(tr, db, forWrite: true);
        if (root.Contains(surfaceName))
        {
            var existingId = root.GetAt(surfaceName);
            root.Remove(surfaceName);
            tr.GetObject(existingId, OpenMode.ForWrite).Erase();
        }
        if (edges.Count == 0 && removed.Count == 0) return;

        var tvs = new List<TypedValue>();
        if (edges.Count > 0) tvs.Add(new TypedValue(CodeEdges, Encode(edges)));
        if (removed.Count > 0) tvs.Add(new TypedValue(CodeRemoved, Encode(removed)));
        var xrec = new Xrecord { Data = new ResultBuffer(tvs.ToArray()) };
        root.SetAt(surfaceName, xrec);
        tr.AddNewlyCreatedDBObject(xrec, true);
    }

    /// <summary>
    /// Every item gets a trailing ';', e.g. ["a|b","c|d"] becomes "a|b;c|d;"; Decode skips empty
    /// parts, so the final separator adds no blank entry.
    /// </summary>
    private static string Encode(IEnumerable<string> items)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var it in items) sb.Append(it).Append(';');
        return sb.ToString();
    }

    private static List<string> Decode(string? s)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(s)) return result;
        foreach (var part in s.Split(';')) if (part.Length > 0) result.Add(part);
        return result;
    }

    public static List<string> GetEdges(Transaction tr, Database db, string surfaceName)
        => Decode(GetField(GetRecord(tr, db, surfaceName), CodeEdges));

    public static List<string> GetRemovedTriangles(Transaction tr, Database db, string surfaceName)
        => Decode(GetField(GetRecord(tr, db, surfaceName), CodeRemoved));

    /// <summary>
    /// Write never stores an empty record, so an existing record means at least one stored edit.
    /// </summary>
    public static bool HasAny(Transaction tr, Database db, string surfaceName)
        => GetRecord(tr, db, surfaceName) is not null;

    public static void AddEdge(Transaction tr, Database db, string surfaceName, string refA, string refB)
    {
        var edges = GetEdges(tr, db, surfaceName);
        var removed = GetRemovedTriangles(tr, db, surfaceName);
        // Edge identity ignores direction: after A,B is stored, adding B,A changes nothing, and
        // the key keeps the order first given.
        var key = refA + "|" + refB;
        var keyRev = refB + "|" + refA;
        if (!edges.Contains(key) && !edges.Contains(keyRev)) edges.Add(key);
        Write(tr, db, surfaceName, edges, removed);
    }

    public static void AddRemovedTriangle(Transaction tr, Database db, string surfaceName, string r1, string r2, string r3)
    {
        var edges = GetEdges(tr, db, surfaceName);
        var removed = GetRemovedTriangles(tr, db, surfaceName);
        // нормализуем порядок вершин: лексикографически
        var set = new List<string> { r1, r2, r3 };
        // Ordinal sorting makes the key independent of argument order, e.g. "P:1,2,3", "H:1F",
        // "H:0A" become "H:0A|H:1F|P:1,2,3".
        set.Sort(StringComparer.Ordinal);
        var key = string.Join("|", set);
        if (!removed.Contains(key)) removed.Add(key);
        Write(tr, db, surfaceName, edges, removed);
    }

    public static void Clear(Transaction tr, Database db, string surfaceName)
        => Write(tr, db, surfaceName, new List<string>(), new List<string>());

    public static void Delete(Transaction tr, Database db, string surfaceName) => Clear(tr, db, surfaceName);

    /// <summary>
    /// When the old name has no edits nothing happens, and any record under newName stays.
    /// Otherwise the old record is erased and newName's record is replaced by the old lists; with
    /// equal names the second Write simply recreates it.
    /// </summary>
    public static void Rename(Transaction tr, Database db, string oldName, string newName)
    {
        var edges = GetEdges(tr, db, oldName);
        var removed = GetRemovedTriangles(tr, db, oldName);
        if (edges.Count == 0 && removed.Count == 0) return;
        Write(tr, db, oldName, new List<string>(), new List<string>());
        Write(tr, db, newName, edges, removed);
    }

    /// <summary>Ссылка на вершину: "H:&lt;handle&gt;" если исходная точка есть в чертеже, иначе координаты "P:&lt;x&gt;,&lt;y&gt;,&lt;z&gt;".</summary>
    public static string MakeRef(Point3d p, IReadOnlyList<(string Handle, Point3d Position)> sourcePoints)
    {
        // The match is per axis (a box, not a sphere): the first source point within 1e-4 on each
        // of X, Y and Z wins.
        const double Tol = 1e-4;
        foreach (var sp in sourcePoints)
        {
            if (Math.Abs(sp.Position.X - p.X) <= Tol && Math.Abs(sp.Position.Y - p.Y) <= Tol && Math.Abs(sp.Position.Z - p.Z) <= Tol)
                return "H:" + sp.Handle;
        }
        // "R" with the invariant culture uses '.' as the decimal mark, so ',' stays free as the
        // separator and Resolve parses back the same doubles.
        return "P:" + p.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
               p.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
               p.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Резолвит ссылку в координату. Если исходной точки нет — возвращает null.</summary>
    public static Point3d? Resolve(Transaction tr, Database db, string reference)
    {
        // Bad hex, bad numbers and other failures are swallowed by the catch and reported as null,
        // the same as a missing or erased point.
        if (string.IsNullOrEmpty(reference)) return null;
        try
        {
            if (reference.StartsWith("H:", StringComparison.Ordinal))
            {
                var h = reference[2..];
                // The text after "H:" is read as hexadecimal.
                var handle = new Handle(Convert.ToInt64(h, 16));
                if (!db.TryGetObjectId(handle, out var id) || id.IsNull || id.IsErased) return null;
                // Only a DBPoint counts. Its current Position is used, so moving the point moves
                // the edit with it.
                if (tr.GetObject(id, OpenMode.ForRead) is not DBPoint dp) return null;
                return dp.Position;
            }
            if (reference.StartsWith("P:", StringComparison.Ordinal))
            {
                var parts = reference[2..].Split(',');
                if (parts.Length != 3) return null;
                return new Point3d(
                    double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Применяет сохранённые правки к сетке.
    /// Возвращает (точки, исправленные треугольники); в выходных параметрах — число применённых сторон,
    /// удалённых треугольников и правок, которые не удалось разрешить.
    /// </summary>
    public static (List<Point3d> Points, List<Triangle> Triangles) Apply(
        Transaction tr, Database db, string surfaceName,
        List<Point3d> points, List<Triangle> triangles,
        out int edgesApplied, out int trianglesRemoved, out int lost)
    {
        // The outputs are set first so that the early return still assigns them.
        edgesApplied = 0; trianglesRemoved = 0; lost = 0;
        var edges = GetEdges(tr, db, surfaceName);
        var removed = GetRemovedTriangles(tr, db, surfaceName);
        if (edges.Count == 0 && removed.Count == 0) return (points, triangles);

        // сначала применяем добавленные стороны, затем удаление треугольников
        var result = triangles;
        // Each ApplyWorkOrInner call receives the previous result, so edges accumulate in stored
        // order, and removals below act on the mesh after all forced edges.
        foreach (var pair in edges)
        {
            var refs = pair.Split('|');
            // lost counts edits that cannot be parsed or resolved; edgesApplied counts calls made,
            // not whether the mesh changed.
            if (refs.Length != 2) { lost++; continue; }
            var pa = Resolve(tr, db, refs[0]);
            var pb = Resolve(tr, db, refs[1]);
            if (pa is null || pb is null) { lost++; continue; }
            result = BoundaryGeometry.ApplyWorkOrInner(points, result, new List<Point3d> { pa.Value, pb.Value }, closed: false, trimOutside: false);
            edgesApplied++;
        }

        foreach (var tri in removed)
        {
            var rs = tri.Split('|');
            if (rs.Length != 3) { lost++; continue; }
            var resolved = new List<Point3d>();
            bool ok = true;
            foreach (var r in rs)
            {
                var p = Resolve(tr, db, r);
                if (p is null) { ok = false; break; }
                resolved.Add(p.Value);
            }
            if (!ok) { lost++; continue; }
            // существующие треугольники на этих вершинах удалить
            var indices = resolved.Select(p => NearestIndex(points, p)).ToList();
            if (indices.Any(i => i < 0) || indices.Distinct().Count() != 3) { lost++; continue; }
            var target = new HashSet<int>(indices);
            int before = result.Count;
            // Drops every triangle whose indices are exactly the target set, whatever the winding.
            // A removal matching nothing adds zero and is not counted as lost.
            result = result.Where(t => !(target.Contains(t.A) && target.Contains(t.B) && target.Contains(t.C))).ToList();
            trianglesRemoved += before - result.Count;
        }
        return (points, result);
    }

    /// <summary>
    /// Uses squared XY distance with Z ignored; a strict comparison keeps the lower index on ties.
    /// </summary>
    private static int NearestIndex(IReadOnlyList<Point3d> points, Point3d p)
    {
        int best = -1; double bestD = double.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            double d = (points[i].X - p.X) * (points[i].X - p.X) + (points[i].Y - p.Y) * (points[i].Y - p.Y);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }
}
