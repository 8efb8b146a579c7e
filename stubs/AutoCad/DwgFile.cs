// Stands in for AutoCAD: the stand-in's own drawing file. A DWG starts with its version code
// (AC1018 for DwgVersion.AC1800); behind it this stand-in writes its objects as JSON, field by
// field, and reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DwgFile
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static string Code(DwgVersion v) => v switch
        {
            DwgVersion.AC1015 => "AC1015", DwgVersion.AC1800 => "AC1018", DwgVersion.AC1021 => "AC1021",
            DwgVersion.AC1024 => "AC1024", DwgVersion.AC1027 => "AC1027", _ => "AC1032",
        };

        /// <summary>
        /// The drawing is saved as text that only Read below can load; AutoCAD writes and expects
        /// binary DWG, whatever version is chosen.
        /// </summary>
        public static void Write(Database db, string path, DwgVersion version) =>
            File.WriteAllText(path, Code(version) + "\n" + ToJson(db).ToJsonString(), new UTF8Encoding(false));

        public static void Read(Database db, string path)
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            // A DWG written by AutoCAD itself is binary after its version code, so it fails this
            // check or the JSON parse and throws BadDwgHeader, where AutoCAD would open it.
            if (text.Length < 7 || !text.StartsWith("AC10") || text[6] != '\n')
                throw new Runtime.Exception(Runtime.ErrorStatus.BadDwgHeader, "not a drawing: " + path);
            JsonNode json;
            try { json = JsonNode.Parse(text.Substring(7)); }
            catch (System.Text.Json.JsonException e) { throw new Runtime.Exception(Runtime.ErrorStatus.BadDwgHeader, e.Message); }
            FromJson(db, json);
        }

        public static Database Copy(Database db)
        {
            var c = new Database();
            FromJson(c, JsonNode.Parse(ToJson(db).ToJsonString()));
            return c;
        }

        static JsonObject ToJson(Database db)
        {
            var objs = new JsonArray();
            foreach (var o in db.objects.Values.Where(o => !o.erased))
                objs.Add(new JsonObject { ["t"] = o.GetType().FullName, ["f"] = Obj(o) });
            return new JsonObject { ["db"] = Obj(db), ["objects"] = objs };
        }

        static void FromJson(Database db, JsonNode json)
        {
            Fill(db, json["db"].AsObject(), db);
            db.objects.Clear();
            foreach (var n in json["objects"].AsArray())
            {
                var o = (DBObject)RuntimeHelpers.GetUninitializedObject(typeof(Database).Assembly.GetType((string)n["t"]));
                Fill(o, n["f"].AsObject(), db);
                o.db = db;
                db.objects[o.handle] = o;
            }
        }

        static IEnumerable<FieldInfo> All(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false)) yield return f;
        }

        static JsonObject Obj(object o)
        {
            var j = new JsonObject();
            foreach (var f in All(o.GetType())) j[f.DeclaringType.Name + "." + f.Name] = Val(f.GetValue(o), f.FieldType);
            return j;
        }

        static void Fill(object o, JsonObject j, Database db)
        {
            foreach (var f in All(o.GetType()))
                if (j.TryGetPropertyValue(f.DeclaringType.Name + "." + f.Name, out var n)) f.SetValue(o, Back(n, f.FieldType, db));
        }

        static JsonNode Val(object v, Type t)
        {
            if (v == null) return null;
            if (t == typeof(object)) return new JsonObject { ["t"] = v.GetType().FullName, ["v"] = Val(v, v.GetType()) };
            if (v is string s) return s;
            if (v is bool b) return b;
            if (v is double d) return d;
            if (v is Enum || v is int || v is short || v is long || v is byte) return Convert.ToInt64(v);
            if (v is ObjectId id) return id.IsNull ? 0 : id.H;
            if (v is ResultBuffer rb) return Val(rb.items, rb.items.GetType());
            if (v is IDictionary dict)
            {
                var j = new JsonObject();
                foreach (DictionaryEntry e in dict) j[(string)e.Key] = Val(e.Value, t.GetGenericArguments()[1]);
                return j;
            }
            if (v is IList list)
            {
                var a = new JsonArray();
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                foreach (var x in list) a.Add(Val(x, et));
                return a;
            }
            return Obj(v);
        }

        static object Back(JsonNode n, Type t, Database db)
        {
            if (n == null) return null;
            if (t == typeof(object)) return Back(n["v"], Type.GetType((string)n["t"]) ?? typeof(Database).Assembly.GetType((string)n["t"]), db);
            if (t == typeof(string)) return (string)n;
            if (t == typeof(bool)) return (bool)n;
            if (t == typeof(double)) return (double)n;
            if (t.IsEnum) return Enum.ToObject(t, (long)n);
            if (t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(byte)) return Convert.ChangeType((long)n, t);
            if (t == typeof(ObjectId)) return (long)n == 0 ? ObjectId.Null : new ObjectId(db, (long)n);
            if (t == typeof(ResultBuffer)) return new ResultBuffer(((List<TypedValue>)Back(n, typeof(List<TypedValue>), db)).ToArray());
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                var d = (IDictionary)Activator.CreateInstance(t, StringComparer.OrdinalIgnoreCase);
                foreach (var kv in n.AsObject()) d[kv.Key] = Back(kv.Value, t.GetGenericArguments()[1], db);
                return d;
            }
            if (typeof(IList).IsAssignableFrom(t))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in n.AsArray()) l.Add(Back(x, t.GetGenericArguments()[0], db));
                return l;
            }
            var o = RuntimeHelpers.GetUninitializedObject(t);
            Fill(o, n.AsObject(), db);
            return o;
        }
    }
}
