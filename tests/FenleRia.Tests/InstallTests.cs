using Microsoft.Win32;
using Xunit;
public class InstallTests
{
 static string SetupLog=>Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.4.5.log");
 static int Count(string text)=>Machine.Count(SetupLog,text);
 /// <summary>
 /// «Установить launcher» in the setup window, then «Запустить рабочее место» on a changed file;
 /// the diagnostics report read before and after; then --uninstall on the same machine.
 /// </summary>
 [Fact]
 public async Task Setup_window_installs_and_proves_the_launcher_then_refuses_a_changed_file_and_uninstall_removes_it()
 {
  Environment.CurrentDirectory=Machine.Standin;
  var before=await Diagnostics.Report();
  // The setup log in the temp folder outlives earlier runs, so the checks below compare line
  // counts against these starting values.
  int verified=Count("install.launch verified"),fatal=Count("fatal exception=TerminalException");
  using var setup=Machine.Start("--install");
  try
  {
   // The title must end in 0.4.5; 147,370 is the button's position inside that window.
   Machine.Click("^Velvilio .* 0[.]4[.]5$",147,370);
   Assert.True(Machine.Wait(()=>Count("install.launch verified")>verified));
   var after=await Diagnostics.Report();
   Assert.Contains("Установленный EXE: отсутствует",before);
   // The installed copy must hash the same as the build the tests started, FENLERIA_EXE.
   Assert.Contains("Установленный EXE: "+Workspace.Exe+"; SHA-256 "+Installer.Hash(Environment.GetEnvironmentVariable("FENLERIA_EXE")!),after);
   Assert.Contains("Ярлык: "+Installer.Shortcut+" → "+Workspace.Exe,after);
   Assert.Contains("Протокол fenleria: \""+Workspace.Exe+"\" --uri \"%1\"",after);
   Assert.Contains("Портал "+Workspace.Origin+": PASS",after);
   // Processes are found through /proc because the tests run on Linux; processes that exit or
   // can't be read are skipped by the catch.
   foreach(var p in System.Diagnostics.Process.GetProcesses().Where(p=>{try{return File.ReadAllText("/proc/"+p.Id+"/cmdline").Contains("--post-install-probe");}catch{return false;}}))p.Kill();
   // Appending bytes changes the SHA-256, so the second launch must fail with TerminalException
   // and add no second verified line.
   File.AppendAllText(Workspace.Exe,"changed");
   Machine.Click("^Velvilio .* 0[.]4[.]5$",147,370);
   Assert.True(Machine.Wait(()=>Count("fatal exception=TerminalException")>fatal,20));
   Assert.Equal(verified+1,Count("install.launch verified"));
  }
  finally{Machine.Stop(setup);}
  // MoveFileExW's stand-in records each path scheduled for deletion at restart as "path<TAB>".
  var pending=Path.Combine(Machine.Standin,"windows","pending-file-rename-operations.txt");int scheduled=Machine.Count(pending,"\t"),removed=Count("uninstall.shortcut protocol removed");
  using var uninstall=Machine.Start("--uninstall");
  try{Assert.True(Machine.Wait(()=>Count("uninstall.shortcut protocol removed")>removed));}finally{Machine.Stop(uninstall);}
  // Skipping the earlier entries leaves only the paths this uninstall scheduled, and the folder
  // must be the last of them.
  var lines=File.ReadAllLines(pending).Skip(scheduled).ToList();
  Assert.Contains(Workspace.Exe+"\t",lines);Assert.Equal(Workspace.Folder+"\t",lines.Last());
  Assert.False(File.Exists(Installer.Shortcut));
  foreach(var key in new[]{Installer.Protocol,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FenleRia"}){using var k=Registry.LocalMachine.OpenSubKey(key);Assert.Null(k);}
 }
}
