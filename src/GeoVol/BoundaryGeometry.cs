/*
 * Fits a triangle mesh, stored as index triples into a point list, to a polygon boundary in XY.
 * ApplyWorkOrInner snaps the boundary vertices to existing mesh points. It then forces each
 * boundary edge into the mesh by flipping the diagonals of convex quads, and can keep only the
 * triangles inside the polygon. ApplyHole gives the boundary vertices heights interpolated from
 * the mesh and adds them, plus their crossings with mesh edges, as new points. It then
 * retriangulates with DelaunayTriangulator.Triangulate and drops the triangles inside the polygon.
 * The caller's point and triangle lists are copied, never modified.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

/// <summary>
/// Frontera Trabajo (ignorar) / Trabajo Interior (void) sobre la malla Delaunay.
/// Todo en XY; las cotas en Z pertenecen a la malla (interpoladas si hace falta).
/// </summary>
internal static class BoundaryGeometry
{
    /// <summary>
    /// Frontera de <b>trabajo</b> sobre la malla Delaunay: recupera cada arista de la frontera
    /// en la malla mediante intercambio de aristas. Si <paramref name="trimOutside"/> es true,
    /// conserva solo los triángulos cuyo centroide XY queda <b>dentro</b> de la frontera
    /// (<see cref="ClipTriangles"/> <c>removeInside=false</c>).
    /// </summary>
    public static List<DelaunayTriangulator.Triangle> ApplyWorkOrInner(
        IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles,
        List<Point3d> boundaryVerts,
        bool closed,
        bool trimOutside)
    {
        // Copy, so the flips in RecoverEdge replace entries in this list rather than in the
        // caller's list.
        List<DelaunayTriangulator.Triangle> result = new(triangles);

        // Fewer than two vertices form no edge, so the mesh comes back as an unchanged copy.
        if (boundaryVerts.Count < 2)
            return result;

        // 1. Snap boundary vertices to nearest mesh point indices
        List<int> boundaryIdx = SnapToNearestIndices(points, boundaryVerts);

        // De-duplicar índices consecutivos (snap puede devolver el mismo punto para vértices próximos)
        List<int> dedupIdx = new();
        // Only consecutive repeats are removed: snapped indices [4,4,7,4] become [4,7,4].
        foreach (int bi in boundaryIdx)
        {
            if (dedupIdx.Count == 0 || dedupIdx[^1] != bi)
                dedupIdx.Add(bi);
        }

        // For a closed boundary the wrap-around edge is added by the modulo below, so a repeated
        // final index is dropped: [4,7,4] becomes [4,7].
        if (closed && dedupIdx.Count > 1 && dedupIdx[0] == dedupIdx[^1])
            dedupIdx.RemoveAt(dedupIdx.Count - 1);

        int N = dedupIdx.Count;
        // Every vertex snapped to the same mesh point, so no edge exists.
        if (N < 2)
            return result;

        // 2. Recover each boundary edge in the Delaunay mesh (Lawson edge flipping)
        int edgeCount = closed ? N : N - 1;
        // A closed boundary has N edges including last-to-first; an open one has N-1.
        for (int e = 0; e < edgeCount; e++)
        {
            int a = dedupIdx[e];
            int b = dedupIdx[(e + 1) % N];
            if (a == b) continue;
            // Mutates result in place; the edge may remain unrecovered if the flip limit is hit or
            // no convex flip exists.
            RecoverEdge(points, result, a, b);
        }

        // 3. Clip triangles using the recovered boundary edges
        if (trimOutside)
        {
            // The clip polygon uses the snapped mesh points, not the raw vertices, so its sides
            // match the edges just recovered.
            List<Point3d> bPts = new(N);
            foreach (int idx in dedupIdx)
                bPts.Add(points[idx]);
            // Keeps the triangles whose centroid lies inside the polygon.
            result = ClipTriangles(points, result, bPts, removeInside: false);
        }
        return result;
    }

    /// <summary>
    /// Trabajo Interior (void): modeliza el hueco definido por la frontera.
    /// Añade a la malla los vértices de la frontera (con Z interpolada de la malla) y las
    /// intersecciones de sus aristas con las aristas existentes, retriangula el conjunto y
    /// elimina los triángulos cuyo centroide queda dentro de la frontera.
    /// Devuelve la lista de puntos actualizada (puede ser más larga por los puntos nuevos)
    /// y la triangulación final.
    /// </summary>
    public static (List<Point3d> Points, List<DelaunayTriangulator.Triangle> Triangles) ApplyHole(
        IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles,
        List<Point3d> boundaryVerts)
    {
        // These copies are what the early exits return.
        List<Point3d> newPoints = new(points);
        List<DelaunayTriangulator.Triangle> newTris = new(triangles);

        if (boundaryVerts.Count < 2)
            return (newPoints, newTris);

        // 1. Re-height boundary verts from mesh
        List<Point3d> bpts = ReheightBoundaryPoints(boundaryVerts, points, triangles);
        int N = bpts.Count;
        if (N < 2)
            return (newPoints, newTris);

        // 2. Merge boundary verts into mesh.
        //    Intersections of each boundary edge with existing mesh edges are included
        //    as intermediate Steiner points.
        List<Point3d> mergedPoints = new(points);
        // New points go after the originals; the old triangles are not reused because the merged
        // set is fully retriangulated.
        mergedPoints.AddRange(bpts);

        // 2a. Intersecciones de aristas de borde con segmentos de malla
        for (int i = 0; i < N - 1; i++)
            mergedPoints.AddRange(SegmentMeshIntersections(bpts[i], bpts[i + 1], points, triangles));
        mergedPoints.AddRange(SegmentMeshIntersections(bpts[N - 1], bpts[0], points, triangles));

        // Points within 1e-6 in 3D are merged, for example a boundary vertex that falls on a mesh
        // vertex and got the same interpolated Z.
        mergedPoints = DedupePoints(mergedPoints);
        // The returned indices refer to mergedPoints, which is why that list is returned alongside
        // them.
        List<DelaunayTriangulator.Triangle>? fullMesh = DelaunayTriangulator.Triangulate(mergedPoints);
        // A failed or empty triangulation returns the unchanged copies.
        if (fullMesh == null || fullMesh.Count == 0)
            return (newPoints, newTris);

        // 3. Remove triangles with centroid inside void polygon
        fullMesh = ClipTriangles(mergedPoints, fullMesh, bpts, removeInside: true);

        return (mergedPoints, fullMesh);
    }

    // ─── Private helpers ────────────────────────────────────────────────────

    private static Point3d? SegmentIntersectionPoint(
        Point3d a, Point3d b, Point3d c, Point3d d)
    {
        // Intersects segment ab with cd in XY; t is the position along ab and u along cd, and both
        // are accepted in [0,1], so touching at an endpoint counts.
        double p1x = a.X, p1y = a.Y;
        double p2x = b.X, p2y = b.Y;
        double p3x = c.X, p3y = c.Y;
        double p4x = d.X, p4y = d.Y;
        double det = (p1x - p2x) * (p3y - p4y) - (p1y - p2y) * (p3x - p4x);
        // A near-zero determinant means the segments are parallel or collinear, so overlapping
        // collinear segments yield no point.
        if (Math.Abs(det) < 1e-9) return null; // parallel
        double t = ((p1x - p3x) * (p3y - p4y) - (p1y - p3y) * (p3x - p4x)) / det;
        double u = ((p1x - p3x) * (p1y - p2y) - (p1y - p3y) * (p1x - p2x)) / det;
        if (t < 0 || t > 1 || u < 0 || u > 1) return null; // outside segments
        double ix = p1x + t * (p2x - p1x);
        double iy = p1y + t * (p2y - p1y);
        // Z is interpolated along ab, which is the mesh edge in SegmentMeshIntersections; for
        // example Z 10 and 20 with t=0.25 gives 12.5.
        double iz = a.Z + t * (b.Z - a.Z);
        return new Point3d(ix, iy, iz);
    }

    /// <summary>
    /// For each mesh edge, tests if the boundary segment crosses it; returns intersection points.
    /// </summary>
    private static List<Point3d> SegmentMeshIntersections(
        Point3d segA, Point3d segB,
        IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles)
    {
        List<Point3d> result = new();
        // An interior edge is tested once for each of its two triangles, and a crossing at a mesh
        // vertex is hit by every edge through it, so duplicates are collapsed below.
        foreach (DelaunayTriangulator.Triangle tri in triangles)
        {
            Point3d v0 = points[tri.A];
            Point3d v1 = points[tri.B];
            Point3d v2 = points[tri.C];

            Point3d? ix01 = SegmentIntersectionPoint(v0, v1, segA, segB);
            Point3d? ix12 = SegmentIntersectionPoint(v1, v2, segA, segB);
            Point3d? ix20 = SegmentIntersectionPoint(v2, v0, segA, segB);

            if (ix01.HasValue) result.Add(ix01.Value);
            if (ix12.HasValue) result.Add(ix12.Value);
            if (ix20.HasValue) result.Add(ix20.Value);
        }
        return DedupePoints(result);
    }

    private static List<Point3d> DedupePoints(List<Point3d> pts)
    {
        // Compares each point against all points kept so far, so the cost grows quadratically with
        // the count; the first occurrence wins.
        const double tol = 1e-6;
        List<Point3d> result = new();
        foreach (Point3d p in pts)
        {
            bool dup = false;
            foreach (Point3d q in result)
            {
                double dx = p.X - q.X, dy = p.Y - q.Y, dz = p.Z - q.Z;
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < tol) { dup = true; break; }
            }
            if (!dup) result.Add(p);
        }
        return result;
    }

    private static double? BarycentricZ(Point3d pt, DelaunayTriangulator.Triangle tri,
        IReadOnlyList<Point3d> points)
    {
        Point3d p1 = points[tri.A];
        Point3d p2 = points[tri.B];
        Point3d p3 = points[tri.C];

        double x = pt.X, y = pt.Y;
        double x1 = p1.X, y1 = p1.Y;
        double x2 = p2.X, y2 = p2.Y;
        double x3 = p3.X, y3 = p3.Y;

        // The determinant is twice the signed XY area; near zero means a degenerate triangle,
        // which cannot be used for interpolation.
        double det = (y2 - y3) * (x1 - x3) + (x3 - x2) * (y1 - y3);
        if (Math.Abs(det) < 1e-9) return null; // degenerate triangle

        double lambda1 = ((y2 - y3) * (x - x3) + (x3 - x2) * (y - y3)) / det;
        double lambda2 = ((y3 - y1) * (x - x3) + (x1 - x3) * (y - y3)) / det;
        double lambda3 = 1.0 - lambda1 - lambda2;

        const double eps = 1e-6;
        // The eps slack accepts points on or just past an edge; on a shared edge both triangles
        // give the same Z, because interpolation there depends only on the edge ends.
        if (lambda1 < -eps || lambda2 < -eps || lambda3 < -eps)
            return null; // outside triangle

        // Example: lambdas 0.5, 0.25, 0.25 at Z 10, 20, 30 give 5 + 5 + 7.5 = 17.5.
        return lambda1 * p1.Z + lambda2 * p2.Z + lambda3 * p3.Z;
    }

    private static double? InterpolateZOnMesh(Point3d pt, IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles)
    {
        // Linear scan; the first triangle containing the point supplies its Z.
        foreach (DelaunayTriangulator.Triangle tri in triangles)
        {
            double? z = BarycentricZ(pt, tri, points);
            if (z.HasValue) return z;
        }
        return null;
    }

    private static List<Point3d> ReheightBoundaryPoints(
        List<Point3d> bpts,
        IReadOnlyList<Point3d> meshPoints,
        List<DelaunayTriangulator.Triangle> triangles)
    {
        List<Point3d> result = new(bpts.Count);
        foreach (Point3d bp in bpts)
        {
            double? z = InterpolateZOnMesh(bp, meshPoints, triangles);
            result.Add(z.HasValue ? new Point3d(bp.X, bp.Y, z.Value) : bp);
        }
        return result;
    }

    /// <summary>
    /// Decides per triangle by its centroid alone, so a triangle straddling the boundary is kept or
    /// dropped whole; returns a new list.
    /// </summary>
    public static List<DelaunayTriangulator.Triangle> ClipTriangles(
        IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles,
        List<Point3d> boundaryPts,
        bool removeInside)
    {
        List<DelaunayTriangulator.Triangle> result = new();
        foreach (DelaunayTriangulator.Triangle tri in triangles)
        {
            Point3d centroid = TriangleCentroid(points, tri);
            bool inside = PointInPolygonXY(centroid, boundaryPts);
            // removeInside true keeps outside triangles (hole); false keeps inside ones (work
            // trim).
            bool keep = removeInside ? !inside : inside;
            if (keep)
                result.Add(tri);
        }
        return result;
    }

    private static Point3d TriangleCentroid(IReadOnlyList<Point3d> points, DelaunayTriangulator.Triangle t)
    {
        Point3d p1 = points[t.A];
        Point3d p2 = points[t.B];
        Point3d p3 = points[t.C];
        return new Point3d(
            (p1.X + p2.X + p3.X) / 3.0,
            (p1.Y + p2.Y + p3.Y) / 3.0,
            (p1.Z + p2.Z + p3.Z) / 3.0);
    }

    /// <summary>
    /// Even-odd ray cast toward +X; the polygon is closed implicitly by pairing the last vertex
    /// with the first, and an empty polygon returns false.
    /// </summary>
    private static bool PointInPolygonXY(Point3d p, List<Point3d> poly)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Point3d pi = poly[i];
            Point3d pj = poly[j];
            // This test ensures pi.Y differs from pj.Y, so the division below never divides by
            // zero.
            if ((pi.Y > p.Y) != (pj.Y > p.Y))
            {
                double xIntersect = (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                if (p.X < xIntersect)
                    inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Compares squared XY distance; on ties the strict less-than keeps the lowest index.
    /// </summary>
    private static List<int> SnapToNearestIndices(IReadOnlyList<Point3d> points, List<Point3d> boundaryVerts)
    {
        // Snap to nearest mesh point, using XY distance
        List<int> indices = new(boundaryVerts.Count);
        foreach (Point3d bv in boundaryVerts)
        {
            int bestIdx = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double dx = points[i].X - bv.X;
                double dy = points[i].Y - bv.Y;
                double dist = dx * dx + dy * dy;
                if (dist < bestDist) { bestDist = dist; bestIdx = i; }
            }
            indices.Add(bestIdx);
        }
        return indices;
    }

    /// <summary>
    /// Each pass flips at most one crossing edge, until edge i-j exists, 300 passes have run,
    /// nothing crosses, or no crossing edge sits in a convex quad.
    /// </summary>
    private static void RecoverEdge(IReadOnlyList<Point3d> points, List<DelaunayTriangulator.Triangle> triangles, int i, int j)
    {
        const int MaxFlips = 300;
        int flipCount = 0;
        while (!EdgeInTriangles(triangles, i, j) && flipCount < MaxFlips)
        {
            flipCount++;
            var crossing = FindCrossedEdges(points, triangles, i, j);
            if (crossing.Count == 0) break;

            bool anyFlipped = false;
            foreach (var (p, q) in crossing)
            {
                var shared = FindTrianglesSharingEdge(triangles, p, q);
                if (!shared.HasValue) continue;
                var (ti, tj) = shared.Value;
                int l = OppositeVertex(triangles[ti], p, q);
                int m = OppositeVertex(triangles[tj], p, q);
                // The quad goes around as p, l, q, m; it must be convex, or the new diagonal l-m
                // would leave the quad and overlap other triangles.
                if (!QuadConvex(points[p], points[l], points[q], points[m])) continue;
                // Replaces diagonal p-q with l-m; both new triangles share edge l-m.
                triangles[ti] = new DelaunayTriangulator.Triangle(p, l, m);
                triangles[tj] = new DelaunayTriangulator.Triangle(q, l, m);
                anyFlipped = true;
                // Stops after one flip so the crossing edges are recomputed against the updated
                // mesh.
                break;
            }
            if (!anyFlipped) break;
        }
    }

    private static bool EdgeInTriangles(List<DelaunayTriangulator.Triangle> triangles, int i, int j)
    {
        foreach (var t in triangles)
            if (HasEdge(t, i, j)) return true;
        return false;
    }

    /// <summary>
    /// Edges are undirected: either vertex order matches.
    /// </summary>
    private static bool HasEdge(DelaunayTriangulator.Triangle t, int i, int j)
        => (t.A == i && t.B == j) || (t.B == i && t.A == j) ||
           (t.B == i && t.C == j) || (t.C == i && t.B == j) ||
           (t.C == i && t.A == j) || (t.A == i && t.C == j);

    private static List<(int p, int q)> FindCrossedEdges(
        IReadOnlyList<Point3d> points,
        List<DelaunayTriangulator.Triangle> triangles,
        int i, int j)
    {
        // Edge keys are stored with the smaller index first, so an edge shared by two triangles is
        // tested only once.
        var seen = new HashSet<(int, int)>();
        List<(int, int)> result = new();

        void Consider(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!seen.Add(key)) return;
            // An edge touching i or j cannot properly cross segment i-j.
            if (key.Item1 == i || key.Item1 == j || key.Item2 == i || key.Item2 == j) return;
            if (SegmentsProperlyCross(points[i], points[j], points[key.Item1], points[key.Item2]))
                result.Add(key);
        }

        foreach (var t in triangles)
        {
            Consider(t.A, t.B);
            Consider(t.B, t.C);
            Consider(t.C, t.A);
        }
        return result;
    }

    /// <summary>
    /// Returns the first two triangles that contain edge a-b, or null when fewer than two do.
    /// </summary>
    internal static (int, int)? FindTrianglesSharingEdge(
        List<DelaunayTriangulator.Triangle> triangles,
        int a, int b)
    {
        int first = -1;
        for (int k = 0; k < triangles.Count; k++)
        {
            if (HasEdge(triangles[k], a, b))
            {
                if (first == -1) first = k;
                else return (first, k);
            }
        }
        return null;
    }

    /// <summary>
    /// Expects t to contain a and b, and returns its third vertex.
    /// </summary>
    internal static int OppositeVertex(DelaunayTriangulator.Triangle t, int a, int b)
    {
        if (t.A != a && t.A != b) return t.A;
        if (t.B != a && t.B != b) return t.B;
        return t.C;
    }

    /// <summary>
    /// Every consecutive triple must turn the same way; collinear triples (|cross| up to 1e-9) are
    /// skipped and do not break convexity.
    /// </summary>
    private static bool QuadConvex(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
    {
        Point3d[] verts = { p1, p2, p3, p4 };
        int sign = 0;
        for (int k = 0; k < 4; k++)
        {
            Point3d a = verts[k], b = verts[(k + 1) % 4], c = verts[(k + 2) % 4];
            double cross = Cross(a, b, c);
            int s = cross > 1e-9 ? 1 : cross < -1e-9 ? -1 : 0;
            if (s == 0) continue;
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }

    /// <summary>
    /// Strict signs on both sides: touching, endpoint contact or collinear overlap is not a
    /// crossing.
    /// </summary>
    private static bool SegmentsProperlyCross(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
    {
        double d1 = Cross(p3, p4, p1);
        double d2 = Cross(p3, p4, p2);
        double d3 = Cross(p1, p2, p3);
        double d4 = Cross(p1, p2, p4);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
            && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// Z component of (b−a)×(c−a), positive when c lies left of ab; a=(0,0), b=(1,0), c=(0,1) gives
    /// 1.
    /// </summary>
    private static double Cross(Point3d a, Point3d b, Point3d c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
