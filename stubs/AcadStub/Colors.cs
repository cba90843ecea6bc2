// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors (not AutoCAD): ACI and true colours, transparency.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }

    public sealed partial class Color : IEquatable<Color>
    {
        // The ACI palette's first nine entries; other indices map to grey levels.
        private static readonly (byte r, byte g, byte b)[] Aci =
        {
            (0, 0, 0), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255), (0, 0, 255), (255, 0, 255), (255, 255, 255), (128, 128, 128), (192, 192, 192)
        };
        private Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public string ColorNameForDisplay => IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : IsByAci ? ColorIndex.ToString() : $"{Red},{Green},{Blue}";
        public EntityColor EntityColor => new EntityColor(ColorMethod, ColorIndex);
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var m = index == 256 ? ColorMethod.ByLayer : index == 0 ? ColorMethod.ByBlock : method;
            // Indices 10 to 255 get a grey level equal to the index in this stub, whereas
            // AutoCAD's palette gives most of those indices distinct hues.
            var (r, g, b) = index > 0 && index < Aci.Length ? Aci[index] : index >= Aci.Length && index < 256 ? ((byte)(index % 256), (byte)(index % 256), (byte)(index % 256)) : ((byte)255, (byte)255, (byte)255);
            return new Color(m, index, r, g, b);
        }
        public static Color FromRgb(byte r, byte g, byte b)
        {
            for (short i = 1; i < Aci.Length; i++) if (Aci[i] == (r, g, b)) return new Color(ColorMethod.ByColor, i, r, g, b);
            return new Color(ColorMethod.ByColor, 7, r, g, b);
        }
        public bool Equals(Color o) => o is not null && o.ColorMethod == ColorMethod && o.ColorIndex == ColorIndex && o.Red == Red && o.Green == Green && o.Blue == Blue;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
        public override string ToString() => ColorNameForDisplay;
    }

    public partial struct EntityColor
    {
        public EntityColor(ColorMethod m, short index) { ColorMethod = m; ColorIndex = index; }
        /// <summary>
        /// The red, green and blue arguments are ignored in this stub, which sets ColorIndex 7
        /// instead; AutoCAD's EntityColor stores them as a true colour.
        /// </summary>
        public EntityColor(byte r, byte g, byte b) { ColorMethod = ColorMethod.ByColor; ColorIndex = 7; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public partial struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod m) { Alpha = 255; TransparencyMethod = m; }
        public byte Alpha { get; }
        public TransparencyMethod TransparencyMethod { get; }
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
    }
}
