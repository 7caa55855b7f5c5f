/*
 * Gives windows of another process the launcher's taskbar identity. Init picks the AppUserModelID:
 * the package's own when packaged, otherwise a fixed ID that is also applied to this process.
 * Follow then polls that process's top-level windows and, through Tag, writes the ID into each
 * window's shell property store, plus a relaunch command, icon and name for an unpackaged
 * launcher. Init must run before Follow, which returns at once while no ID is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Landaren {
  /// <summary>
  /// Gives the game's windows the launcher's own taskbar identity, icon and title.
  /// </summary>
  static class Taskbar {
    // AppUserModelID of the unpackaged launcher.
    const string LooseId = "Shifting.ZensaVio.Desktop";
    const ushort VtLpwstr = 31;
    static readonly Guid AumidFmt = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
    static string id;
    static bool packaged;

    public static void Init(bool isPackaged) {
      packaged = isPackaged;
      if (packaged) {
        // A packaged launcher already has its own identity: use that one.
        try {
          int len = 0;
          // The first call passes no buffer to learn the length in characters; the second fills
          // the builder and returns 0 on success, otherwise id stays null and Follow does nothing.
          GetCurrentApplicationUserModelId(ref len, null);
          StringBuilder sb = new StringBuilder(len);
          if (len > 0 && GetCurrentApplicationUserModelId(ref len, sb) == 0) id = sb.ToString();
        } catch { }
        return;
      }
      id = LooseId;
      try { SetCurrentProcessExplicitAppUserModelID(id); } catch { }
    }

    /// <summary>
    /// Stores value as a wide-string PROPVARIANT under AumidFmt and pid; the CoTaskMem copy is
    /// freed after SetValue whether it succeeds or throws.
    /// </summary>
    static void Set(IPropertyStore s, uint pid, string value) {
      PropertyKey key = new PropertyKey(AumidFmt, pid);
      PropVariant pv = new PropVariant();
      pv.VariantType = VtLpwstr;
      pv.Ptr = Marshal.StringToCoTaskMemUni(value);
      try { s.SetValue(ref key, ref pv); }
      finally { Marshal.FreeCoTaskMem(pv.Ptr); }
    }

    static bool Tag(IntPtr hwnd) {
      try {
        Guid iid = typeof(IPropertyStore).GUID;
        IPropertyStore store;
        // A failed HRESULT or null store returns false, the window is not added to done, and
        // Follow tries it again on its next pass.
        if (SHGetPropertyStoreForWindow(hwnd, ref iid, out store) != 0 || store == null) return false;
        try {
          if (!packaged) {
            // A packaged launcher keeps its own relaunch command, icon and name
            string exe = Application.ExecutablePath;
            // Quoted so a path with spaces stays one argument; ",0" points at the first icon in
            // the exe.
            Set(store, 2, "\"" + exe + "\"");
            Set(store, 3, exe + ",0");
            Set(store, 4, "ZensaVio");
          }
          Set(store, 5, id);
          store.Commit();
        } finally { Marshal.ReleaseComObject(store); }
        return true;
      } catch { return false; }
    }

    delegate bool EnumProc(IntPtr hwnd, IntPtr lp);

    /// <summary>
    /// Tags every visible, unowned window of the process with the launcher's identity,
    /// for up to two minutes, or twenty seconds after the first window was tagged.
    /// Blocks the calling thread, polling every 150 ms, until the deadline passes or the process
    /// exits or can no longer be queried.
    /// </summary>
    public static void Follow(Process p) {
      if (string.IsNullOrEmpty(id) || p == null) return;
      HashSet<IntPtr> done = new HashSet<IntPtr>();
      uint pid = (uint)p.Id;
      DateTime end = DateTime.UtcNow.AddMinutes(2);
      bool seen = false;
      while (DateTime.UtcNow < end) {
        try { if (p.HasExited) break; } catch { break; }
        // Recreated each pass, but it captures done, seen and end, so tagging state carries over
        // between passes.
        EnumProc cb = (IntPtr h, IntPtr lp) => {
          uint other;
          GetWindowThreadProcessId(h, out other);
          // Visible, unowned windows of the process that are not tagged yet.
          if (other == pid && IsWindowVisible(h) && GetWindow(h, 4) == IntPtr.Zero && !done.Contains(h)) {
            if (Tag(h)) {
              done.Add(h);
              // Replaces the deadline once, which can shorten or lengthen it: a first tag at 30 s
              // ends the loop at 50 s, one at 110 s at 130 s.
              if (!seen) { seen = true; end = DateTime.UtcNow.AddSeconds(20); }
            }
          }
          return true;
        };
        try { EnumWindows(cb, IntPtr.Zero); } catch { break; }
        Thread.Sleep(150);
      }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PropertyKey {
      public Guid Fmt;
      public uint Pid;
      public PropertyKey(Guid f, uint p) { Fmt = f; Pid = p; }
    }

    // PROPVARIANT is 24 bytes on x64; VT_LPWSTR is the pointer-sized value at +8.
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct PropVariant {
      [FieldOffset(0)] public ushort VariantType;
      [FieldOffset(8)] public IntPtr Ptr;
    }

    /// <summary>
    /// Methods are called by vtable position after IUnknown, so their order must stay as declared.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPropertyStore {
      void GetCount(out uint count);
      void GetAt(uint i, out PropertyKey key);
      void GetValue(ref PropertyKey key, out PropVariant v);
      void SetValue(ref PropertyKey key, ref PropVariant v);
      void Commit();
    }

    [DllImport("shell32.dll")]
    static extern int SHGetPropertyStoreForWindow(IntPtr hwnd, ref Guid iid,
                                                  [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentApplicationUserModelId(ref int length, StringBuilder id);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lp);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
  }
}
