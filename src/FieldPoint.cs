/*
 * Holds one field journal point: its line number, point number, north, east and Z values, code and
 * date.
 */
namespace zenroZo;

/// <summary>Точка полевого журнала.</summary>
internal sealed class FieldPoint
{
    public int LineNo;
    public string Num = "";
    public double North;
    public double East;
    public double Z;
    public string ZStr = "";
    public string Code = "";
    public string Date = "";
    public bool DateFromHeader;
    public bool Synthetic;
}
