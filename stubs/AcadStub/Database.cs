// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices), not AutoCAD:
// an in-memory database with handles, ObjectIds, nested transactions that commit or roll back,
// symbol tables, dictionaries, Xrecords and XData.
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public partial struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool IsNull => Value == 0;
        public override string ToString() => Value.ToString("X");
        public bool Equals(Handle o) => Value == o.Value;
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
    }

    public partial struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsErased => Obj == null || Obj.IsErased;
        public Handle Handle => Obj?.Handle ?? default;
        public Database Database => Obj?.Database;
        public Runtime.RXClass ObjectClass => Obj == null ? null : Runtime.RXClass.GetClass(Obj.GetType());
        [Obsolete("Use a transaction")]
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        [Obsolete("Use a transaction")]
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            var tr = Obj?.Database?.TransactionManager.TopTransaction;
            if (tr != null) return tr.GetObject(this, mode, openErased);
            // With no active transaction the object itself is returned without opening it;
            // AutoCAD's ObjectId.GetObject opens through the top transaction and throws when there
            // is none.
            return Obj;
        }
        public bool Equals(ObjectId o) => ReferenceEquals(Obj, o.Obj);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Obj == null ? 0 : Obj.Handle.Value.GetHashCode();
        public int CompareTo(ObjectId o) => (Obj?.Handle.Value ?? 0).CompareTo(o.Obj?.Handle.Value ?? 0);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a.CompareTo(b) < 0;
        public static bool operator >(ObjectId a, ObjectId b) => a.CompareTo(b) > 0;
        public override string ToString() => Obj == null ? "(0)" : $"({Obj.Handle})";
    }

    public partial class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { foreach (var i in ids) Add(i); }
        public void CopyTo(ObjectId[] arr, int index) { for (int i = 0; i < Count; i++) arr[index + i] = this[i]; }
    }

    public partial class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public partial class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; }
    }

    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }

    public partial class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject o, bool erased) { DBObject = o; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public abstract partial class DBObject : Runtime.RXObject
    {
        internal Database Db;
        internal long HandleValue;
        internal bool ErasedFlag;
        internal ObjectId OwnerIdValue;
        internal ResultBuffer XDataValue;
        internal ObjectId ExtDictValue;
        internal OpenMode OpenedAs = OpenMode.ForWrite;

        public Database Database => Db;
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(HandleValue);
        public ObjectId OwnerId { get => OwnerIdValue; set => OwnerIdValue = value; }
        public bool IsErased => ErasedFlag;
        public bool IsWriteEnabled => Db == null || OpenedAs == OpenMode.ForWrite;

        public event ObjectEventHandler Modified;
        public event ObjectErasedEventHandler Erased;

        internal void RaiseModified() => Modified?.Invoke(this, new ObjectEventArgs(this));
        internal void RaiseErased(bool erased) => Erased?.Invoke(this, new ObjectErasedEventArgs(this, erased));

        public void UpgradeOpen()
        {
            if (OpenedAs == OpenMode.ForWrite) return;
            OpenedAs = OpenMode.ForWrite;
            Db?.TransactionManager.TopTransaction?.Snap(this);
        }
        /// <summary>
        /// Close and Cancel do nothing in this stub; in AutoCAD, Close ends an open and Cancel
        /// discards the changes made since the object was opened for write.
        /// </summary>
        public void Close() { }
        public void Cancel() { }

        internal void AssertWrite()
        {
            if (!IsWriteEnabled) throw new Runtime.Exception(Runtime.ErrorStatus.NotOpenForWrite);
        }

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            AssertWrite();
            if (Db == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
            if (erasing && ErasedFlag) throw new Runtime.Exception(Runtime.ErrorStatus.WasErased);
            ErasedFlag = erasing;
            Db.NoteErased(this, erasing);
        }

        public ResultBuffer XData
        {
            get => XDataValue == null ? null : new ResultBuffer(XDataValue.AsArray());
            set
            {
                // XData is kept per registered application: a new value replaces the groups of the
                // applications it names and leaves the others.
                var groups = SplitXData(XDataValue);
                foreach (var g in SplitXData(value))
                {
                    if (Db != null && !Db.HasRegApp(g.Key))
                        throw new Runtime.Exception(Runtime.ErrorStatus.RegisteredApplicationIdNotFound);
                    if (g.Value.Count == 1) groups.Remove(g.Key); else groups[g.Key] = g.Value;
                }
                var all = groups.Values.SelectMany(v => v).ToArray();
                XDataValue = all.Length == 0 ? null : new ResultBuffer(all);
            }
        }

        private static Dictionary<string, List<TypedValue>> SplitXData(ResultBuffer rb)
        {
            var d = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
            List<TypedValue> cur = null;
            if (rb == null) return d;
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    cur = new List<TypedValue> { tv };
                    d[(string)tv.Value] = cur;
                }
                else cur?.Add(tv);
            }
            return d;
        }

        public ResultBuffer GetXDataForApplication(string app)
        {
            var g = SplitXData(XDataValue);
            return g.TryGetValue(app, out var l) ? new ResultBuffer(l.ToArray()) : null;
        }



        public virtual DBObject Clone()
        {
            var c = (DBObject)MemberwiseClone();
            Database.DeepCopyFields(c);
            c.Db = null; c.HandleValue = 0; c.ErasedFlag = false; c.OwnerIdValue = ObjectId.Null; c.ExtDictValue = ObjectId.Null;
            c.OpenedAs = OpenMode.ForWrite;
            c.Modified = null; c.Erased = null;
            return c;
        }



        internal virtual string DxfName => GetType().Name.ToUpperInvariant();
        internal virtual void OnAppended() { }
    }

    public partial class IdMapping : DisposableWrapper { }

    public abstract partial class TransactionManager
    {
        internal readonly Database Db;
        internal readonly List<Transaction> Stack = new();
        internal TransactionManager(Database db) { Db = db; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[^1];
        public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
        public Transaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var tr = TopTransaction ?? throw new Runtime.Exception(Runtime.ErrorStatus.NoActiveTransactions);
            return tr.GetObject(id, mode, openErased);
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
    }

    internal sealed partial class DbTransactionManager : TransactionManager
    {
        internal DbTransactionManager(Database db) : base(db) { }
    }

    public partial class Transaction : Runtime.RXObject
    {
        internal readonly TransactionManager Manager;
        private readonly Dictionary<DBObject, DBObject> _snaps = new(ReferenceEqualityComparer.Instance);
        private readonly List<DBObject> _order = new();
        private readonly List<DBObject> _new = new();
        private bool _done;

        internal Transaction(TransactionManager tm) { Manager = tm; }
        public TransactionManager TransactionManager => Manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Obj;
            if (o == null || o.Db == null) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            if (o.ErasedFlag && !openErased) throw new Runtime.Exception(Runtime.ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && o is Entity e && e.OnLockedLayer())
                    throw new Runtime.Exception(Runtime.ErrorStatus.OnLockedLayer);
                o.OpenedAs = OpenMode.ForWrite;
                Snap(o);
            }
            else if (!_snaps.ContainsKey(o) && !_new.Contains(o)) o.OpenedAs = OpenMode.ForRead;
            return o;
        }

        internal void Snap(DBObject o)
        {
            if (_snaps.ContainsKey(o) || _new.Contains(o)) return;
            _snaps[o] = Database.Snapshot(o);
            _order.Add(o);
        }

        internal void NoteNew(DBObject o) { if (!_new.Contains(o)) _new.Add(o); }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) return;
            if (obj.Db == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
            NoteNew(obj);
        }

        public virtual void Commit()
        {
            if (_done) throw new Runtime.Exception(Runtime.ErrorStatus.TransactionNotActive);
            _done = true;
            var idx = Manager.Stack.IndexOf(this);
            if (idx > 0)
            {
                // A nested commit hands its changes to the enclosing transaction, which may still abort.
                var parent = Manager.Stack[idx - 1];
                foreach (var o in _order) if (!parent._snaps.ContainsKey(o) && !parent._new.Contains(o)) { parent._snaps[o] = _snaps[o]; parent._order.Add(o); }
                foreach (var n in _new) parent.NoteNew(n);
            }
            else
            {
                foreach (var o in _order.Concat(_new).ToList())
                {
                    o.OpenedAs = OpenMode.ForWrite;
                    Manager.Db.RaiseModified(o);
                }
            }
            Manager.Stack.Remove(this);
        }

        public virtual void Abort()
        {
            if (_done) return;
            _done = true;
            for (int i = _order.Count - 1; i >= 0; i--) Database.Restore(_order[i], _snaps[_order[i]]);
            foreach (var n in _new) Manager.Db.Unlink(n);
            Manager.Stack.Remove(this);
        }

        public override void Dispose()
        {
            if (!_done) Abort();
            base.Dispose();
        }
    }

    public partial class OpenCloseTransaction : Transaction
    {
        // Objects are written straight through: this transaction keeps no undo record.
        internal OpenCloseTransaction(TransactionManager tm) : base(tm) { }
        public override DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Obj;
            if (o == null || o.Db == null) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            if (o.ErasedFlag && !openErased) throw new Runtime.Exception(Runtime.ErrorStatus.WasErased);
            // Every object is made write-enabled whatever mode is asked for, and no locked-layer
            // check is made, unlike AutoCAD, where a ForRead open is read-only and a write open of
            // an entity on a locked layer fails.
            o.OpenedAs = OpenMode.ForWrite;
            if (mode == OpenMode.ForWrite) _touched.Add(o);
            return o;
        }
        private readonly List<DBObject> _touched = new();
        public override void Commit() { foreach (var o in _touched) Manager.Db.RaiseModified(o); _touched.Clear(); }
        /// <summary>
        /// Abort and Dispose do nothing in this stub, so changes made through this transaction
        /// remain after an abort or an uncommitted dispose; AutoCAD's OpenCloseTransaction cancels
        /// the objects it opened in both cases.
        /// </summary>
        public override void Abort() { }
        public override void Dispose() { }
    }
}
