/*
 * Makes HTTP GET requests with the shared user agent and returns whole response bodies, reporting
 * each chunk read through an optional callback. Init sets process-wide TLS 1.2, a limit of 16
 * connections per host and no Expect: 100-continue.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Landaren {
  static class Net {
    public static void Init() {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      // Eight download threads share one host, so the low default per-host limit would leave most
      // of them waiting.
      ServicePointManager.DefaultConnectionLimit = 16;
      ServicePointManager.Expect100Continue = false;
    }

    static HttpWebRequest Req(string url, int timeout) {
      HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
      q.UserAgent = Config.UA;
      q.Timeout = timeout;
      q.ReadWriteTimeout = 30000;
      return q;
    }

    // Streams to an in-memory buffer so a flaky connection can't leave a half-written file,
    // and so a checksum mismatch never results in the bad bytes being saved.
    public static byte[] GetBytes(string url, int timeout, Action<int> onBytes) {
      using (WebResponse resp = Req(url, timeout).GetResponse())
      using (Stream s = resp.GetResponseStream())
      using (MemoryStream ms = new MemoryStream()) {
        byte[] buf = new byte[65536];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
          ms.Write(buf, 0, n);
          if (onBytes != null) onBytes(n);
          // The 256 MB cap is checked after each write, so the buffer can grow up to one 64 KB
          // read past it before the IOException.
          if (ms.Length > 256L * 1024 * 1024) throw new IOException("Response too large");
        }
        return ms.ToArray();
      }
    }

    public static string GetString(string url, int timeout) {
      return Encoding.UTF8.GetString(GetBytes(url, timeout, null));
    }
  }
}
