// JavaRuntime.Install's error paths and resume, and ExtractJar, run in this process against the
// stand-in server.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using Xunit;

namespace Landaren.Tests {
  public class InstallTests {
    static readonly string Trusted = Trust();

    // Mono reads its user trust store under XDG_CONFIG_HOME, so it is set before the first request.
    static string Trust() {
      string c = Stubs.NewConfig();
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", c);
      Net.Init();
      return c;
    }

    static string NewHome() {
      Config.Home = Path.Combine(Trusted, "home-" + Guid.NewGuid().ToString("N"));
      return JavaRuntime.Dir;
    }

    static void Install(string fault) {
      var server = Stubs.Server("--fault=" + fault);
      try {
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Stubs.Port(server));
        JavaRuntime.Install((p, d) => { });
      } finally { server.Kill(); }
    }

    static void ResetLocalizer() {
      typeof(Localizer).GetField("map", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Theory]
    [InlineData("manifest-sha1", "The Java file list did not match its checksum.")]
    [InlineData("bad-host", "Unexpected download host: elsewhere.example")]
    [InlineData("unsafe-path", "Unsafe path: ..\\outside.txt")]
    public void InstallRefusesABrokenSource(string fault, string message) {
      NewHome();
      Assert.Equal(message, Assert.Throws<IOException>(() => Install(fault)).Message);
      Assert.False(JavaRuntime.Ready);
      Assert.False(File.Exists(JavaRuntime.Javaw));
      Assert.False(File.Exists(Path.Combine(Config.Home, "outside.txt")));
    }

    // The download workers' texts reach the user in their language.
    [Fact]
    public void FailedDownloadIsReportedInTheUserLanguage() {
      NewHome();
      CultureInfo ui = CultureInfo.CurrentUICulture;
      CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
      ResetLocalizer();
      try {
        Assert.StartsWith("Falha no download: ", Assert.Throws<IOException>(() => Install("missing-file")).Message);
      } finally {
        CultureInfo.DefaultThreadCurrentUICulture = null;
        CultureInfo.CurrentUICulture = ui;
        ResetLocalizer();
      }
      Assert.False(JavaRuntime.Ready);
    }

    // A file left by an interrupted run with the right size is kept; the rest is fetched.
    [Fact]
    public void InterruptedInstallIsResumed() {
      string d = NewHome(), cfg = Path.Combine(d, "lib", "jvm.cfg");
      Directory.CreateDirectory(Path.GetDirectoryName(cfg));
      byte[] left = new byte[new FileInfo(Path.Combine(Stubs.Runtime, "lib", "jvm.cfg")).Length];
      File.WriteAllBytes(cfg, left);
      Assert.False(JavaRuntime.Ready);
      Install("");
      Assert.True(JavaRuntime.Ready);
      Assert.Equal(left, File.ReadAllBytes(cfg));
      Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs.Runtime, "release")), File.ReadAllBytes(Path.Combine(d, "release")));
    }

    [Fact]
    public void ExtractJarKeepsItsOwnAndRemovesOtherBuilds() {
      NewHome();
      string dir = Path.Combine(Config.Home, "launcher"), other = Path.Combine(dir, "LandarenLauncher-0123456789.jar");
      Directory.CreateDirectory(dir);
      File.WriteAllText(other, "old");
      MethodInfo m = typeof(Program).GetMethod("ExtractJar", BindingFlags.NonPublic | BindingFlags.Static);
      string jar = (string)m.Invoke(null, null);
      Assert.False(File.Exists(other));
      // A jar of the right size is taken as this build's (it may be locked by a running launcher).
      byte[] same = new byte[new FileInfo(jar).Length];
      File.WriteAllBytes(jar, same);
      Assert.Equal(jar, (string)m.Invoke(null, null));
      Assert.Equal(same, File.ReadAllBytes(jar));
      Assert.Equal(new[] { jar }, Directory.GetFiles(dir));
    }
  }
}
