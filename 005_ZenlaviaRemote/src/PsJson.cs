using System.Management.Automation;

namespace Zenlavia.Remote;

/// <summary>
/// Serializes PowerShell output to JSON without depending on the target having a rich
/// <c>ConvertTo-Json</c>.
///
/// The tree is walked from the live <c>PSObject</c> here, with a fixed depth bound, and written
/// with <see cref="System.Text.Json"/>.
///
/// Script and code properties and inaccessible properties are skipped, so this never calls back
/// into the engine after the pipeline has finished.
/// </summary>
public static class PsJson
{
    /// <summary>
    /// Top-level items are at depth 0 and their properties at depth 1. An object reached at depth 5
    /// is written as its ToString text.
    /// </summary>
    private const int MaxDepth = 5; // matches ConvertTo-Json -Depth 5

    public static string Serialize(System.Collections.Generic.IEnumerable<PSObject> items)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var item in items)
                WriteValue(writer, item, depth: 0);
            writer.WriteEndArray();
        }
        // The writer was disposed, and so flushed, at the end of the block above. Reading the
        // stream earlier could miss buffered bytes.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteValue(System.Text.Json.Utf8JsonWriter w, object? value, int depth)
    {
        // PSObject wraps everything crossing the pipeline. Unwrap to the real CLR value first.
        if (value is PSObject pso)
        {
            var inner = pso.BaseObject;

            // Primitives arrive already typed even when wrapped (e.g. [int]), so checking the
            // unwrapped value first keeps them typed.
            if (inner is not PSCustomObject && IsScalar(inner))
            {
                WriteScalar(w, inner);
                return;
            }

            // Checked before IEnumerable because every IDictionary is also enumerable and would
            // otherwise become an array of DictionaryEntry.
            if (inner is System.Collections.IDictionary dict)
            {
                WriteDictionary(w, dict, depth);
                return;
            }

            // A string is enumerable as chars and must stay a string. A PSCustomObject has to
            // reach the property walk below.
            if (inner is System.Collections.IEnumerable list && inner is not string
                && inner is not PSCustomObject)
            {
                WriteArray(w, list, depth);
                return;
            }

            if (depth >= MaxDepth)
            {
                // Beyond this depth nothing is gained by walking further, and a bound keeps a
                // cyclic object from running away.
                w.WriteStringValue(pso.ToString());
                return;
            }

            w.WriteStartObject();
            foreach (var prop in pso.Properties)
            {
                // NoteProperty and Property both expose a plain value. Script and code properties
                // must not be invoked here — they could touch the engine after it closed.
                if (prop.MemberType is not (PSMemberTypes.NoteProperty
                    or PSMemberTypes.Property or PSMemberTypes.AliasProperty))
                    continue;

                object? pv;
                try { pv = prop.Value; }
                catch { continue; } // gone, throws, or hostile — skip rather than fail the run

                // The name is written only after the value was read, so a skipped property leaves
                // no dangling name.
                w.WritePropertyName(prop.Name);
                WriteValue(w, pv, depth + 1);
            }
            w.WriteEndObject();
            return;
        }

        if (IsScalar(value))
        {
            WriteScalar(w, value);
            return;
        }

        if (value is System.Collections.IDictionary d)
        {
            WriteDictionary(w, d, depth);
            return;
        }

        if (value is System.Collections.IEnumerable e)
        {
            WriteArray(w, e, depth);
            return;
        }

        if (depth >= MaxDepth)
        {
            w.WriteStringValue(value?.ToString());
            return;
        }

        // A plain CLR object is wrapped so it gets the same property walk. The depth is unchanged
        // because wrapping adds no nesting.
        WriteValue(w, PSObject.AsPSObject(value), depth);
    }

    private static void WriteArray(System.Text.Json.Utf8JsonWriter w, System.Collections.IEnumerable items, int depth)
    {
        w.WriteStartArray();
        // At the limit an array is written empty. A dictionary instead keeps its keys and writes
        // null values.
        if (depth < MaxDepth)
            foreach (var item in items)
                WriteValue(w, item, depth + 1);
        w.WriteEndArray();
    }

    private static void WriteDictionary(System.Text.Json.Utf8JsonWriter w, System.Collections.IDictionary d, int depth)
    {
        w.WriteStartObject();
        foreach (System.Collections.DictionaryEntry entry in d)
        {
            // A null key becomes the empty property name.
            w.WritePropertyName(System.Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture) ?? "");
            if (depth < MaxDepth)
                WriteValue(w, entry.Value, depth + 1);
            else
                w.WriteNullValue();
        }
        w.WriteEndObject();
    }

    private static bool IsScalar(object? v)
        => v is null
           || v is string or bool or char or Enum
               or DateTime or DateTimeOffset or TimeSpan or Guid
               or byte or sbyte or short or ushort or int or uint or long or ulong
               or float or double or decimal;

    private static void WriteScalar(System.Text.Json.Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case string s: w.WriteStringValue(s); break;
            case bool b: w.WriteBooleanValue(b); break;
            case char c: w.WriteStringValue(c.ToString()); break;
            case Enum en: w.WriteStringValue(en.ToString()); break;
            case DateTime dt:
                // The value is converted to UTC first. A DateTime of unspecified kind is treated
                // as local time by this conversion.
                w.WriteStringValue(dt.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case DateTimeOffset dto: w.WriteStringValue(dto.ToString("o", System.Globalization.CultureInfo.InvariantCulture)); break;
            // Written as seconds, so 1 min 30 s becomes 90.
            case TimeSpan ts: w.WriteNumberValue(ts.TotalSeconds); break;
            case Guid guid: w.WriteStringValue(guid.ToString()); break;
            case float f when float.IsFinite(f): w.WriteNumberValue(f); break;
            case double d when double.IsFinite(d): w.WriteNumberValue(d); break;
            // NaN/Infinity are not valid JSON and would make the whole object unreadable.
            case float or double: w.WriteNullValue(); break;
            case decimal m: w.WriteNumberValue(m); break;
            // Kept separate because a ulong can exceed the Int64 range used below.
            case ulong ul: w.WriteNumberValue(ul); break;
            default:
                // The remaining integer types, byte through uint and long, all fit in Int64.
                w.WriteNumberValue(System.Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture));
                break;
        }
    }
}
