// Part of the AutoCAD stand-in (not AutoCAD): members the deviation, pile, facade and dimension
// commands call.
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension
    {
        private double? _dimlfac;
        private char? _dimdsep;

        private DimStyleTableRecord Style => DimensionStyle.Obj as DimStyleTableRecord;

        /// <summary>Linear scale factor: the override, else the dimension style's DIMLFAC.</summary>
        public double Dimlfac
        {
            get => _dimlfac ?? (Style != null ? System.Convert.ToDouble(Style.Vars["DIMLFAC"], CultureInfo.InvariantCulture) : 1.0);
            set => _dimlfac = value;
        }

        /// <summary>Decimal separator: the override, else the dimension style's DIMDSEP.</summary>
        public char Dimdsep
        {
            get => _dimdsep ?? Style?.Dimdsep ?? '.';
            set => _dimdsep = value;
        }
    }
}
