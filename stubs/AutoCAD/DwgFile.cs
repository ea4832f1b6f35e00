// Stand-in for AutoCAD's drawing files. A drawing is a UTF-8 text file:
//   line 1:  TELRAREX-STANDIN-DWG 1
//   DATABASE <field>=<value>;...            the database's own ids and variables
//   <handle> <TypeName> <field>=<value>;... one line per object (entities, tables, records, dictionaries, Xrecords)
// Values: ~ is null; "text" with \" \\ \n escapes; numbers, booleans and enum names as written by ToString (invariant culture);
// #<hex handle> is an ObjectId (#0 the null id); {field=value;...} a nested object or struct, {!Type|...} when the
// declared type differs; [a,b,...] a list or array; [k:v,...] a dictionary. Fields are the objects' own fields,
// auto-property backing fields written by their property name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DwgFile
    {
        const string Magic = "TELRAREX-STANDIN-DWG 1";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly HashSet<string> SkipDb = new HashSet<string> { "Objects", "TransactionManager", "ObjectContextManager", "_nextHandle" };

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(MarshalByRefObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(IntPtr) || f.FieldType == typeof(Database) || f.FieldType == typeof(IdSlot)) continue;
                    if (f.DeclaringType == typeof(DBObject) && (f.Name == "Mode" || Name(f) == "ObjectId" || Name(f) == "Database")) continue;
                    if (f.DeclaringType == typeof(DisposableWrapper)) continue;
                    yield return f;
                }
        }
        static string Name(FieldInfo f) => f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;
        static string Key(FieldInfo f) => f.DeclaringType.Name + "." + Name(f);

        // ---------------- writing ----------------
        internal static void Write(Database db, string path)
        {
            var sb = new StringBuilder(Magic + "\n");
            sb.Append("DATABASE ").Append(Obj(db, typeof(Database), true)).Append('\n');
            foreach (var o in db.Objects.Where(o => !o.IsErased))
                sb.Append(o.Handle.Value.ToString("X")).Append(' ').Append(o.GetType().FullName).Append(' ').Append(Obj(o, o.GetType(), true)).Append('\n');
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
        static string Obj(object o, Type declared, bool top)
        {
            var parts = new List<string>();
            foreach (var f in Fields(o.GetType()))
            {
                if (o is Database && SkipDb.Contains(Name(f))) continue;
                parts.Add(Key(f) + "=" + Val(f.GetValue(o), f.FieldType));
            }
            var body = string.Join(";", parts);
            return top ? body : "{" + (o.GetType() != declared ? "!" + o.GetType().AssemblyQualifiedName + "|" : "") + body + "}";
        }
        static string Val(object v, Type declared)
        {
            switch (v)
            {
                case null: return "~";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
                case ObjectId id: return "#" + (id.IsNull || id.Database == null ? "0" : id.Handle.Value.ToString("X"));
                case Handle h: return h.Value.ToString("X");
                case Enum e: return e.ToString().Replace(", ", "|");
                case double d: return d.ToString("R", Inv);
                case float d: return d.ToString("R", Inv);
                case IConvertible c when v.GetType().IsPrimitive: return c.ToString(Inv);
                case Guid g: return g.ToString();
                case Type t: return "\"" + t.AssemblyQualifiedName + "\"";
                case IDictionary dict: return "[" + string.Join(",", dict.Keys.Cast<object>().Select(k => Val(k, typeof(object)) + ":" + Val(dict[k], typeof(object)))) + "]";
                case Array a when a.Rank == 2:
                    return "[" + a.GetLength(0) + "," + a.GetLength(1) + string.Concat(a.Cast<object>().Select(x => "," + Val(x, a.GetType().GetElementType()))) + "]";
                case IList list: // other collections (AttributeCollection...) are written by their fields
                    var et = declared.IsArray ? declared.GetElementType() : declared.IsGenericType ? declared.GetGenericArguments()[0] : typeof(object);
                    return "[" + string.Join(",", list.Cast<object>().Select(x => Val(x, et))) + "]";
                default: return Obj(v, declared, false);
            }
        }

        // ---------------- reading ----------------
        internal static void Read(Database db, string path)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // AutoCAD's own drawings are binary DWG files, unlike this text format, so a drawing
            // saved by AutoCAD fails this first-line check and Read throws BadInput. Only files
            // written by Write load here.
            if (lines.Length == 0 || lines[0].Trim() != Magic) throw new Runtime.Exception(ErrorStatus.BadInput, path + " is not a drawing of this host");
            db.Objects.Clear();
            var slots = new Dictionary<long, IdSlot>();
            var pending = new List<(DBObject o, string body)>();
            long maxHandle = 0x20;
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("DATABASE ")))
            {
                int a = line.IndexOf(' '), b = line.IndexOf(' ', a + 1);
                long h = long.Parse(line.Substring(0, a), NumberStyles.HexNumber);
                var typeName = line.Substring(a + 1, (b < 0 ? line.Length : b) - a - 1);
                var type = typeof(Database).Assembly.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(typeName)).FirstOrDefault(x => x != null)
                           ?? throw new Runtime.Exception(ErrorStatus.BadInput, "unknown object type " + typeName);
                var o = (DBObject)FormatterServices.GetUninitializedObject(type);
                var slot = new IdSlot { Obj = o };
                slots[h] = slot;
                pending.Add((o, b < 0 ? "" : line.Substring(b + 1)));
                maxHandle = Math.Max(maxHandle, h + 1);
            }
            var dbLine = lines.FirstOrDefault(l => l.StartsWith("DATABASE "));
            foreach (var (o, body) in pending)
            {
                InitFields(o);
                new Reader(body, slots).Fields(o);
                o.Database = db;
                o.Mode = OpenMode.ForRead;
                db.Objects.Add(o);
            }
            foreach (var kv in slots) { kv.Value.Obj.ObjectId = new ObjectId(kv.Value); kv.Value.Obj.Handle = new Handle(kv.Key); }
            if (dbLine != null) new Reader(dbLine.Substring(9), slots).Fields(db);
            typeof(Database).GetField("_nextHandle", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(db, maxHandle);
        }
        /// <summary>Gives an uninitialised object the values its field initialisers would give (by running them on a fresh instance).</summary>
        static void InitFields(object o)
        {
            object fresh = null;
            try { fresh = Activator.CreateInstance(o.GetType(), true); } catch { }
            if (fresh == null) return;
            foreach (var f in AllFields(o.GetType())) f.SetValue(o, f.GetValue(fresh));
        }
        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }

        sealed class Reader
        {
            readonly string _s; int _i; readonly Dictionary<long, IdSlot> _slots;
            internal Reader(string s, Dictionary<long, IdSlot> slots) { _s = s; _slots = slots; }
            char Peek => _i < _s.Length ? _s[_i] : '\0';
            internal void Fields(object target)
            {
                var map = AllFields(target.GetType()).GroupBy(Key).ToDictionary(g => g.Key, g => g.First());
                while (_i < _s.Length && Peek != '}')
                {
                    int eq = _s.IndexOf('=', _i);
                    var key = _s.Substring(_i, eq - _i); _i = eq + 1;
                    map.TryGetValue(key, out var f);
                    var v = Value(f?.FieldType ?? typeof(object));
                    if (f != null) f.SetValue(target, v);
                    if (Peek == ';') _i++;
                }
            }
            string Token()
            {
                int start = _i;
                while (_i < _s.Length && ",;]}:".IndexOf(_s[_i]) < 0) _i++;
                return _s.Substring(start, _i - start);
            }
            object Value(Type t)
            {
                if (Peek == '~') { _i++; return null; }
                if (Peek == '"')
                {
                    var sb = new StringBuilder(); _i++;
                    while (_s[_i] != '"') { if (_s[_i] == '\\') { _i++; sb.Append(_s[_i] == 'n' ? '\n' : _s[_i] == 'r' ? '\r' : _s[_i]); } else sb.Append(_s[_i]); _i++; }
                    _i++;
                    var str = sb.ToString();
                    return t == typeof(Type) ? Type.GetType(str) : str;
                }
                if (Peek == '#') { _i++; var h = long.Parse(Token(), NumberStyles.HexNumber); return h == 0 || !_slots.TryGetValue(h, out var sl) ? ObjectId.Null : new ObjectId(sl); }
                if (Peek == '{')
                {
                    _i++;
                    var type = t;
                    if (Peek == '!') { int bar = _s.IndexOf('|', _i); type = Type.GetType(_s.Substring(_i + 1, bar - _i - 1)); _i = bar + 1; }
                    var o = FormatterServices.GetUninitializedObject(type);
                    if (!type.IsValueType) InitFields(o);
                    Fields(o);
                    _i++; // }
                    // XData values are boxed (object): a number comes back as its text; box it as its group code wants
                    if (o is TypedValue tv && tv.Value is string num && !(TypedValue.Normalize(new TypedValue(tv.TypeCode, 0)).Value is string)
                        && double.TryParse(num, NumberStyles.Float, Inv, out var d)) o = TypedValue.Normalize(new TypedValue(tv.TypeCode, d));
                    if (o is TypedValue chunk && chunk.TypeCode == 1004 && chunk.Value is List<object> bytes) o = new TypedValue(1004, bytes.Select(x => byte.Parse((string)x, Inv)).ToArray());
                    return o;
                }
                if (Peek == '[')
                {
                    _i++;
                    if (t.IsArray && t.GetArrayRank() == 2)
                    {
                        int r = int.Parse(Token(), Inv); _i++; int c = int.Parse(Token(), Inv);
                        var arr = Array.CreateInstance(t.GetElementType(), r, c);
                        for (int k = 0; k < r * c; k++) { _i++; arr.SetValue(Value(t.GetElementType()), k / c, k % c); }
                        _i++; return arr;
                    }
                    if (typeof(IDictionary).IsAssignableFrom(t))
                    {
                        var d = (IDictionary)Activator.CreateInstance(t, true);
                        var ga = t.IsGenericType ? t.GetGenericArguments() : new[] { typeof(object), typeof(object) };
                        while (Peek != ']') { var k = Value(ga[0]); _i++; var v = Value(ga[1]); d[k] = v; if (Peek == ',') _i++; }
                        _i++; return d;
                    }
                    var et = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                    var items = new List<object>();
                    while (Peek != ']') { items.Add(Value(et)); if (Peek == ',') _i++; }
                    _i++;
                    if (t.IsArray) { var arr = Array.CreateInstance(et, items.Count); for (int k = 0; k < items.Count; k++) arr.SetValue(items[k], k); return arr; }
                    if (t == typeof(ResultBuffer)) return new ResultBuffer(items.Cast<TypedValue>().ToArray());
                    var list = t == typeof(object) ? new List<object>() : (IList)Activator.CreateInstance(t, true);
                    foreach (var x in items) list.Add(x);
                    return list;
                }
                var tok = Token();
                if (t == typeof(Handle)) return new Handle(long.Parse(tok, NumberStyles.HexNumber));
                if (t.IsEnum) return Enum.Parse(t, tok.Replace("|", ","));
                if (t == typeof(Guid)) return Guid.Parse(tok);
                if (t == typeof(bool)) return bool.Parse(tok);
                if (t.IsPrimitive) return Convert.ChangeType(tok, t, Inv);
                if (Nullable.GetUnderlyingType(t) != null) return Value(Nullable.GetUnderlyingType(t));
                return tok;
            }
        }
    }

    /// <summary>Files the host finds: Windows paths made local, and the support path searched for support files.</summary>
    internal static class HostFiles
    {
        /// <summary>
        /// This is empty until set, so FindSupportFile then checks only the name as given, relative
        /// to the current directory. AutoCAD instead searches its configured support file search
        /// path.
        /// </summary>
        internal static string SupportPath = "";
        internal static string Resolve(string path) => Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
        internal static string FindSupportFile(string name)
        {
            name = Resolve(name);
            if (File.Exists(name)) return Path.GetFullPath(name);
            foreach (var dir in SupportPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = Path.Combine(Resolve(dir), name);
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
