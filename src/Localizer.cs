/*
 * Translates English interface texts through a table read once from an embedded resource for the
 * current UI language. A missing key or a failed load returns the English text unchanged, and
 * Format then fills numbered placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Landaren {
  // Translations are embedded in the exe as lang_<code>.txt resources:
  // one "> English" line followed by a "< Translated" line.
  static class Localizer {
    static readonly string[] Codes = { "en", "ru", "pt" };
    static Dictionary<string, string> map;

    public static string Translate(string en) {
      if (map == null) {
        map = new Dictionary<string, string>();
        try {
          string c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
          // For English or an unlisted language the map stays empty, so every lookup returns its
          // input.
          if (c != "en" && Array.IndexOf(Codes, c) >= 0)
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lang_" + c + ".txt"))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) {
              string line, pending = null;
              while ((line = r.ReadLine()) != null) {
                // A "> " line with no "< " reply is overwritten by the next one; literal \n pairs
                // become line breaks in keys and values.
                if (line.StartsWith("> ")) pending = line.Substring(2).Replace("\\n", "\n");
                else if (line.StartsWith("< ") && pending != null) {
                  map[pending] = line.Substring(2).Replace("\\n", "\n");
                  pending = null;
                }
              }
            }
        } catch { /* fall back to English */ }
      }
      string v;
      return map.TryGetValue(en, out v) ? v : en;
    }

    public static string Format(string en, params object[] a) {
      string s = Translate(en);
      for (int i = 0; i < a.Length; i++)
        s = s.Replace("{" + i + "}", a[i] == null ? "" : a[i].ToString());
      return s;
    }
  }
}
