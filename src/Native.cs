/*
 * Declares Win32 imports for showing a message box and for moving or replacing a file with flags.
 */
using System;
using System.Runtime.InteropServices;
static class Native
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int MessageBoxW(IntPtr h,string text,string title,uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool MoveFileEx(string source,string destination,uint flags);
}
