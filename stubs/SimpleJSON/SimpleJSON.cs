// Replacement of SimpleJSON (with its Unity extension): see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SimpleJSON
{
    public enum JSONNodeType
    {
        Array = 1,
        Object = 2,
        String = 3,
        Number = 4,
        NullValue = 5,
        Boolean = 6,
        None = 7,
    }

    /// <summary>
    /// Unlike SimpleJSON, which gives each kind of value its own public subclass (JSONObject,
    /// JSONArray, JSONString and so on), this stub uses one class whose tag picks the stored field.
    /// Its constructor is private, so nodes come only from Parse, and no implicit conversion turns
    /// a string, number or vector into a node.
    /// </summary>
    public class JSONNode
    {
        // None is SimpleJSON's lazy creator: what a missing key or index gives; it equals null.
        JSONNodeType tag;
        string text;
        double number;
        bool flag;
        List<JSONNode> items;
        List<string> keys;

        JSONNode(JSONNodeType tag)
        {
            this.tag = tag;
            if (tag == JSONNodeType.Array || tag == JSONNodeType.Object) items = new List<JSONNode>();
            if (tag == JSONNodeType.Object) keys = new List<string>();
        }

        /// <summary>
        /// A missing key or index returns this one shared node, and nothing can be assigned through
        /// it. SimpleJSON instead returns a new lazy creator tied to its parent, so assigning to
        /// node["a"]["b"] builds the missing object.
        /// </summary>
        static readonly JSONNode lazy = new JSONNode(JSONNodeType.None);

        public JSONNodeType Tag { get { return tag; } }

        bool IsNull { get { return tag == JSONNodeType.None || tag == JSONNodeType.NullValue; } }

        public int Count { get { return items == null ? 0 : items.Count; } }

        /// <summary>
        /// The indexers here only read. SimpleJSON's indexers can also set, add or replace
        /// children.
        /// </summary>
        public JSONNode this[string key]
        {
            get
            {
                if (tag == JSONNodeType.Object)
                {
                    int i = keys.IndexOf(key);
                    return i < 0 ? lazy : items[i];
                }
                return tag == JSONNodeType.Array || tag == JSONNodeType.None ? lazy : null;
            }
        }

        public JSONNode this[int index]
        {
            get
            {
                if (tag == JSONNodeType.Object) return index < 0 || index >= items.Count ? null : items[index];
                if (tag == JSONNodeType.Array) return index < 0 || index >= items.Count ? lazy : items[index];
                return tag == JSONNodeType.None ? lazy : null;
            }
        }

        // foreach yields the child values (of arrays and objects); other nodes yield nothing
        public IEnumerator<JSONNode> GetEnumerator()
        {
            if (items != null)
            {
                foreach (JSONNode n in items) yield return n;
            }
        }

        /// <summary>
        /// Value, AsDouble, AsFloat and AsBool are private in this stub, though SimpleJSON makes
        /// them public. Outside code reads values only through AsInt and the implicit conversions
        /// below.
        /// </summary>
        string Value
        {
            get
            {
                switch (tag)
                {
                    case JSONNodeType.String: return text;
                    case JSONNodeType.Number: return number.ToString(CultureInfo.InvariantCulture);
                    case JSONNodeType.Boolean: return flag.ToString();
                    case JSONNodeType.NullValue: return "null";
                    default: return "";
                }
            }
        }

        double AsDouble
        {
            get
            {
                if (tag == JSONNodeType.Number) return number;
                double v;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
            }
        }

        public int AsInt { get { return (int)AsDouble; } }

        float AsFloat { get { return (float)AsDouble; } }

        bool AsBool
        {
            get
            {
                if (tag == JSONNodeType.Boolean) return flag;
                bool v;
                return bool.TryParse(Value, out v) ? v : !string.IsNullOrEmpty(Value);
            }
        }

        public static implicit operator string(JSONNode d) { return d == null ? null : d.Value; }
        public static implicit operator double(JSONNode d) { return d == null ? 0 : d.AsDouble; }
        public static implicit operator float(JSONNode d) { return d == null ? 0 : d.AsFloat; }
        public static implicit operator int(JSONNode d) { return d == null ? 0 : d.AsInt; }
        public static implicit operator bool(JSONNode d) { return d == null ? false : d.AsBool; }

        // The Unity extension: from [x,y,...] or {"x":..,"y":..}; anything else gives zero
        public static implicit operator Vector2(JSONNode d)
        {
            if (d.tag == JSONNodeType.Object) return new Vector2(d["x"].AsFloat, d["y"].AsFloat);
            if (d.tag == JSONNodeType.Array) return new Vector2(d[0].AsFloat, d[1].AsFloat);
            return Vector2.zero;
        }

        public static implicit operator Vector3(JSONNode d)
        {
            if (d.tag == JSONNodeType.Object) return new Vector3(d["x"].AsFloat, d["y"].AsFloat, d["z"].AsFloat);
            if (d.tag == JSONNodeType.Array) return new Vector3(d[0].AsFloat, d[1].AsFloat, d[2].AsFloat);
            return Vector3.zero;
        }

        public static implicit operator Vector4(JSONNode d)
        {
            if (d.tag == JSONNodeType.Object) return new Vector4(d["x"].AsFloat, d["y"].AsFloat, d["z"].AsFloat, d["w"].AsFloat);
            if (d.tag == JSONNodeType.Array) return new Vector4(d[0].AsFloat, d[1].AsFloat, d[2].AsFloat, d[3].AsFloat);
            return Vector4.zero;
        }

        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool aIsNull = ReferenceEquals(a, null) || a.IsNull;
            bool bIsNull = ReferenceEquals(b, null) || (b is JSONNode && ((JSONNode)b).IsNull);
            if (aIsNull || bIsNull) return aIsNull && bIsNull;
            return a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b) { return !(a == b); }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            JSONNode n = obj as JSONNode;
            switch (tag)
            {
                case JSONNodeType.String: return n != null ? n.tag == tag && n.text == text : obj is string && (string)obj == text;
                case JSONNodeType.Number: return n != null ? n.tag == tag && n.number == number : obj is IConvertible && !(obj is string) && !(obj is bool) && Convert.ToDouble(obj) == number;
                case JSONNodeType.Boolean: return n != null ? n.tag == tag && n.flag == flag : obj is bool && (bool)obj == flag;
                default: return false;
            }
        }

        public override int GetHashCode() { return base.GetHashCode(); }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        void Write(StringBuilder sb)
        {
            switch (tag)
            {
                case JSONNodeType.Array:
                case JSONNodeType.Object:
                    sb.Append(tag == JSONNodeType.Array ? '[' : '{');
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        if (keys != null)
                        {
                            Quote(sb, keys[i]);
                            sb.Append(':');
                        }
                        items[i].Write(sb);
                    }
                    sb.Append(tag == JSONNodeType.Array ? ']' : '}');
                    break;
                case JSONNodeType.String: Quote(sb, text); break;
                case JSONNodeType.Boolean: sb.Append(flag ? "true" : "false"); break;
                case JSONNodeType.Number: sb.Append(Value); break;
                case JSONNodeType.NullValue: sb.Append("null"); break;
            }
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

        public static JSONNode Parse(string aJSON)
        {
            int pos = 0;
            JSONNode n = ParseValue(aJSON, ref pos);
            SkipSpace(aJSON, ref pos);
            if (pos < aJSON.Length) throw new Exception("JSON Parse: unexpected '" + aJSON[pos] + "' at " + pos);
            return n;
        }

        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        static JSONNode ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new Exception("JSON Parse: unexpected end");
            char c = s[pos];
            if (c == '{' || c == '[')
            {
                JSONNode node = new JSONNode(c == '{' ? JSONNodeType.Object : JSONNodeType.Array);
                char close = c == '{' ? '}' : ']';
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == close)
                {
                    pos++;
                    return node;
                }
                while (true)
                {
                    string key = null;
                    if (node.keys != null)
                    {
                        SkipSpace(s, ref pos);
                        key = ParseString(s, ref pos);
                        SkipSpace(s, ref pos);
                        Expect(s, ref pos, ':');
                    }
                    JSONNode child = ParseValue(s, ref pos);
                    int existing = key == null ? -1 : node.keys.IndexOf(key);
                    if (existing >= 0) node.items[existing] = child;
                    else
                    {
                        node.items.Add(child);
                        if (key != null) node.keys.Add(key);
                    }
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    Expect(s, ref pos, close);
                    return node;
                }
            }
            if (c == '"') return new JSONNode(JSONNodeType.String) { text = ParseString(s, ref pos) };
            int start = pos;
            while (pos < s.Length && ",]} \t\r\n".IndexOf(s[pos]) < 0) pos++;
            string token = s.Substring(start, pos - start);
            switch (token)
            {
                case "true": return new JSONNode(JSONNodeType.Boolean) { flag = true };
                case "false": return new JSONNode(JSONNodeType.Boolean) { flag = false };
                case "null": return new JSONNode(JSONNodeType.NullValue);
            }
            double d;
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new Exception("JSON Parse: bad value '" + token + "' at " + start);
            return new JSONNode(JSONNodeType.Number) { number = d };
        }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw new Exception("JSON Parse: expected '" + c + "' at " + pos);
            pos++;
        }

        static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            StringBuilder sb = new StringBuilder();
            while (pos < s.Length && s[pos] != '"')
            {
                char c = s[pos++];
                if (c == '\\')
                {
                    c = s[pos++];
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case 'u':
                            c = (char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber);
                            pos += 4;
                            break;
                    }
                }
                sb.Append(c);
            }
            Expect(s, ref pos, '"');
            return sb.ToString();
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON) { return JSONNode.Parse(aJSON); }
    }
}
