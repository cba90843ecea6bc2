// Stand-in for AutoCAD's Database class (not AutoCAD): the object table, the standard tables and
// dictionaries of a new drawing, system variables kept in the drawing, and database events.
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database : DisposableWrapper
    {
        private long _nextHandle = 0x20;
        private readonly Dictionary<long, DBObject> _objects = new();
        internal readonly Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase);

        public Database() : this(true, true) { }
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new DbTransactionManager(this);
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            DimStyleTableId = AddObject(new DimStyleTable(), ObjectId.Null);
            RegAppTableId = AddObject(new RegAppTable(), ObjectId.Null);
            UcsTableId = AddObject(new UcsTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            if (!buildDefaultDrawing) return;

            var nod = (DBDictionary)NamedObjectsDictionaryId.Obj;
            GroupDictionaryId = AddChildDict(nod, "ACAD_GROUP");
            LayoutDictionaryId = AddChildDict(nod, "ACAD_LAYOUT");
            MLeaderStyleDictionaryId = AddChildDict(nod, "ACAD_MLEADERSTYLE");
            TableStyleDictionaryId = AddChildDict(nod, "ACAD_TABLESTYLE");
            MLStyleDictionaryId = AddChildDict(nod, "ACAD_MLINESTYLE");
            PlotSettingsDictionaryId = AddChildDict(nod, "ACAD_PLOTSETTINGS");

            Add(LinetypeTableId, new LinetypeTableRecord { Name = "ByBlock" });
            Add(LinetypeTableId, new LinetypeTableRecord { Name = "ByLayer" });
            var cont = Add(LinetypeTableId, new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            var l0 = Add(LayerTableId, new LayerTableRecord { Name = "0", LinetypeObjectId = cont });
            Clayer = l0;
            var st = Add(TextStyleTableId, new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Textstyle = st;
            Dimstyle = Add(DimStyleTableId, new DimStyleTableRecord { Name = "Standard", Dimtxsty = st });
            Add(RegAppTableId, new RegAppTableRecord { Name = "ACAD" });
            var ms = Add(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var ps = Add(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var lm = new Layout { LayoutName = "Model", TabOrder = 0, BlockTableRecordId = ms, ModelType = true };
            var l1 = new Layout { LayoutName = "Layout1", TabOrder = 1, BlockTableRecordId = ps };
            ((BlockTableRecord)ms.Obj).LayoutId = AddDictEntry(LayoutDictionaryId, "Model", lm);
            ((BlockTableRecord)ps.Obj).LayoutId = AddDictEntry(LayoutDictionaryId, "Layout1", l1);
            var mls = new MLeaderStyle { Name = "Standard", TextStyleId = st };
            MLeaderstyle = AddDictEntry(MLeaderStyleDictionaryId, "Standard", mls);
            Tablestyle = AddDictEntry(TableStyleDictionaryId, "Standard", new TableStyle { Name = "Standard" });
            CurrentSpaceId = ms;
            Celtype = Add(LinetypeTableId, ObjectId.Null, "ByLayer");
        }

        private ObjectId AddChildDict(DBDictionary parent, string name) => AddDictEntry(parent.ObjectId, name, new DBDictionary());
        private ObjectId AddDictEntry(ObjectId dictId, string name, DBObject o)
        {
            var id = AddObject(o, dictId);
            ((DBDictionary)dictId.Obj).Items[name] = id;
            return id;
        }
        private ObjectId Add(ObjectId tableId, SymbolTableRecord r)
        {
            var id = AddObject(r, tableId);
            ((SymbolTable)tableId.Obj).Items[r.Name] = id;
            return id;
        }
        private ObjectId Add(ObjectId tableId, ObjectId _, string name) => ((SymbolTable)tableId.Obj).Items[name];

        /// <summary>Gives an object its handle and makes it resident in this database.</summary>
        internal ObjectId AddObject(DBObject o, ObjectId owner)
        {
            if (o.Db != null) throw new Runtime.Exception(Runtime.ErrorStatus.AlreadyInDb);
            o.Db = this;
            o.HandleValue = _nextHandle++;
            o.OwnerIdValue = owner;
            o.ErasedFlag = false;
            _objects[o.HandleValue] = o;
            o.OnAppended();
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
            return o.ObjectId;
        }

        internal void Unlink(DBObject o)
        {
            // Undo of a creation: the object leaves the database and its owner's container.
            if (o.Db != this) return;
            switch (o.OwnerIdValue.Obj)
            {
                case BlockTableRecord b: b.EntityIds.Remove(o.ObjectId); break;
                case SymbolTable t: foreach (var k in t.Items.Where(kv => kv.Value.Obj == o).Select(kv => kv.Key).ToList()) t.Items.Remove(k); break;
                case DBDictionary d: foreach (var k in d.Items.Where(kv => kv.Value.Obj == o).Select(kv => kv.Key).ToList()) d.Items.Remove(k); break;
            }
            _objects.Remove(o.HandleValue);
            o.ErasedFlag = true;
            o.Db = null;
        }

        internal void Reindex(DBObject o) { _objects[o.HandleValue] = o; }
        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        internal void NoteErased(DBObject o, bool erasing)
        {
            o.RaiseErased(erasing);
            ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erasing));
        }

        internal void RaiseModified(DBObject o)
        {
            if (o.Db != this || o.ErasedFlag) return;
            o.RaiseModified();
            ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        }

        internal bool HasRegApp(string name) => ((SymbolTable)RegAppTableId.Obj).Items.ContainsKey(name);

        // ----- snapshots for transaction rollback -----
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();
        private static FieldInfo[] Fields(Type t)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(fi => !typeof(Delegate).IsAssignableFrom(fi.FieldType)));
                return FieldCache[t] = list.ToArray();
            }
        }

        internal static void DeepCopyFields(object o)
        {
            foreach (var f in Fields(o.GetType()))
            {
                var v = f.GetValue(o);
                if (v is ResultBuffer rb) f.SetValue(o, new ResultBuffer(rb.AsArray()));
                else if (v is Array arr) f.SetValue(o, arr.Clone());
                else if (v is ICopyable c) f.SetValue(o, c.Copy());
                else if (v != null && v.GetType().IsGenericType && v is ICollection && !(v is string))
                {
                    var gt = v.GetType().GetGenericTypeDefinition();
                    if (gt == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(v.GetType(), v));
                    else if (gt == typeof(Dictionary<,>))
                    {
                        var cmp = v.GetType().GetProperty("Comparer").GetValue(v);
                        var ctor = v.GetType().GetConstructors().First(c2 => { var p = c2.GetParameters(); return p.Length == 2 && p[0].ParameterType.IsGenericType && p[0].ParameterType.GetGenericTypeDefinition() == typeof(IDictionary<,>) && p[1].ParameterType.Name.StartsWith("IEqualityComparer"); });
                        f.SetValue(o, ctor.Invoke(new[] { v, cmp }));
                    }
                }
            }
        }

        internal static DBObject Snapshot(DBObject o)
        {
            var copy = (DBObject)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
            DeepCopyFields(copy);
            return copy;
        }

        internal static void Restore(DBObject target, DBObject snap)
        {
            foreach (var f in Fields(target.GetType())) f.SetValue(target, f.GetValue(snap));
        }

        // ----- public surface -----
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId UcsTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId MLeaderStyleDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId MLStyleDictionaryId { get; }
        public ObjectId PlotSettingsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; internal set; }

        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId MLeaderstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public string Filename { get; set; } = "";
        public bool TileMode { get => GetVar("TILEMODE", 1) == 1; set => Vars["TILEMODE"] = value ? 1 : 0; }

        private int GetVar(string n, int d) => Vars.TryGetValue(n, out var v) ? Convert.ToInt32(v) : d;
        private double GetVarD(string n, double d) => Vars.TryGetValue(n, out var v) ? Convert.ToDouble(v) : d;

        public int Pdmode { get => GetVar("PDMODE", 0); set => Vars["PDMODE"] = value; }
        public double Pdsize { get => GetVarD("PDSIZE", 0); set => Vars["PDSIZE"] = value; }
        public double Ltscale { get => GetVarD("LTSCALE", 1); set => Vars["LTSCALE"] = value; }
        public double Textsize { get => GetVarD("TEXTSIZE", 2.5); set => Vars["TEXTSIZE"] = value; }
        public double Dimscale { get => GetVarD("DIMSCALE", 1); set => Vars["DIMSCALE"] = value; }
        public int Lunits { get => GetVar("LUNITS", 2); set => Vars["LUNITS"] = value; }
        public int Luprec { get => GetVar("LUPREC", 4); set => Vars["LUPREC"] = value; }
        public int Aunits { get => GetVar("AUNITS", 0); set => Vars["AUNITS"] = value; }
        public int Auprec { get => GetVar("AUPREC", 0); set => Vars["AUPREC"] = value; }
        public UnitsValue Insunits { get => (UnitsValue)GetVar("INSUNITS", 6); set => Vars["INSUNITS"] = (int)value; }
        public bool Measurement { get; set; } = true;

        private Extents3d Extents()
        {
            var ext = new Extents3d(); bool any = false;
            foreach (var o in _objects.Values)
                if (o is Entity e && !e.ErasedFlag && e.OwnerIdValue == CurrentSpaceId)
                    try { ext.AddExtents(e.GeometricExtents); any = true; } catch (Runtime.Exception) { }
            return any ? ext : new Extents3d(Point3d.Origin, Point3d.Origin);
        }

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        /// <summary>
        /// The createIfNotFound and identifier arguments are ignored here, so an unknown handle
        /// always throws UnknownHandle. AutoCAD can instead create an id for that handle when
        /// createIfNotFound is true.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            if (_objects.TryGetValue(handle.Value, out var o)) return o.ObjectId;
            throw new Runtime.Exception(Runtime.ErrorStatus.UnknownHandle);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// This stub opens fileName only as a path that already exists, while AutoCAD also looks up
        /// a bare file name on its support search paths. A "[" element also ends the dash list
        /// here, so a complex linetype loads with only the dashes before its first text or shape
        /// element, where AutoCAD keeps those elements too.
        /// </summary>
        public void LoadLineTypeFile(string name, string fileName)
        {
            // Reads one definition from a .lin file: "*NAME,description" then "A,dash,gap,...".
            if (!File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound);
            var lines = File.ReadAllLines(fileName);
            var table = (SymbolTable)LinetypeTableId.Obj;
            bool found = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i].Trim();
                if (!l.StartsWith("*")) continue;
                var head = l.Substring(1).Split(new[] { ',' }, 2);
                if (name != "*" && !Runtime.Wildcard.Match(head[0].Trim(), name)) continue;
                found = true;
                if (table.Items.ContainsKey(head[0].Trim())) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateRecordName);
                var r = new LinetypeTableRecord { Name = head[0].Trim(), AsciiDescription = head.Length > 1 ? head[1].Trim() : "" };
                if (i + 1 < lines.Length && lines[i + 1].TrimStart().StartsWith("A", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var part in lines[i + 1].Trim().Substring(1).Split(',').Skip(1))
                    {
                        var t = part.Trim();
                        if (t.StartsWith("[")) break;
                        if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) r.Dashes.Add(d);
                    }
                }
                var id = AddObject(r, LinetypeTableId);
                table.Items[r.Name] = id;
            }
            if (!found) throw new Runtime.Exception(Runtime.ErrorStatus.UndefinedLineType);
        }

        /// <summary>
        /// This stub writes no file and only records the new name, while AutoCAD saves the drawing
        /// to that file in the given format.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version) { Filename = fileName; }
        /// <summary>
        /// This stub reads nothing and the database keeps the objects it already had, while AutoCAD
        /// loads the drawing from the file.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password) { Filename = fileName; }
        /// <summary>
        /// The only references counted are an entity's layer, an entity's linetype and a block
        /// reference's block. AutoCAD also keeps back other objects in use, such as a text style
        /// that text refers to.
        /// </summary>
        public void Purge(ObjectIdCollection ids)
        {
            // Leaves in the collection only the ids that nothing else refers to.
            foreach (var id in ids.ToList())
                if (_objects.Values.Any(o => !o.ErasedFlag && References(o, id))) ids.Remove(id);
        }
        private static bool References(DBObject o, ObjectId id) =>
            (o is Entity e && (e.LayerIdValue == id || e.LinetypeIdValue == id || (o is BlockReference br && br.BlockTableRecordValue == id)));
        /// <summary>Copies records (with a new handle) into an owner of another database.</summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var target = owner.Database;
            foreach (var id in ids)
            {
                var src = id.Obj; var copy = src.Clone();
                switch (owner.Obj)
                {
                    case SymbolTable t when copy is SymbolTableRecord r:
                        if (t.Has(r.Name))
                        {
                            if (cloning != DuplicateRecordCloning.Replace) continue;
                            t.Items[r.Name].Obj.ErasedFlag = true; t.Items.Remove(r.Name);
                        }
                        t.Items[r.Name] = target.AddObject(copy, owner);
                        break;
                    case BlockTableRecord b when copy is Entity e:
                        b.EntityIds.Add(target.AddObject(copy, owner)); break;
                    default: throw new Runtime.Exception(Runtime.ErrorStatus.WrongObjectType);
                }
                target.TransactionManager.TopTransaction?.NoteNew(copy);
            }
        }
        public static Database WorkingDatabase => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        public override void Dispose() { base.Dispose(); }
    }

    internal interface ICopyable { object Copy(); }

    public enum DwgVersion { Current, AC1032, AC1027, AC1024 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
}
