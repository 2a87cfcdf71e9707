using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
static class TerminalProfile
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct ProfileInfo{public int dwSize;public int dwFlags;public string lpUserName;public string lpProfilePath;public string lpDefaultPath;public string lpServerName;public string lpPolicyPath;public IntPtr hProfile;}
 [DllImport("userenv.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="LoadUserProfileW")] static extern bool LoadUserProfile(IntPtr token,ref ProfileInfo info);
 [DllImport("userenv.dll",SetLastError=true)] static extern bool UnloadUserProfile(IntPtr token,IntPtr profile);
 /// <summary>
 /// Windows creates the profile at the account's first profile load: the account is signed in with
 /// its password (LogonUserW), the profile loaded without UI (PI_NOUI) and unloaded again. The folder
 /// counts only when ProfileList\&lt;sid&gt; names it and its NTUSER.DAT exists.
 /// </summary>
 public static string CreateAndVerify(string password,string sid)
 {
  if(!TerminalNative.LogonUser(TerminalMode.Account,".",password,2,0,out var token))throw new Win32Exception();
  try{var p=new ProfileInfo{dwSize=Marshal.SizeOf<ProfileInfo>(),dwFlags=1,lpUserName=TerminalMode.Account};if(!LoadUserProfile(token,ref p))throw new Win32Exception();if(!UnloadUserProfile(token,p.hProfile))throw new Win32Exception();}finally{TerminalNative.CloseHandle(token);}
  using var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\"+sid);
  string path=Environment.ExpandEnvironmentVariables(Convert.ToString(k?.GetValue("ProfileImagePath")));
  if(path==""||!File.Exists(Path.Combine(path,"NTUSER.DAT")))throw new TerminalException("Профиль terminal account не создан Windows; изменения остановлены.");
  return Path.GetFullPath(path);
 }
}
static class HomeTerminal
{
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcessWithLogonW(string user,string domain,string password,uint logonFlags,string application,StringBuilder commandLine,uint creationFlags,IntPtr environment,string directory,ref InteractiveLaunch.Startup startup,out InteractiveLaunch.ProcessInformation info);
 /// <summary>Copied once per state id; an existing copy is the pre-change snapshot and stays.</summary>
 public static void Backup(Dictionary<string,object> s){string dir=Path.Combine(Workspace.Folder,"terminal-backup",TerminalMode.Text(s,"id")),file=Path.Combine(dir,"profile-before.hiv");if(File.Exists(file))return;Directory.CreateDirectory(dir);File.Copy(Path.Combine(TerminalMode.Text(s,"profile"),"NTUSER.DAT"),file);}
 /// <summary>
 /// Starts the kiosk launcher as the terminal account with its profile (LOGON_WITH_PROFILE) on the
 /// interactive desktop through the Secondary Logon service, so no Windows sign-in is needed.
 /// </summary>
 public static void StartEnrollment(Dictionary<string,object> s)
 {
  TerminalMode.ValidateAccount(s);
  string password=TerminalSecrets.Get("L$FenleRia."+TerminalMode.Text(s,"id"));
  var si=new InteractiveLaunch.Startup{cb=Marshal.SizeOf<InteractiveLaunch.Startup>(),desktop=@"winsta0\default"};
  if(!CreateProcessWithLogonW(TerminalMode.Account,Environment.MachineName,password,1,null,new StringBuilder("\""+Workspace.Exe+"\" --terminal-ui"),0,IntPtr.Zero,Workspace.Folder,ref si,out var pi))throw new Win32Exception();
  TerminalNative.CloseHandle(pi.thread);TerminalNative.CloseHandle(pi.process);Log.Event("terminal.enrollment launcher started pid="+pi.id);
 }
 /// <summary>The launcher keeps its device binding in the profile's %LOCALAPPDATA% once MAX was confirmed.</summary>
 public static bool EnrollmentReady(Dictionary<string,object> s)=>TerminalMode.Text(s,"profile")!=""&&File.Exists(Path.Combine(TerminalMode.Text(s,"profile"),"AppData","Local","Telrono","Workspace","device-binding.bin"));
 /// <summary>
 /// The own-SID controller of Home editions: ends, in this session only, the programs that
 /// ConfigureUser lists under DisallowRun in this account's hive.
 /// </summary>
 public static void GuardOwnSession()
 {
  int session=Process.GetCurrentProcess().SessionId;
  using var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun");if(k==null)return;
  foreach(var name in k.GetValueNames().Select(n=>Path.GetFileNameWithoutExtension(Convert.ToString(k.GetValue(n)))))
   foreach(var p in Process.GetProcessesByName(name))using(p)try{if(p.SessionId==session){p.Kill();Log.Event("home.guard ended "+name);}}catch(Exception e){Log.Error("home.guard "+name,e);}
 }
 public static async Task Network(){using var http=new System.Net.Http.HttpClient{Timeout=TimeSpan.FromSeconds(15)};using var r=await http.GetAsync(Workspace.Origin+"/api/windows/release");r.EnsureSuccessStatusCode();Workspace.Json.Deserialize<Dictionary<string,object>>(await r.Content.ReadAsStringAsync());}
}
/// <summary>
/// The state's own scheduled tasks, named with the state id: the watchdog at the terminal account's
/// logon and the autologon refresh at system start, through the Task Scheduler COM API.
/// </summary>
static class TerminalTasks
{
 static readonly int NotFound=unchecked((int)0x80070002);
 static string[] Names(Dictionary<string,object> s)=>["FenleRia Terminal Watchdog "+Convert.ToString(s["id"]),"FenleRia Autologon Refresh "+Convert.ToString(s["id"])];
 static dynamic Service(){dynamic service=Microsoft.VisualBasic.Interaction.CreateObject("Schedule.Service");service.Connect();return service;}
 static dynamic Task(dynamic root,string name){try{return root.GetTask(name);}catch(COMException e)when(e.HResult==NotFound){return null;}}
 public static void Set(Dictionary<string,object> s,bool enable)
 {
  var service=Service();var root=service.GetFolder("\\");var names=Names(s);
  foreach(var name in names)if(Task(root,name)!=null)root.DeleteTask(name,0);
  if(!enable)return;
  // Trigger 9 is logon and 8 boot; logon type 3 is the user's interactive token, 5 the SYSTEM service account.
  Register(service,root,names[0],9,Environment.MachineName+"\\"+TerminalMode.Account,3,"--terminal-watchdog");
  Register(service,root,names[1],8,"S-1-5-18",5,"--autologon-refresh");
 }
 static void Register(dynamic service,dynamic root,string name,int trigger,string user,int logonType,string arguments)
 {
  dynamic d=service.NewTask(0);d.RegistrationInfo.Description="Telrono dedicated terminal (pilot)";d.Settings.Enabled=true;d.Settings.DisallowStartIfOnBatteries=false;d.Settings.StopIfGoingOnBatteries=false;d.Settings.ExecutionTimeLimit="PT0S";
  dynamic t=d.Triggers.Create(trigger);if(trigger==9)t.UserId=user;dynamic a=d.Actions.Create(0);a.Path=Workspace.Exe;a.Arguments=arguments;d.Principal.UserId=user;d.Principal.LogonType=logonType;
  root.RegisterTaskDefinition(name,d,6,null,null,logonType);
 }
 public static bool Check(Dictionary<string,object> s){var root=Service().GetFolder("\\");foreach(var name in Names(s)){var t=Task(root,name);if(t==null||!(bool)t.Enabled)return false;}return true;}
 public static bool Absent(Dictionary<string,object> s){var root=Service().GetFolder("\\");foreach(var name in Names(s))if(Task(root,name)!=null)return false;return true;}
}
/// <summary>
/// Winlogon autologon of the terminal account: AutoAdminLogon "1", the account and this machine,
/// no AutoLogonCount, no plaintext DefaultPassword, and the password only as the LSA secret
/// "DefaultPassword", equal to the account's own secret "L$FenleRia.&lt;id&gt;".
/// </summary>
static class TerminalAutologon
{
 const string WL=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
 static bool Prepared=>File.Exists(TerminalMode.Marker)&&File.Exists(TerminalMode.State);
 static bool BootReady(Dictionary<string,object> s)=>s.TryGetValue("bootReady",out var b)&&Convert.ToBoolean(b);
 static object Winlogon(string name){using var w=Registry.LocalMachine.OpenSubKey(WL);return w.GetValue(name);}
 static List<(string Name,Func<bool> Pass)> Checks(Dictionary<string,object> s)
 {
  string own="L$FenleRia."+Convert.ToString(s["id"]);
  return [("Winlogon AutoAdminLogon=1",()=>Convert.ToString(Winlogon("AutoAdminLogon"))=="1"),
   ("Winlogon DefaultUserName="+TerminalMode.Account,()=>Convert.ToString(Winlogon("DefaultUserName"))==TerminalMode.Account),
   ("Winlogon DefaultDomainName="+Environment.MachineName,()=>string.Equals(Convert.ToString(Winlogon("DefaultDomainName")),Environment.MachineName,StringComparison.OrdinalIgnoreCase)),
   ("Winlogon AutoLogonCount отсутствует",()=>Winlogon("AutoLogonCount")==null),
   ("Winlogon без plaintext DefaultPassword",()=>Winlogon("DefaultPassword")==null),
   ("LSA DefaultPassword совпадает с "+own,()=>TerminalSecrets.Exists("DefaultPassword")&&TerminalSecrets.Get("DefaultPassword")==TerminalSecrets.Get(own)),
   ("LogonUserW "+TerminalMode.Account,()=>{TerminalNative.Prove(TerminalSecrets.Get(own));return true;})];
 }
 static bool Pass(Func<bool> check){try{return check();}catch{return false;}}
 /// <summary>Proves the password before Winlogon is touched, so a wrong one never becomes the boot sign-in.</summary>
 static void Write(Dictionary<string,object> s)
 {
  string password=TerminalSecrets.Get("L$FenleRia."+Convert.ToString(s["id"]));TerminalNative.Prove(password);
  using(var w=Registry.LocalMachine.OpenSubKey(WL,true)){w.SetValue("AutoAdminLogon","1");w.SetValue("DefaultUserName",TerminalMode.Account);w.SetValue("DefaultDomainName",Environment.MachineName);w.DeleteValue("AutoLogonCount",false);w.DeleteValue("DefaultPassword",false);}
  TerminalSecrets.Set("DefaultPassword",password);
 }
 public static async Task Repair()
 {
  if(!Workspace.Admin)throw new UnauthorizedAccessException();
  if(!Prepared)throw new TerminalException("Terminal Mode не подготовлен: сначала «Включить Terminal Mode».");
  var s=TerminalMode.Read();TerminalMode.ValidateAccount(s);
  // A sign-in that is not this program's is never taken over here; Enable asks for consent first.
  if(AutologonMigration.Exists()&&!AutologonMigration.IsOwned())throw new TerminalException("Настроен чужой автоматический вход; он не перезаписан. Откройте «Диагностика autologon».");
  await Task.Run(()=>Write(s));
  Verify(s);s["bootReady"]=true;TerminalMode.Save(s);Log.Event("autologon repair PASS bootReady=true");
 }
 public static void Verify(Dictionary<string,object> s){foreach(var c in Checks(s))if(!Pass(c.Pass))throw new TerminalException("Автоматический вход не подтверждён: "+c.Name+" — FAIL. Нажмите «Исправить автоматический вход».");}
 public static bool Ready(){try{Verify(TerminalMode.Read());return true;}catch{return false;}}
 /// <summary>
 /// Puts the values back when Windows has reset them, only for a prepared, boot-ready state and never
 /// over a sign-in that is not this program's; everything else is logged and left as it is.
 /// </summary>
 public static void Maintain()
 {
  try
  {
   if(!Prepared){Log.Event("autologon.refresh skipped: terminal mode not prepared");return;}
   var s=TerminalMode.Read();if(!BootReady(s)){Log.Event("autologon.refresh skipped: bootReady=false");return;}
   if(AutologonMigration.Exists()&&!AutologonMigration.IsOwned()){Log.Event("autologon.refresh skipped: foreign autologon kept");return;}
   if(Checks(s).All(c=>Pass(c.Pass))){Log.Event("autologon.refresh PASS unchanged");return;}
   Write(s);Verify(s);Log.Event("autologon.refresh values restored");
  }
  catch(Exception e){Log.Error("autologon.refresh FAIL",e);}
 }
 public static string Report()
 {
  if(!Workspace.Admin)return "Self-test автоматического входа требует подтверждения администратора (UAC).";
  if(!Prepared)return "Terminal Mode не подготовлен: "+(File.Exists(TerminalMode.State)?"":"state отсутствует; ")+(File.Exists(TerminalMode.Marker)?"":"marker отсутствует; ")+"автоматический вход не настраивается.";
  var s=TerminalMode.Read();
  return string.Join(Environment.NewLine,Checks(s).Select(c=>c.Name+": "+(Pass(c.Pass)?"PASS":"FAIL")));
 }
}
