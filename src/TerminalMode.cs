/*
 * Sets up, checks and removes a locked-down local Windows account whose logon starts the installed
 * launcher instead of the normal desktop, all driven from an administrator form. Enable checks
 * admin rights, recovers any half-finished earlier run, asks for confirmation and calls Apply.
 * Apply runs named steps through TerminalTransaction and falls back to RollbackOwned if a step
 * fails. Every method shares a JSON dictionary stored at State (SID, profile path, random id,
 * phase, bootReady) plus the Marker file, whose presence means the mode is prepared. Changes save
 * the dictionary as they go, so an interrupted run can be found later. Check builds the PASS/FAIL
 * report that also gates Apply and Reboot, and IsHome decides whether the shell is set by policy
 * or by per-user Winlogon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
static class TerminalMode
{
 /// <summary>
 /// Fixed local account name. Every lookup and NetUser call uses it, and ValidateAccount ties it to
 /// the SID stored in State.
 /// </summary>
 public const string Account="TelronoTerminal";
 /// <summary>
 /// Machine-wide Winlogon key; it is read for the autologon backup and by the checks in Check.
 /// </summary>
 const string Winlogon="SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";
 /// <summary>
 /// Holds the shared state dictionary. Its absence means nothing is configured, and
 /// RecoverIncomplete and Uninstall return at once.
 /// </summary>
 public static string State=>Path.Combine(Workspace.Folder,"terminal-state.json");
 /// <summary>
 /// Presence means prepared or enabled. A missing marker with a phase other than "disabled-clean"
 /// counts as an incomplete run.
 /// </summary>
 public static string Marker=>Path.Combine(Workspace.Folder,"terminal.enabled");
 /// <summary>
 /// Read throws if State is missing or unreadable, so callers check File.Exists first or rely on a
 /// surrounding catch. Save writes through TerminalTransaction.Atomic.
 /// </summary>
 internal static Dictionary<string,object> Read(){return Workspace.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(State));} internal static void Save(Dictionary<string,object>s)=>TerminalTransaction.Atomic(State,Workspace.Json.Serialize(s));
 /// <summary>
 /// Returns "" for an absent key. Throughout the class, "" for "sid" or "profile" means not yet
 /// created or already removed.
 /// </summary>
 internal static string Text(Dictionary<string,object>s,string k)=>s.ContainsKey(k)?Convert.ToString(s[k]):"";
 /// <summary>
 /// Any failure while reading State or the current identity yields false rather than an exception.
 /// </summary>
 public static bool IsTerminalUser{get{try{return File.Exists(State)&&WindowsIdentity.GetCurrent().User.Value==Text(Read(),"sid");}catch{return false;}}}
 /// <summary>
 /// A missing key or value gives "" through Convert.ToString, so IsHome is then false.
 /// </summary>
 public static string Edition{get{using var k=Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");return Convert.ToString(k?.GetValue("EditionID"));}}
 /// <summary>
 /// Picks the backend. Home editions get a per-user Winlogon Shell and a Run-key watchdog; other
 /// editions get the policy Shell and TerminalControl rules.
 /// </summary>
 public static bool IsHome=>new[]{"Core","CoreN","CoreSingleLanguage","CoreCountrySpecific"}.Contains(Edition);
 public static string Backend=>IsHome?"Telrono Home Terminal":"Telrono per-user policy shell";
 static void Preflight()=>TerminalPreflight.EnsureLocal();
 /// <summary>
 /// When setupAutologon is false, autologon is left off and the operator goes through Enroll and
 /// Reboot instead.
 /// </summary>
 public static async Task Enable(bool setupAutologon=true)
 {
  if(!Workspace.Admin)throw new UnauthorizedAccessException();
  // Leftover partial state is rolled back first; if that cannot be verified, RecoverIncomplete
  // throws and blocks a new enable.
  await Task.Run(()=>RecoverIncomplete());
  // An already prepared mode is not applied again: it only re-checks the SID and then either
  // repairs autologon or shows the report.
  if(File.Exists(Marker)&&File.Exists(State)){ValidateAccount(Read());if(setupAutologon)await TerminalAutologon.Repair();else System.Windows.Forms.MessageBox.Show(Check(),"Проверить Terminal Mode");return;}
  if(System.Windows.Forms.MessageBox.Show("После перезагрузки этот компьютер будет автоматически открывать Рабочее место УК Velvilio. Локальный Windows Desktop для рабочей учётной записи будет скрыт. Администраторская учётная запись Windows останется доступна.\n\nПервый вход в новую учётную запись: один раз подтвердите сотрудника через MAX. Далее привязка хранится в её защищённом профиле.\n\nАварийный выход: Ctrl+Alt+Del → Сменить пользователя → существующий администратор. При загрузке удерживайте Shift для пропуска autologon.\n\nВключить режим?","Velvilio — Terminal Mode 0.4.5",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Warning)!=System.Windows.Forms.DialogResult.Yes)return;
  // Preflight and consent come before Apply, so declining or failing here returns with nothing
  // changed.
  await TerminalPreflight.EnsureAll();
  if(!AutologonMigration.Consent())return;
  await Task.Run(()=>Apply());if(setupAutologon)await TerminalAutologon.Repair();else System.Windows.Forms.MessageBox.Show("Terminal account подготовлена. Автологон пока ВЫКЛЮЧЕН.\n\nНажмите «Привязать и проверить RDP»: один раз подтвердите MAX в новом профиле. После проверки нажмите «Перезагрузить и проверить Terminal Mode». Без подтверждённого подключения reboot не разрешается.","Velvilio");
 }
 /// <summary>
 /// Builds an ordered list of named steps that share s and password, then hands them to
 /// TerminalTransaction.Run. Run also receives RollbackOwned as the undo action, VerifyDisabled as
 /// the check after rollback, and a progress callback that saves each step's status.
 /// </summary>
 static void Apply()
 {
  Preflight();
  // A fresh run creates a new account. A resumed run reuses the saved state and reads the password
  // back from the LSA secret.
  bool fresh=!File.Exists(State);
  // The "N" format gives 32 lowercase hex digits, which is exactly what ValidateAccount's id
  // pattern accepts.
  var s=fresh?new Dictionary<string,object>{{"sid",""},{"profile",""},{"created",false},{"id",Guid.NewGuid().ToString("N")},{"bootReady",false}}:Read();
  string password=null;
  var steps=new List<(string,Action)>
  {
   ("backup",()=>{if(fresh){try{new NTAccount(Environment.MachineName,Account).Translate(typeof(SecurityIdentifier));throw new TerminalException("Имя terminal account уже занято; чужая account не изменена.");}catch(IdentityNotMappedException){}
     // The name check just above throws when the name already maps to a SID; only
     // IdentityNotMappedException lets a fresh run go on. Absent Winlogon values are kept as null
     // under "previous".
     var old=new Dictionary<string,object>();using(var k=Registry.LocalMachine.OpenSubKey(Winlogon))foreach(var n in AutoKeys)old[n]=k.GetValue(n);s["previous"]=old;
     // Records whether a registry DefaultPassword and an LSA DefaultPassword secret existed before
     // anything changed.
     using(var k=Registry.LocalMachine.OpenSubKey(Winlogon))s["autologonPresenceBefore"]=new Dictionary<string,object>{{"registry",k.GetValue("DefaultPassword")!=null},{"lsa",TerminalSecrets.Exists("DefaultPassword")}};
     Save(s);} else ValidateAccount(s);
    // The "applying" phase is what RecoverIncomplete and StatusText treat as an unfinished apply.
    TerminalTransaction.BackupGlobal(s);s["transactionPhase"]="applying";Save(s);}),
   ("terminal-account",()=>{if(fresh){password=Workspace.Random()+"aA1!";
       // The fixed suffix guarantees upper case, lower case, a digit and a symbol whatever Random
       // returns. These creation flags equal the value SetDisabled(false) writes.
       var u=new TerminalNative.User{name=Account,password=password,priv=1,comment="Telrono dedicated terminal (pilot)",flags=0x10241};var r=TerminalNative.NetUserAdd(null,1,ref u,out _);u.password=null;if(r!=0)throw new Win32Exception((int)r);
       // The SID is saved right after creation so that rollback can find and validate the account
       // even if a later step fails.
       s["created"]=true;s["sid"]=((SecurityIdentifier)new NTAccount(Environment.MachineName,Account).Translate(typeof(SecurityIdentifier))).Value;Save(s);
       // The password is stored as an LSA secret named after the state id; a resumed run reads it
       // back from there.
       TerminalSecrets.Set("L$FenleRia."+Text(s,"id"),password);
       // Level 1011 (USER_INFO_1011) sets the account's full name «Velvilio», the profile name the
       // enrollment and reboot texts show; the password stays the random one kept in the LSA secret.
       var p=new TerminalNative.FullNameInfo{fullName="Velvilio"};r=TerminalNative.NetUserSetInfo(null,Account,1011,ref p,out _);if(r!=0)throw new Win32Exception((int)r);
       // Level-3 membership entry, qualified by machine name.
       var m=new TerminalNative.Member{name=Environment.MachineName+"\\"+Account};
       // The well-known SID is translated to the group's local name so the call works on any
       // display language. Result 1378 is accepted along with 0, so a repeated add does not fail.
       string gn=((NTAccount)new SecurityIdentifier("S-1-5-32-545").Translate(typeof(NTAccount))).Value.Split('\\').Last();r=TerminalNative.NetLocalGroupAddMembers(null,gn,3,ref m,1);if(r!=0&&r!=1378)throw new Win32Exception((int)r);
      }else{password=TerminalSecrets.Get("L$FenleRia."+Text(s,"id"));}ValidateAccount(s);if(!TerminalAccountCheck.Standard())throw new TerminalException("Terminal account не является ограниченной.");SetDisabled(false);}),
   ("device-state",()=>{s["profile"]=TerminalProfile.CreateAndVerify(password,Text(s,"sid"));Save(s);HomeTerminal.Backup(s);TerminalTransaction.BackupUser(s);s["backend"]=Backend;s["bootReady"]=false;Save(s);}),
   ("autologon",()=>AutologonMigration.CaptureAndSuspend(s)),
   ("shell-controller",()=>ConfigureUser(s,true)),
   ("watchdog",()=>TerminalTasks.Set(s,true)),
   ("policies",()=>{if(!IsHome)TerminalControl.Enable(Text(s,"sid"));}),
   ("verification",()=>{File.WriteAllText(Marker,"0.4.5 "+Text(s,"id"));var c=Check();if(c.Contains("FAIL"))throw new TerminalException("Проверка подготовленного режима не пройдена. "+c);}),
   ("commit",()=>{s["transactionPhase"]="committed";Save(s);})
  };
  // Steps in order: "device-state" creates the profile with the password and resets bootReady.
  // "verification" writes Marker before calling Check, because Check stops early without it.
  // "commit" sets the final phase. The finally block clears the password reference and archives
  // clean state, logging any archive error instead of throwing.
  try
  {
   // Each progress report saves the step name and status. Rollback results map to the phases
   // "disabled-clean" or "rollback-failed", which StatusText and RecoverIncomplete read later.
   TerminalTransaction.Run(steps,(name,status)=>{s["applyStep"]=name;s["applyStepStatus"]=status;if(status=="ROLLBACK VERIFIED")s["transactionPhase"]="disabled-clean";if(status=="ROLLBACK FAILED")s["transactionPhase"]="rollback-failed";Save(s);},()=>RollbackOwned(s),()=>TerminalTransaction.VerifyDisabled(s),Log.Event);
  }finally{password=null;try{TerminalTransaction.ArchiveEmptyClean(s);}catch(Exception e){Log.Error("terminal.rollback archive",e);}}
 }
/// <summary>
/// Undoes whatever this class applied, continuing past individual failures. It throws at the end if
/// any action failed, after saving s.
/// </summary>
internal static void RollbackOwned(Dictionary<string,object> s)
{
 var errors=new List<Exception>();
 // Wraps one undo action so its exception is logged and counted, and the following actions still
 // run.
 void Step(Action a){try{a();}catch(Exception e){errors.Add(e);Log.Error("terminal.rollback action",e);}}
 if(AutologonMigration.HasBackup(s))Step(()=>AutologonMigration.Restore(s));
 // ValidateAccount sits outside Step, so a SID mismatch aborts the whole rollback before any
 // account-specific change.
 if(Text(s,"sid")!=""){ValidateAccount(s);Step(()=>TerminalTasks.Set(s,false));Step(()=>{if(!IsHome)TerminalControl.Disable();});
  // Takes ownership of the profile and saves its path when a path is returned. Restores the user
  // hive from backup, or strips the keys with ConfigureUser(false) if no backup restores.
  Step(()=>{string owned=TerminalTransaction.OwnProfile(s);if(owned!=""){s["profile"]=owned;Save(s);}if(!TerminalTransaction.RestoreUser(s))ConfigureUser(s,false);});
  Step(()=>SetDisabled(true));}
 Step(()=>File.Delete(Marker));
 // Saved as "rollback-pending" before the account deletion, so a crash here is seen as incomplete
 // on the next run.
 s["bootReady"]=false;s["transactionPhase"]="rollback-pending";Save(s);
 // The account is deleted only when there were no errors, the LSA secret is gone and no owned
 // profile remains; result 2221 is accepted with 0. Uninstall is the only place here that clears
 // that secret, so Disable alone keeps the account.
 if(errors.Count==0&&Text(s,"sid")!=""&&!TerminalSecrets.Exists("L$FenleRia."+Text(s,"id"))&&TerminalTransaction.OwnProfile(s)==""){ValidateAccount(s);uint r=TerminalNative.NetUserDel(null,Account);if(r!=0&&r!=2221)throw new Win32Exception((int)r);s["sid"]="";s["created"]=false;Save(s);}
 if(errors.Count>0)throw new TerminalException("Rollback не завершён: "+errors.Count+" ошибок; настройки сохранены для восстановления.");
}
/// <summary>
/// Detects an unfinished apply or rollback from the saved phase and marker, then rolls it back and
/// verifies the result.
/// </summary>
public static void RecoverIncomplete()
{
 if(!Workspace.Admin)throw new UnauthorizedAccessException();
 if(!File.Exists(State))return;
 var s=Read();
 string phase=Text(s,"transactionPhase");
 // Example: phase "committed" with Marker present is complete. The same phase with Marker deleted,
 // or a state file with no phase and no marker, counts as incomplete.
 bool incomplete=phase=="applying"||phase=="rollback-pending"||phase=="rollback-failed"||(!File.Exists(Marker)&&phase!="disabled-clean");
 if(!incomplete)return;
 Log.Event("terminal.recovery legacy/incomplete state detected; probing before rollback");
 // The probe result is logged before rollback, so the log records what was found.
 Log.Event(TerminalTransaction.Probe(s));
 try
 {
  // Same rollback-then-verify sequence as Disable; only a passing VerifyDisabled leads to
  // "disabled-clean".
  RollbackOwned(s);TerminalTransaction.VerifyDisabled(s);s["transactionPhase"]="disabled-clean";Save(s);
  Log.Event("terminal.recovery rollback VERIFIED; DISABLED / CLEAN");
  TerminalTransaction.ArchiveEmptyClean(s);
 }
 catch(Exception e)
 {
  // A saved "rollback-failed" phase keeps StatusText reporting a partial state and makes the next
  // Enable try recovery again.
  s["transactionPhase"]="rollback-failed";Save(s);
  Log.Error("terminal.recovery verification FAIL",e);
  throw new TerminalException("Обнаружено частичное применение старого Terminal Mode. Автоматическое восстановление не подтверждено; повторное включение запрещено. Откройте «Проверить Terminal Mode». Администраторская account не изменена.");
 }
}
/// <summary>
/// Throws unless the id is 32 lowercase hex digits, "created" is a boolean true, the SID looks like
/// a local account SID, and the account name resolves to that same SID. Translate also throws if
/// the account no longer exists.
/// </summary>
internal static void ValidateAccount(Dictionary<string,object>s){
 string sid=Text(s,"sid");
 if(!System.Text.RegularExpressions.Regex.IsMatch(Text(s,"id"),"^[a-f0-9]{32}$")||!s.TryGetValue("created",out var created)||!(created is bool)||!(bool)created||!System.Text.RegularExpressions.Regex.IsMatch(sid,"^S-1-5-21-[0-9-]+$")||((SecurityIdentifier)new NTAccount(Environment.MachineName,Account).Translate(typeof(SecurityIdentifier))).Value!=sid)
  throw new TerminalException("SID terminal account не совпадает. Изменения остановлены.");
}
/// <summary>
/// Sets the account flags at info level 1008. The disabled value differs from the enabled one only
/// in bit 0x2, and the enabled value matches the flags used at creation.
/// </summary>
internal static void SetDisabled(bool disabled){uint flags=(uint)(disabled?0x10243:0x10241);uint r=TerminalNative.NetUserSetInfo(null,Account,1008,ref flags,out _);if(r!=0)throw new Win32Exception((int)r);}
/// <summary>
/// Writes the per-user keys that lock the account down (enable true) or removes them (enable
/// false). If the user is not logged on, the hive is loaded from the profile first.
/// </summary>
internal static void ConfigureUser(Dictionary<string,object>s,bool enable)
{
 // On disable, a restored hive backup takes priority; the manual value removal below runs only
 // when RestoreUser returns false.
 if(!enable&&TerminalTransaction.RestoreUser(s))return;
 if(Text(s,"sid")==""||Text(s,"profile")=="")return;
 ValidateAccount(s);
 string sid=Text(s,"sid"),hive=sid;bool loaded=false;
 // The SID key exists under HKEY_USERS only while the user's hive is loaded. Otherwise NTUSER.DAT
 // is loaded under a private name built from the state id, which needs the restore and backup
 // privileges.
 using(var probe=Registry.Users.OpenSubKey(sid)){if(probe==null){
  TerminalNative.Privilege("SeRestorePrivilege");TerminalNative.Privilege("SeBackupPrivilege");
  hive="Telrono-"+Text(s,"id");
  var ntfile=Path.Combine(Text(s,"profile"),"NTUSER.DAT");
  int er=TerminalNative.RegLoadKey(new IntPtr(-2147483645),hive,ntfile);
  if(er!=0)throw new Win32Exception(er);
  loaded=true;}}
 // The finally block unloads only a hive this method loaded itself, and an unload failure throws
 // from there.
 try{
 using(var users=Registry.Users.OpenSubKey(hive,true)){
 // The policy Shell is written only on editions other than Home. Task Manager and password-change
 // blocks apply on every edition.
 using(var policy=users.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System"))
 {if(enable){if(!IsHome)policy.SetValue("Shell","\""+Workspace.Exe+"\" --terminal-shell");policy.SetValue("DisableTaskMgr",1);policy.SetValue("DisableChangePassword",1);}
  else foreach(var n in new[]{"Shell","DisableTaskMgr","DisableChangePassword"})policy.DeleteValue(n,false);}
 // On Home, the shell goes into the per-user Winlogon key instead. Disabling, or a non-Home
 // edition, deletes that value.
 using(var winlogon=users.CreateSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon")){if(enable&&IsHome)winlogon.SetValue("Shell","\""+Workspace.Exe+"\" --terminal-shell");else winlogon.DeleteValue("Shell",false);}
 // A Run-key watchdog entry exists only on Home. The false argument to DeleteValue means a missing
 // value is not an error.
 using(var run=users.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")){if(enable&&IsHome)run.SetValue("TelronoTerminalWatchdog","\""+Workspace.Exe+"\" --terminal-watchdog");else run.DeleteValue("TelronoTerminalWatchdog",false);}
 using(var explorer=users.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer")){foreach(var n in new[]{"NoRun","NoControlPanel","NoWinKeys","DisallowRun"})if(enable)explorer.SetValue(n,1);else explorer.DeleteValue(n,false);}
 // Entries are numbered from 1: cmd.exe gets "1" and wt.exe gets "8". Removal deletes the same
 // numbers, so the list order must stay the same for both directions.
 using(var disallow=users.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\DisallowRun"))
 {int i=0;foreach(var app in new[]{"cmd.exe","powershell.exe","pwsh.exe","regedit.exe","explorer.exe","msiexec.exe","taskmgr.exe","wt.exe"})if(enable)disallow.SetValue((++i).ToString(),app);else disallow.DeleteValue((++i).ToString(),false);}
 }
 }finally{if(loaded){int er=TerminalNative.RegUnLoadKey(new IntPtr(-2147483645),hive);if(er!=0)throw new Win32Exception(er);}}
}
 /// <summary>
 /// When notify is false (Uninstall and the version rollbacks), no message box appears and failure
 /// surfaces only as the thrown exception.
 /// </summary>
 public static void Disable(bool notify=true)
 {
  if(!Workspace.Admin)throw new UnauthorizedAccessException();
  if(!File.Exists(State)){if(notify)System.Windows.Forms.MessageBox.Show("Terminal Mode не настроен. "+StatusText());return;}
  var s=Read();
  try
  {
   // Reaches "disabled-clean" only if rollback and verification both succeed; any exception saves
   // "rollback-failed" and is rethrown as a TerminalException.
   RollbackOwned(s);TerminalTransaction.VerifyDisabled(s);s["transactionPhase"]="disabled-clean";Save(s);
   Log.Event("terminal.disable DISABLED / CLEAN verified");
  }catch{s["transactionPhase"]="rollback-failed";Save(s);throw new TerminalException("Отключение Terminal Mode не подтверждено. Повторное включение запрещено; состояние и backup сохранены. Проверьте диагностику и лог.");}
  if(notify)System.Windows.Forms.MessageBox.Show("Terminal Mode: DISABLED / CLEAN. Проверены account, autologon, shell, policies, задачи и marker. Профиль и привязка сохранены.","Velvilio");
 }
 /// <summary>
 /// Disable(false) throws on failure, which stops Uninstall before the secret, account or state
 /// file are touched. The profile folder is left in place.
 /// </summary>
 public static void Uninstall()
 {
  if(!File.Exists(State))return;
  Disable(false);
  var s=Read();if(Text(s,"sid")!="")ValidateAccount(s);TerminalSecrets.Set("L$FenleRia."+Text(s,"id"),null);if(Text(s,"sid")!=""){
   uint r=TerminalNative.NetUserDel(null,Account);if(r!=0&&r!=2221)throw new Win32Exception((int)r);}
  File.Delete(State);Log.Event("terminal.uninstall own account removed; profile retained for IT");
 }
 /// <summary>
 /// Build 22000 is the dividing line: a Pro system at build 22631 shows "Windows 11 Professional",
 /// while Home editions always show "Home".
 /// </summary>
 public static string WindowsLabel=>(OperatingSystem.IsWindowsVersionAtLeast(10,0,22000)?"Windows 11 ":"Windows 10 ")+(IsHome?"Home":Edition);
 /// <summary>
 /// Order matters: missing state, then an unfinished phase, then a missing marker, then bootReady.
 /// Any exception while reading or verifying reports a partial state.
 /// </summary>
 public static string StatusText()
 {
  if(!File.Exists(State))
  {
   // Successful translation means the account exists even though state is gone.
   try{new NTAccount(Environment.MachineName,Account).Translate(typeof(SecurityIdentifier));return "требуется диагностика: account без state";}
   catch(IdentityNotMappedException){return File.Exists(Marker)?"требуется диагностика: marker без state":"выключен (state отсутствует)";}
   catch{return "состояние не подтверждено";}
  }
  try{
   var s=Read();string phase=Text(s,"transactionPhase");
   if(phase=="applying"||phase.StartsWith("rollback"))return "частичное применение / требуется восстановление";
   if(!File.Exists(Marker)){
    // Only an administrator can run VerifyDisabled; if it throws, the outer catch reports a failed
    // check.
    if(Workspace.Admin){TerminalTransaction.VerifyDisabled(s);return "выключен / CLEAN (проверено)";}
    return "выключен; для проверки CLEAN нужен UAC";}
   return s.TryGetValue("bootReady",out var b)&&Convert.ToBoolean(b)?"включён":"подготовлен, автологон выключен";
  }catch{return "частичное состояние / проверка FAIL";}
 }
 /// <summary>
 /// Builds the line-based report. Callers look for "FAIL" anywhere in it, including the status line
 /// and the self-test and backup lines, to block apply and reboot.
 /// </summary>
 public static string Check()
 {
  var r=new List<string>{"Windows: "+WindowsLabel,"Режим терминала: "+Backend,"Состояние: "+StatusText()};
  if(!File.Exists(State))return string.Join(Environment.NewLine,r);
  var s=Read();
  // Without Marker, only the transaction probe is listed instead of the detailed checks.
  if(!File.Exists(Marker)){r.Add(TerminalTransaction.Probe(s));return string.Join(Environment.NewLine,r);}
  // The standard-account check runs only after the SID validates; a validation failure adds a
  // single SID FAIL line.
  try{ValidateAccount(s);AddCheck("Terminal account SID",true,r);AddCheck("Terminal account NOT Administrator",TerminalAccountCheck.Standard(),r);}catch{AddCheck("Terminal account SID",false,r);}
  AddCheck("Installed launcher",File.Exists(Workspace.Exe),r);
  using(var k=Registry.LocalMachine.OpenSubKey(Winlogon)){var bk=Path.Combine(Workspace.Folder,"terminal-backup",Text(s,"id"),"global-shell-before.txt");
   // Passes only if the global Winlogon Shell equals the text saved before apply; a missing backup
   // file also fails.
   AddCheck("Global administrator shell unchanged",File.Exists(bk)&&Convert.ToString(k.GetValue("Shell"))==File.ReadAllText(bk),r);}
  AddCheck("Enabled marker",File.Exists(Marker),r);
  string sid=Text(s,"sid"),hive=sid;bool loaded=false;
  // The hive is loaded only when the user is logged off and the caller is an administrator;
  // otherwise the reads below find no key and report FAIL.
  try{using(var probe=Registry.Users.OpenSubKey(sid))if(probe==null&&Workspace.Admin){TerminalNative.Privilege("SeRestorePrivilege");TerminalNative.Privilege("SeBackupPrivilege");hive="Telrono-"+Text(s,"id");int er=TerminalNative.RegLoadKey(new IntPtr(-2147483645),hive,Path.Combine(Text(s,"profile"),"NTUSER.DAT"));if(er!=0)throw new Win32Exception(er);loaded=true;}
  // Reads the same per-edition key that ConfigureUser wrote the shell to.
  using(var shell=Registry.Users.OpenSubKey(hive+(IsHome?"\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon":"\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System"))){
   AddCheck("Per-user custom shell",Convert.ToString(shell?.GetValue("Shell"))=="\""+Workspace.Exe+"\" --terminal-shell",r);}
  using(var user=Registry.Users.OpenSubKey(hive+"\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System"))AddCheck("Task Manager policy",Convert.ToString(user?.GetValue("DisableTaskMgr"))=="1",r);}
  finally{if(loaded)TerminalNative.RegUnLoadKey(new IntPtr(-2147483645),hive);}
  using(var k=Registry.LocalMachine.OpenSubKey(Winlogon)){
  // Autologon values are checked only once bootReady is set; a plaintext DefaultPassword fails in
  // every state.
  if(s.ContainsKey("bootReady")&&Convert.ToBoolean(s["bootReady"]))AddCheck("Autologon account",Convert.ToString(k.GetValue("DefaultUserName"))==Account&&Convert.ToString(k.GetValue("AutoAdminLogon"))=="1",r);else r.Add("Autologon: PENDING MAX/RDP preflight; disabled");AddCheck("No plaintext Winlogon password",k.GetValue("DefaultPassword")==null,r);}
  // These checks need administrator rights and are left out of the report otherwise.
  if(Workspace.Admin){AddCheck("LSA local account secret",TerminalSecrets.Exists("L$FenleRia."+Text(s,"id")),r);if(!IsHome)AddCheck("Application controls",TerminalControl.Check(Text(s,"sid")),r);else r.Add("Home controls: own-SID controller; not Enterprise kiosk security");AddCheck("Watchdog tasks",TerminalTasks.Check(s),r);}
  // The timestamp is written by Reboot only after the operator confirms.
  r.Add("Device binding / native RDP preflight: "+(s.ContainsKey("rdpOperatorConfirmedUtc")?"PASS (operator confirmed "+Text(s,"rdpOperatorConfirmedUtc")+")":"PENDING dedicated-profile enrollment and real desktop confirmation"));
  if(Workspace.Admin&&s.TryGetValue("bootReady",out var ready)&&Convert.ToBoolean(ready)){
  r.Add("Autologon self-test: "+(TerminalAutologon.Ready()?"PASS":"FAIL — нажмите Исправить автоматический вход"));}
  // Looks for the profile hive backup under the backup folder for the current id.
  r.Add("Rollback backup: "+(File.Exists(Path.Combine(Workspace.Folder,"terminal-backup",Text(s,"id"),"profile-before.hiv"))?"PASS":"FAIL"));
  r.Add("Admin escape: Ctrl+Alt+Del → Switch user; hold Shift during logon to bypass autologon");
  r.Add("Real Windows terminal / boot acceptance: NOT YET PERFORMED");
  return string.Join(Environment.NewLine,r);
 }
 public static void RefreshAutologon()=>TerminalAutologon.Maintain();
 /// <summary>
 /// Disables Terminal Mode first, then downloads the 0.3.0 installer to the temp folder. It runs
 /// the file only if its SHA-256 matches the constant, and deletes it otherwise.
 /// </summary>
 public static async Task Rollback03()
 {
  if(!Workspace.Admin)throw new UnauthorizedAccessException();
  if(System.Windows.Forms.MessageBox.Show("Отключить Terminal Mode и открыть проверенный installer 0.3.0? Серверный RDP flow и документы сохранены.","Откат к 0.3.0",System.Windows.Forms.MessageBoxButtons.YesNo)!=System.Windows.Forms.DialogResult.Yes)return;
  Disable(false);
  const string hash="5ebe1d3218310bb6029e7eb90b30977f16d4ec7b8c01311d6690689a53aebaf2";
  string file=Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.3.0.exe");
  // ResponseHeadersRead streams the body to disk instead of buffering it; the file is closed
  // before it is hashed.
  using(var http=new HttpClient{Timeout=TimeSpan.FromMinutes(5)}){using var r=await http.GetAsync("https://downloads.example/download/FenleRia-Setup-0.3.0.exe",HttpCompletionOption.ResponseHeadersRead);r.EnsureSuccessStatusCode();using var o=File.Create(file);await r.Content.CopyToAsync(o);}using(var f=File.OpenRead(file))if(Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant()!=hash){File.Delete(file);throw new TerminalException("Контрольная сумма 0.3.0 не совпадает. Откат не запущен.");}
  Log.Event("rollback 0.3.0 immutable SHA256 verified; terminal disabled");
  Process.Start(new ProcessStartInfo(file){UseShellExecute=true});
 }
 /// <summary>
 /// Same flow as Rollback03 for the 0.4.0 installer; this is the version the admin form's back-out
 /// button calls.
 /// </summary>
 public static async Task Rollback04()
 {
  if(!Workspace.Admin)throw new UnauthorizedAccessException();
  if(System.Windows.Forms.MessageBox.Show("Отключить Terminal Mode и открыть проверенный installer 0.4.0? Серверный RDP flow и документы сохранены.","Откат к 0.4.0",System.Windows.Forms.MessageBoxButtons.YesNo)!=System.Windows.Forms.DialogResult.Yes)return;
  Disable(false);
  const string hash="3c5687bf518013e845bbf78f808900197e3af4f627d01b5f5b8518c63d757fa5";
  string file=Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.4.0.exe");
  using(var http=new HttpClient{Timeout=TimeSpan.FromMinutes(5)}){using var r=await http.GetAsync("https://downloads.example/download/FenleRia-Setup-0.4.0.exe",HttpCompletionOption.ResponseHeadersRead);r.EnsureSuccessStatusCode();using var o=File.Create(file);await r.Content.CopyToAsync(o);}
  using(var f=File.OpenRead(file))if(Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant()!=hash){File.Delete(file);throw new TerminalException("Контрольная сумма 0.4.0 не совпадает. Откат не запущен.");}
  Log.Event("rollback 0.4.0 immutable SHA256 verified; terminal disabled");
  Process.Start(new ProcessStartInfo(file){UseShellExecute=true});
 }
 /// <summary>
 /// Requires admin rights and the Marker, then starts enrollment with the current state.
 /// </summary>
 public static void Enroll()
 {
  if(!Workspace.Admin||!File.Exists(Marker))throw new TerminalException("Сначала включите Terminal Mode (подготовка без reboot).");
  HomeTerminal.StartEnrollment(Read());
 }
 /// <summary>
 /// Gate sequence: preflight, autologon verification, enrollment, a FAIL-free Check, and operator
 /// confirmation. Only then are the confirmation time saved, autologon refreshed and re-verified,
 /// and a restart scheduled.
 /// </summary>
 public static async Task Reboot()
 {
  if(!Workspace.Admin||!File.Exists(Marker))throw new TerminalException("Сначала подготовьте Terminal Mode и исправьте autologon.");
  var s=Read();
  await TerminalPreflight.EnsureAll();
  TerminalAutologon.Verify(s);
  // Without enrollment, it starts enrollment and throws, so the operator has to press the button
  // again after finishing.
  if(!HomeTerminal.EnrollmentReady(s))
  {HomeTerminal.StartEnrollment(s);throw new TerminalException("Launcher открыт в профиле «Velvilio» без ручного Windows-входа. Подтвердите MAX, если необходимо, и проверьте Desktop; затем снова нажмите «Перезагрузить и проверить».");}
  if(Check().Contains("FAIL"))throw new TerminalException("Terminal preflight FAIL; reboot отменён. Проверьте диагностику.");
  if(System.Windows.Forms.MessageBox.Show("Вы видели персональный серверный Desktop в проверке профиля «Velvilio»?\n\nАвтоматический Windows-вход проверен через LogonUserW. После reboot ожидается Workspace без пароля Windows.\nCtrl+Alt+Del → Сменить пользователя → существующий администратор.\n\nПерезагрузить?","Перезагрузить и проверить",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Warning)!=System.Windows.Forms.DialogResult.Yes)return;
  // Verify gets a fresh Read so it sees the state as saved after Maintain.
  s["rdpOperatorConfirmedUtc"]=DateTime.UtcNow.ToString("O");Save(s);TerminalAutologon.Maintain();TerminalAutologon.Verify(Read());Log.Event("autologon explicit reboot after actual account/LSA consistency and dedicated-profile RDP verification");
  // /r /t 15 restarts after a 15-second delay.
  Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"shutdown.exe"),"/r /t 15"){UseShellExecute=false,CreateNoWindow=true});
 }
 /// <summary>
 /// Modal admin window. Each button runs one operation, shows errors through ShowError, and
 /// refreshes the report text.
 /// </summary>
 public static void AdminUI(bool repairOnOpen=false)
 {
  using var f=new System.Windows.Forms.Form{Text="Velvilio — Terminal Mode 0.4.5",Size=new System.Drawing.Size(860,740),StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen};
  var text=new System.Windows.Forms.TextBox{Multiline=true,ReadOnly=true,Dock=System.Windows.Forms.DockStyle.Fill,Text=Check()+"\r\n\r\nПри первом входе в новую terminal account подтвердите сотрудника через MAX.\r\nПосле этого ежедневный вход выполняется автоматически до истечения доверия.\r\nСуществующая Windows administrator account остаётся обычной."};
  var panel=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=280};
  var enable=new System.Windows.Forms.Button{Text="Включить Terminal Mode",Width=235,Height=45};
  var disable=new System.Windows.Forms.Button{Text="Отключить Terminal Mode",Width=235,Height=45};
  var check=new System.Windows.Forms.Button{Text="Проверить Terminal Mode",Width=235,Height=45};
  // Enable and Disable are both greyed out while Enable runs, so the two cannot run at the same
  // time.
  var backout=new System.Windows.Forms.Button{Text="Вернуться к 0.4.0",Width=235,Height=45};backout.Click+=async(_,_)=>{try{await Rollback04();f.Close();}catch(Exception e){ShowError(e);}};enable.Click+=async(_,_)=>{enable.Enabled=disable.Enabled=false;try{await Enable();text.Text=Check();}catch(Exception e){ShowError(e);}finally{enable.Enabled=disable.Enabled=true;}};
  disable.Click+=async(_,_)=>{disable.Enabled=false;try{await Task.Run(()=>Disable());text.Text=Check();}catch(Exception e){ShowError(e);}finally{disable.Enabled=true;}};
  check.Click+=(_,_)=>{try{text.Text=Check();}catch(Exception e){ShowError(e);}};
  var enroll=new System.Windows.Forms.Button{Text="Привязать и проверить RDP",Width=280,Height=45};
  enroll.Click+=(_,_)=>{try{Enroll();text.Text=Check()+"\r\nОткрылся launcher нового профиля. Выполните MAX и проверьте RDP. Затем вернитесь в это окно.";}catch(Exception e){ShowError(e);}};
  var reboot=new System.Windows.Forms.Button{Text="Перезагрузить и проверить",Width=360,Height=45};
  // The report is refreshed in finally, so it reflects the state even when Reboot throws.
  reboot.Click+=async(_,_)=>{reboot.Enabled=false;try{await Reboot();}catch(Exception e){ShowError(e);}finally{reboot.Enabled=true;text.Text=Check();}};
  var autologonDiag=new System.Windows.Forms.Button{Text="Диагностика autologon",Width=280,Height=45};
  autologonDiag.Click+=(_,_)=>{try{AutologonMigration.Show();}catch(Exception e){ShowError(e);}};
  var preflight=new System.Windows.Forms.Button{Text="Полный preflight",Width=280,Height=45};
  preflight.Click+=async(_,_)=>{preflight.Enabled=false;try{await TerminalPreflight.Show();}catch(Exception e){ShowError(e);}finally{preflight.Enabled=true;}};
  var fix=new System.Windows.Forms.Button{Text="Исправить автоматический вход",Width=340,Height=45};
  // The repair button also disables the reboot button while it runs, and it appends the autologon
  // report to the check text.
  fix.Click+=async(_,_)=>{fix.Enabled=reboot.Enabled=false;try{await TerminalAutologon.Repair();text.Text=Check()+"\r\n\r\n"+TerminalAutologon.Report();}catch(Exception e){ShowError(e);}finally{fix.Enabled=reboot.Enabled=true;}};
  var selfTest=new System.Windows.Forms.Button{Text="Self-test автоматического входа",Width=340,Height=45};
  selfTest.Click+=(_,_)=>{try{text.Text=TerminalAutologon.Report();}catch(Exception e){ShowError(e);}};
  panel.Controls.AddRange(new System.Windows.Forms.Control[]{fix,reboot,selfTest,enable,disable,check,backout,enroll,autologonDiag,preflight});
  f.Controls.Add(text);f.Controls.Add(panel);
  // With repairOnOpen, the repair runs as soon as the form is first shown.
  if(repairOnOpen)f.Shown+=(_,_)=>fix.PerformClick();
  System.Windows.Forms.Application.Run(f);
 }
 /// <summary>
 /// Every error is logged. Only a TerminalException gets a message box with the log path; any other
 /// exception goes to Log.Fatal.
 /// </summary>
 public static void ShowError(Exception e)
 {
  Log.Error("terminal.admin",e);
  if(e is TerminalException)System.Windows.Forms.MessageBox.Show(e.Message+"\n\nLog: "+Log.PathName,"Не удалось изменить Terminal Mode",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);else Log.Fatal(e);
 }
 /// <summary>
 /// Winlogon values copied into "previous" before autologon is changed.
 /// </summary>
 static string[] AutoKeys=["AutoAdminLogon","DefaultUserName","DefaultDomainName","AutoLogonCount"];
 /// <summary>
 /// Appends "name: PASS" or "name: FAIL" to the report list.
 /// </summary>
 static void AddCheck(string name,bool pass,List<string> r)=>r.Add(name+": "+(pass?"PASS":"FAIL"));
}
