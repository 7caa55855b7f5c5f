/*
 * Computes SHA-1 and SHA-256 digests of a byte array and returns them as lowercase hex, two
 * characters per byte, so a 20-byte SHA-1 becomes 40 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Landaren {
  static class Hash {
    public static string Hex(byte[] b) {
      StringBuilder sb = new StringBuilder(b.Length * 2);
      foreach (byte x in b) sb.Append(x.ToString("x2"));
      return sb.ToString();
    }
    public static string Sha1(byte[] data) {
      using (SHA1 h = SHA1.Create()) return Hex(h.ComputeHash(data));
    }
    public static string Sha256(byte[] data) {
      using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(data));
    }
  }
}
