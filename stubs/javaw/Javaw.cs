// Stand-in for the Java runtime's bin/javaw.exe (a Windows binary that cannot run here): a small
// managed exe that starts this machine's java with the same arguments and returns its exit code.
using System.Diagnostics;
using System.Text;

static class Javaw {
  static int Main(string[] args) {
    StringBuilder a = new StringBuilder();
    foreach (string x in args) a.Append(" \"").Append(x.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
    Process p = Process.Start(new ProcessStartInfo("java", a.ToString()) { UseShellExecute = false });
    p.WaitForExit();
    return p.ExitCode;
  }
}
