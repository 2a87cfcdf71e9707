using Xunit;
public class InstallTests
{
 static string SetupLog=>Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.4.5.log");
 static string Xdotool(string arguments){using var p=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool",arguments){UseShellExecute=false,RedirectStandardOutput=true})!;var o=p.StandardOutput.ReadToEnd();p.WaitForExit();return o.Trim();}
 static int Count(string text)=>File.Exists(SetupLog)?File.ReadAllText(SetupLog).Split('\n').Count(l=>l.Contains(text)):0;
 /// <summary>
 /// «Установить launcher» in the setup window, then «Запустить рабочее место» on a changed file;
 /// the diagnostics report read before and after.
 /// </summary>
 [Fact]
 public async Task Setup_window_installs_and_proves_the_launcher_then_refuses_a_changed_file()
 {
  Environment.CurrentDirectory=Machine.Standin;
  var before=await Diagnostics.Report();
  int verified=Count("install.launch verified"),fatal=Count("fatal exception=TerminalException");
  using var setup=Machine.Start("--install");
  try
  {
   var window=Xdotool("search --sync --name \"^Velvilio .* 0[.]4[.]5$\"").Split('\n')[0];
   Xdotool("mousemove --window "+window+" 147 370 click 1");
   Assert.True(Machine.Wait(()=>Count("install.launch verified")>verified));
   var after=await Diagnostics.Report();
   Assert.Contains("Установленный EXE: отсутствует",before);
   Assert.Contains("Установленный EXE: "+Workspace.Exe+"; SHA-256 "+Installer.Hash(Environment.GetEnvironmentVariable("FENLERIA_EXE")!),after);
   Assert.Contains("Ярлык: "+Installer.Shortcut+" → "+Workspace.Exe,after);
   Assert.Contains("Протокол fenleria: \""+Workspace.Exe+"\" --uri \"%1\"",after);
   Assert.Contains("Портал "+Workspace.Origin+": PASS",after);
   foreach(var p in System.Diagnostics.Process.GetProcesses().Where(p=>{try{return File.ReadAllText("/proc/"+p.Id+"/cmdline").Contains("--post-install-probe");}catch{return false;}}))p.Kill();
   File.AppendAllText(Workspace.Exe,"changed");
   Xdotool("mousemove --window "+window+" 147 370 click 1");
   Assert.True(Machine.Wait(()=>Count("fatal exception=TerminalException")>fatal,20));
   Assert.Equal(verified+1,Count("install.launch verified"));
  }
  finally{Machine.Stop(setup);}
 }
}
