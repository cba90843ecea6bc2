/*
 * Holds one sheet's stamp and table settings as public fields with defaults; the notes, legend and
 * tolerance lists each sit beside their own bool flag.
 */
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace zenroZo;

/// <summary>
/// Спецификация штампа и спецтаблиц листа.
/// </summary>
internal sealed class StampSpec
{
    public string FormatName;
    public bool Eskd;
    public bool InModel;
    public double PaperScale = 1.0;
    public string SheetTitle = "";
    /// <summary>
    /// Sheet number and sheet count are kept as text, and both start at "1".
    /// </summary>
    public string Sheet = "1";
    public string Sheets = "1";
    public string ScaleText = "";
    /// <summary>
    /// Each list is created with the object, so a new spec starts with empty lists rather than
    /// null.
    /// </summary>
    public List<string> Notes = new List<string>();
    public bool NotesOn;
    public bool NotesFromCard;
    public bool LegendOn;
    public List<SheetRow> LegendRows = new List<SheetRow>();
    public bool TolOn;
    public List<SheetRow> TolRows = new List<SheetRow>();
}
