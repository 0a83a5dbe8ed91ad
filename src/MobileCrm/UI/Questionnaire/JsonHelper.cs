/*
 * Extension methods that read typed values from System.Text.Json nodes without throwing. A value
 * is first read as the requested type. If that fails, a number is also accepted for bool or int
 * and rounded, so 2.5 gives int 2 under to-even rounding. A missing property, or a node that is
 * not a value, returns false with the default.
 */
using System;
using MobileCrm.Data;
using System.Text.Json.Nodes;
using Renvaren.Data;

namespace MobileCrm.UI.Questionnaire {
    public static class JsonHelper {
        public static bool TryParseValue<T>(this JsonNode node, out T val) {
            if (node is JsonValue jval) {
                if (jval.TryGetValue<T>(out val)) {
                    return true;
                }
                if (typeof(T) == typeof(bool)) {
                    if (jval.TryGetValue(out double value)) {
                        // Only a number that rounds to 1 is true, so 0.6 is true while 0.4, 2 or
                        // -1 are false.
                        val = (T)(object)(Math.Round(value) == 1);
                        return true;
                    }
                } else if (typeof(T) == typeof(int)) {
                    if (jval.TryGetValue(out double value)) {
                        val = (T)(object)(int)Math.Round(value);
                        return true;
                    }
                }
            } else {
                val = default!;
            }
            return false;
        }
        public static bool TryParsePropertyValue<T>(this JsonObject obj, string propertyName, out T val) {
            if (obj != null && obj.TryGetPropertyValue(propertyName, out var node)) {
                return TryParseValue(node, out val);
            }
            val = default!;
            return false;
        }
    }
}
