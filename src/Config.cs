/*
 * Holds fixed settings: addresses, the user agent sent with every request, Mojang's runtime index
 * and component name, plus the platform key and per-user folder that JavaRuntime builds its
 * install paths from.
 */
using System;
using System.IO;

namespace Landaren {
  static class Config {
    public const string Version = "1.0.6";
    public const string Site = "https://launcher-site.example/";
    public const string UpdateInfo = "https://launcher-site.example/download/launcher.json";

    public const string UA = "ZensaVio/" + Version + " (escape-from-landaren; starter)";

    // Mojang's index of its Java runtime builds.
    public const string RuntimeIndex =
      "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    public const string Component = "java-runtime-delta";

    public static string Platform() {
      // PROCESSOR_ARCHITEW6432 is read first because it holds the real machine type when a 32-bit
      // process runs on 64-bit Windows; with neither variable set, AMD64 is assumed and maps to
      // windows-x64.
      string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
                  ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "AMD64").ToUpperInvariant();
      if (a == "ARM64") return "windows-arm64";
      if (a == "X86") return "windows-x86";
      return "windows-x64";
    }

    public static string Home =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".landaren");
  }
}
