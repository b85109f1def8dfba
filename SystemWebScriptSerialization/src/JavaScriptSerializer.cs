/*
 * Emulates the old JavaScriptSerializer API on top of System.Text.Json. Each call builds fresh
 * options from the current RecursionLimit and checks string length against MaxJsonLength itself.
 * The options combine three pieces: a resolver modifier that drops ScriptIgnore members, a factory
 * that writes enums as integers, and an object converter that turns untyped JSON into
 * dictionaries, lists and primitives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace System.Web.Script.Serialization;

/// <summary>
/// Shim mỏng giả lập JavaScriptSerializer trên System.Text.Json; thành viên có
/// [ScriptIgnore] bị bỏ qua cả khi tuần tự lẫn khi giải tuần tự.
/// </summary>
public class JavaScriptSerializer {
    /// <summary>
    /// Compared with string Length, so it counts UTF-16 characters, not bytes. The default is
    /// 2×1024×1024. Serialize checks after writing and Deserialize checks before parsing.
    /// </summary>
    public int MaxJsonLength { get; set; } = 2097152;
    public int RecursionLimit { get; set; } = 100;

    /// <summary>
    /// doc is true only when reading, so quoted numbers such as "42" can fill numeric members.
    /// Math.Max keeps MaxDepth at least 1, because 0 would select the library's default depth.
    /// </summary>
    private JsonSerializerOptions Opt(bool doc) => new() {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
        MaxDepth = Math.Max(1, RecursionLimit),
        NumberHandling = doc ? JsonNumberHandling.AllowReadingFromString : JsonNumberHandling.Strict,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver {
            Modifiers = { BoQuaScriptIgnore }
        },
        Converters = { new EnumSoConverterFactory(), new ObjectNhuJss() }
    };

    private static void BoQuaScriptIgnore(JsonTypeInfo ti) {
        // Only object contracts carry member lists, so collections and primitives pass through
        // untouched.
        if (ti.Kind != JsonTypeInfoKind.Object) return;
        // Walks backwards so RemoveAt does not shift indexes still to be visited. Inherited
        // ScriptIgnore attributes also count.
        for (int i = ti.Properties.Count - 1; i >= 0; i--) {
            if (ti.Properties[i].AttributeProvider is MemberInfo m
                && m.IsDefined(typeof(ScriptIgnoreAttribute), true))
                ti.Properties.RemoveAt(i);
        }
    }

    public string Serialize(object obj) {
        // A null object becomes the literal null. Otherwise the runtime type is used, so a derived
        // type's extra members are written.
        string s = JsonSerializer.Serialize(obj, obj == null ? typeof(object) : obj.GetType(), Opt(false));
        if (s.Length > MaxJsonLength)
            throw new InvalidOperationException("Error during serialization or deserialization using the JSON JavaScriptSerializer. The length of the string exceeds the value set on the maxJsonLength property.");
        return s;
    }

    public T Deserialize<T>(string input) => (T)Deserialize(input, typeof(T));

    public object Deserialize(string input, Type targetType) {
        if (input == null) throw new ArgumentNullException("input");
        if (input.Length > MaxJsonLength) throw new ArgumentException("Error during serialization or deserialization using the JSON JavaScriptSerializer. The length of the string exceeds the value set on the maxJsonLength property.");
        return JsonSerializer.Deserialize(input, targetType, Opt(true));
    }

    /// <summary>
    /// With target object, ObjectNhuJss shapes the result, e.g. {"a":[1]} becomes a Dictionary
    /// holding an ArrayList with Int32 1.
    /// </summary>
    public object DeserializeObject(string input) => Deserialize(input, typeof(object));

    /// <summary>
    /// Enum qua JSON: ghi số nguyên như ASP.NET; khi đọc nhận cả số lẫn TÊN.
    /// </summary>
    private sealed class EnumSoConverterFactory : JsonConverterFactory {
        public override bool CanConvert(Type t) => t.IsEnum;

        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
            (JsonConverter)Activator.CreateInstance(typeof(EnumSo<>).MakeGenericType(t));
    }

    private sealed class EnumSo<T> : JsonConverter<T> where T : struct, Enum {
        public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) {
            // Names match ignoring case, so "red" and "Red" both work.
            if (r.TokenType == JsonTokenType.String)
                return (T)Enum.Parse(typeof(T), r.GetString()!, true);
            // Other tokens, such as null or true, make GetInt64 throw.
            return (T)Enum.ToObject(typeof(T), r.GetInt64());
        }

        /// <summary>
        /// Writes the underlying value, e.g. a member equal to 2 is written as 2, not as its name.
        /// </summary>
        public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o) =>
            w.WriteNumberValue(Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// object đọc ra Dictionary/ArrayList/Int32/Int64/Decimal/Double như
    /// JavaScriptSerializer cũ thay vì JsonElement.
    /// </summary>
    private sealed class ObjectNhuJss : JsonConverter<object> {
        public override object Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) {
            // Buffers the whole current value, and the document is disposed once Doi has copied it
            // into plain objects.
            using var doc = JsonDocument.ParseValue(ref r);
            return Doi(doc.RootElement);
        }

        private static object? Doi(JsonElement e) {
            switch (e.ValueKind) {
                case JsonValueKind.Object: {
                        var d = new Dictionary<string, object?>();
                        foreach (var p in e.EnumerateObject()) d[p.Name] = Doi(p.Value);
                        return d;
                    }
                case JsonValueKind.Array: {
                        var l = new ArrayList();
                        foreach (var x in e.EnumerateArray()) l.Add(Doi(x));
                        return l;
                    }
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    // The smallest fitting type wins: 5 gives Int32, 3000000000 gives Int64, 1.5
                    // gives Decimal, and 1e30, beyond decimal range, gives Double.
                    if (e.TryGetInt32(out int i)) return i;
                    if (e.TryGetInt64(out long g)) return g;
                    if (e.TryGetDecimal(out decimal m)) return m;
                    return e.GetDouble();
                default: return null;
            }
        }

        public override void Write(Utf8JsonWriter w, object v, JsonSerializerOptions o) {
            // Values are written by runtime type with the same options, so enum and ScriptIgnore
            // rules still apply inside object-typed members.
            if (v == null) w.WriteNullValue();
            else JsonSerializer.Serialize(w, v, v.GetType(), o);
        }
    }
}
