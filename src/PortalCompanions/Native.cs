/*
 * Wraps the Win32 calls the companions need: painting a per-pixel-alpha bitmap onto a layered
 * window, and turning visible top-level windows into Platform spans for Companion.Update.
 * Platforms walks windows front to back, clips each window's top edge against the windows already
 * seen above it, and always appends the work area's bottom as a floor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Companions;

namespace PortalCompanions {
internal static class Native {
 internal struct POINT { public int X, Y; public POINT(int x,int y){X=x;Y=y;} }
 internal struct SIZE { public int CX, CY; public SIZE(int x,int y){CX=x;CY=y;} }
 [StructLayout(LayoutKind.Sequential,Pack=1)]
 internal struct BLEND { public byte Op, Flags, Alpha, Format; }
 internal struct RECT { public int Left, Top, Right, Bottom; }
 internal delegate bool EnumProc(IntPtr hwnd, IntPtr lparam);
 internal const int WS_EX_LAYERED = 0x00080000;
 internal const int WS_EX_TOOLWINDOW = 0x00000080;
 internal const int WS_EX_NOACTIVATE = 0x08000000;
 [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
 [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumProc callback, IntPtr lparam);
 [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hwnd);
 [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr hwnd);
 [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
 [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
 [DllImport("dwmapi.dll")] internal static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
 [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
 [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
 [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
 [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
 [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
 [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
 [DllImport("user32.dll", SetLastError=true)] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screen, ref POINT dest, ref SIZE size, IntPtr src, ref POINT origin, int key, ref BLEND blend, int flags);
 [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
 [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr hwnd, int id);

 /// <summary>
 /// Copies the bitmap into a memory DC and hands it to UpdateLayeredWindow, which also moves the
 /// window to x, y; opacity scales the whole image.
 /// </summary>
 internal static void Paint(IntPtr hwnd, Bitmap bitmap, int x, int y, byte opacity = 255) {
  IntPtr screen = GetDC(IntPtr.Zero), memory = IntPtr.Zero, handle = IntPtr.Zero, previous = IntPtr.Zero;
  try {
   // GetHbitmap with a fully transparent background keeps the bitmap's alpha channel.
   memory = CreateCompatibleDC(screen); handle = bitmap.GetHbitmap(Color.FromArgb(0)); previous = SelectObject(memory, handle);
   var at = new POINT(x,y); var source = new POINT(0,0); var size = new SIZE(bitmap.Width,bitmap.Height);
   // Source-over blending with the bitmap's per-pixel alpha (Format 1), paired with the ULW_ALPHA
   // flag value 2 below.
   var blend = new BLEND { Op=0, Flags=0, Alpha=opacity, Format=1 };
   // A failure throws with the last Win32 error; the cleanup still puts back the previous
   // selection before deleting the bitmap, then frees both DCs.
   if (!UpdateLayeredWindow(hwnd, screen, ref at, ref size, memory, ref source, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
  } finally { if (previous != IntPtr.Zero) SelectObject(memory, previous); if (handle != IntPtr.Zero) DeleteObject(handle); if (memory != IntPtr.Zero) DeleteDC(memory); if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen); }
 }

 internal static List<Platform> Platforms(Rectangle work) {
  // covers collects rectangles of windows already enumerated; EnumWindows goes from the top of the
  // Z order down, so each entry lies above the current window.
  var result = new List<Platform>(); var covers = new List<Rectangle>(); uint own = (uint)Process.GetCurrentProcess().Id;
  EnumWindows(delegate(IntPtr hwnd, IntPtr unused) {
   if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
   uint pid; GetWindowThreadProcessId(hwnd, out pid); if (pid == own) return true;
   // Attribute 14 is DWMWA_CLOAKED; cloaked windows are not shown even though IsWindowVisible
   // reports true.
   int cloaked; if (DwmGetWindowAttribute(hwnd, 14, out cloaked, 4) == 0 && cloaked != 0) return true;
   RECT rc; if (!GetWindowRect(hwnd, out rc)) return true;
   Rectangle r = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
   // Small or off-area windows become neither platforms nor covers.
   if (r.Width < 120 || r.Height < 70 || !r.IntersectsWith(work)) return true;
   // Only tops at least 25 px below the work area's top and more than 30 px above its bottom
   // become platforms, but the window still counts as a cover either way.
   if (rc.Top > work.Top + 24 && rc.Top < work.Bottom - 30) {
    var segments = new List<Tuple<int,int>> { Tuple.Create(Math.Max(work.Left, rc.Left), Math.Min(work.Right, rc.Right)) };
    // A cover hides this edge only where it spans the edge's y; each overlap cuts a piece out, so
    // an edge 100 to 900 under a cover 300 to 500 leaves 100 to 300 and 500 to 900.
    foreach (Rectangle cover in covers) if (cover.Top <= rc.Top && cover.Bottom > rc.Top) {
     var next = new List<Tuple<int,int>>();
     foreach (Tuple<int,int> s in segments) {
      if (cover.Right <= s.Item1 || cover.Left >= s.Item2) next.Add(s);
      else { if (cover.Left > s.Item1) next.Add(Tuple.Create(s.Item1, cover.Left)); if (cover.Right < s.Item2) next.Add(Tuple.Create(cover.Right, s.Item2)); }
     }
     segments=next;
    }
    // Pieces narrower than 75 px are dropped, so a cover from 150 to 850 over that same edge would
    // leave nothing.
    foreach (Tuple<int,int> s in segments) if (s.Item2 - s.Item1 >= 75) result.Add(new Platform(s.Item1,s.Item2,rc.Top,hwnd));
   }
   covers.Add(r); return true;
  }, IntPtr.Zero);
  // The floor has a zero handle and spans the whole work area, so a falling companion always has
  // something to land on.
  result.Add(new Platform(work.Left,work.Right,work.Bottom,IntPtr.Zero)); return result;
 }
}
}
