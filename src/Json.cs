/*
 * Shared JSON helpers. Codec hands out one consistently bounded JavaScriptSerializer; Map, Get,
 * First and Limit read decoded values null-tolerantly, so a missing or mistyped field becomes null
 * or "" instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CylaVik.Reader {
    internal static class Json {
        /// <summary>
        /// A new serializer per call, since callers run on several threads. 16 MiB covers the
        /// largest text any caller accepts (the comment history file, and 12 MiB log-page messages);
        /// 32 levels of nesting are far beyond any settings, packet or log payload.
        /// </summary>
        internal static JavaScriptSerializer Codec() {
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
        }

        /// <summary>
        /// The decoded JSON object, or null when the value is an array, a scalar or null.
        /// </summary>
        internal static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object>; }

        /// <summary>
        /// The field's value, or null when the map is null or has no such key.
        /// </summary>
        internal static object Get(Dictionary<string, object> map, string key) {
            object value;
            return map != null && key != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// The value as text when it is a non-blank string, number or boolean, else fallback. A
        /// number uses the invariant culture, so the id 3 gives "3"; objects and arrays count as
        /// missing.
        /// </summary>
        internal static string Text(object value, string fallback = "") {
            string text = value as string;
            if (value is bool) text = (bool)value ? "true" : "false";
            else if (value is IFormattable) text = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        /// <summary>
        /// At most length characters; null gives "". A cut never splits a surrogate pair, so the
        /// result may be one character shorter than length.
        /// </summary>
        internal static string Limit(string value, int length) {
            if (value == null || length <= 0) return "";
            if (value.Length <= length) return value;
            if (char.IsHighSurrogate(value[length - 1])) length--;
            return value.Substring(0, length);
        }
    }
}
