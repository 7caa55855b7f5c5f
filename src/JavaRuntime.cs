/*
 * Installs Mojang's Java runtime under the user folder. Install reads the runtime index, takes the
 * first build for this platform, checks its file manifest against the listed SHA-1, then creates
 * directories and downloads missing files on eight threads with retries. The marker that Ready
 * checks is written only after every download succeeded and javaw.exe exists, so an interrupted
 * run counts as not installed and is resumed next time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Landaren {
  /// <summary>
  /// One manifest entry to fetch: download URL, absolute target path, expected SHA-1 (which may be
  /// null) and size in bytes.
  /// </summary>
  class RtFile { public string Url, Path, Sha1; public long Size; }

  static class JavaRuntime {
    public static string Dir { get { return Path.Combine(Config.Home, "runtime", Config.Component, Config.Platform()); } }
    public static string Javaw { get { return Path.Combine(Dir, "bin", "javaw.exe"); } }
    static string Marker { get { return Path.Combine(Dir, ".landaren_ok"); } }

    // A complete install is javaw.exe + an intact-file marker. A partial/interrupted install
    // (Dir exists but no marker, or bin deleted) is treated as not installed.
    public static bool Ready {
      get { return File.Exists(Javaw) && File.Exists(Marker); }
    }

    /// <summary>
    /// Maps a manifest key to a path under root: slashes become backslashes, and an empty, rooted
    /// or colon-containing key, or one with a '.', '..' or empty segment, throws IOException; e.g.
    /// bin/javaw.exe gives root\bin\javaw.exe.
    /// </summary>
    static string SafeJoin(string root, string rel) {
      rel = rel.Replace('/', '\\');
      if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.IndexOf(':') >= 0)
        throw new IOException("Unsafe path: " + rel);
      foreach (string p in rel.Split('\\'))
        if (p == ".." || p == "." || p.Length == 0) throw new IOException("Unsafe path: " + rel);
      return Path.Combine(root, rel);
    }

    /// <summary>
    /// Only https URLs on the two Mojang piston hosts pass, compared case-insensitively; anything
    /// else throws before a request is made.
    /// </summary>
    static void CheckHost(string url) {
      Uri u = new Uri(url);
      string h = u.Host.ToLowerInvariant();
      if (u.Scheme != "https" || (h != "piston-data.mojang.com" && h != "piston-meta.mojang.com"))
        throw new IOException("Unexpected download host: " + h);
    }

    // Takes the first Java build Mojang lists for this PC, checks its file list against its
    // SHA-1, and downloads every file that is missing or has the wrong size.
    public static void Install(Action<double, string> progress) {
      string platform = Config.Platform();
      object index = Json.Parse(Net.GetString(Config.RuntimeIndex, 20000));
      object[] builds = Json.ToArray(Json.Get(Json.ToDictionary(Json.Get(Json.ToDictionary(index), platform)), Config.Component));
      if (builds.Length == 0)
        throw new IOException("Mojang has no Java build for this kind of PC (" + platform + ").");
      Dictionary<string, object> manifest = Json.ToDictionary(Json.Get(Json.ToDictionary(builds[0]), "manifest"));
      // sha1 may be absent; then no manifest digest is compared and the marker holds "ok" instead.
      string murl = Json.GetStringValue(manifest, "url"), msha = Json.GetStringValue(manifest, "sha1");
      CheckHost(murl);
      byte[] manifestBytes = Net.GetBytes(murl, 20000, null);
      if (msha != null && !string.Equals(Hash.Sha1(manifestBytes), msha, StringComparison.OrdinalIgnoreCase))
        throw new IOException("The Java file list did not match its checksum.");
      Dictionary<string, object> files = Json.ToDictionary(Json.Get(Json.ToDictionary(Json.Parse(Encoding.UTF8.GetString(manifestBytes))), "files"));
      if (files == null) throw new IOException("Unexpected Java file list.");

      string dir = Dir;
      Directory.CreateDirectory(dir);
      List<RtFile> need = new List<RtFile>();
      long total = 0;
      foreach (KeyValuePair<string, object> kv in files) {
        Dictionary<string, object> f = Json.ToDictionary(kv.Value);
        string type = Json.GetStringValue(f, "type");
        string target = SafeJoin(dir, kv.Key);
        if (type == "directory") { Directory.CreateDirectory(target); continue; }
        if (type != "file") continue;
        Dictionary<string, object> raw = Json.ToDictionary(Json.Get(Json.ToDictionary(Json.Get(f, "downloads")), "raw"));
        RtFile rf = new RtFile();
        rf.Url = Json.GetStringValue(raw, "url");
        rf.Sha1 = Json.GetStringValue(raw, "sha1");
        rf.Path = target;
        // A missing size counts as 0, so such a file is fetched unless it already exists and is
        // empty; presence is judged by length alone, without hashing.
        rf.Size = Convert.ToInt64(Json.Get(raw, "size") ?? 0);
        CheckHost(rf.Url);
        bool present = File.Exists(target) && new FileInfo(target).Length == rf.Size;
        if (!present) { need.Add(rf); total += rf.Size; }
      }

      // Download in parallel (Mojang's files are individually addressed). Progress is derived
      // from bytes actually received, so it is continuous rather than per-file jumps.
      long done = 0;
      // Workers claim entries by atomically incrementing next, so starting at -1 hands out index 0
      // first and every index to one worker only.
      int next = -1;
      Exception failure = null;
      Stopwatch stopwatch = Stopwatch.StartNew();
      long lastTick = 0;

      // Progress is reported at most every 120 ms instead of once per 64 KB read.
      object gate = new object();
      Action worker = delegate() {
        // Once any worker stores an error in failure, the others stop claiming entries after
        // finishing the one they hold.
        while (failure == null) {
          int idx = System.Threading.Interlocked.Increment(ref next);
          if (idx >= need.Count) return;
          RtFile f = need[idx];
          try {
            Exception last = null;
            bool ok = false;
            // Up to four attempts, sleeping 800, 1600, 2400 and 3200 ms after the successive
            // failures.
            for (int attempt = 0; attempt < 4 && !ok; attempt++) {
              long counted = 0;
              try {
                byte[] data = Net.GetBytes(f.Url, 20000, delegate(int n) {
                  // counted holds this attempt's bytes so a failed attempt can subtract them from
                  // done and a retry does not count them twice.
                  counted += n;
                  long d = System.Threading.Interlocked.Add(ref done, n);
                  long t;
                  lock (gate) {
                    t = stopwatch.ElapsedMilliseconds;
                    // Every read adds to done, but only a callback at least 120 ms after the last
                    // report goes on to report.
                    if (t - lastTick < 120) return;
                    lastTick = t;
                  }
                  // Runs on worker threads, so the callback must marshal to its UI itself; Max(1,
                  // total) avoids division by zero, e.g. 52,428,800 of 104,857,600 bytes reports
                  // 0.5 and "50.0 MB of 100.0 MB".
                  progress(Math.Min(1.0, (double)d / Math.Max(1L, total)),
                           Localizer.Format("{0} of {1}", Mb(d), Mb(total)));
                });
                // Hashed before writing, so a mismatch leaves any existing file untouched and
                // counts as a failed attempt.
                if (f.Sha1 != null && !string.Equals(Hash.Sha1(data), f.Sha1, StringComparison.OrdinalIgnoreCase))
                  throw new IOException("checksum");
                Directory.CreateDirectory(Path.GetDirectoryName(f.Path));
                File.WriteAllBytes(f.Path, data);
                ok = true;
              } catch (Exception e) {
                last = e;
                System.Threading.Interlocked.Add(ref done, -counted);
                System.Threading.Thread.Sleep(800 * (attempt + 1));
              }
            }
            if (!ok) throw new IOException(Localizer.Format("Download failed: {0}", last != null ? last.Message : f.Url), last);
          } catch (Exception e) { failure = e; }
        }
      };

      // Join keeps Install blocked until all eight threads have drained the list or stopped
      // after a failure.
      System.Threading.Thread[] threads = new System.Threading.Thread[8];
      for (int i = 0; i < threads.Length; i++) {
        threads[i] = new System.Threading.Thread(delegate() { worker(); });
        threads[i].IsBackground = true;
        threads[i].Start();
      }
      foreach (System.Threading.Thread t in threads) t.Join();

      if (failure != null) throw failure;
      // javaw.exe comes only from the manifest, so a manifest without it ends here with no marker
      // written.
      if (!File.Exists(Javaw)) throw new IOException("Java did not install correctly.");
      File.WriteAllBytes(Path.Combine(Config.Home, "runtime", Config.Component + "-" + platform + ".json"), manifestBytes);
      // Written last, so Ready turns true only after every step above succeeded.
      File.WriteAllText(Marker, msha ?? "ok");
      progress(1.0, "");
    }

    static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
  }
}
