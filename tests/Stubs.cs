// Test helpers: a fresh home with Mono's trust of the test CA, the stand-in server from stubs/, and
// the exe run as a user runs it.
using System;
using System.Diagnostics;
using System.IO;

namespace Landaren.Tests {
  static class Stubs {
    public static readonly string Root = FindRoot(), Runtime = Path.Combine(Root, "stubs", "runtime"),
      Javaw = Path.Combine(Runtime, "bin", "javaw.exe"),
      Certs = Path.Combine(Path.GetTempPath(), "landaren-certs-" + Guid.NewGuid().ToString("N")),
      Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Landaren.exe");

    static string FindRoot() {
      string d = AppDomain.CurrentDomain.BaseDirectory;
      while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
      return d;
    }

    // A new config folder (XDG_CONFIG_HOME) trusting the test CA; Config.Home lies in it.
    public static string NewConfig() {
      string c = Path.Combine(Path.GetTempPath(), "landaren-" + Guid.NewGuid().ToString("N"));
      Run("sh", "\"" + Path.Combine(Root, "stubs", "trust.sh") + "\" \"" + Certs + "\" \"" + c + "\"");
      return c;
    }

    // Copies the stand-in runtime with its marker, as a finished install leaves it.
    public static void ReadyRuntime(string config) {
      string d = Path.Combine(config, ".landaren", "runtime", "java-runtime-delta", "windows-x64");
      Directory.CreateDirectory(d);
      Run("cp", "-r \"" + Runtime + "/.\" \"" + d + "\"");
      File.WriteAllText(Path.Combine(d, ".landaren_ok"), "ok");
    }

    public static Process Server(params string[] opts) {
      var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "server.py") +
        "\" --runtime \"" + Runtime + "\" --certs \"" + Certs + "\" " + string.Join(" ", opts)) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
      p.ErrorDataReceived += delegate { };
      p.BeginErrorReadLine();
      return p;
    }

    public static int Port(Process server) { return int.Parse(server.StandardOutput.ReadLine()); }

    // Runs the exe under Mono with the given config folder and proxy port (0: none); the output
    // is read to its end, so it holds what the started launcher printed too.
    public static string Launch(string exe, string config, int port, string args, out int code) {
      var si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
        UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
      si.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
      si.EnvironmentVariables["MONO_IOMAP"] = "all";
      si.EnvironmentVariables["http_proxy"] = port > 0 ? "http://127.0.0.1:" + port : "http://127.0.0.1:9";
      using (var p = Process.Start(si)) {
        var read = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the exe did not end: " + read); }
        code = p.ExitCode;
        read.Wait(60000);
        return read.Result;
      }
    }

    static void Run(string file, string args) {
      using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) {
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception(file + " " + args + " failed");
      }
    }
  }
}
