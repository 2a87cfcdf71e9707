using System.Runtime.InteropServices;
/// <summary>
/// net48 Windows Forms has no Application.SetHighDpiMode; this gives Main the same call. Per-monitor
/// V2 awareness is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 (-4), set before any window exists.
/// Like the newer framework, it answers false where the system cannot set it.
/// </summary>
enum HighDpiMode{PerMonitorV2=3}
static class HighDpi
{
 [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
 extension(Application)
 {
  public static bool SetHighDpiMode(HighDpiMode mode){try{return SetProcessDpiAwarenessContext(new IntPtr(-4));}catch(Exception e)when(e is EntryPointNotFoundException||e is DllNotFoundException){return false;}}
 }
}
