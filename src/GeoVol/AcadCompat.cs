namespace ZenroZo.AutoCAD
{
    /// <summary>Compatibility helpers between AutoCAD versions (imported statically by GeoVol; none needed yet).</summary>
    internal static class AcadCompat
    {
    }
}
