// The jobs run end to end: the exe under Mono, with the stand-ins from stubs/.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Landaren.Tests {
  /// <summary>
  /// Each test gives the exe a fresh config folder, runs it under Mono through Stubs.Launch, and
  /// judges it by exit code and by what the started jar printed; the assembly attribute above keeps
  /// these tests from running in parallel.
  /// </summary>
  public class JobTests {
    [Fact]
    public void StartHandsTheArgumentsToTheJar() {
      string c = Stubs.NewConfig(), exe = CopyExe();
      Stubs.ReadyRuntime(c);
      // A leftover file beside the exe, which the start is expected to delete (checked below).
      File.WriteAllText(exe + ".old", "left by an update");
      int code;
      string o = Stubs.Launch(exe, c, 0, "--no-update x \"a b\"", out code);
      // Exit code 0 and no error box, although the taskbar's Windows calls are missing here.
      Assert.Equal(0, code);
      Assert.Contains("arg: x\narg: a b\nlandaren.starter=" + exe + "\n", o);
      // The exe consumes --no-update itself instead of passing it on.
      Assert.DoesNotContain("no-update", o);
      Assert.False(File.Exists(exe + ".old"));
      string[] jars = Directory.GetFiles(Path.Combine(c, ".landaren", "launcher"));
      Assert.Matches("LandarenLauncher-[0-9a-f]{10}\\.jar$", Assert.Single(jars));
    }

    [Fact]
    public void FirstStartInstallsTheRuntimeThenStarts() {
      string c = Stubs.NewConfig();
      var server = Stubs.Server();
      int code;
      string o;
      // The server is killed in finally so a failing or timed-out launch does not leave it
      // running.
      try { o = Stubs.Launch(Stubs.Exe, c, Stubs.Port(server), "--no-update x", out code); } finally { server.Kill(); }
      Assert.Equal(0, code);
      Assert.Contains("arg: x\n", o);
      string d = Path.Combine(c, ".landaren", "runtime", "java-runtime-delta", "windows-x64");
      Assert.Equal(File.ReadAllBytes(Stubs.Javaw), File.ReadAllBytes(Path.Combine(d, "bin", "javaw.exe")));
      Assert.True(File.Exists(Path.Combine(d, "lib", "jvm.cfg")));
      // A real install writes 40 hex characters into the marker, unlike the "ok" that ReadyRuntime
      // writes.
      Assert.Matches("^[0-9a-f]{40}$", File.ReadAllText(Path.Combine(d, ".landaren_ok")));
      Assert.True(File.Exists(Path.Combine(c, ".landaren", "runtime", "java-runtime-delta-windows-x64.json")));
      // The second start needs no server.
      o = Stubs.Launch(Stubs.Exe, c, 0, "--no-update y", out code);
      Assert.Equal(0, code);
      Assert.Contains("arg: y\n", o);
    }

    /// <summary>
    /// Each test gets its own copy in a new temp folder, so swapping the exe or leaving a .old file
    /// never touches the shared Stubs.Exe.
    /// </summary>
    static string CopyExe() {
      string d = Path.Combine(Path.GetTempPath(), "landaren-exe-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(d);
      File.Copy(Stubs.Exe, Path.Combine(d, "Landaren.exe"));
      return Path.Combine(d, "Landaren.exe");
    }

    // The stand-in javaw.exe is offered as the new launcher, so the restart shows its arguments:
    // it runs java with them, and java runs the jar, which prints them.
    [Fact]
    public void UpdateSwapsTheExeAndRestartsIt() {
      string c = Stubs.NewConfig(), exe = CopyExe();
      Stubs.ReadyRuntime(c);
      string jar = Path.Combine(Stubs.Root, "src", "obj", "jar", "LandarenLauncher.jar");
      var server = Stubs.Server("--offer-version", "1.0.10", "--offer-exe", "\"" + Stubs.Javaw + "\"");
      int code;
      string o;
      try { o = Stubs.Launch(exe, c, Stubs.Port(server), "-jar \"" + jar + "\" x \"a b\"", out code); } finally { server.Kill(); }
      Assert.Equal(0, code);
      Assert.Equal(File.ReadAllBytes(Stubs.Javaw), File.ReadAllBytes(exe));
      // The replaced exe is kept as .old.
      Assert.Equal(File.ReadAllBytes(Stubs.Exe), File.ReadAllBytes(exe + ".old"));
      Assert.Contains("arg: x\narg: a b\n", o);
      Assert.DoesNotContain("landaren.starter", o);
    }

    /// <summary>
    /// Rows cover a bad digest, a bad field, a bad URL, an offer of 1.0.6 with no fault, and
    /// --no-update with an otherwise valid 1.0.7 offer.
    /// </summary>
    [Theory]
    [InlineData("1.0.7", "update-sha256", "")]
    [InlineData("1.0.6", "", "")]
    [InlineData("1.0.7", "update-field", "")]
    [InlineData("1.0.7", "update-url", "")]
    [InlineData("1.0.7", "", "--no-update ")]
    public void RefusedUpdateLeavesTheExeAndStarts(string version, string fault, string flag) {
      string c = Stubs.NewConfig(), exe = CopyExe();
      Stubs.ReadyRuntime(c);
      var server = Stubs.Server("--offer-version", version, "--offer-exe", "\"" + Stubs.Javaw + "\"",
        "--fault=" + fault);
      int code;
      string o;
      try { o = Stubs.Launch(exe, c, Stubs.Port(server), flag + "x", out code); } finally { server.Kill(); }
      Assert.Equal(0, code);
      Assert.Contains("arg: x\nlandaren.starter=" + exe + "\n", o);
      Assert.Equal(File.ReadAllBytes(Stubs.Exe), File.ReadAllBytes(exe));
      Assert.False(File.Exists(exe + ".old"));
    }
  }
}
