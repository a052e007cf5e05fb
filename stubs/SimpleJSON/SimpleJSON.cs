// Stand-in for the SimpleJSON library, which no registry here serves: a small JSON tree written
// from what this project calls (Parse, indexers, Value/AsInt/AsFloat/AsLong/AsArray/AsObject, Add,
// ToString/ToJSON). It is not the library's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return JSONNode.Parse(aJSON);
        }
    }

    /// <summary>
    /// A node of the tree. A key or index that is missing reads as a node that equals null and
    /// builds itself into its parent when something is assigned into it.
    /// </summary>
    public class JSONNode
    {
        public virtual JSONNode this[string aKey] { get { return null; } set { } }
        public virtual JSONNode this[int aIndex] { get { return null; } set { } }
        public virtual string Value { get { return ""; } set { SetValue(value, true); } }
        public virtual void Add(JSONNode aItem) { }
        internal virtual void SetValue(string aValue, bool aQuoted) { }

        public int AsInt
        {
            get { int v; int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
            set { SetValue(value.ToString(CultureInfo.InvariantCulture), false); }
        }

        public long AsLong
        {
            get { long v; long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
        }

        public float AsFloat
        {
            get { float v; float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }
            set { SetValue(value.ToString("R", CultureInfo.InvariantCulture), false); }
        }

        public virtual JSONArray AsArray { get { return this as JSONArray; } }
        public virtual JSONClass AsObject { get { return this as JSONClass; } }

        public virtual string ToJSON(int prefix)
        {
            return ToString();
        }

        public static implicit operator JSONNode(string s)
        {
            return s == null ? new JSONData("null", false) : new JSONData(s, true);
        }

        public static implicit operator string(JSONNode d)
        {
            return ReferenceEquals(d, null) ? null : d.Value;
        }

        /// <summary>
        /// A missing node equals null; a string equals a value node with that text.
        /// </summary>
        public static bool operator ==(JSONNode a, object b)
        {
            bool aNull = ReferenceEquals(a, null) || a is JSONLazyCreator;
            bool bNull = b == null || b is JSONLazyCreator;
            if (aNull || bNull)
                return aNull && bNull;
            if (b is string)
                return a is JSONData && a.Value == (string)b;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        internal static string Quote(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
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
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Null for null, empty or malformed text.
        /// </summary>
        public static JSONNode Parse(string aJSON)
        {
            // Malformed text gives null in this stub. SimpleJSON is lenient: it accepts much
            // malformed text and throws an exception only on errors such as unbalanced brackets or
            // quotes.
            if (string.IsNullOrEmpty(aJSON))
                return null;
            try
            {
                int pos = 0;
                JSONNode node = ParseValue(aJSON, ref pos);
                SkipSpace(aJSON, ref pos);
                return pos == aJSON.Length ? node : null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
        }

        private static void Expect(string s, ref int pos, char c)
        {
            SkipSpace(s, ref pos);
            if (s[pos++] != c)
                throw new FormatException("'" + c + "' expected");
        }

        private static JSONNode ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            char c = s[pos];
            if (c == '{')
            {
                JSONClass obj = new JSONClass();
                pos++;
                SkipSpace(s, ref pos);
                if (s[pos] == '}')
                {
                    pos++;
                    return obj;
                }
                do
                {
                    SkipSpace(s, ref pos);
                    if (s[pos] != '"')
                        throw new FormatException("key expected");
                    string key = ParseString(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                } while (s[pos++] == ',');
                if (s[pos - 1] != '}')
                    throw new FormatException("'}' expected");
                return obj;
            }
            if (c == '[')
            {
                JSONArray arr = new JSONArray();
                pos++;
                SkipSpace(s, ref pos);
                if (s[pos] == ']')
                {
                    pos++;
                    return arr;
                }
                do
                {
                    arr.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                } while (s[pos++] == ',');
                if (s[pos - 1] != ']')
                    throw new FormatException("']' expected");
                return arr;
            }
            if (c == '"')
                return new JSONData(ParseString(s, ref pos), true);
            // A number, true, false or null is kept as its own text and written back unquoted.
            int start = pos;
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '-' || s[pos] == '+' || s[pos] == '.'))
                pos++;
            string token = s.Substring(start, pos - start);
            double number;
            if (token == "true" || token == "false" || token == "null" ||
                double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return new JSONData(token, false);
            throw new FormatException("unexpected '" + token + "'");
        }

        private static string ParseString(string s, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            pos++;
            while (s[pos] != '"')
            {
                char c = s[pos++];
                if (c == '\\')
                {
                    c = s[pos++];
                    switch (c)
                    {
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber));
                            pos += 4;
                            break;
                        default: sb.Append(c); break;
                    }
                }
                else
                    sb.Append(c);
            }
            pos++;
            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A string, number, true, false or null.
    /// </summary>
    public class JSONData : JSONNode
    {
        private string value;
        private bool quoted;

        public JSONData(string aValue, bool aQuoted = true)
        {
            value = aValue;
            quoted = aQuoted;
        }

        public override string Value { get { return value; } set { SetValue(value, true); } }

        internal override void SetValue(string aValue, bool aQuoted)
        {
            value = aValue;
            quoted = aQuoted;
        }

        public override string ToString()
        {
            // Numbers, true, false and null stay unquoted here. This kind of SimpleJSON JSONData
            // writes every value in quotes, so text written by this stub can differ from the
            // library's.
            return quoted ? Quote(value) : value;
        }
    }

    /// <summary>
    /// An object; keeps its keys in the order they were first set. Its Value is its JSON text.
    /// </summary>
    public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        private List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNode this[string aKey]
        {
            get
            {
                int i = items.FindIndex(kv => kv.Key == aKey);
                return i < 0 ? new JSONLazyCreator(this, aKey) : items[i].Value;
            }
            set
            {
                int i = items.FindIndex(kv => kv.Key == aKey);
                if (i < 0)
                    items.Add(new KeyValuePair<string, JSONNode>(aKey, value));
                else
                    items[i] = new KeyValuePair<string, JSONNode>(aKey, value);
            }
        }

        public override JSONNode this[int aIndex]
        {
            // This indexer has no setter of its own, so it keeps the empty base setter and
            // assigning by position into an object is ignored. SimpleJSON replaces the value
            // stored at that position.
            get { return aIndex >= 0 && aIndex < items.Count ? items[aIndex].Value : null; }
        }

        /// <summary>
        /// This stub gives an object's Value, and an array's, as its JSON text. In SimpleJSON the
        /// Value of an object or array is an empty string.
        /// </summary>
        public override string Value { get { return ToString(); } }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            List<string> parts = items.ConvertAll(kv => Quote(kv.Key) + ":" + kv.Value.ToString());
            return "{" + string.Join(",", parts.ToArray()) + "}";
        }
    }

    /// <summary>
    /// An array; index -1, or one past the end, appends. Its Value is its JSON text.
    /// </summary>
    public class JSONArray : JSONNode, IEnumerable<JSONNode>
    {
        private List<JSONNode> items = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < items.Count ? items[aIndex] : new JSONLazyCreator(this, null); }
            set
            {
                if (aIndex >= 0 && aIndex < items.Count)
                    items[aIndex] = value;
                else
                    items.Add(value);
            }
        }

        public override string Value { get { return ToString(); } }

        public override void Add(JSONNode aItem)
        {
            items.Add(aItem);
        }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            List<string> parts = items.ConvertAll(n => n.ToString());
            return "[" + string.Join(",", parts.ToArray()) + "]";
        }
    }

    /// <summary>
    /// What a missing key or index reads as: equal to null, and put into its parent (an object
    /// under its key, an array at its end) once a value, key or item is set on it.
    /// </summary>
    internal class JSONLazyCreator : JSONNode
    {
        private JSONNode parent;
        private string key;

        public JSONLazyCreator(JSONNode aParent, string aKey)
        {
            parent = aParent;
            key = aKey;
        }

        private void Set(JSONNode aValue)
        {
            if (key == null)
                parent.Add(aValue);
            else
                parent[key] = aValue;
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set
            {
                JSONClass obj = new JSONClass();
                obj[aKey] = value;
                Set(obj);
            }
        }

        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this, null); }
            set { Add(value); }
        }

        public override void Add(JSONNode aItem)
        {
            JSONArray arr = new JSONArray();
            arr.Add(aItem);
            Set(arr);
        }

        internal override void SetValue(string aValue, bool aQuoted)
        {
            Set(new JSONData(aValue, aQuoted));
        }

        /// <summary>
        /// Here, reading AsArray or AsObject on a missing node gives a new empty container that is
        /// not put into the parent. SimpleJSON adds it to the parent, so items added to it later
        /// show up in the tree.
        /// </summary>
        public override JSONArray AsArray { get { return new JSONArray(); } }
        public override JSONClass AsObject { get { return new JSONClass(); } }

        public override string ToString()
        {
            return "null";
        }
    }
}
