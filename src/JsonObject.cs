/*
 * Reads and writes JSON. Parse hands the text to JavaScriptSerializer with no length limit, and
 * the Get helpers read its output, returning null for a missing object, a missing member or a
 * value of the wrong type. WriteCompact walks a value recursively and picks the output by its
 * runtime type: JsonObject and dictionaries become objects, and other enumerables become arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace OpenRouterGui;

// A JSON object that keeps its members in the order they were added.
internal sealed class JsonObject : List<KeyValuePair<string, object>>
{
    /// <summary>
    /// This overload lets a collection initialiser such as { "name", value } build the pair; the
    /// Add inherited from List takes a ready-made pair instead.
    /// </summary>
    public void Add(string key, object value) => Add(new KeyValuePair<string, object>(key, value));
}

// JSON reading and writing over JavaScriptSerializer: objects parse to
// IDictionary<string, object>, arrays to lists, numbers to int, long,
// decimal or double.
internal static class Json
{
    public static object Parse(string text)
    {
        // The whole model catalogue is far beyond the default 2 MB limit.
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        return serializer.DeserializeObject(text);
    }

    public static IDictionary<string, object> AsObject(object value) => value as IDictionary<string, object>;

    public static IList<object> AsArray(object value) => value as IList<object>;

    // Null for a null object or a missing member.
    public static object Get(IDictionary<string, object> obj, string name)
    {
        if (obj == null)
            return null;
        return obj.TryGetValue(name, out object value) ? value : null;
    }

    public static string GetString(IDictionary<string, object> obj, string name) => Get(obj, name) as string;

    // Any JSON number as a double; null when absent or not a number.
    public static double? GetDouble(IDictionary<string, object> obj, string name)
    {
        // A member holding 3 parses as an int and returns 3.0; a member holding the string "3"
        // returns null.
        switch (Get(obj, name))
        {
            case int i: return i;
            case long l: return l;
            case decimal m: return (double)m;
            case double d: return d;
            default: return null;
        }
    }

    // Compact JSON: no whitespace, members in the order given.
    public static string WriteCompact(object value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object value)
    {
        switch (value)
        {
            case null:
                sb.Append("null");
                break;
            case string s:
                WriteString(sb, s);
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            // Doubles use the round-trip invariant form, so reading the text back gives the same
            // value.
            case double d:
                sb.Append(Format.FormatDouble(d));
                break;
            // JsonObject is a List, not a dictionary, so it must be matched before the IEnumerable
            // case or it would be written as an array of pairs.
            case JsonObject members:
                WriteMembers(sb, members);
                break;
            // Dictionaries are enumerable too, so this case must also come before IEnumerable.
            case IDictionary<string, object> dictionary:
                WriteMembers(sb, dictionary);
                break;
            // Strings are enumerable as well, but the earlier string case catches them, so a
            // string is never written as an array of characters.
            case IEnumerable items:
                sb.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            // Ints, longs, decimals and similar use the invariant culture, so the decimal point is
            // always '.', e.g. 1.5m gives 1.5.
            case IFormattable number:
                sb.Append(number.ToString(null, CultureInfo.InvariantCulture));
                break;
            // Any other object is written as its ToString text, quoted.
            default:
                WriteString(sb, value.ToString());
                break;
        }
    }

    private static void WriteMembers(StringBuilder sb, IEnumerable<KeyValuePair<string, object>> members)
    {
        sb.Append('{');
        bool first = true;
        foreach (var member in members)
        {
            if (!first)
                sb.Append(',');
            first = false;
            WriteString(sb, member.Key);
            sb.Append(':');
            Write(sb, member.Value);
        }
        sb.Append('}');
    }

    private static void WriteString(StringBuilder sb, string s)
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
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
