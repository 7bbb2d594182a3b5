/*
 * Reads loosely typed JSON nodes, returning null, an empty string, false or an empty list when
 * input is missing, malformed or of another type. Numeric values are read as double, and Number
 * formats whole values as plain integers.
 */
namespace Evnenex.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Lenient readers: malformed or mistyped input yields an empty value.</summary>
public static class Json {
    public static JsonObject? Obj(string? s) {
        if (string.IsNullOrEmpty(s)) {
            return null;
        }
        try {
            return JsonNode.Parse(s) as JsonObject;
        } catch (JsonException) {
            return null;
        }
    }

    public static string Str(JsonNode? n) {
        if (n is not JsonValue v) {
            return "";
        }
        if (v.TryGetValue(out string? s)) {
            return s;
        }
        // A numeric value becomes text through Number, so 3.0 yields "3".
        if (v.TryGetValue(out double d)) {
            return Number(d);
        }
        return "";
    }

    public static int? Int(JsonNode? n) {
        // NaN is rejected here because it has no integer equivalent.
        if (n is not JsonValue v || !v.TryGetValue(out double d) || double.IsNaN(d)) {
            return null;
        }
        // Truncates toward zero, then clamps: 2.9 gives 2, -2.9 gives -2, 1e12 gives int.MaxValue.
        return (int)Math.Clamp(Math.Truncate(d), int.MinValue, int.MaxValue);
    }

    public static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;

    public static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// Unlike Bool, a missing or non-boolean node yields false here, so only an explicit false
    /// counts.
    /// </summary>
    public static bool IsFalse(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && !b;

    public static List<JsonObject> List(JsonNode? n) => (n as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    public static List<string> Strings(JsonNode? n) =>
        (n as JsonArray)?.Where(x => x is JsonValue v && v.TryGetValue(out string? _)).Select(x => x!.GetValue<string>()).ToList() ?? [];

    /// <summary>Whole numbers are written without an exponent, so large ids such as
    /// Unix milliseconds stay exact.</summary>
    public static string Number(double d) => d == Math.Round(d) && Math.Abs(d) < 1e15
        ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing node is written as the literal null.
    /// </summary>
    public static string Text(JsonNode? n) => n?.ToJsonString() ?? "null";
}
