// Stands in for AutoCAD: Autodesk.AutoCAD.DatabaseServices, the database, its transactions and
// its symbol tables, in memory. Its DWG file is this stand-in's own format (see DwgFile.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { AC1015 = 23, AC1800 = 27, AC1021 = 29, AC1024 = 31, AC1027 = 33, AC1032 = 36 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
    public enum DxfCode { Start = 0, Text = 1, XTextString = 3, Real = 40, Int16 = 70, Int32 = 90 }

    public readonly struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database Db;
        internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static readonly ObjectId Null = default;
        public bool IsNull => Db == null;
        public bool IsErased => Db == null || !Db.objects.TryGetValue(H, out var o) || o.erased;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public RXClass ObjectClass => Db.objects[H].Class;
        public bool Equals(ObjectId o) => Db == o.Db && H == o.H;
        public override bool Equals(object o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => H.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : "(" + H + ")";
    }

    public readonly struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        internal List<TypedValue> items = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { items.AddRange(values); }
        public void Add(TypedValue v) => items.Add(v);
        public TypedValue[] AsArray() => items.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public sealed class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public abstract class DBObject : IDisposable
    {
        [NonSerialized] internal Database db;
        internal long handle, owner;
        internal bool erased;

        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(db, handle);
        public Handle Handle => new Handle(handle);
        public Database Database => db;
        public ObjectId OwnerId => db == null || owner == 0 ? ObjectId.Null : new ObjectId(db, owner);
        public bool IsErased => erased;
        public void Erase() => Erase(true);
        public void Erase(bool erasing) => erased = erasing;
        /// <summary>
        /// Both do nothing, since this stub does not track open modes.
        /// </summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void Dispose() { }

        internal virtual string Dxf => GetType().Name.ToUpperInvariant();
        internal RXClass Class => new RXClass(GetType().Name, Dxf);

        /// <summary>A copy for undo: lists and dictionaries are copied, their items are values.</summary>
        internal DBObject Copy()
        {
            var c = (DBObject)MemberwiseClone();
            for (var t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    if (v is ResultBuffer rb) f.SetValue(c, new ResultBuffer(rb.AsArray()));
                    else if (v is IList or IDictionary) f.SetValue(c, Activator.CreateInstance(v.GetType(), v is IDictionary d && v.GetType().GetProperty("Comparer") is { } p ? new[] { v, p.GetValue(v) } : new[] { v }));
                }
            return c;
        }
    }

    public sealed class Transaction : IDisposable
    {
        readonly TransactionManager tm;
        internal readonly Dictionary<long, DBObject> before = new Dictionary<long, DBObject>();
        internal readonly HashSet<long> added = new HashSet<long>();
        bool done;
        internal Transaction(TransactionManager tm) { this.tm = tm; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull || !id.Db.objects.TryGetValue(id.H, out var o) || (o.erased && !openErased))
                throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no object " + id);
            // The open mode is ignored, so an object opened for read can be changed; AutoCAD
            // throws when an object opened for read is modified.
            if (!before.ContainsKey(id.H) && !added.Contains(id.H)) before[id.H] = o.Copy();
            return o;
        }

        /// <summary>
        /// Does nothing here, because Register already records the new handle in the top
        /// transaction; in AutoCAD this call is what ties the new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject o, bool add) { }

        public void Commit()
        {
            done = true;
            tm.open.Remove(this);
            // An inner transaction hands its undo state on to the one around it.
            var outer = tm.TopTransaction;
            if (outer == null) return;
            foreach (var kv in before) if (!outer.before.ContainsKey(kv.Key) && !outer.added.Contains(kv.Key)) outer.before[kv.Key] = kv.Value;
            outer.added.UnionWith(added);
        }

        public void Abort()
        {
            if (done) return;
            done = true;
            tm.open.Remove(this);
            foreach (var kv in before) tm.db.objects[kv.Key] = kv.Value;
            foreach (var h in added) tm.db.objects.Remove(h);
        }

        public void Dispose() => Abort();
    }

    public sealed class TransactionManager
    {
        internal readonly Database db;
        internal readonly List<Transaction> open = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() { var t = new Transaction(this); open.Add(t); return t; }
        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];
    }

    public sealed class Database : IDisposable
    {
        [NonSerialized] internal Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        [NonSerialized] TransactionManager tm;
        internal long next = 0x20;
        internal long blockTable, layerTable, styleTable, nod, clayer, textstyle;
        internal bool tileMode = true;
        internal int luprec = 4;
        internal UnitsValue insunits = UnitsValue.Undefined;
        [NonSerialized] internal string fileName = "";

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // The default drawing here holds only block, layer and text style tables, the named
            // objects dictionary, model and paper space, layer 0 and style Standard. AutoCAD's
            // default drawing also has linetype, dimension style and other tables.
            if (!buildDefaultDrawing) return;
            blockTable = Register(new BlockTable(), null);
            layerTable = Register(new LayerTable(), null);
            styleTable = Register(new TextStyleTable(), null);
            nod = Register(new DBDictionary(), null);
            var bt = (BlockTable)objects[blockTable];
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            clayer = ((LayerTable)objects[layerTable]).Add(new LayerTableRecord { Name = "0" }).H;
            textstyle = ((TextStyleTable)objects[styleTable]).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" }).H;
        }

        internal Database() { }

        public TransactionManager TransactionManager => tm ??= new TransactionManager(this);
        public ObjectId BlockTableId => Id(blockTable);
        public ObjectId LayerTableId => Id(layerTable);
        public ObjectId TextStyleTableId => Id(styleTable);
        public ObjectId NamedObjectsDictionaryId => Id(nod);
        /// <summary>
        /// This is always model space, even with TileMode off; AutoCAD gives the space of the
        /// active layout.
        /// </summary>
        public ObjectId CurrentSpaceId => ((BlockTable)objects[blockTable])[BlockTableRecord.ModelSpace];
        public ObjectId Clayer { get => Id(clayer); set => clayer = value.H; }
        public ObjectId Textstyle { get => Id(textstyle); set => textstyle = value.H; }
        public bool TileMode { get => tileMode; set => tileMode = value; }
        public int Luprec { get => luprec; set => luprec = value; }
        public UnitsValue Insunits { get => insunits; set => insunits = value; }
        public string Filename => fileName;

        ObjectId Id(long h) => h == 0 ? ObjectId.Null : new ObjectId(this, h);

        public bool TryGetObjectId(Handle h, out ObjectId id)
        {
            id = objects.TryGetValue(h.Value, out var o) && !o.erased ? new ObjectId(this, h.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        internal long Register(DBObject o, DBObject owner)
        {
            o.db = this;
            o.handle = next++;
            o.owner = owner?.handle ?? 0;
            objects[o.handle] = o;
            TransactionManager.TopTransaction?.added.Add(o.handle);
            return o.handle;
        }

        internal T Get<T>(long h) where T : DBObject => objects.TryGetValue(h, out var o) ? o as T : null;

        public void SaveAs(string fileName, DwgVersion version) { DwgFile.Write(this, fileName, version); this.fileName = fileName; }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            DwgFile.Read(this, fileName);
            this.fileName = fileName;
        }

        public void CloseInput(bool closeFile) { }

        /// <summary>The whole drawing as a new database.</summary>
        public Database Wblock() => DwgFile.Copy(this);

        public void Dispose() { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name { get => name; set => name = value; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal Dictionary<string, long> records = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public bool Has(string name) => records.TryGetValue(name, out var h) && db.objects.TryGetValue(h, out var o) && !o.erased;
        public ObjectId this[string name] => Has(name) ? new ObjectId(db, records[name]) : throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
        public ObjectId Add(SymbolTableRecord r)
        {
            // A duplicate name throws with InvalidInput here, while AutoCAD reports
            // eDuplicateRecordName.
            if (Has(r.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "duplicate record name " + r.Name);
            records[r.Name] = db.Register(r, this);
            return r.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => records.Values.Where(h => db.objects.TryGetValue(h, out var o) && !o.erased)
            .Select(h => new ObjectId(db, h)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        internal short color = 7;
        internal bool frozen, locked, off;
        public Color Color { get => Color.FromColorIndex(ColorMethod.ByAci, color); set => color = value.ColorIndex; }
        public bool IsFrozen { get => frozen; set => frozen = value; }
        public bool IsLocked { get => locked; set => locked = value; }
        public bool IsOff { get => off; set => off = value; }
        internal override string Dxf => "LAYER";
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        internal string file = "";
        internal double size;
        public string FileName { get => file; set => file = value; }
        public double TextSize { get => size; set => size = value; }
        internal override string Dxf => "STYLE";
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<long> entities = new List<long>();
        internal bool xref = false;
        internal Point3d origin;

        public Point3d Origin { get => origin; set => origin = value; }
        public bool IsFromExternalReference => xref;
        public bool HasAttributeDefinitions => this.Any(id => db.objects[id.H] is AttributeDefinition);

        public ObjectId AppendEntity(Entity e)
        {
            db.Register(e, this);
            entities.Add(e.handle);
            return e.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(h => db.objects.TryGetValue(h, out var o) && !o.erased)
            .Select(h => new ObjectId(db, h)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override string Dxf => "BLOCK_RECORD";
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal Dictionary<string, long> entries = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public int Count => entries.Count;
        public bool Contains(string key) => entries.ContainsKey(key);
        public ObjectId GetAt(string key) => entries.TryGetValue(key, out var h) ? new ObjectId(db, h) : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
        public ObjectId SetAt(string key, DBObject o)
        {
            if (o.db == null) db.Register(o, this);
            entries[key] = o.handle;
            return o.ObjectId;
        }
        public void Remove(string key) => entries.Remove(key);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Select(kv => new DBDictionaryEntry(kv.Key, new ObjectId(db, kv.Value))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override string Dxf => "DICTIONARY";
    }

    public readonly struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public sealed class Xrecord : DBObject
    {
        internal ResultBuffer data = new ResultBuffer();
        public ResultBuffer Data { get => new ResultBuffer(data.AsArray()); set => data = new ResultBuffer(value.AsArray()); }
        internal override string Dxf => "XRECORD";
    }

    public sealed class ViewTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
