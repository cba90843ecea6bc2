/*
 * Builds contour lines from the 3D faces in the current space, builds surfaces of 3D faces from a
 * text file of points, and switches the visibility of registered surfaces and boundaries. Contour
 * building reads each face, drops faces that are degenerate in plan or repeated, stores the plan
 * slope of each triangle, groups them by layer and draws the two largest layers through
 * DrawContoursCore. The point import deduplicates points by XY, triangulates them, trims long-edge
 * triangles, and writes the faces and a registry record while SurfaceWatcher is suppressed. Each
 * visibility method locks the document, updates entities in one transaction, regenerates the
 * drawing, then refreshes the surface list.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
	/// <summary>
	/// Reads faces in one transaction and draws in a second one, so the face data is gathered into
	/// plain ContourTri values before anything is erased or added.
	/// </summary>
	public static void BuildContoursFromFaces()
	{
		Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
		if (mdiActiveDocument == null)
		{
			return;
		}
		Database database = mdiActiveDocument.Database;
		Stopwatch stopwatch = Stopwatch.StartNew();
		Dictionary<string, List<ContourTri>> facesByLayer = new Dictionary<string, List<ContourTri>>(StringComparer.OrdinalIgnoreCase);
		HashSet<string> seenFaceKeys = new HashSet<string>(StringComparer.Ordinal);
		int duplicates = 0;
		using (Transaction transaction = database.TransactionManager.StartTransaction())
		{
			// Walks the current space, model or paper, not only model space; entities other than
			// Face are skipped.
			foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead))
			{
				if (id.IsErased)
				{
					continue;
				}
				Face face = transaction.GetObject(id, OpenMode.ForRead) as Face;
				if (face == null)
				{
					continue;
				}
				// Only the first three vertices of each face are used, so a four-corner face
				// contributes one triangle.
				ContourTri contourTri = new ContourTri
				{
					A = face.GetVertexAt(0),
					B = face.GetVertexAt(1),
					C = face.GetVertexAt(2)
				};
				// Twice the signed plan area, the z part of the cross product AB×AC; for A(0,0),
				// B(1,0), C(0,1) it is 1*1 - 0*0 = 1. Faces below 1E-12 are vertical or collapsed
				// in plan and are skipped, which also keeps the divisions below from dividing by
				// zero.
				double area2 = (contourTri.B.X - contourTri.A.X) * (contourTri.C.Y - contourTri.A.Y) - (contourTri.C.X - contourTri.A.X) * (contourTri.B.Y - contourTri.A.Y);
				if (Math.Abs(area2) >= 1E-12)
				{
					// Faces that produce an identical TriKey are counted and skipped, so each
					// triangle is kept once.
					string key = TriKey(contourTri);
					if (!seenFaceKeys.Add(key))
					{
						duplicates++;
						continue;
					}
					double abX = contourTri.B.X - contourTri.A.X;
					double abY = contourTri.B.Y - contourTri.A.Y;
					double abZ = contourTri.B.Z - contourTri.A.Z;
					double acX = contourTri.C.X - contourTri.A.X;
					double acY = contourTri.C.Y - contourTri.A.Y;
					double acZ = contourTri.C.Z - contourTri.A.Z;
					// Dx and Dy are the plane's slope dz/dx and dz/dy, found by Cramer's rule with
					// the same area2. For A(0,0,0), B(1,0,2), C(0,1,3): area2 = 1, Dx = 2*1 - 3*0
					// = 2, Dy = 1*3 - 0*2 = 3.
					contourTri.Dx = (abZ * acY - acZ * abY) / area2;
					contourTri.Dy = (abX * acZ - acX * abZ) / area2;
					// A null layer falls back to "0"; because the dictionary ignores case, layer
					// names that differ only in case share one group.
					string layer = face.Layer ?? "0";
					if (!facesByLayer.TryGetValue(layer, out var value))
					{
						value = (facesByLayer[layer] = new List<ContourTri>());
					}
					value.Add(contourTri);
				}
			}
			transaction.Commit();
		}
		if (duplicates > 0)
		{
			WriteLine($"[GEOVOL] Дублей граней отброшено: {duplicates} (иначе каждая горизонталь рисовалась бы дважды).");
		}
		if (facesByLayer.Count == 0)
		{
			WriteLine("[GEOVOL] В чертеже нет 3D-граней.");
			return;
		}
		// Reports the three layers with the most faces and the time spent reading.
		WriteLine($"[GEOVOL] Прочитано слоёв с гранями: {facesByLayer.Count} " + "(" + string.Join(", ", facesByLayer.OrderByDescending((KeyValuePair<string, List<ContourTri>> k) => k.Value.Count).Take(3).Select((KeyValuePair<string, List<ContourTri>> k) => k.Key + " " + k.Value.Count)) + $"), {stopwatch.Elapsed.TotalSeconds:0.0} с.");
		using (Transaction drawTransaction = database.TransactionManager.StartTransaction())
		{
			// All four contour and label layers are ensured before EraseOldContours and before any
			// drawing.
			EnsureContourLayer(drawTransaction, database, "Горизонтали_рельеф", ContourColorRelief, LineWeight.LineWeight025);
			EnsureContourLayer(drawTransaction, database, "Горизонтали_рельеф_подписи", ContourColorRelief, LineWeight.LineWeight018);
			EnsureContourLayer(drawTransaction, database, "Горизонтали_проект", ContourColorDesign, LineWeight.LineWeight025);
			EnsureContourLayer(drawTransaction, database, "Горизонтали_проект_подписи", ContourColorDesign, LineWeight.LineWeight018);
			EraseOldContours(drawTransaction, database);
			BlockTableRecord modelSpace = (BlockTableRecord)drawTransaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
			ObjectId textStyleId = GetOrCreateTextStyle(drawTransaction, database);
			int[] totals = new int[4];
			int layerIndex = 0;
			// Only the two layers with the most faces are drawn: the first is treated as relief
			// and the second as design, which decides the layer names and colours used by
			// DrawContoursCore.
			foreach (KeyValuePair<string, List<ContourTri>> layerGroup in facesByLayer.OrderByDescending((KeyValuePair<string, List<ContourTri>> k) => k.Value.Count).Take(2))
			{
				layerIndex++;
				bool isDesign = layerIndex > 1;
				double minZ = layerGroup.Value.Min((ContourTri t) => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
				double maxZ = layerGroup.Value.Max((ContourTri t) => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
				// A layer whose Z range is under 1E-09 has no levels to contour and is reported as
				// flat.
				if (maxZ - minZ < 1E-09)
				{
					WriteLine("[GEOVOL] «" + layerGroup.Key + "»: плоская.");
					continue;
				}
				// The default step comes from NiceStep of one twentieth of the Z range, e.g. a
				// range of 37 passes 1.85; a stored "Step" setting takes precedence. The default
				// text height is half the step rounded to one decimal with a floor of 0.3: a step
				// of 1 gives 0.5, a step of 0.5 gives 0.2 and then 0.3.
				double step = LoadSetting("Step", NiceStep((maxZ - minZ) / 20.0));
				double textHeight = LoadSetting("TextHeight", Math.Max(0.3, Math.Round(step * 0.5, 1)));
				Stopwatch layerWatch = Stopwatch.StartNew();
				// Empty boundary lists are passed, and the shared totals array accumulates levels,
				// lines, labels and hachures across both layers for the final line.
				string summary = DrawContoursCore(drawTransaction, database, modelSpace, textStyleId, layerGroup.Value, new List<List<Point2d>>(), new List<List<Point2d>>(), isDesign, step, textHeight, true, totals);
				WriteLine("[GEOVOL] " + (isDesign ? "проект" : "рельеф") + $" «{layerGroup.Key}» (шаг {Fmt3(step)}, текст {textHeight.ToString("0.#", CultureInfo.InvariantCulture)}): {summary}, {layerWatch.Elapsed.TotalSeconds:0.0} с.");
			}
			drawTransaction.Commit();
			WriteLine($"[GEOVOL] Итого: уровней {totals[0]}, линий {totals[1]}, подписей {totals[2]}, " + $"бергштрихов {totals[3]}. Полное время {stopwatch.Elapsed.TotalSeconds:0.0} с.");
		}
	}

	[CommandMethod("GEOVOLSURFFROMTXT")]
	[CommandMethod("ПОВЕРХНОСТЬИЗФАЙЛА")]
	public void CmdSurfaceFromTxt()
	{
		// The Russian command name maps to the same handler as the English one.
		SafeRun("Поверхность из файла точек", BuildSurfaceFromTxt);
	}

	public static void BuildSurfaceFromTxt()
	{
		Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
		if (mdiActiveDocument == null)
		{
			return;
		}
		Editor editor = mdiActiveDocument.Editor;
		Database database = mdiActiveDocument.Database;
		PromptResult pathPrompt = editor.GetString(new PromptStringOptions("\nФайл точек «X Y Z» или «СЛОЙ X Y Z»: ")
		{
			AllowSpaces = true
		});
		if (pathPrompt.Status != PromptStatus.OK)
		{
			return;
		}
		// Surrounding quotes are stripped so a path pasted in quotes still resolves.
		string path = pathPrompt.StringResult.Trim().Trim('"');
		if (!File.Exists(path))
		{
			WriteLine("[GEOVOL] Файл не найден: " + path);
			return;
		}
		string defaultName = Path.GetFileNameWithoutExtension(path);
		PromptResult namePrompt = editor.GetString(new PromptStringOptions("\nИмя поверхности (для формата X Y Z) <" + defaultName + ">: ")
		{
			AllowSpaces = true
		});
		// The name is used only when the file has no layer column; an empty or cancelled answer
		// falls back to the file name.
		string name = ((namePrompt.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(namePrompt.StringResult)) ? namePrompt.StringResult.Trim() : defaultName);
		Dictionary<string, List<Point3d>> pointsByLayer = new Dictionary<string, List<Point3d>>(StringComparer.OrdinalIgnoreCase);
		List<Point3d> plainPoints = new List<Point3d>();
		bool hasLayers = false;
		int skippedLines = 0;
		foreach (string line in File.ReadLines(path))
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0)
			{
				continue;
			}
			// Comma is a separator, so coordinates must use a period as the decimal mark, matching
			// the invariant-culture parsing below.
			string[] parts = trimmed.Split(new char[4] { ' ', '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
			// The four-field form is tested first, so a line such as "7 100.0 200.0 5.0" is read
			// as layer "7". Once any line is layered, hasLayers is set and the plain X Y Z points
			// are no longer used.
			if (parts.Length >= 4 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
			{
				hasLayers = true;
				if (!pointsByLayer.TryGetValue(parts[0], out var value))
				{
					pointsByLayer[parts[0]] = value = new List<Point3d>();
				}
				value.Add(new Point3d(x, y, z));
			}
			else if (parts.Length >= 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
			{
				plainPoints.Add(new Point3d(x, y, z));
			}
			else
			{
				// Lines that fit neither form are counted and reported at the end.
				skippedLines++;
			}
		}
		List<(string, List<Point3d>)> groups = new List<(string, List<Point3d>)>();
		if (hasLayers)
		{
			// Layer groups are processed from most points to fewest, which also sets the numbering
			// in the surface names.
			foreach (KeyValuePair<string, List<Point3d>> entry in pointsByLayer.OrderByDescending((KeyValuePair<string, List<Point3d>> k) => k.Value.Count))
			{
				groups.Add((entry.Key, entry.Value));
			}
		}
		else
		{
			groups.Add((name, plainPoints));
		}
		if (groups.Count == 0)
		{
			WriteLine("[GEOVOL] В файле нет точек.");
			return;
		}
		int built = 0;
		int groupIndex = 0;
		foreach (var group in groups)
		{
			groupIndex++;
			// Points are keyed by XY rounded to four decimals and the first one wins, so (1.00001,
			// 2, 5) and (1.00004, 2, 9) share the key "1.0000|2.0000" and the second is dropped
			// whatever its Z.
			HashSet<string> seenXY = new HashSet<string>();
			List<Point3d> pts = new List<Point3d>();
			foreach (Point3d point in group.Item2)
			{
				string key = point.X.ToString("0.0000", CultureInfo.InvariantCulture) + "|" + point.Y.ToString("0.0000", CultureInfo.InvariantCulture);
				if (seenXY.Add(key))
				{
					pts.Add(point);
				}
			}
			// Fewer than three distinct plan points cannot form a triangle; an empty plain-format
			// group is also caught here.
			if (pts.Count < 3)
			{
				WriteLine($"[GEOVOL] «{group.Item1}»: точек {pts.Count} — пропущена.");
				continue;
			}
			// Triangle corners are indices into pts, the deduplicated list, so pts must stay
			// unchanged from here on.
			List<DelaunayTriangulator.Triangle> triangles = DelaunayTriangulator.Triangulate(pts);
			if (triangles == null || triangles.Count == 0)
			{
				WriteLine("[GEOVOL] «" + group.Item1 + "»: триангуляция не удалась — пропущена.");
				continue;
			}
			List<double> edges = new List<double>(triangles.Count * 3);
			foreach (DelaunayTriangulator.Triangle triangle in triangles)
			{
				edges.Add(pts[triangle.A].DistanceTo(pts[triangle.B]));
				edges.Add(pts[triangle.B].DistanceTo(pts[triangle.C]));
				edges.Add(pts[triangle.C].DistanceTo(pts[triangle.A]));
			}
			edges.Sort();
			// The cut-off is three times the median edge length, where shared edges are counted
			// once per triangle. With nine sorted edges the median is edges[4]; if that is 10, any
			// triangle with an edge over 30 is dropped as a needle, typically along the hull.
			double maxEdge = edges[edges.Count / 2] * 3.0;
			List<DelaunayTriangulator.Triangle> kept = triangles.Where((DelaunayTriangulator.Triangle t) => pts[t.A].DistanceTo(pts[t.B]) <= maxEdge && pts[t.B].DistanceTo(pts[t.C]) <= maxEdge && pts[t.C].DistanceTo(pts[t.A]) <= maxEdge).ToList();
			// At least two triangles must survive the cut-off or the group is skipped.
			if (kept.Count < 2)
			{
				WriteLine($"[GEOVOL] «{group.Item1}»: после отсечения игл граней {kept.Count} — пропущена.");
				continue;
			}
			// Layered groups are named S{index}_{layer}, with trailing underscores trimmed; the
			// index counts skipped groups too.
			string surfaceName = (hasLayers ? $"S{groupIndex}_{SurfaceBuilder.SanitizeLayerName(group.Item1)}".TrimEnd('_') : name);
			// Watcher reactions are suppressed while faces and the registry record are written.
			using (SurfaceWatcher.Suppress())
			{
				using Transaction transaction = database.TransactionManager.StartTransaction();
				BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
				string layerName = "Поверхность_" + SurfaceBuilder.SanitizeLayerName(surfaceName);
				SurfaceBuilder.EnsureLayer(transaction, database, layerName);
				List<string> faceHandles = SurfaceBuilder.MakeFaces(transaction, modelSpace, pts, kept, layerName);
				SurfaceRegistry.WriteSurfaceRecord(transaction, database, surfaceName, faceHandles, new List<string>(), null);
				transaction.Commit();
				// The reported elevation range is taken from the deduplicated points, not from the
				// raw file.
				double minZ = pts.Min((Point3d p) => p.Z);
				double maxZ = pts.Max((Point3d p) => p.Z);
				WriteLine($"[GEOVOL] «{surfaceName}»: точек {pts.Count}, граней {faceHandles.Count} (игл отсечено {triangles.Count - kept.Count}), отметки {minZ.ToString("F2", CultureInfo.InvariantCulture)}…{maxZ.ToString("F2", CultureInfo.InvariantCulture)} м.");
				built++;
			}
		}
		WriteLine("[GEOVOL] Готово: поверхностей построено " + $"{built} из {groups.Count} " + (hasLayers ? "(по слоям, раздельно)" : "(одна)") + $", отброшено строк {skippedLines}.");
	}

	/// <summary>
	/// The current mode is read under a short lock that is released before the modal picker opens;
	/// the chosen mode is then applied by ApplyNewVisibilityMode, which takes its own lock.
	/// </summary>
	public static void SetSurfaceVisibilityInteractive(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
			return;
		}
		Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
		if (mdiActiveDocument == null)
		{
			return;
		}
		string currentMode;
		using (mdiActiveDocument.LockDocument())
		{
			Database database = mdiActiveDocument.Database;
			using Transaction transaction = database.TransactionManager.StartTransaction();
			if (!SurfaceRegistry.SurfaceExists(transaction, database, name))
			{
				WriteLine("[GEOVOL] Поверхность «" + name + "» не найдена в реестре.");
				transaction.Commit();
				return;
			}
			currentMode = SurfaceRegistry.GetVisibilityMode(transaction, database, name);
			transaction.Commit();
		}
		VisibilityPickerForm visibilityPickerForm = new VisibilityPickerForm(currentMode);
		if (!visibilityPickerForm.ShowModal())
		{
			WriteLine("[GEOVOL] Отменено.");
			return;
		}
		string selectedMode = visibilityPickerForm.SelectedMode;
		ApplyNewVisibilityMode(name, selectedMode);
		// For these three modes ApplyVisibilityToEntities hides the faces and shows the
		// boundaries, so only the boundary appears.
		if (selectedMode == "BOUNDARY_CONTOURS" || selectedMode == "BOUNDARY_SLOPE" || selectedMode == "BOUNDARY_CONTOURS_SLOPE")
		{
			WriteLine("[GEOVOL] Примечание: горизонтали/откос ещё не реализованы — выбор сохранён и применится сам, когда эта геометрия появится; пока показана только граница.");
		}
	}

	public static void SetSurfaceQuickVisibility(string name, bool visible)
	{
		// The quick toggle maps to the two extreme modes: ALL shows faces and boundaries, HIDDEN
		// hides both.
		ApplyNewVisibilityMode(name, visible ? "ALL" : "HIDDEN");
	}

	/// <summary>
	/// Writes the new mode to the registry and updates the entity flags in the same transaction, so
	/// both commit together; a missing surface still commits and refreshes the list.
	/// </summary>
	private static void ApplyNewVisibilityMode(string name, string newMode)
	{
		Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
		if (mdiActiveDocument == null)
		{
			return;
		}
		using (mdiActiveDocument.LockDocument())
		{
			Database db = mdiActiveDocument.Database;
			using (SurfaceWatcher.Suppress())
			{
				using Transaction transaction = db.TransactionManager.StartTransaction();
				if (!SurfaceRegistry.SurfaceExists(transaction, db, name))
				{
					WriteLine("[GEOVOL] Поверхность «" + name + "» не найдена в реестре.");
					transaction.Commit();
					RefreshSurfaceList();
					return;
				}
				SurfaceRegistry.SetVisibilityMode(transaction, db, name, newMode);
				List<string> faceHandles = SurfaceRegistry.GetSurfaceHandles(transaction, db, name);
				List<string> surfaceAppliedBoundaries = SurfaceRegistry.GetSurfaceAppliedBoundaries(transaction, db, name);
				ApplyVisibilityToEntities(transaction, db, newMode, faceHandles, surfaceAppliedBoundaries);
				transaction.Commit();
			}
			// Regen runs after the commit but inside the document lock, so the drawing shows the
			// new flags.
			mdiActiveDocument.Editor.Regen();
		}
		WriteLine($"[GEOVOL] Поверхность «{name}»: видимость — {SurfaceRegistry.VisibilityModeLabel(newMode)}.");
		RefreshSurfaceList();
	}

	/// <summary>
	/// Changes only the boundary entity's Visible flag and leaves every surface's stored mode
	/// unchanged.
	/// </summary>
	public static void SetBoundaryQuickVisibility(string boundaryName, bool visible)
	{
		Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
		if (mdiActiveDocument == null)
		{
			return;
		}
		using (mdiActiveDocument.LockDocument())
		{
			Database database = mdiActiveDocument.Database;
			using (SurfaceWatcher.Suppress())
			{
				using (Transaction transaction = database.TransactionManager.StartTransaction())
				{
					if (!BoundaryRegistry.Exists(transaction, database, boundaryName))
					{
						WriteLine("[GEOVOL] Граница «" + boundaryName + "» не найдена в реестре.");
						transaction.Commit();
						RefreshSurfaceList();
						return;
					}
					string handle = BoundaryRegistry.GetHandle(transaction, database, boundaryName);
					// A missing handle, unresolved handle or erased entity is passed over
					// silently, yet the result message below is still printed.
					if (handle != null && TryHandleToId(database, handle, out var id) && !id.IsErased && transaction.GetObject(id, OpenMode.ForWrite) is Entity entity)
					{
						entity.Visible = visible;
					}
					transaction.Commit();
				}
			}
			mdiActiveDocument.Editor.Regen();
		}
		WriteLine($"[GEOVOL] Граница «{boundaryName}»: {(visible ? "видима" : "скрыта")}.");
		RefreshSurfaceList();
	}

	private static void ApplyVisibilityToEntities(Transaction tr, Database db, string mode, IEnumerable<string> faceHandles, IEnumerable<string> boundaryNames)
	{
		// Faces are shown only for ALL, and every other mode hides them.
		bool visible = mode == "ALL";
		foreach (string faceHandle in faceHandles)
		{
			if (TryHandleToId(db, faceHandle, out var id) && !id.IsErased && tr.GetObject(id, OpenMode.ForWrite) is Entity entity)
			{
				entity.Visible = visible;
			}
		}
		foreach (string boundaryName in boundaryNames)
		{
			// Boundary names are resolved through BoundaryRegistry; names without a live entity
			// are skipped.
			string handle = BoundaryRegistry.GetHandle(tr, db, boundaryName);
			if (handle != null && TryHandleToId(db, handle, out var id2) && !id2.IsErased && tr.GetObject(id2, OpenMode.ForWrite) is Entity entity2)
			{
				// Boundaries stay visible in every mode except HIDDEN, so a boundary-only mode
				// shows the boundary while the faces are hidden.
				entity2.Visible = mode != "HIDDEN";
			}
		}
	}
}
