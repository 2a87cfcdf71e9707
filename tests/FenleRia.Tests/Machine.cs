using Microsoft.Win32;
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
/// <summary>
/// The stand-in Windows machine that tests/run prepares: each test works in a fresh folder (the
/// program's Program Files under Mono) and puts back the registry values it changes.
/// </summary>
static class Machine
{
 public static string Standin=Environment.GetEnvironmentVariable("FENLERIA_STANDIN")!;
 public static string Profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Telrono","Workspace");
 public const string Winlogon=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",Version=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
 public static void Fresh(){Environment.CurrentDirectory=Directory.CreateDirectory(Path.Combine(Standin,"work",Guid.NewGuid().ToString("N"))).FullName;Directory.CreateDirectory("FenleRia");}
 /// <summary>Sets a value for the test and returns what puts the old one back.</summary>
 public static IDisposable Set(string key,string name,object? value)
 {
  using var k=Registry.LocalMachine.CreateSubKey(key);var old=k.GetValue(name);Put(k,name,value);
  return new Undo(()=>{using var r=Registry.LocalMachine.CreateSubKey(key);Put(r,name,old);});
 }
 static void Put(RegistryKey k,string name,object? v){if(v==null)k.DeleteValue(name,false);else k.SetValue(name,v);}
 sealed class Undo(Action a):IDisposable{public void Dispose()=>a();}
 /// <summary>Runs the program that stubs/run starts (src/bin/Release), under Mono in the stand-in folder.</summary>
 public static System.Diagnostics.Process Start(string arguments)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono","\""+Environment.GetEnvironmentVariable("FENLERIA_EXE")+"\" "+arguments){UseShellExecute=false,WorkingDirectory=Standin})!;
 public static void Stop(System.Diagnostics.Process p){if(!p.HasExited)p.Kill();}
 static string Xdotool(string arguments){using var p=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool",arguments){UseShellExecute=false,RedirectStandardOutput=true})!;var o=p.StandardOutput.ReadToEnd();p.WaitForExit();return o.Trim();}
 /// <summary>Clicks at x,y in the first X window whose name matches, once it is shown.</summary>
 public static void Click(string name,int x,int y)=>Xdotool("mousemove --window "+Xdotool("search --sync --name \""+name+"\"").Split('\n')[0]+" "+x+" "+y+" click 1");
 /// <summary>The lines of a log file that contain the text; 0 while the file does not exist.</summary>
 public static int Count(string file,string text)=>File.Exists(file)?File.ReadAllText(file).Split('\n').Count(l=>l.Contains(text)):0;
 public static bool Wait(Func<bool> done,int seconds=60){for(var end=DateTime.UtcNow.AddSeconds(seconds);DateTime.UtcNow<end;Thread.Sleep(250))if(done())return true;return done();}
}
