/*
 * Wraps JavaScriptSerializer so callers can walk parsed JSON as nested dictionaries and object
 * arrays. The accessors return null or an empty array instead of throwing when a level is missing
 * or has the wrong type, which lets JavaRuntime chain lookups.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Landaren {
  static class Json {
    public static object Parse(string text) {
      JavaScriptSerializer s = new JavaScriptSerializer();
      s.MaxJsonLength = Int32.MaxValue;
      return s.DeserializeObject(text);
    }
    public static Dictionary<string, object> ToDictionary(object o) { return o as Dictionary<string, object>; }
    public static object[] ToArray(object o) { return o as object[] ?? new object[0]; }
    public static object Get(Dictionary<string, object> d, string key) {
      object v; return d != null && d.TryGetValue(key, out v) ? v : null;
    }
    public static string GetStringValue(Dictionary<string, object> d, string key) {
      object v = Get(d, key); return v == null ? null : v.ToString();
    }
  }
}
