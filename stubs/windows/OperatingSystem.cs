// Stand-in for Windows (compiled into non-Windows builds only): the version answer that Windows
// gives, read from the stand-in registry's CurrentVersion values (stubs/windows/registry), so Main's
// check and the preflight's build row read the same machine. Not Windows.
using Microsoft.Win32;
static class OperatingSystem
{
 public static bool IsWindowsVersionAtLeast(int major,int minor=0,int build=0,int revision=0)
 {
  using var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
  if(k==null)return false;
  var version=new Version(Convert.ToInt32(k.GetValue("CurrentMajorVersionNumber",0)),Convert.ToInt32(k.GetValue("CurrentMinorVersionNumber",0)),Convert.ToInt32(k.GetValue("CurrentBuildNumber","0")),Convert.ToInt32(k.GetValue("UBR",0)));
  return version>=new Version(major,minor,build,revision);
 }
}
