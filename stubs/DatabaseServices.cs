/*
 * Stand-in for the host's API: Autodesk.AutoCAD.DatabaseServices, the drawing database. Objects
 * get handles when they join a database; symbol tables, dictionaries and Xrecords hold their
 * entries; erasure hides an object and raises ObjectErased; a transaction that is disposed without
 * Commit undoes the additions, erasures and Xrecord writes made under it (a committed nested
 * transaction hands its undo steps to its parent).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    /// <summary>
    /// Only one DXF group code is defined here, while the host's DxfCode lists many more.
    /// </summary>
    public enum DxfCode { ExtendedDataAsciiString = 1000 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database database;
        private readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            this.database = database;
            this.handle = handle;
        }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => database == null;
        /// <summary>Non-null and still held by its database (erased objects stay valid).</summary>
        public bool IsValid => database != null && database.Find(handle) != null;
        public bool IsErased => database?.Find(handle)?.IsErased ?? false;
        public Handle Handle => new Handle(handle);
        public Database Database => database;

        internal DBObject GetObject() => database?.Find(handle);

        public bool Equals(ObjectId other) => database == other.database && handle == other.handle;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + handle + ")";
    }

    /// <summary>
    /// These arguments carry nothing, unlike the host's, which give the erased object and whether
    /// it was erased or unerased. Handlers here learn only that something in the database changed.
    /// </summary>
    public class ObjectErasedEventArgs : EventArgs { }

    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class Database
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 0x100;

        /// <summary>
        /// Both arguments are ignored, so every database here gets a model space, a Standard text
        /// style and layer 0. The host instead gives an empty database when buildDefaultDrawing is
        /// false.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var blockTable = new BlockTable();
            BlockTableId = Register(blockTable, null);
            blockTable.AddRecord(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            NamedObjectsDictionaryId = Register(new DBDictionary(), null);
            var textStyles = new TextStyleTable();
            TextStyleTableId = Register(textStyles, null);
            textStyles.AddRecord(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
            var layers = new LayerTable();
            LayerTableId = Register(layers, null);
            layers.AddRecord(new LayerTableRecord { Name = "0" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LayerTableId { get; }
        public TransactionManager TransactionManager { get; }

        public event ObjectErasedEventHandler ObjectErased;

        /// <summary>
        /// The createIfNotFound and identifier arguments are ignored, so an unknown handle always
        /// throws here. The host can make a new id for the handle when createIfNotFound is true.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Find(objHandle.Value) == null)
                throw new ArgumentException("Unknown handle " + objHandle);
            return new ObjectId(this, objHandle.Value);
        }

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out var o) ? o : null;

        /// <summary>Gives the object a handle in this database; undone with the transaction.</summary>
        internal ObjectId Register(DBObject obj, Action unlink)
        {
            if (obj.ObjectId.Database == this) return obj.ObjectId;
            if (!obj.ObjectId.IsNull) throw new InvalidOperationException("The object already belongs to a database.");
            long handle = nextHandle++;
            objects[handle] = obj;
            obj.ObjectId = new ObjectId(this, handle);
            RecordUndo(() =>
            {
                unlink?.Invoke();
                objects.Remove(handle);
                obj.ObjectId = ObjectId.Null;
            });
            return obj.ObjectId;
        }

        internal void RecordUndo(Action undo) => TransactionManager.TopTransaction?.AddUndo(undo);

        internal void RaiseErased() => ObjectErased?.Invoke(this, new ObjectErasedEventArgs());
    }

    public class TransactionManager
    {
        private readonly Database database;
        private readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager(Database database) { this.database = database; }

        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];

        public Transaction StartTransaction()
        {
            var tr = new Transaction(database, this, TopTransaction);
            open.Add(tr);
            return tr;
        }

        internal void Close(Transaction tr) => open.Remove(tr);
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private readonly TransactionManager manager;
        private readonly Transaction parent;
        private readonly List<Action> undo = new List<Action>();
        private bool finished;

        internal Transaction(Database database, TransactionManager manager, Transaction parent)
        {
            this.database = database;
            this.manager = manager;
            this.parent = parent;
        }

        internal void AddUndo(Action action) => undo.Add(action);

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// The open mode and forceOpenOnLockedLayer are ignored, and nothing records how an object
        /// was opened. So changing an object opened ForRead succeeds here, where the host throws.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull || id.Database != database)
                throw new InvalidOperationException("eNullObjectId or wrong database");
            DBObject obj = id.GetObject() ?? throw new InvalidOperationException("eUnknownHandle");
            if (obj.IsErased && !openErased)
                throw new InvalidOperationException("eWasErased");
            return obj;
        }

        /// <summary>
        /// Only the database is checked, and the add flag is ignored. The host hands the object to
        /// the transaction so that it is closed with it; here the undo step for a new object comes
        /// from Register instead.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.Database != database)
                throw new InvalidOperationException("The object was not added to this database.");
        }

        public void Commit()
        {
            if (finished) return;
            finished = true;
            parent?.undo.AddRange(undo);
            undo.Clear();
            manager.Close(this);
        }

        public void Abort()
        {
            if (finished) return;
            finished = true;
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
            manager.Close(this);
        }

        public void Dispose() => Abort();
    }

    public abstract class DBObject
    {
        private bool erased;

        public ObjectId ObjectId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;
        public bool IsErased => erased;
        public ObjectId ExtensionDictionary { get; private set; }

        /// <summary>
        /// This is empty here because open modes are not tracked, whereas the host switches an
        /// object opened for read to write.
        /// </summary>
        public void UpgradeOpen() { }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            var dictionary = new DBDictionary();
            ExtensionDictionary = Database.Register(dictionary, () => ExtensionDictionary = ObjectId.Null);
        }

        public void Erase(bool erasing)
        {
            if (erased == erasing || Database == null) return;
            Database db = Database;
            erased = erasing;
            db.RecordUndo(() => { erased = !erasing; db.RaiseErased(); });
            db.RaiseErased();
        }

        /// <summary>A copy that belongs to no database.</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.ExtensionDictionary = ObjectId.Null;
            copy.erased = false;
            return copy;
        }
    }

    public class DBObjectCollection : IEnumerable<DBObject>
    {
        private readonly List<DBObject> items = new List<DBObject>();
        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public IEnumerator<DBObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        public bool Contains(string entryName) => IndexOf(entryName) >= 0;

        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0) throw new KeyNotFoundException(entryName);
            return entries[i].Value;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            ObjectId id = Database.Register(newValue, () => Unlink(newValue));
            int i = IndexOf(searchKey);
            var entry = new DBDictionaryEntry(searchKey, id);
            if (i >= 0)
            {
                DBDictionaryEntry old = entries[i];
                entries[i] = entry;
                Database.RecordUndo(() => entries[IndexOf(searchKey)] = old);
            }
            else
            {
                entries.Add(entry);
            }
            return id;
        }

        private void Unlink(DBObject value) =>
            entries.RemoveAll(e => e.Value == value.ObjectId);

        private int IndexOf(string key) =>
            entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly List<TypedValue> values;
        private int index = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { this.values = values; }
        public TypedValue Current => values[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < values.Count;
        public void Reset() => index = -1;
        public void Dispose() { }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values ?? new TypedValue[0]); }

        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(values);
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data;

        /// <summary>Each read returns a fresh buffer; a write outside a committed transaction is undone.</summary>
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data);
            set
            {
                TypedValue[] old = data;
                data = value?.AsArray();
                Database?.RecordUndo(() => data = old);
            }
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        public bool Has(string key) => Find(key) != null;

        public ObjectId this[string key] =>
            Find(key)?.ObjectId ?? throw new KeyNotFoundException(key);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (string.IsNullOrWhiteSpace(value.Name) || value.Name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw new ArgumentException("eInvalidInput: " + value.Name);
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            return AddRecord(value);
        }

        internal ObjectId AddRecord(SymbolTableRecord value)
        {
            ObjectId id = Database.Register(value, () => records.Remove(value.ObjectId));
            records.Add(id);
            return id;
        }

        private SymbolTableRecord Find(string key) =>
            records.Select(id => id.GetObject()).OfType<SymbolTableRecord>()
                .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() =>
            records.Where(id => id.GetObject() is DBObject o && !o.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }

    public class TextStyleTable : SymbolTable { }

    public class LayerTable : SymbolTable { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord { }

    /// <summary>Model space: the entities it holds, in the order they were appended.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Register(entity, () => entities.Remove(entity.ObjectId));
            entities.Add(id);
            return id;
        }

        /// <summary>Erased entities are skipped, as the host does by default.</summary>
        public IEnumerator<ObjectId> GetEnumerator() =>
            entities.Where(id => id.GetObject() is DBObject o && !o.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
