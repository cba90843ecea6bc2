/*
 * Defines the triangle record used in contouring; as a struct, it is copied on every assignment,
 * so changing a copy leaves the original unchanged.
 */
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    // ---- CONTOURING ---------------------------------------------------------

    /// <summary>
    /// A triangle of the contouring mesh: its three vertices and the gradient
    /// components of the interpolated value across it.
    /// </summary>
    private struct ContourTri
    {
        public Point3d A;
        public Point3d B;
        public Point3d C;
        /// <summary>
        /// The struct holds one gradient pair for the whole triangle, not one per vertex.
        /// </summary>
        public double Dx;
        public double Dy;
    }
}
