using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
/// <summary>
/// Installs the running program into Workspace.Folder for all users: the files checked by SHA-256,
/// the desktop shortcut, the fenleria: URL protocol and the Apps-and-features entry, then proves the
/// installed launcher starts with a visible window.
/// </summary>
static class Installer
{
 public static string Shortcut=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"Рабочее место УК Velvilio.lnk");
 public const string Protocol=@"SOFTWARE\Classes\fenleria";
 const string Uninstall=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FenleRia";
 /// <summary>
 /// The running program's file, its .config and the .dll files the build puts beside it, each with
 /// its installed path; the program itself is always installed as Workspace.Exe.
 /// </summary>
 static IEnumerable<(string Source,string Target)> Files()
 {
  string exe=Application.ExecutablePath,dir=Path.GetDirectoryName(exe)!;
  yield return (exe,Workspace.Exe);
  if(File.Exists(exe+".config"))yield return (exe+".config",Workspace.Exe+".config");
  foreach(var dll in Directory.GetFiles(dir,"*.dll"))yield return (dll,Path.Combine(Workspace.Folder,Path.GetFileName(dll)));
 }
 public static string Hash(string file){using var f=File.OpenRead(file);return Convert.ToHexString(SHA256.HashData(f));}
 static dynamic Shell()=>Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
 public static string ShortcutTarget()=>File.Exists(Shortcut)?(string)Shell().CreateShortcut(Shortcut).TargetPath:"";
 public static async Task<Process> Apply()
 {
  await Task.Run(()=>{Directory.CreateDirectory(Workspace.Folder);foreach(var (source,target) in Files()){if(Path.GetFullPath(source)!=Path.GetFullPath(target))File.Copy(source,target,true);if(Hash(source)!=Hash(target))throw new TerminalException("Копия "+Path.GetFileName(target)+" не совпадает с установщиком по SHA-256.");}});
  Log.Event("install.files copied SHA256 verified");
  var link=Shell().CreateShortcut(Shortcut);link.TargetPath=Workspace.Exe;link.WorkingDirectory=Workspace.Folder;link.Save();
  // Main takes the link as the last argument.
  using(var k=Registry.LocalMachine.CreateSubKey(Protocol)){k.SetValue("","URL:FenleRia");k.SetValue("URL Protocol","");using var c=k.CreateSubKey(@"shell\open\command");c.SetValue("","\""+Workspace.Exe+"\" --uri \"%1\"");}
  using(var k=Registry.LocalMachine.CreateSubKey(Uninstall)){k.SetValue("DisplayName","Рабочее место УК Velvilio");k.SetValue("DisplayVersion","0.4.5");k.SetValue("InstallLocation",Workspace.Folder);k.SetValue("DisplayIcon",Workspace.Exe);k.SetValue("UninstallString","\""+Workspace.Exe+"\" --uninstall");k.SetValue("NoModify",1);k.SetValue("NoRepair",1);}
  Log.Event("install.shortcut protocol uninstall-entry registered");
  return await VerifyLaunch();
 }
 public static void VerifyFiles()
 {
  foreach(var (source,target) in Files())if(!File.Exists(target)||Hash(source)!=Hash(target))throw new TerminalException("Установленный файл "+target+" отсутствует или изменён. Переустановите launcher.");
  var link=ShortcutTarget();if(link==""||!string.Equals(Path.GetFullPath(link),Path.GetFullPath(Workspace.Exe),StringComparison.OrdinalIgnoreCase))throw new TerminalException("Ярлык "+Shortcut+" отсутствует или не указывает на "+Workspace.Exe+". Переустановите launcher.");
 }
 /// <summary>
 /// Starts the installed launcher as the signed-in user with a one-time probe pipe and waits up to
 /// 60 s for the "READY 0.4.5 &lt;pid&gt;" line it writes once its window is shown.
 /// </summary>
 public static async Task<Process> VerifyLaunch()
 {
  string pipe="Telrono-Install-"+Guid.NewGuid().ToString("N");
  using var server=new NamedPipeServerStream(pipe,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
  var child=InteractiveLaunch.Start(Workspace.Exe,"--post-install-probe "+pipe);
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));
  string? line;
  try{await server.WaitForConnectionAsync(timeout.Token);using var reader=new StreamReader(server,Encoding.UTF8);line=await reader.ReadLineAsync();}
  catch(OperationCanceledException){throw new TerminalException("Launcher не показал окно за 60 секунд; установка не подтверждена.");}
  if(line!="READY 0.4.5 "+child.Id||child.HasExited)throw new TerminalException("Launcher не подтвердил запуск (ответ: "+(line??"нет")+"); установка не подтверждена.");
  Log.Event("install.launch verified pid="+child.Id);return child;
 }
 public static void Remove()
 {
  if(File.Exists(Shortcut))File.Delete(Shortcut);
  Registry.LocalMachine.DeleteSubKeyTree(Protocol,false);Registry.LocalMachine.DeleteSubKeyTree(Uninstall,false);
  // MOVEFILE_DELAY_UNTIL_REBOOT (4) with no destination deletes at the next restart, the folder last.
  foreach(var path in Files().Select(f=>f.Target).Where(File.Exists).Append(Workspace.Folder))if(!Native.MoveFileEx(path,null,4))throw new Win32Exception(Marshal.GetLastWin32Error());
  Log.Event("uninstall.shortcut protocol removed; files scheduled for deletion at restart");
 }
}
/// <summary>
/// Starts a program from the elevated setup as the signed-in user, unelevated, with the desktop
/// shell's token (the shell runs in the user's session with the standard token).
/// </summary>
static class InteractiveLaunch
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] internal struct Startup{public int cb;public string reserved;public string desktop;public string title;public int x,y,width,height,columns,rows,fill,flags;public short show,reserved2;public IntPtr reserved3,input,output,error;}
 [StructLayout(LayoutKind.Sequential)] internal struct ProcessInformation{public IntPtr process;public IntPtr thread;public uint id;public uint threadId;}
 [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
 [DllImport("user32.dll",SetLastError=true)] static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
 [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window,int command);
 [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
 [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,uint id);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool DuplicateTokenEx(IntPtr token,uint access,IntPtr attributes,int level,int type,out IntPtr duplicate);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcessWithTokenW(IntPtr token,uint logonFlags,string application,StringBuilder commandLine,uint creationFlags,IntPtr environment,string directory,ref Startup startup,out ProcessInformation info);
 public static Process Start(string file,string arguments)
 {
  var shell=GetShellWindow();if(shell==IntPtr.Zero)throw new TerminalException("Рабочий стол пользователя (Explorer) не найден; войдите в Windows и повторите.");
  GetWindowThreadProcessId(shell,out uint pid);
  IntPtr process=IntPtr.Zero,token=IntPtr.Zero,primary=IntPtr.Zero;
  try
  {
   // PROCESS_QUERY_LIMITED_INFORMATION, TOKEN_DUPLICATE, then a primary token (SecurityImpersonation, TokenPrimary)
   // with TOKEN_QUERY|TOKEN_DUPLICATE|TOKEN_ASSIGN_PRIMARY|TOKEN_ADJUST_DEFAULT|TOKEN_ADJUST_SESSIONID.
   process=OpenProcess(0x1000,false,pid);if(process==IntPtr.Zero)throw new Win32Exception();
   if(!TerminalNative.OpenProcessToken(process,0x2,out token))throw new Win32Exception();
   if(!DuplicateTokenEx(token,0x18B,IntPtr.Zero,2,1,out primary))throw new Win32Exception();
   var si=new Startup{cb=Marshal.SizeOf<Startup>()};
   if(!CreateProcessWithTokenW(primary,0,null,new StringBuilder("\""+file+"\" "+arguments),0,IntPtr.Zero,null,ref si,out var pi))throw new Win32Exception();
   TerminalNative.CloseHandle(pi.thread);TerminalNative.CloseHandle(pi.process);Log.Event("interactive.launch pid="+pi.id);
   return Process.GetProcessById((int)pi.id);
  }
  finally{foreach(var h in new[]{primary,token,process})if(h!=IntPtr.Zero)TerminalNative.CloseHandle(h);}
 }
 /// <summary>SW_RESTORE, then foreground; false when the process shows no main window.</summary>
 public static bool Focus(Process p){p.Refresh();var h=p.MainWindowHandle;if(h==IntPtr.Zero)return false;ShowWindow(h,9);return SetForegroundWindow(h);}
}
