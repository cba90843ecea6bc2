/*
 * Runs command scripts through HostRun and checks the drawing that results. It tests OFFSET3D on
 * 3D polylines and lines, including refused input. It tests the ZENROZO setup of linetypes, text,
 * dimension and leader styles and units, and the leader diagnostic's printout. Each Run starts a
 * fresh drawing unless keep is true, and model space is then read back through HostRun's
 * transaction helpers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

public class DrawingSetupTests
{
    [Fact]
    public void Offset3dKeepsEachVertexElevation()
    {
        // After OFFSET3D the answers are the distance 2, a pick and the side point (5,-3).
        var output = HostRun.Run("3DPOLY\n0,0,10\n10,0,11\n10,10,12\n\nOFFSET3D\n2\n0,5\n5,-3\n\n");
        var polys = HostRun.Entities().OfType<Polyline3d>().ToList();
        Assert.Equal(2, polys.Count);
        // Enumerating a Polyline3d yields its vertex ids; polys[1] is the offset copy.
        var pts = polys[1].Cast<ObjectId>().Select(id => HostRun.Open<PolylineVertex3d>(id).Position).ToList();
        // The first segment moves from y=0 to y=-2 toward the side point, and the segment at x=10
        // moves out to x=12. The corner becomes their meeting point (12,-2), while elevations 10,
        // 11 and 12 stay per vertex.
        Assert.Equal(new[] { new Point3d(0, -2, 10), new Point3d(12, -2, 11), new Point3d(12, 10, 12) }, pts);
    }

    [Fact]
    public void Offset3dThroughPointAndLineToOtherSide()
    {
        // The point lies beyond the line's end: the offset still passes through it.
        HostRun.Run("LINE\n0,0,5\n10,0,7\n\nOFFSET3D\nЧерез\n5,0\n13,3\n\n");
        var lines = HostRun.Entities().OfType<Curve>().ToList();
        Assert.Equal(2, lines.Count);
        // The through point (13,3) is 3 from the line's direction, so both ends shift to y=3 and
        // keep their own z of 5 and 7.
        Assert.Equal(new Point3d(0, 3, 5), lines[1].StartPoint);
        Assert.Equal(new Point3d(10, 3, 7), lines[1].EndPoint);
    }

    [Fact]
    public void Offset3dRejectsOtherObjectsAndPointOnLine()
    {
        HostRun.Run("CIRCLE\n0,0\n1\nLINE\n5,0\n15,0\n\n");
        var circle = HostRun.Entities().OfType<Circle>().Single().Handle;
        // keep reuses the drawing. The circle's handle is refused first; the line is then picked
        // at 10,0 with the side point on the line itself.
        var output = HostRun.Run($"OFFSET3D\n1\n{circle}\n10,0\n10,0\n\n", keep: true);
        Assert.Contains("Нужна 3D-полилиния или отрезок.", output);
        Assert.Contains("сторона не определена", output);
        // Neither attempt adds an entity, so only the circle and the line remain.
        Assert.Equal(2, HostRun.Entities().Count);
    }

    [Fact]
    public void DrawingSetupMakesStylesLinetypesAndDimensionStyles()
    {
        var output = HostRun.Run("ZENROZO\n");
        var db = HostRun.Db;
        Assert.Contains("Загружено типов линий ГОСТ 2.303-68: 7.", output);
        // The loop covers numbers 3 to 9, the seven linetypes the message counts.
        for (int i = 3; i <= 9; i++) Assert.NotNull(HostRun.Record<LinetypeTableRecord>(db.LinetypeTableId, "GOST_2.303_" + i));
        foreach (var s in new[] { "ГОСТ", "ГОСТ (наклонный)", "ГОСТ (жирный)" })
            Assert.NotNull(HostRun.Record<TextStyleTableRecord>(db.TextStyleTableId, s));
        var d3 = HostRun.Record<DimStyleTableRecord>(db.DimStyleTableId, "GEO 0.000");
        var d2 = HostRun.Record<DimStyleTableRecord>(db.DimStyleTableId, "GEO 0.00");
        Assert.Equal(3, d3.Dimdec);
        Assert.Equal(2, d2.Dimdec);
        Assert.Equal(0.25, d2.Dimtxt);
        Assert.Equal("ГОСТ", HostRun.Open<SymbolTableRecord>(d2.Dimtxsty).Name);
        Assert.Equal("GEO 0.00", Application.GetSystemVariable("DIMSTYLE"));
        Assert.Equal("zenroZo_Выноски", Application.GetSystemVariable("CMLEADERSTYLE"));
        Assert.Equal(UnitsValue.Meters, db.Insunits);
        // GRIDMODE comes back as an object, so it is converted before the tuple comparison.
        Assert.Equal((1, 3, 4, 35, 0), (db.Aunits, db.Luprec, db.Auprec, db.Pdmode, Convert.ToInt32(Application.GetSystemVariable("GRIDMODE"))));
        var list = HostRun.Run("LIST\n", keep: true);
        Assert.Contains("GEO 0.00 (текущий)", list);
    }

    [Fact]
    public void MLeaderDiagnosticsListsAttachmentMembers()
    {
        var output = HostRun.Run("ZENROZO_MLDIAG\n\n");
        Assert.Contains("=== MLeader: методы с \"Attach\" в имени ===", output);
        Assert.Contains("ENUM TextAttachmentType:", output);
    }
}
