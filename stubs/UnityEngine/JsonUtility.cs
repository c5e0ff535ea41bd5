// Stand-in for Unity's JsonUtility (fields of [Serializable] types, enums as ints, no dictionaries): see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            Write(sb, obj, obj.GetType(), prettyPrint ? 0 : -1);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return Fill(Root(json), Create(type));
        }

        // Unity's serialised fields: public or [SerializeField], not static/readonly/[NonSerialized], of a supported type; base class first.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsNotSerialized && Supported(f.FieldType));
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            Type e = Element(t);
            if (e != null) return Element(e) == null && Supported(e);
            // Fields holding Unity objects are skipped here; Unity's JsonUtility writes them as an
            // instanceID reference.
            if (typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsSerializable && !t.IsAbstract && t.Assembly != typeof(object).Assembly;
        }

        static Type Element(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static object Create(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return FormatterServices.GetUninitializedObject(t);
        }

        static void Write(StringBuilder sb, object v, Type t, int indent)
        {
            if (t == typeof(string)) Quote(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v).ToString(inv));
            else if (t == typeof(float) || t == typeof(double))
            {
                string s = t == typeof(float) ? ((float)v).ToString("R", inv) : ((double)v).ToString("R", inv);
                sb.Append(s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s);
            }
            else if (t.IsPrimitive) sb.Append(Convert.ToString(t == typeof(char) ? (int)(char)v : v, inv));
            else if (Element(t) != null)
            {
                Type e = Element(t);
                var items = v == null ? new List<object>() : ((IList)v).Cast<object>().ToList();
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Break(sb, Deeper(indent));
                    Write(sb, items[i], e, Deeper(indent));
                }
                if (items.Count > 0) Break(sb, indent);
                sb.Append(']');
            }
            else
            {
                if (v == null) v = Create(t);
                bool first = true;
                sb.Append('{');
                foreach (FieldInfo f in Fields(t))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Break(sb, Deeper(indent));
                    Quote(sb, f.Name);
                    sb.Append(indent >= 0 ? ": " : ":");
                    Write(sb, f.GetValue(v), f.FieldType, Deeper(indent));
                }
                if (!first) Break(sb, indent);
                sb.Append('}');
            }
        }

        static int Deeper(int indent) { return indent < 0 ? -1 : indent + 1; }

        static void Break(StringBuilder sb, int indent)
        {
            if (indent >= 0) sb.Append('\n').Append(' ', indent * 4);
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static Dictionary<string, object> Root(string json)
        {
            var p = new Parser { s = json };
            var root = p.Value() as Dictionary<string, object>;
            if (root == null) throw new ArgumentException("JSON must represent an object type.");
            return root;
        }

        static object Fill(Dictionary<string, object> d, object obj)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                object val;
                if (d.TryGetValue(f.Name, out val)) f.SetValue(obj, Read(val, f.FieldType, f.GetValue(obj)));
            }
            return obj;
        }

        static object Read(object v, Type t, object existing)
        {
            if (t == typeof(string)) return v as string ?? existing;
            if (t == typeof(bool)) return v is bool ? v : v is double ? (double)v != 0 : existing;
            if (t.IsEnum) return v is double ? Enum.ToObject(t, (long)(double)v) : v is string ? Enum.Parse(t, (string)v, true) : existing;
            if (t.IsPrimitive) return v is double || v is string ? Convert.ChangeType(v, t, inv) : existing;
            Type e = Element(t);
            if (e != null)
            {
                var list = v as List<object>;
                if (list == null) return existing;
                IList result = t.IsArray ? (IList)Array.CreateInstance(e, list.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < list.Count; i++)
                {
                    object item = Read(list[i], e, e.IsValueType ? Activator.CreateInstance(e) : null);
                    if (t.IsArray) result[i] = item;
                    else result.Add(item);
                }
                return result;
            }
            var d = v as Dictionary<string, object>;
            return d == null ? existing : Fill(d, existing ?? Create(t));
        }

        // Plain JSON to dictionaries, lists, strings, doubles, bools and nulls.
        internal class Parser
        {
            public string s;
            int i;

            public object Value()
            {
                Skip();
                if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end.");
                char c = s[i];
                if (c == '{')
                {
                    var d = new Dictionary<string, object>();
                    i++;
                    if (Next() == '}') { i++; return d; }
                    while (true)
                    {
                        Skip();
                        string key = Value() as string;
                        if (key == null || Next() != ':') throw Error();
                        i++;
                        d[key] = Value();
                        char n = Next();
                        i++;
                        if (n == '}') return d;
                        if (n != ',') throw Error();
                    }
                }
                if (c == '[')
                {
                    var l = new List<object>();
                    i++;
                    if (Next() == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(Value());
                        char n = Next();
                        i++;
                        if (n == ']') return l;
                        if (n != ',') throw Error();
                    }
                }
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                double num;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, inv, out num)) throw Error();
                return num;
            }

            string String()
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    char c = s[i++];
                    if (c != '\\') { sb.Append(c); continue; }
                    c = s[i++];
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(c); break;
                    }
                }
                i++;
                return sb.ToString();
            }

            bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            char Next()
            {
                Skip();
                if (i >= s.Length) throw Error();
                return s[i];
            }

            void Skip() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            Exception Error() { return new ArgumentException("JSON parse error at " + i + "."); }
        }
    }
}
