/*
 * Runs a Windows launcher and its installer from one executable. Main picks a setup or launcher
 * role from the executable name and arguments, starts logging and global exception handlers, then
 * runs one command-line mode; an admin-only mode without rights relaunches itself through UAC. Log
 * appends timestamped lines to one file that Init chooses, and Log.Fatal is where failures end,
 * showing a copyable error window. RunLauncher runs the main window, and SetupForm installs the
 * program and starts admin actions as separate elevated processes of the installed executable.
 */
using System.IO.Pipes; using System.Text; using System.Net.NetworkInformation; using System.Security.Principal;
static class Log {
 /// <summary>
 /// Init sets this, and Event and Fatal read it, so Init must run before anything is logged.
 /// </summary>
 public static string PathName="";
 /// <summary>
 /// Setup mode logs to the temp folder; otherwise the log goes to a per-user local application data
 /// folder, created here so the first Event can append.
 /// </summary>
 public static void Init(bool setup){string p=setup?Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.4.5.log"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Telrono","Workspace","logs","launcher-0.4.5.log");PathName=p;Directory.CreateDirectory(Path.GetDirectoryName(p)!);Event("startup version=0.4.5");}
 static readonly object Gate=new();
 /// <summary>
 /// Before each append, a file over 2 MiB (2,097,152 bytes) is renamed with a ".previous" suffix,
 /// replacing any older copy, so at most two log files remain. The lock serializes writers across
 /// threads, and every exception is swallowed so logging cannot break its caller.
 /// </summary>
 public static void Event(string s){lock(Gate){try{if(new FileInfo(PathName).Exists&&new FileInfo(PathName).Length>2*1024*1024)File.Move(PathName,PathName+".previous",true);File.AppendAllText(PathName,DateTime.UtcNow.ToString("O")+" version=0.4.5 "+s+Environment.NewLine,Encoding.UTF8);}catch{}}}
 /// <summary>
 /// HResult is printed as eight hex digits, so -2147467259 becomes 0x80004005. The Win32 code is
 /// appended after the stack trace. Inner exceptions are logged recursively as separate entries
 /// with ".inner" added to the stage, but the returned text describes only the outermost exception.
 /// </summary>
 public static string Error(string stage,Exception e){string d=stage+" exception="+e.GetType().FullName+" HRESULT=0x"+e.HResult.ToString("X8")+Environment.NewLine+(e.StackTrace??"No stack trace");if(e is System.ComponentModel.Win32Exception w)d+=" Win32="+w.NativeErrorCode;Event(d);if(e.InnerException!=null)Error(stage+".inner",e.InnerException);return d;}
 /// <summary>
 /// Shows a modal window with the logged details and the log path; if building or showing that
 /// window throws, a native message box with only the log path is shown instead.
 /// </summary>
 public static void Fatal(Exception e){string d=Error("fatal",e)+"\nVersion: 0.4.5\nLog: "+PathName;
  // Clipboard access needs an STA thread, which Main's attribute provides; a failed copy is
  // reported with a note that the details are already in the log.
  try{using(Form f=new(){Text="Не удалось запустить Рабочее место УК Velvilio",Size=new System.Drawing.Size(800,470),StartPosition=FormStartPosition.CenterScreen}){var t=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Text="Не удалось запустить Рабочее место УК Velvilio\r\n\r\n"+d};var c=new Button{Text="Скопировать сведения об ошибке",Dock=DockStyle.Bottom,Height=50};c.Click+=(_,__)=>{try{Clipboard.SetText(d);}catch{MessageBox.Show("Не удалось скопировать. Сведения сохранены в логе.");}};f.Controls.Add(t);f.Controls.Add(c);f.ShowDialog();}}
  catch{Native.MessageBoxW(IntPtr.Zero,"Не удалось запустить Рабочее место УК Velvilio.\nLog: "+PathName,"Velvilio",0x10);}
 }
}
static class Workspace {
 public const string Origin="https://work.workspace-portal.example";
 public const string Target="TERMSRV/work.workspace-portal.example";
 /// <summary>
 /// Computed once at type initialization; Exe below is derived from it and is used by SetupForm to
 /// start elevated actions.
 /// </summary>
 public static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"FenleRia");
 public static string Exe=Path.Combine(Folder,"FenleRia.exe");
 public static JsonAdapter Json=new JsonAdapter();
 /// <summary>
 /// Evaluated on every read. Under UAC a filtered token is not in the Administrators role, so this
 /// is false until the process runs elevated.
 /// </summary>
 public static bool Admin=>new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
 /// <summary>
 /// 32 random bytes give a 44-character Base64 string with one trailing '='; '+' and '/' are
 /// replaced by 'A' and 'b'.
 /// </summary>
 public static string Random()=>Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).Replace('+','A').Replace('/','b');
 /// <summary>
 /// setupMode chooses the log location and, if no earlier flag matches, the installer branch below.
 /// </summary>
 [STAThread] public static void Main(string[] args){var setupMode=Path.GetFileName(Environment.ProcessPath!).Contains("Setup",StringComparison.OrdinalIgnoreCase)||args.Contains("--install")||args.Contains("--uninstall");
  // Logging starts first so that every later step, including a Fatal from the platform check, has
  // a log path.
  try{Log.Init(setupMode);Log.Event("Windows="+Environment.OSVersion+" process="+System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture+" OS="+System.Runtime.InteropServices.RuntimeInformation.OSArchitecture+" elevated="+Admin);Log.Event("endpoint="+Origin);Log.Event("mstsc.detected="+File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"mstsc.exe")));
   // Exceptions on the UI thread and on other threads both end in Fatal's error window.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);Application.ThreadException+=(_,e)=>Log.Fatal(e.Exception);AppDomain.CurrentDomain.UnhandledException+=(_,e)=>Log.Fatal(e.ExceptionObject as Exception??new Exception("Unhandled"));
   // Unobserved task exceptions are only logged, and marking them observed keeps them from
   // escalating.
   System.Threading.Tasks.TaskScheduler.UnobservedTaskException+=(_,e)=>{Log.Error("unobserved.task",e.Exception);e.SetObserved();};Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // This throws into the catch at the end of Main, which shows Fatal and sets exit code 1.
   if(!OperatingSystem.IsWindowsVersionAtLeast(10)||System.Runtime.InteropServices.RuntimeInformation.OSArchitecture!=System.Runtime.InteropServices.Architecture.X64)throw new PlatformNotSupportedException("Windows 10/11 x64 required");
   // The id must be exactly 32 lowercase hex characters; if the flag has no value after it, the
   // index lookup throws and the run ends in Fatal. The 60-second wait runs before Cred.Clean.
   if(args.Contains("--cleanup")){string id=args[Array.IndexOf(args,"--cleanup")+1];if(!System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new ArgumentException();Thread.Sleep(60000);Cred.Clean(id);
    // GetFullPath resolves any ".." first. The file is deleted only if it sits directly in the
    // per-user workspace folder (an exact string match) and its name is 36 hex-or-hyphen
    // characters plus ".rdp".
    int pi=Array.IndexOf(args,"--profile-cleanup");if(pi>=0&&pi+1<args.Length){string full=Path.GetFullPath(args[pi+1]),folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Telrono","Workspace");if(Path.GetDirectoryName(full)==folder&&System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(full),"^[a-f0-9-]{36}\\.rdp$"))File.Delete(full);}Log.Event("exit code=0 cleanup");return;}
   if(args.Contains("--autologon-refresh")){TerminalMode.RefreshAutologon();return;}
   // The watchdog flag selects ShellController's role; both flags are refused for anyone but the
   // terminal user.
   if(args.Contains("--terminal-shell")||args.Contains("--terminal-watchdog")){if(!TerminalMode.IsTerminalUser)throw new UnauthorizedAccessException();Application.Run(new ShellController(args.Contains("--terminal-watchdog")));return;}
   if(args.Contains("--terminal-ui")){if(!TerminalMode.IsTerminalUser)throw new UnauthorizedAccessException();RunLauncher(args);return;}
   // Elevation pattern used below: without admin rights, an elevated copy is started with only
   // this flag, and other arguments are not passed on.
   if(args.Contains("--terminal-mode")){if(!Admin){Elevate("--terminal-mode");return;}TerminalMode.AdminUI(false);return;}
   // Flags are checked in order and the first match wins, so a command line with several mode
   // flags runs only the earliest one.
   if(args.Contains("--rollback-0.4.0")){if(!Admin){Elevate("--rollback-0.4.0");return;}TerminalMode.Rollback04().GetAwaiter().GetResult();return;}if(args.Contains("--rollback-0.3.0")){if(!Admin){Elevate("--rollback-0.3.0");return;}TerminalMode.Rollback03().GetAwaiter().GetResult();return;}if(args.Contains("--disable-terminal-mode")){if(!Admin){Elevate("--disable-terminal-mode");return;}TerminalMode.Disable(true);return;}if(args.Contains("--check-terminal-mode")){if(!Admin){Elevate("--check-terminal-mode");return;}MessageBox.Show(TerminalMode.Check(),"Velvilio — Terminal Mode 0.4.5");return;}
   if(args.Contains("--recover-terminal-mode")){if(!Admin){Elevate("--recover-terminal-mode");return;}TerminalMode.RecoverIncomplete();MessageBox.Show(TerminalMode.Check(),"Velvilio — Восстановление 0.4.5");return;}
   // Diagnostics is the only mode in this chain that runs without elevation.
   if(args.Contains("--terminal-preflight")){if(!Admin){Elevate("--terminal-preflight");return;}TerminalPreflight.Run();return;}if(args.Contains("--repair-autologon")){if(!Admin){Elevate("--repair-autologon");return;}TerminalMode.AdminUI(true);return;}if(args.Contains("--autologon-self-test")){if(!Admin){Elevate("--autologon-self-test");return;}MessageBox.Show(TerminalAutologon.Report(),"Velvilio — Autologon 0.4.5");return;}if(args.Contains("--diagnose-autologon")){if(!Admin){Elevate("--diagnose-autologon");return;}AutologonMigration.Show();return;}if(args.Contains("--diagnostics")){Application.Run(new DiagnosticForm());return;}
   if(args.Contains("--safe-mode")){Log.Event("safe-mode: no shell/autostart/kiosk changes");RunLauncher(args);return;}
   // Terminal mode is removed before the installed files.
   if(args.Contains("--uninstall")){if(!Admin){Elevate("--uninstall");return;}TerminalMode.Uninstall();Installer.Remove();MessageBox.Show("Пилот удалён. Файлы приложения удалятся после перезагрузки. Серверные документы сохранены.");return;}
   // Reached only when no mode flag matched. A non-admin setup relaunches with --install, and that
   // flag keeps setupMode true in the elevated child.
   if(setupMode){if(!Admin){Log.Event("UAC.request");Elevate("--install");return;}Application.Run(new SetupForm());return;}
   // The URI must be the last argument, with a 43-character URL-safe code and an optional trailing
   // slash. Trimming the slash before splitting makes the last segment the code, which is
   // deliberately kept out of the log.
   string? code=null;if(args.Contains("--uri")){var uri=args.Last();if(!System.Text.RegularExpressions.Regex.IsMatch(uri,"^fenleria://connect/[A-Za-z0-9_-]{43}/?$"))throw new ArgumentException();code=uri.TrimEnd('/').Split('/').Last();Log.Event("protocol.callback accepted (code omitted)");}
   // Reached only after the main window's message loop ends without an exception.
   RunLauncher(args,code);Log.Event("exit code=0");
  }catch(Exception e){Log.Fatal(e);Environment.ExitCode=1;}finally{Log.Event("process.exit code="+Environment.ExitCode);}
 }
 /// <summary>
 /// The probe pipe name must be "Telrono-Install-" followed by 32 hex characters. "READY" is
 /// written only after the window is first shown, so the installer learns that a visible window
 /// exists. A failed connect, including the 10-second timeout, is logged and does not close the
 /// launcher.
 /// </summary>
 static void RunLauncher(string[] args,string? code=null){using var host=new Terminal(code,args.Contains("--terminal-ui"));var np=Array.IndexOf(args,"--post-install-probe");if(np>=0){if(np+1>=args.Length||!System.Text.RegularExpressions.Regex.IsMatch(args[np+1],"^Telrono-Install-[a-f0-9]{32}$"))throw new	ArgumentException();var pipeName=args[np+1];host.Shown+=async(_,_)=>{try{using var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.Out,PipeOptions.Asynchronous);await pipe.ConnectAsync(10000);using var writer=new StreamWriter(pipe,Encoding.UTF8,1024,true);await writer.WriteLineAsync("READY 0.4.5 "+Environment.ProcessId);await writer.FlushAsync();Log.Event("post-install UI-ready sent");}catch(Exception e){Log.Error("post-install handshake",e);}};}Application.Run(host);}
 /// <summary>
 /// With UseShellExecute and the "runas" verb, Windows shows the UAC prompt; if the user declines,
 /// Process.Start throws, and the run ends in Fatal.
 /// </summary>
 static void Elevate(string mode){var s=new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,mode){UseShellExecute=true,Verb="runas"};if(System.Diagnostics.Process.Start(s)==null)throw new InvalidOperationException();Log.Event("UAC.child started");}
}
/// <summary>
/// Deserialize converts JSON into plain objects: objects become Dictionary&lt;string, object?&gt;,
/// arrays become object?[], and numbers become double. So {"a":[1,"x"]} yields a dictionary mapping
/// "a" to {1.0, "x"}, and T must match that shape or the cast throws. A duplicate property name
/// makes ToDictionary throw.
/// </summary>
sealed class JsonAdapter { public string Serialize(object v)=>System.Text.Json.JsonSerializer.Serialize(v); public T Deserialize<T>(string s){using var d=System.Text.Json.JsonDocument.Parse(s);return (T)Convert(d.RootElement);} static object? Convert(System.Text.Json.JsonElement e)=>e.ValueKind switch{System.Text.Json.JsonValueKind.Object=>e.EnumerateObject().ToDictionary(p=>p.Name,p=>Convert(p.Value)),System.Text.Json.JsonValueKind.Array=>e.EnumerateArray().Select(Convert).ToArray(),System.Text.Json.JsonValueKind.String=>e.GetString(),System.Text.Json.JsonValueKind.True=>true,System.Text.Json.JsonValueKind.False=>false,System.Text.Json.JsonValueKind.Number=>e.GetDouble(),_=>null}; }
/// <summary>
/// child holds the launcher process started by the install check, so the launch button can focus it
/// instead of starting another copy.
/// </summary>
sealed class SetupForm:Form{readonly Label description=new Label();readonly Button install=new Button();readonly Button launch=new Button();readonly Button diag=new Button();readonly Button close=new Button();System.Diagnostics.Process? child;
 public SetupForm(){Text="Velvilio — установка 0.4.5";Size=new System.Drawing.Size(820,740);StartPosition=FormStartPosition.CenterScreen;description.SetBounds(25,25,760,300);description.Text="Установит launcher для ручного пилота.\n\nEXE: "+Workspace.Exe+"\nЯрлык: "+Installer.Shortcut+"\n\nСуществующий Terminal Mode и account сохраняются. Новое включение — только отдельным действием администратора.\nПосле копирования проверяются EXE, ярлык, его target и запуск launcher.\nПри ошибке успех не показывается; доступны сведения и лог.";Controls.Add(description);
 // Buttons stay disabled during the install; close and diagnostics come back in finally, but
 // install only on failure. On success the launch button replaces install in the same position.
 install.Text="Установить launcher";install.SetBounds(25,345,245,50);install.Click+=async(_,_)=>{install.Enabled=false;close.Enabled=false;diag.Enabled=false;description.Text="Установка и проверка запуска…";try{child=await Installer.Apply();description.Text="Рабочее место УК Velvilio установлено\n\nEXE: "+Workspace.Exe+"\nЯрлык: "+Installer.Shortcut+"\n\nПроверены EXE, SHA-256, ярлык, target, видимое окно и работающий процесс.\nLauncher запущен в контексте интерактивного пользователя.\nНовый Terminal Mode автоматически не включается. Для существующего режима нажмите «Исправить автоматический вход».";install.Visible=false;launch.Visible=true;}catch(Exception e){Log.Error("install.verification FAILED",e);description.Text="Установка не подтверждена. Проверьте сведения об ошибке и лог:\n"+Log.PathName;install.Enabled=true;Log.Fatal(e);}finally{close.Enabled=true;diag.Enabled=true;}};Controls.Add(install);
 // Files are checked again each time. A running child is brought to the front, and a failed focus
 // becomes a Fatal report; otherwise a new launcher is started and verified.
 launch.Text="Запустить рабочее место";launch.SetBounds(25,345,295,50);launch.Visible=false;launch.Click+=async(_,_)=>{launch.Enabled=false;try{Installer.VerifyFiles();if(child!=null&&!child.HasExited){if(!InteractiveLaunch.Focus(child))throw new InvalidOperationException();}else child=await Installer.VerifyLaunch();}catch(Exception e){Log.Fatal(e);}finally{launch.Enabled=true;}};Controls.Add(launch);
 diag.Text="Диагностика";diag.SetBounds(345,345,205,50);diag.Click+=async(_,_)=>await Diagnostics.Show(this);Controls.Add(diag);
 close.Text="Закрыть";close.SetBounds(575,345,205,50);close.Click+=(_,_)=>Close();Controls.Add(close);
 // Enabling terminal mode and repairing autologon check the installed files first; disabling and
 // checking do not. Declining the UAC prompt throws, and ShowError reports it.
 Button tmEnable=new Button{Text="Включить Terminal Mode",Left=25,Top=415,Width=245,Height=45};tmEnable.Click+=(_,_)=>{try{Installer.VerifyFiles();System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Workspace.Exe,"--terminal-mode"){UseShellExecute=true,Verb="runas"});}catch(Exception e){TerminalMode.ShowError(e);}};Controls.Add(tmEnable);
 Button tmDisable=new Button{Text="Отключить Terminal Mode",Left=280,Top=415,Width=245,Height=45};tmDisable.Click+=(_,_)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Workspace.Exe,"--disable-terminal-mode"){UseShellExecute=true,Verb="runas"});}catch(Exception e){TerminalMode.ShowError(e);}};Controls.Add(tmDisable);
 Button tmCheck=new Button{Text="Проверить Terminal Mode",Left=535,Top=415,Width=245,Height=45};tmCheck.Click+=(_,_)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Workspace.Exe,"--check-terminal-mode"){UseShellExecute=true,Verb="runas"});}catch(Exception e){TerminalMode.ShowError(e);}};Controls.Add(tmCheck);
 Controls.Add(new Label{Text="Включение режима — отдельное действие администратора. Ctrl+Alt+Del → Сменить пользователя → существующий администратор.",Left=25,Top=480,Width=755,Height=65});
 Button autologonDiag=new Button{Text="Диагностика autologon",Left=25,Top=550,Width=295,Height=45};autologonDiag.Click+=(_,_)=>{try{AutologonMigration.Show();}catch(Exception e){TerminalMode.ShowError(e);}};Controls.Add(autologonDiag);
 // The button stays disabled while the preflight runs, so repeated clicks cannot start overlapping
 // runs.
 Button preflight=new Button{Text="Полный preflight",Left=335,Top=550,Width=295,Height=45};preflight.Click+=async(_,_)=>{preflight.Enabled=false;try{await TerminalPreflight.Show();}catch(Exception e){TerminalMode.ShowError(e);}finally{preflight.Enabled=true;}};Controls.Add(preflight);
 Button repairAutologon=new Button{Text="Исправить автоматический вход",Left=25,Top=605,Width=370,Height=45};repairAutologon.Click+=(_,_)=>{try{Installer.VerifyFiles();System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Workspace.Exe,"--repair-autologon"){UseShellExecute=true,Verb="runas"});}catch(Exception e){TerminalMode.ShowError(e);}};Controls.Add(repairAutologon);
}}
