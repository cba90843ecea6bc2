/*
 * Runs a self-check command that registers an XData application and a layer if absent, adds three
 * tagged points to the current space, and calls GroMarksCommand.PlaceMarks on them twice. Between
 * the calls it counts block references on layer 02_ГРО_МАРКА. Results and any exception text
 * collect in a log list, which is written to a text file at the end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
namespace zenroZo {
public static class GroTestCommand {
 [CommandMethod("GROTEST")]
 public static void Run() {
  var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
  var db = doc.Database; var log = new List<string>();
  try {
   var pts = new List<ObjectId>();
   // The application name is registered before the points carry XData under it, because AutoCAD
   // rejects XData for an unregistered name.
   using (var tr = db.TransactionManager.StartTransaction()) { var ra=(RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead); if(!ra.Has("ZENROZO_PT")){ra.UpgradeOpen(); var rar=new RegAppTableRecord{Name="ZENROZO_PT"}; ra.Add(rar); tr.AddNewlyCreatedDBObject(rar,true);} var lt=(LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead); if(!lt.Has("02_ГРО")){lt.UpgradeOpen(); var ltr=new LayerTableRecord{Name="02_ГРО"}; lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr,true);} var ms=(BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
    // For i = 1..3 the points land at (105, 200, 150.1), (110, 200, 150.2) and (115, 200, 150.3),
    // tagged Rp1/CTRL1 through Rp3/CTRL3.
    for(int i=1;i<=3;i++){ var p=new DBPoint(new Autodesk.AutoCAD.Geometry.Point3d(100+i*5,200,150+i*0.1)){Layer="02_ГРО"}; p.XData=new ResultBuffer(new TypedValue(1001,"ZENROZO_PT"),new TypedValue(1000,"Rp"+i),new TypedValue(1000,"CTRL"+i)); ms.AppendEntity(p);tr.AddNewlyCreatedDBObject(p,true);pts.Add(p.ObjectId);} tr.Commit();}
   int skipped; int n=GroMarksCommand.PlaceMarks(db,pts,0.75,out skipped); int blocks=0,atts=0; int skipped2=0;
   // Every layout's block record is scanned, so references already on that layer before this run
   // are counted too.
   using(var tr=db.TransactionManager.StartTransaction()){ var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead); foreach(ObjectId sid in bt){ var btr=(BlockTableRecord)tr.GetObject(sid,OpenMode.ForRead); if(!btr.IsLayout)continue; foreach(ObjectId id in btr){ var br=tr.GetObject(id,OpenMode.ForRead) as BlockReference; if(br!=null&&br.Layer=="02_ГРО_МАРКА"){blocks++;atts+=br.AttributeCollection.Count;} } } log.Add("placed="+n+"; skipped="+skipped+"; blocks="+blocks+"; atts="+atts); tr.Commit(); }
   skipped2=0; int n2=GroMarksCommand.PlaceMarks(db,pts,0.75,out skipped2); log.Add("second: placed="+n2+"; skipped="+skipped2);
   log.Add("GROTEST_DONE");
  } catch(System.Exception ex){ log.Add("ERR "+ex); }
  // A failed write is swallowed, so the log is silently lost.
  try{File.WriteAllLines(@"E:\zenroZo\work\storage-test\grotest.txt", log);}catch{}
 }
}}
