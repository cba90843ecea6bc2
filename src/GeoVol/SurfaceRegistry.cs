/*
 * Keeps metadata for named surfaces in a drawing and links it to the drawing entities those
 * surfaces are built from. Each surface is one Xrecord, keyed by its name in a dictionary under
 * the named objects dictionary, and each value is a string tagged with a group code. Getters find
 * the record, read one or a few codes and fall back to defaults. Setters read every field, change
 * one and pass everything to WriteSurfaceRecord, which replaces the whole record. Every method
 * works inside the caller's Transaction and never commits it; handles are stored as hexadecimal
 * strings and turned back into ObjectIds through the database.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol
{
    /// <summary>
    /// Stateless: everything lives in the drawing database, so two calls share data only through
    /// the transaction passed in.
    /// </summary>
    internal static class SurfaceRegistry
    {
        /// <summary>
        /// Key of this class's dictionary inside the named objects dictionary; each entry below it
        /// is one surface's Xrecord.
        /// </summary>
        private const string RootDictName = "GEOVOL_SURFACES";

        /// <summary>
        /// Visibility modes stored under code 302; a missing or empty value is read as VisAll.
        /// </summary>
        public const string VisAll = "ALL";
        public const string VisHidden = "HIDDEN";
        public const string VisBoundary = "BOUNDARY";
        public const string VisBoundaryContours = "BOUNDARY_CONTOURS";
        public const string VisBoundarySlope = "BOUNDARY_SLOPE";
        public const string VisBoundaryContoursSlope = "BOUNDARY_CONTOURS_SLOPE";

        /// <summary>
        /// Surface kinds stored under code 305; a missing or empty value is read as KindPoints.
        /// </summary>
        public const string KindPoints = "POINTS";
        public const string KindLines = "LINES";

        public const string KindVolumeMid = "VOLUMEMID";

        /// <summary>
        /// Returns the stored mode string unchanged, or VisAll when there is no record or the field
        /// is empty; values outside the Vis constants are passed through as they are.
        /// </summary>
        public static string GetVisibilityMode(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            // The conditional stops GetField from being called when no record exists.
            var mode = xrec == null ? null : GetField(xrec, 302);
            return !string.IsNullOrEmpty(mode) ? mode : VisAll;
        }

        /// <summary>
        /// Does nothing when the surface has no record. Otherwise every field is read back and the
        /// whole record is rewritten with only the mode replaced.
        /// </summary>
        public static void SetVisibilityMode(Transaction tr, Database db, string name, string mode)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return;
            var points = DecodeList(GetField(xrec, 300));
            var source = DecodeList(GetField(xrec, 301));
            var applied = DecodeList(GetField(xrec, 303));
            var group = GetField(xrec, 304);
            var kind = GetField(xrec, 305);
            var lineA = GetField(xrec, 306);
            var lineB = GetField(xrec, 307);
            var members = DecodeList(GetField(xrec, 308));
            var parent = GetField(xrec, 309);
            // The typed getters are called by name rather than reading the Xrecord directly, so
            // the ratio and interior-step packing of codes 414 and 417 is split the same way
            // WriteSurfaceRecord will join it again.
            var (elev, ratio, side) = GetSlopeToElevationParams(tr, db, name);
            var (target, dRatio, dSide) = GetDaylightParams(tr, db, name);
            var dStep = GetDaylightInteriorStep(tr, db, name);
            var (extTarget, extRatio, extAuto) = GetExtendDaylightParams(tr, db, name);
            var extStep = GetExtendInteriorStep(tr, db, name);
            var extPoints = GetExtendDaylightPointHandles(tr, db, name);
            var (topSrc, bottomSrc) = GetPerimeterSourceParams(tr, db, name);
            var edges = GetPinnedEdges(tr, db, name);
            var (volTopName, volBottomName) = GetVolumeSourceNames(tr, db, name);
            // Any field that is not read above and passed here is lost, because WriteSurfaceRecord
            // deletes the old record first. A new field must therefore be added to this call and
            // to every similar call in this class.
            WriteSurfaceRecord(tr, db, name, points, source, applied, group, mode, kind, lineA, lineB, members,
                parent, elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto, extPoints,
                dStep, extStep, topSrc, bottomSrc, edges, volTopName, volBottomName);
        }
        /// <summary>
        /// Maps a mode to its display label; any value not listed, including VisAll, null or an
        /// unknown string, gets the show-everything label.
        /// </summary>
        public static string VisibilityModeLabel(string mode) => mode switch
        {
            VisHidden => "скрыто полностью",
            VisBoundary => "только граница",
            VisBoundaryContours => "граница + горизонтали",
            VisBoundarySlope => "граница + откос",
            VisBoundaryContoursSlope => "граница + горизонтали + откос",
            _ => "показано всё",
        };

        /// <summary>
        /// A LINES surface stores its two line handles under codes 306 and 307; every other surface
        /// is treated as POINTS.
        /// </summary>
        public static string GetSurfaceKind(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            var kind = xrec == null ? null : GetField(xrec, 305);
            return !string.IsNullOrEmpty(kind) ? kind : KindPoints;
        }

        /// <summary>
        /// Either handle may be null when its field was never written.
        /// </summary>
        public static (string a, string b) GetSurfaceLineHandles(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null);
            return (GetField(xrec, 306), GetField(xrec, 307));
        }

        /// <summary>
        /// Code 434 is only ever written when code 433 is, so a non-null bottom name comes with a
        /// non-null top name.
        /// </summary>
        public static (string topName, string bottomName) GetVolumeSourceNames(
            Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null);
            return (GetField(xrec, 433), GetField(xrec, 434));
        }

        /// <summary>
        /// Each value is null when its field is missing or does not parse as an invariant-culture
        /// number. A record written by WriteSurfaceRecord holds ratio and side only together with
        /// elevation.
        /// </summary>
        public static (double? elevation, double? ratio, double? sideSign) GetSlopeToElevationParams(
            Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null, null);
            return (ParseDoubleField(GetField(xrec, 410)),
                    ParseDoubleField(GetField(xrec, 411)),
                    ParseDoubleField(GetField(xrec, 412)));
        }

        /// <summary>
        /// The target is normalised to null when empty. The ratio is the first part of code 414;
        /// the interior step packed after '|' is ignored here and read by GetDaylightInteriorStep.
        /// </summary>
        public static (string target, double? ratio, double? sideSign) GetDaylightParams(
            Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null, null);
            string target = GetField(xrec, 413);
            // Example: a stored "1.5|2" gives ratio 1.5 here.
            var (ratio, _) = ParseRatioAndInteriorStep(GetField(xrec, 414));
            return (string.IsNullOrEmpty(target) ? null : target,
                    ratio,
                    ParseDoubleField(GetField(xrec, 415)));
        }

        /// <summary>
        /// Returns 0.0 when there is no record, no field or no step part, so 0 means no interior
        /// step.
        /// </summary>
        public static double GetDaylightInteriorStep(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return 0.0;
            var (_, step) = ParseRatioAndInteriorStep(GetField(xrec, 414));
            return step;
        }

        /// <summary>
        /// Splits a "ratio|step" field. Example: "2|0.5" gives (2, 0.5), "2" gives (2, 0.0),
        /// "x|0.5" gives (null, 0.5) and "" gives (null, 0.0). A step that does not parse becomes
        /// 0.0, but a ratio that does not parse stays null.
        /// </summary>
        private static (double? ratio, double interiorStep) ParseRatioAndInteriorStep(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return (null, 0.0);
            // Only the first two parts are used; anything after a second '|' is ignored.
            var parts = raw.Split('|');
            var ratio = ParseDoubleField(parts[0]);
            var step = parts.Length > 1 ? (ParseDoubleField(parts[1]) ?? 0.0) : 0.0;
            return (ratio, step);
        }

        /// <summary>
        /// Auto-rebuild defaults to true. It is false only when code 418 holds exactly "0", so a
        /// missing field or a missing record both read as true.
        /// </summary>
        public static (string target, double? ratio, bool autoRebuild) GetExtendDaylightParams(
            Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null, true);
            string target = GetField(xrec, 416);
            // GetField returns null for a missing code, and null != "0", which gives the true
            // default.
            bool autoRebuild = GetField(xrec, 418) != "0";
            var (ratio, _) = ParseRatioAndInteriorStep(GetField(xrec, 417));
            return (string.IsNullOrEmpty(target) ? null : target, ratio, autoRebuild);
        }

        public static double GetExtendInteriorStep(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return 0.0;
            var (_, step) = ParseRatioAndInteriorStep(GetField(xrec, 417));
            return step;
        }

        /// <summary>
        /// Handles of the extension points, code 419; an empty list when no record or field exists.
        /// </summary>
        public static List<string> GetExtendDaylightPointHandles(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            return xrec == null ? new List<string>() : DecodeList(GetField(xrec, 419));
        }

        /// <summary>
        /// Both names are normalised to null when empty, so callers need only a null check.
        /// </summary>
        public static (string top, string bottom) GetPerimeterSourceParams(
            Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return (null, null);
            string top = GetField(xrec, 430);
            string bottom = GetField(xrec, 431);
            return (string.IsNullOrEmpty(top) ? null : top,
                    string.IsNullOrEmpty(bottom) ? null : bottom);
        }

        /// <summary>
        /// Pairs are decoded from code 432; an empty list when nothing is stored.
        /// </summary>
        public static List<(string a, string b)> GetPinnedEdges(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            return xrec == null ? new List<(string, string)>() : DecodePinnedEdges(GetField(xrec, 432));
        }

        /// <summary>
        /// Does nothing when the surface has no record. A pair already stored in either order is
        /// not added again, and the whole record is then rewritten.
        /// </summary>
        public static void AddPinnedEdge(Transaction tr, Database db, string name,
            string handleA, string handleB)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return;
            var points = DecodeList(GetField(xrec, 300));
            var source = DecodeList(GetField(xrec, 301));
            var applied = DecodeList(GetField(xrec, 303));
            var group = GetField(xrec, 304);
            var mode = GetField(xrec, 302);
            var kind = GetField(xrec, 305);
            var lineA = GetField(xrec, 306);
            var lineB = GetField(xrec, 307);
            var members = DecodeList(GetField(xrec, 308));
            var parent = GetField(xrec, 309);
            var (elev, ratio, side) = GetSlopeToElevationParams(tr, db, name);
            var (target, dRatio, dSide) = GetDaylightParams(tr, db, name);
            var dStep = GetDaylightInteriorStep(tr, db, name);
            var (extTarget, extRatio, extAuto) = GetExtendDaylightParams(tr, db, name);
            var extStep = GetExtendInteriorStep(tr, db, name);
            var extPoints = GetExtendDaylightPointHandles(tr, db, name);
            var (topSrc, bottomSrc) = GetPerimeterSourceParams(tr, db, name);
            var edges = GetPinnedEdges(tr, db, name);
            var (volTopName, volBottomName) = GetVolumeSourceNames(tr, db, name);
            // Example: with ("1A","2B") stored, adding ("2B","1A") matches the reversed test and
            // leaves the list unchanged.
            if (!edges.Exists(e => (e.a == handleA && e.b == handleB) || (e.a == handleB && e.b == handleA)))
                edges.Add((handleA, handleB));
            WriteSurfaceRecord(tr, db, name, points, source, applied, group, mode, kind, lineA, lineB, members,
                parent, elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto, extPoints,
                dStep, extStep, topSrc, bottomSrc, edges, volTopName, volBottomName);
        }

        /// <summary>
        /// Example: [("1A","2B"), ("3C","4D")] becomes "1A|2B;3C|4D;". The format relies on handles
        /// containing neither '|' nor ';'.
        /// </summary>
        private static string EncodePinnedEdges(IEnumerable<(string a, string b)> edges)
        {
            var sb = new StringBuilder();
            foreach (var (a, b) in edges) sb.Append(a).Append('|').Append(b).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of EncodePinnedEdges. Empty parts, such as the one after the trailing ';', are
        /// skipped.
        /// </summary>
        private static List<(string a, string b)> DecodePinnedEdges(string str)
        {
            var list = new List<(string, string)>();
            if (string.IsNullOrEmpty(str)) return list;
            foreach (var part in str.Split(';'))
            {
                if (string.IsNullOrEmpty(part)) continue;
                var pair = part.Split('|');
                // A part without exactly one '|' is dropped quietly instead of raising an error.
                if (pair.Length == 2) list.Add((pair[0], pair[1]));
            }
            return list;
        }

        /// <summary>
        /// Returns null for empty input or unparseable text, so callers see "absent" and "bad" the
        /// same way.
        /// </summary>
        private static double? ParseDoubleField(string str)
        {
            if (string.IsNullOrEmpty(str)) return null;
            // Invariant culture matches the way WriteSurfaceRecord formats numbers, so "1.5" reads
            // back the same whatever the machine's locale.
            return double.TryParse(str, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        /// <summary>
        /// Names of the surfaces merged into this one, code 308.
        /// </summary>
        public static List<string> GetSurfaceMemberNames(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            return xrec == null ? new List<string>() : DecodeList(GetField(xrec, 308));
        }

        /// <summary>
        /// Name of the surface this one has been merged into, or null. ListTopLevelSurfaceNames
        /// uses null to pick top-level surfaces.
        /// </summary>
        public static string GetAbsorbedParent(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            var parent = xrec == null ? null : GetField(xrec, 309);
            return !string.IsNullOrEmpty(parent) ? parent : null;
        }

        /// <summary>
        /// Does nothing when the surface has no record. New names are appended in order and names
        /// already present are skipped, so repeated calls are harmless; the comparison is
        /// case-sensitive.
        /// </summary>
        public static void AddMemberNames(Transaction tr, Database db, string name, IEnumerable<string> newMembers)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return;
            var points = DecodeList(GetField(xrec, 300));
            var source = DecodeList(GetField(xrec, 301));
            var applied = DecodeList(GetField(xrec, 303));
            var group = GetField(xrec, 304);
            var mode = GetField(xrec, 302);
            var kind = GetField(xrec, 305);
            var lineA = GetField(xrec, 306);
            var lineB = GetField(xrec, 307);
            var members = DecodeList(GetField(xrec, 308));
            // Example: members [A, B] plus [B, C] gives [A, B, C].
            foreach (var m in newMembers)
                if (!members.Contains(m)) members.Add(m);
            var parent = GetField(xrec, 309);
            var (elev, ratio, side) = GetSlopeToElevationParams(tr, db, name);
            var (target, dRatio, dSide) = GetDaylightParams(tr, db, name);
            var dStep = GetDaylightInteriorStep(tr, db, name);
            var (extTarget, extRatio, extAuto) = GetExtendDaylightParams(tr, db, name);
            var extStep = GetExtendInteriorStep(tr, db, name);
            var extPoints = GetExtendDaylightPointHandles(tr, db, name);
            var (topSrc, bottomSrc) = GetPerimeterSourceParams(tr, db, name);
            var edges = GetPinnedEdges(tr, db, name);
            var (volTopName, volBottomName) = GetVolumeSourceNames(tr, db, name);
            WriteSurfaceRecord(tr, db, name, points, source, applied, group, mode, kind, lineA, lineB, members,
                parent, elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto, extPoints,
                dStep, extStep, topSrc, bottomSrc, edges, volTopName, volBottomName);
        }

        /// <summary>
        /// Rewrites the record with only the parent replaced. Passing null or empty removes code
        /// 309, which makes the surface top-level again.
        /// </summary>
        public static void SetAbsorbedParent(Transaction tr, Database db, string name, string parentName)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return;
            var points = DecodeList(GetField(xrec, 300));
            var source = DecodeList(GetField(xrec, 301));
            var applied = DecodeList(GetField(xrec, 303));
            var group = GetField(xrec, 304);
            var mode = GetField(xrec, 302);
            var kind = GetField(xrec, 305);
            var lineA = GetField(xrec, 306);
            var lineB = GetField(xrec, 307);
            var members = DecodeList(GetField(xrec, 308));
            var (elev, ratio, side) = GetSlopeToElevationParams(tr, db, name);
            var (target, dRatio, dSide) = GetDaylightParams(tr, db, name);
            var dStep = GetDaylightInteriorStep(tr, db, name);
            var (extTarget, extRatio, extAuto) = GetExtendDaylightParams(tr, db, name);
            var extStep = GetExtendInteriorStep(tr, db, name);
            var extPoints = GetExtendDaylightPointHandles(tr, db, name);
            var (topSrc, bottomSrc) = GetPerimeterSourceParams(tr, db, name);
            var edges = GetPinnedEdges(tr, db, name);
            var (volTopName, volBottomName) = GetVolumeSourceNames(tr, db, name);
            WriteSurfaceRecord(tr, db, name, points, source, applied, group, mode, kind, lineA, lineB, members,
                parentName, elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto, extPoints,
                dStep, extStep, topSrc, bottomSrc, edges, volTopName, volBottomName);
        }

        /// <summary>
        /// Creates the dictionary if it is missing, even when forWrite is false, so a read-only
        /// caller can still write to the named objects dictionary and needs an open transaction
        /// that allows writes.
        /// </summary>
        private static DBDictionary GetRootDictionary(Transaction tr, Database db, bool forWrite)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // The named objects dictionary is opened for read and upgraded only when the entry has
            // to be created.
            if (!nod.Contains(RootDictName))
            {
                // UpgradeOpen is needed before SetAt can change the dictionary.
                nod.UpgradeOpen();
                var newDict = new DBDictionary();
                nod.SetAt(RootDictName, newDict);
                // Registering the new dictionary with the transaction makes it commit or roll back
                // together with the caller's other changes.
                tr.AddNewlyCreatedDBObject(newDict, true);
            }
            var rootId = nod.GetAt(RootDictName);
            // The ObjectId is looked up again so that the same path serves both the existing
            // dictionary and a new one.
            return (DBDictionary)tr.GetObject(rootId, forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
        }

        /// <summary>
        /// Returns every stored surface, including merged ones.
        /// </summary>
        public static List<string> ListSurfaceNames(Transaction tr, Database db)
        {
            var dict = GetRootDictionary(tr, db, forWrite: false);
            var names = new List<string>();
            foreach (DBDictionaryEntry e in dict) names.Add(e.Key);
            // Sorting is ordinal and case-insensitive, so "b" and "B" sort next to each other
            // whatever the culture.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Keeps the sorted order of ListSurfaceNames. Each name's record is read again to check
        /// its parent.
        /// </summary>
        public static List<string> ListTopLevelSurfaceNames(Transaction tr, Database db)
        {
            var names = new List<string>();
            foreach (var name in ListSurfaceNames(tr, db))
                if (GetAbsorbedParent(tr, db, name) == null) names.Add(name);
            return names;
        }

        public static bool SurfaceExists(Transaction tr, Database db, string name)
        {
            return GetRootDictionary(tr, db, false).Contains(name);
        }

        /// <summary>
        /// Face handles come from code 300. Only when that list is empty are they taken from the
        /// group in code 304, skipping erased or null members; any missing or unresolvable link
        /// gives an empty list.
        /// </summary>
        public static List<string> GetSurfaceHandles(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            if (xrec == null) return new List<string>();
            var handles = DecodeList(GetField(xrec, 300));
            // A stored list wins even if the group holds other entities.
            if (handles.Count > 0) return handles;
            var groupHandle = GetField(xrec, 304);
            if (string.IsNullOrWhiteSpace(groupHandle)) return handles;
            if (!TryGetIdByHandle(db, groupHandle, out var objectId) || objectId.IsNull || objectId.IsErased)
                return handles;
            // A handle that now points to something other than a Group is treated like a missing
            // group.
            if (tr.GetObject(objectId, OpenMode.ForRead) is not Group group) return handles;
            foreach (ObjectId id in group.GetAllEntityIds())
            {
                if (id.IsNull || id.IsErased) continue;
                handles.Add(id.Handle.ToString());
            }
            return handles;
        }

        /// <summary>
        /// Handles of the source points, code 301, unresolved; ResolveLiveSourcePoints turns them
        /// into positions.
        /// </summary>
        public static List<string> GetSurfaceSourcePointHandles(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            return xrec == null ? new List<string>() : DecodeList(GetField(xrec, 301));
        }

        /// <summary>
        /// Handles that do not resolve, are erased or are not DBPoints are skipped. The result may
        /// therefore be shorter than the input, but it stays in input order with each handle next
        /// to its position.
        /// </summary>
        public static List<(string handle, Point3d position)> ResolveLiveSourcePoints(
            Transaction tr, Database db, IEnumerable<string> handles)
        {
            var result = new List<(string, Point3d)>();
            foreach (var handle in handles)
            {
                if (!TryGetIdByHandle(db, handle, out var objectId) || objectId.IsErased) continue;
                if (tr.GetObject(objectId, OpenMode.ForRead) is not DBPoint point) continue;
                result.Add((handle, point.Position));
            }
            return result;
        }

        /// <summary>
        /// Returns false, without changing anything, when the handle is unreadable or erased or the
        /// entity is not a DBPoint.
        /// </summary>
        public static bool TryMoveSourcePoint(Transaction tr, Database db, string handleStr, Point3d newPosition)
        {
            if (!TryGetIdByHandle(db, handleStr, out var objectId) || objectId.IsErased) return false;
            // Opening for write comes before the type check, so a write open is attempted even for
            // entities that then turn out not to be points.
            if (tr.GetObject(objectId, OpenMode.ForWrite) is not DBPoint point) return false;
            point.Position = newPosition;
            return true;
        }

        /// <summary>
        /// Boundary names or handles from code 303, unresolved.
        /// </summary>
        public static List<string> GetSurfaceAppliedBoundaries(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            return xrec == null ? new List<string>() : DecodeList(GetField(xrec, 303));
        }

        /// <summary>
        /// Returns the group handle, or null when it is missing or empty.
        /// </summary>
        public static string GetSurfaceGroupHandle(Transaction tr, Database db, string name)
        {
            var xrec = GetXrecord(tr, db, name);
            var group = xrec == null ? null : GetField(xrec, 304);
            return !string.IsNullOrEmpty(group) ? group : null;
        }

        /// <summary>
        /// Builds a group from the face handles that still resolve and returns the group's handle,
        /// or null when none do. Storing that handle is left to the caller, through
        /// WriteSurfaceRecord.
        /// </summary>
        public static string CreateSurfaceGroup(Transaction tr, Database db, string surfaceName,
            IEnumerable<string> faceHandles)
        {
            var ids = new ObjectIdCollection();
            foreach (var handle in faceHandles)
            {
                if (!TryGetIdByHandle(db, handle, out var id) || id.IsErased) continue;
                ids.Add(id);
            }
            // Returns before the group dictionary is touched, so an empty input creates no empty
            // group.
            if (ids.Count == 0) return null;

            var groupDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            var group = new Group($"GEOVOL: {surfaceName}", true);
            // The key "*" makes AutoCAD give the group an anonymous name, so groups for surfaces
            // with the same name do not clash.
            groupDict.SetAt("*", group);
            tr.AddNewlyCreatedDBObject(group, true);
            // Entities are appended only after the group is added to the database and the
            // transaction.
            group.Append(ids);
            return group.Handle.ToString();
        }

        /// <summary>
        /// Applies only to LINES surfaces that have either a full elevation set (elevation, ratio
        /// and side) or a full daylight set (target, ratio and side). In that case the entity for
        /// line B is erased; line A and the record are left alone.
        /// </summary>
        public static void EraseComputedSecondLineIfAny(Transaction tr, Database db, string name)
        {
            if (GetSurfaceKind(tr, db, name) != KindLines) return;
            var (elevation, ratio, sideSign) = GetSlopeToElevationParams(tr, db, name);
            var (dayTarget, dayRatio, daySideSign) = GetDaylightParams(tr, db, name);
            // && binds tighter than ||, so the first three checks form one group and the condition
            // is "elevation set complete OR daylight set complete".
            if (!(elevation.HasValue && ratio.HasValue && sideSign.HasValue ||
                  (!string.IsNullOrEmpty(dayTarget) && dayRatio.HasValue && daySideSign.HasValue))) return;
            var (_, handleB) = GetSurfaceLineHandles(tr, db, name);
            if (string.IsNullOrEmpty(handleB)) return;
            if (!TryGetIdByHandle(db, handleB, out var objectId) || objectId.IsErased) return;
            tr.GetObject(objectId, OpenMode.ForWrite).Erase();
        }

        /// <summary>
        /// The face handles are read first, so faces known only through the group are found; then
        /// the group object is erased, then every face handle that still resolves.
        /// </summary>
        public static void EraseSurfaceEntities(Transaction tr, Database db, string name)
        {
            var faceHandles = GetSurfaceHandles(tr, db, name);
            var group = GetSurfaceGroupHandle(tr, db, name);
            if (group != null && TryGetIdByHandle(db, group, out var groupId) && !groupId.IsErased)
                tr.GetObject(groupId, OpenMode.ForWrite).Erase();

            foreach (var handle in faceHandles)
            {
                if (!TryGetIdByHandle(db, handle, out var objectId) || objectId.IsErased) continue;
                tr.GetObject(objectId, OpenMode.ForWrite).Erase();
            }
        }

        /// <summary>
        /// Does nothing for an unknown name. Only the Xrecord is removed; the entities it lists are
        /// erased by EraseSurfaceEntities.
        /// </summary>
        public static void DeleteSurface(Transaction tr, Database db, string name)
        {
            var dict = GetRootDictionary(tr, db, forWrite: true);
            if (!dict.Contains(name)) return;
            var recordId = dict.GetAt(name);
            // The entry is removed from the dictionary before the Xrecord object is erased.
            dict.Remove(name);
            tr.GetObject(recordId, OpenMode.ForWrite).Erase();
        }

        /// <summary>
        /// All fields are read from the old record before anything is written. The old record is
        /// deleted before the new one is written: names are keys of a case-insensitive dictionary,
        /// so a change of letter case alone would otherwise delete the new record.
        /// </summary>
        public static void RenameSurface(Transaction tr, Database db, string oldName, string newName)
        {
            var xrec = GetXrecord(tr, db, oldName);
            if (xrec == null) return;
            var points = DecodeList(GetField(xrec, 300));
            var source = DecodeList(GetField(xrec, 301));
            var applied = DecodeList(GetField(xrec, 303));
            var group = GetField(xrec, 304);
            var mode = GetField(xrec, 302);
            var kind = GetField(xrec, 305);
            var lineA = GetField(xrec, 306);
            var lineB = GetField(xrec, 307);
            var members = DecodeList(GetField(xrec, 308));
            var parent = GetField(xrec, 309);
            var (elev, ratio, side) = GetSlopeToElevationParams(tr, db, oldName);
            var (target, dRatio, dSide) = GetDaylightParams(tr, db, oldName);
            var dStep = GetDaylightInteriorStep(tr, db, oldName);
            var (extTarget, extRatio, extAuto) = GetExtendDaylightParams(tr, db, oldName);
            var extStep = GetExtendInteriorStep(tr, db, oldName);
            var extPoints = GetExtendDaylightPointHandles(tr, db, oldName);
            var (topSrc, bottomSrc) = GetPerimeterSourceParams(tr, db, oldName);
            var edges = GetPinnedEdges(tr, db, oldName);
            var (volTopName, volBottomName) = GetVolumeSourceNames(tr, db, oldName);
            DeleteSurface(tr, db, oldName);
            WriteSurfaceRecord(tr, db, newName, points, source, applied, group, mode, kind, lineA, lineB, members,
                parent, elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto, extPoints,
                dStep, extStep, topSrc, bottomSrc, edges, volTopName, volBottomName);
            EdgeEditRegistry.Rename(tr, db, oldName, newName);
        }

        private const string ForbiddenNameChars = "<>/\\\":;?*|,=`";
        /// <summary>
        /// Only checks for forbidden characters; empty names and length are not checked. On success
        /// error is "", and on failure it names the first forbidden character found.
        /// </summary>
        public static bool ValidateSurfaceName(string name, out string error)
        {
            error = "";
            foreach (char c in name)
            {
                if (ForbiddenNameChars.IndexOf(c) >= 0)
                {
                    error = $"имя не может содержать символ «{c}» (запрещены: {ForbiddenNameChars}) — " +
                        "например, замените запятую в дробном числе на точку.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the record for name with one built from the arguments; face and source-point
        /// handles must not be null. A nullable value is stored only when set, and dependent values
        /// only when their parent value is, so these fields are dropped silently unless the parent
        /// is set: slope ratio and side without an elevation, daylight fields without a target,
        /// extension fields without a target, and volume B without volume A.
        /// </summary>
        public static void WriteSurfaceRecord(Transaction tr, Database db, string name,
            IEnumerable<string> faceHandles, IEnumerable<string> sourcePointHandles,
            IEnumerable<string> appliedBoundaries,
            string groupHandle = null, string visibilityMode = null,
            string kind = null, string lineHandleA = null, string lineHandleB = null,
            IEnumerable<string> memberNames = null, string absorbedParent = null,
            double? computedElevation = null, double? computedRatio = null, double? computedSideSign = null,
            string daylightTargetSurface = null, double? daylightRatio = null, double? daylightSideSign = null,
            string extendTargetSurface = null, double? extendRatio = null, bool? extendAutoRebuild = null,
            IEnumerable<string> extendPointHandles = null, double daylightInteriorStep = 0.0,
            double extendInteriorStep = 0.0,
            string topPerimeterSource = null, string bottomPerimeterSource = null,
            IEnumerable<(string a, string b)> pinnedEdges = null,
            string volumeSourceA = null, string volumeSourceB = null)
        {
            // Deleting first lets the same method create a record and overwrite one; SetAt alone
            // would not remove the old Xrecord object.
            DeleteSurface(tr, db, name);
            var dict = GetRootDictionary(tr, db, forWrite: true);
            // Codes 300 and 301 are written even when empty, as "", and DecodeList reads that back
            // as an empty list.
            var fields = new List<TypedValue>
            {
                new(300, EncodeList(faceHandles)),
                new(301, EncodeList(sourcePointHandles))
            };
            // Unlike the string fields, an empty boundary list is still written, as "".
            if (appliedBoundaries != null) fields.Add(new TypedValue(303, EncodeList(appliedBoundaries)));
            if (!string.IsNullOrEmpty(groupHandle)) fields.Add(new TypedValue(304, groupHandle));
            if (!string.IsNullOrEmpty(visibilityMode)) fields.Add(new TypedValue(302, visibilityMode));
            if (!string.IsNullOrEmpty(kind)) fields.Add(new TypedValue(305, kind));
            if (!string.IsNullOrEmpty(lineHandleA)) fields.Add(new TypedValue(306, lineHandleA));
            if (!string.IsNullOrEmpty(lineHandleB)) fields.Add(new TypedValue(307, lineHandleB));
            // An empty member list writes no field, which reads back as an empty list anyway.
            if (memberNames != null)
            {
                var encoded = EncodeList(memberNames);
                if (encoded.Length > 0) fields.Add(new TypedValue(308, encoded));
            }
            if (!string.IsNullOrEmpty(absorbedParent)) fields.Add(new TypedValue(309, absorbedParent));
            // Ratio and side hang off elevation: GetSlopeToElevationParams reads all three, and
            // EraseComputedSecondLineIfAny needs all three.
            if (computedElevation.HasValue)
            {
                fields.Add(new TypedValue(410, computedElevation.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (computedRatio.HasValue)
                    fields.Add(new TypedValue(411, computedRatio.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (computedSideSign.HasValue)
                    fields.Add(new TypedValue(412, computedSideSign.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (!string.IsNullOrEmpty(daylightTargetSurface))
            {
                fields.Add(new TypedValue(413, daylightTargetSurface));
                if (daylightRatio.HasValue)
                {
                    var field = daylightRatio.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The step is added only when positive. Example: ratio 1.5 with step 2 is
                    // stored as "1.5|2", and ratio 1.5 with step 0 as "1.5", which
                    // ParseRatioAndInteriorStep reads back with step 0.
                    if (daylightInteriorStep > 0.0)
                        field = field + "|" + daylightInteriorStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Add(new TypedValue(414, field));
                }
                if (daylightSideSign.HasValue)
                    fields.Add(new TypedValue(415, daylightSideSign.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (!string.IsNullOrEmpty(extendTargetSurface))
            {
                fields.Add(new TypedValue(416, extendTargetSurface));
                if (extendRatio.HasValue)
                {
                    var field = extendRatio.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (extendInteriorStep > 0.0)
                        field = field + "|" + extendInteriorStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Add(new TypedValue(417, field));
                }
                // Stored as "1"/"0" so that GetExtendDaylightParams can test for "0"; a null flag
                // is stored as "1".
                fields.Add(new TypedValue(418, extendAutoRebuild ?? true ? "1" : "0"));
                // Always written with an extension target, even as "" when there are no point
                // handles.
                fields.Add(new TypedValue(419, EncodeList(extendPointHandles ?? new List<string>())));
            }
            if (!string.IsNullOrEmpty(topPerimeterSource)) fields.Add(new TypedValue(430, topPerimeterSource));
            if (!string.IsNullOrEmpty(bottomPerimeterSource)) fields.Add(new TypedValue(431, bottomPerimeterSource));
            if (pinnedEdges != null)
            {
                var encoded = EncodePinnedEdges(pinnedEdges);
                if (encoded.Length > 0) fields.Add(new TypedValue(432, encoded));
            }
            if (!string.IsNullOrEmpty(volumeSourceA))
            {
                fields.Add(new TypedValue(433, volumeSourceA));
                if (!string.IsNullOrEmpty(volumeSourceB)) fields.Add(new TypedValue(434, volumeSourceB));
            }
            // Every value is a string, which is what GetField expects, because it returns only
            // string values.
            var xrec = new Xrecord { Data = new ResultBuffer(fields.ToArray()) };
            dict.SetAt(name, xrec);
            tr.AddNewlyCreatedDBObject(xrec, true);
        }

        /// <summary>
        /// Returns null when the name is not stored or the entry is not an Xrecord. Through
        /// GetRootDictionary the first call may create the root dictionary.
        /// </summary>
        private static Xrecord GetXrecord(Transaction tr, Database db, string name)
        {
            var dict = GetRootDictionary(tr, db, forWrite: false);
            if (!dict.Contains(name)) return null;
            var recordId = dict.GetAt(name);
            return tr.GetObject(recordId, OpenMode.ForRead) as Xrecord;
        }

        /// <summary>
        /// Returns the first value with this group code, or null when the code is absent, the
        /// record has no data or the value is not a string.
        /// </summary>
        private static string GetField(Xrecord xrec, int code)
        {
            if (xrec.Data == null) return null;
            foreach (TypedValue tv in xrec.Data)
                if (tv.TypeCode == code) return tv.Value as string;
            return null;
        }

        /// <summary>
        /// Handles are hexadecimal text. Example: "1A3" becomes 0x1A3 = 419. Text that cannot be
        /// parsed is caught and reported as false rather than thrown.
        /// </summary>
        private static bool TryGetIdByHandle(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                // Convert.ToInt64 with base 16 throws on non-hex text or overflow, which the catch
                // below turns into false.
                var handle = new Handle(Convert.ToInt64(handleStr, 16));
                return db.TryGetObjectId(handle, out id);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every item is followed by ';'. Example: ["1A","2B"] becomes "1A;2B;", and an empty input
        /// becomes "". Items must not contain ';'.
        /// </summary>
        private static string EncodeList(IEnumerable<string> items)
        {
            var sb = new StringBuilder();
            foreach (var item in items) sb.Append(item).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of EncodeList. Empty parts are dropped, so the trailing ';' adds nothing and
        /// empty items are lost.
        /// </summary>
        private static List<string> DecodeList(string str)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(str)) return list;
            foreach (var part in str.Split(';'))
                if (!string.IsNullOrEmpty(part)) list.Add(part);
            return list;
        }
    }
}
