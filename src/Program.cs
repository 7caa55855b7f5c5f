/*
 * Starts the bundled Java launcher from a small Windows host, after optionally replacing the host
 * exe first. Main detects a packaged install and may move the home folder, then asks FindUpdate
 * for a published update. If an update exists or the Java runtime is not ready, a splash window
 * runs ApplyUpdate and/or the runtime install in its callback. A successful update restarts the
 * new exe with the same arguments and exits. Otherwise ExtractJar writes the embedded jar under
 * Config.Home and javaw is started with it. Quote builds each command-line argument, and an
 * exception reaching Main's catch ends in an error box with exit code 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Landaren {
    internal static class Program {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFullName(ref int length, System.Text.StringBuilder name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFamilyName(ref int length, System.Text.StringBuilder name);

        /// <summary>
        /// Quotes one argument so Windows command-line parsing splits it back unchanged:
        /// backslashes are doubled only before a quote or the closing quote, and each quote is
        /// escaped. Example: C:\My Dir\ contains a space, so it becomes "C:\My Dir\\" with the
        /// trailing backslash doubled.
        /// </summary>
        static string Quote(string a) {
            // An empty string still gets quoted, as "", or it would vanish from the command line.
            if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
            var r = new System.Text.StringBuilder("\"");
            int n = 0;
            foreach (char ch in a) {
                if (ch == '\\') { n++; continue; }
                if (ch == '"') r.Append('\\', n * 2 + 1).Append('"');
                else r.Append('\\', n).Append(ch);
                n = 0;
            }
            // Pending trailing backslashes are doubled so they cannot escape the closing quote.
            r.Append('\\', n * 2).Append('"');
            return r.ToString();
        }

        /// <summary>
        /// Compares numerically per component, so 1.0.10 counts as newer than 1.0.6. A malformed
        /// version on either side counts as not newer.
        /// </summary>
        static bool IsNewer(string a, string b) {
            try { return new Version(a) > new Version(b); } catch { return false; }
        }

        // {url, sha256, version} when a newer launcher is published on our side.
        // Any failure means "no update" and the launcher starts normally.
        static string[] FindUpdate() {
            try {
                var j = Json.ToDictionary(Json.Parse(Net.GetString(Config.UpdateInfo, 3500)));
                var ver = Json.GetStringValue(j, "version");
                var url = Json.GetStringValue(j, "url");
                var sha = Json.GetStringValue(j, "sha256");
                // All three fields must be present and the version newer than the one built into
                // this exe, or no update is offered.
                if (ver == null || url == null || sha == null || !IsNewer(ver, Config.Version)) return null;
                // Only download addresses under the two fixed prefixes are accepted; anything else
                // counts as no update.
                if (!url.StartsWith("https://soltatec.github.io/", StringComparison.OrdinalIgnoreCase)
                    && !url.StartsWith("https://github.com/SoltaTec/", StringComparison.OrdinalIgnoreCase)) return null;
                // Order matters: ApplyUpdate reads the URL at index 0 and the hash at index 1.
                return new[] { url, sha, ver };
            } catch { return null; }
        }

        // Swaps our own exe in place; if the new one cannot be written, the old one is restored.
        static void ApplyUpdate(string[] up) {
            var bytes = Net.GetBytes(up[0], 20000, null);
            // The checksum is checked before any file is touched, so a bad download leaves the
            // current exe as it was.
            if (!string.Equals(Hash.Sha256(bytes), up[1], StringComparison.OrdinalIgnoreCase))
                throw new IOException("The launcher update did not match its checksum.");
            string self = Application.ExecutablePath, old = self + ".old";
            if (File.Exists(old)) File.Delete(old);
            // Windows lets a running exe be renamed but not overwritten, so the current file is
            // moved aside. Main deletes the .old copy on the next start.
            File.Move(self, old);
            try { File.WriteAllBytes(self, bytes); }
            catch { File.Move(old, self); throw; }
        }

        static string ExtractJar() {
            byte[] data;
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LandarenLauncher.jar"))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            string dir = Path.Combine(Config.Home, "launcher");
            Directory.CreateDirectory(dir);
            // One stable name per jar content, so the same build always finds its own jar.
            string name = "LandarenLauncher-" + Hash.Sha1(data).Substring(0, 10) + ".jar", path = Path.Combine(dir, name);
            // While another launcher runs, its own jar is locked and unreplaceable:
            // an existing file of the right size is exactly the jar this build wants.
            if (!File.Exists(path) || new FileInfo(path).Length != data.Length) File.WriteAllBytes(path, data);
            // Jars from other builds are removed. A delete that fails, such as on a jar still in
            // use, is ignored.
            foreach (string f in Directory.GetFiles(dir, "LandarenLauncher-*.jar"))
                if (!string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(f); } catch { } }
            return path;
        }

        static bool Packaged() {
            try {
                int n = 0;
                // A packaged process gets a too-small-buffer error here rather than the no-package
                // code, so it counts as packaged. A missing entry point on older Windows lands in
                // the catch as not packaged.
                return GetCurrentPackageFullName(ref n, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
            } catch { return false; }
        }

        // A packaged process has its AppData redirected, so use the
        // package's roaming LocalCache folder as home instead.
        // If the regular home already exists and this one does not,
        // keep using the regular one.
        static string StoreHome() {
            try {
                // The first call, with a zero length, only returns the needed length in n; the
                // second call fills the buffer.
                int n = 0; GetCurrentPackageFamilyName(ref n, null);
                var sb = new System.Text.StringBuilder(n);
                if (n <= 0 || GetCurrentPackageFamilyName(ref n, sb) != 0) return null;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", sb.ToString(), "LocalCache", "Roaming", ".landaren");
                if (!Directory.Exists(dir) && Directory.Exists(Config.Home)) return null; // existing home wins
                Directory.CreateDirectory(dir);
                return dir;
            } catch { return null; }
        }

        [STAThread]
        static int Main(string[] args) {
            Net.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Removes what a previous ApplyUpdate left behind. If that file is still locked, the
            // delete is retried on the next start.
            try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }
            try {
                bool packaged = Packaged();
                Taskbar.Init(packaged);
                if (packaged) { string sh = StoreHome(); if (sh != null) Config.Home = sh; }
                // Packaged installs never self-update, and --no-update does the same for other
                // installs.
                bool noUpdate = packaged || Array.IndexOf(args, "--no-update") >= 0;
                string[] up = noUpdate ? null : FindUpdate();
                if (up != null || !JavaRuntime.Ready) {
                    bool restart = false;
                    // sp is declared before it is assigned so that the delegate can refer to it.
                    Splash sp = null;
                    sp = new Splash(delegate {
                        if (up != null) {
                            sp.Set(Localizer.Translate("Updating the launcher..."), -1, "");
                            // After a successful update the runtime step is skipped, and the
                            // restarted exe handles it. A failed update falls through to the
                            // runtime step.
                            try { ApplyUpdate(up); restart = true; return; } catch { } // a failed update keeps the current launcher
                        }
                        if (!JavaRuntime.Ready) {
                            sp.Set(Localizer.Translate("Getting things ready for the first start..."), 0, "");
                            JavaRuntime.Install((p, d) => sp.Set(null, p, d));
                        }
                    });
                    Application.Run(sp);
                    if (sp.Error != null) throw sp.Error;
                    if (restart) { // start the updated launcher with the same arguments
                        // Each argument goes through Quote so the new process receives the same
                        // list, including any --no-update.
                        System.Diagnostics.Process.Start(Application.ExecutablePath, string.Join(" ", Array.ConvertAll(args, Quote)));
                        return 0;
                    }
                }
                string jar = ExtractJar();
                var a = new System.Text.StringBuilder();
                // Packaged runs also pass the home chosen by StoreHome to the JVM as a system
                // property.
                if (packaged) a.Append("-Dlandaren.store=true -Dlandaren.home=").Append(Quote(Config.Home)).Append(' ');
                // -Xmx256m caps the JVM heap at 256 MB, and the starter property carries this
                // exe's path.
                a.Append("-Xmx256m -Dlandaren.starter=").Append(Quote(Application.ExecutablePath)).Append(" -jar ").Append(Quote(jar));
                // --no-update is consumed by this host and is not forwarded to the jar.
                foreach (string x in args) if (x != "--no-update") a.Append(' ').Append(Quote(x));
                // The taskbar follows the started launcher process.
                Taskbar.Follow(System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(JavaRuntime.Javaw, a.ToString()) {
                    UseShellExecute = false, WorkingDirectory = Config.Home
                }));
                return 0;
            } catch (Exception e) {
                MessageBox.Show(Localizer.Translate("The launcher could not start.") + "\n\n" + e.Message, "Escape From Landaren", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
