// Part of the AutoCAD stand-in (not AutoCAD): members the GeoVol files call.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Draw order of a block table record: the order of its entity list.</summary>
    public partial class DrawOrderTable : DBObject
    {
        private BlockTableRecord Owner => (BlockTableRecord)OwnerIdValue.Obj;

        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
        {
            var c = new ObjectIdCollection();
            foreach (var id in Owner.EntityIds) if (!id.IsErased) c.Add(id);
            return c;
        }

        /// <summary>Puts the entities first in the owner's list, in their draw order.</summary>
        public void MoveToBottom(ObjectIdCollection ids)
        {
            AssertWrite();
            var btr = Owner;
            Db.TransactionManager.TopTransaction?.Snap(btr);
            var set = new HashSet<ObjectId>(ids.Cast<ObjectId>());
            var moved = btr.EntityIds.Where(set.Contains).ToList();
            btr.EntityIds = moved.Concat(btr.EntityIds.Where(i => !set.Contains(i))).ToList();
        }

        /// <summary>Puts the entities last in the owner's list, in their draw order.</summary>
        public void MoveToTop(ObjectIdCollection ids)
        {
            AssertWrite();
            var btr = Owner;
            Db.TransactionManager.TopTransaction?.Snap(btr);
            var set = new HashSet<ObjectId>(ids.Cast<ObjectId>());
            var moved = btr.EntityIds.Where(set.Contains).ToList();
            btr.EntityIds = btr.EntityIds.Where(i => !set.Contains(i)).Concat(moved).ToList();
        }
    }

    public partial class BlockTableRecord
    {
        private ObjectId _drawOrderTableId;

        /// <summary>The record's draw order table, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrderTableId.IsNull || _drawOrderTableId.Obj?.Db == null)
                    _drawOrderTableId = Db.AddObject(new DrawOrderTable(), ObjectId);
                return _drawOrderTableId;
            }
        }
    }
}
