using System.ComponentModel;
using Microsoft.Win32;
using Xunit;
public class TerminalModeTests
{
 /// <summary>
 /// The smallest state the tests need: id, empty sid, created false, and the transaction phase.
 /// </summary>
 static Dictionary<string,object> State(string phase,string id)=>new(){{"id",id},{"sid",""},{"created",false},{"transactionPhase",phase}};
 /// <summary>
 /// The marker pairs the version with the state id, "0.4.5 &lt;id&gt;", as a committed mode would
 /// leave it.
 /// </summary>
 static void Write(Dictionary<string,object> s){TerminalMode.Save(s);File.WriteAllText(TerminalMode.Marker,"0.4.5 "+s["id"]);}
 static object? Winlogon(string name){using var k=Registry.LocalMachine.OpenSubKey(Machine.Winlogon);return k!.GetValue(name);}
 [Fact]
 public void Check_reports_the_machine_and_a_disabled_mode()
 {
  Machine.Fresh();
  var report=TerminalMode.Check();
  Assert.Contains("Windows: Windows 10 Professional",report);
  Assert.Contains("Состояние: выключен (state отсутствует)",report);
 }
 [Fact]
 public void Recovery_rolls_back_an_interrupted_apply_and_archives_the_clean_state()
 {
  Machine.Fresh();using var home=Machine.Set(Machine.Version,"EditionID","Core");
  // Only a state in phase "applying" is saved, with no marker, which stands for an apply that
  // stopped part way.
  var id=Guid.NewGuid().ToString("N");TerminalMode.Save(State("applying",id));
  Assert.Contains("Состояние: частичное применение / требуется восстановление",TerminalMode.Check());
  TerminalMode.RecoverIncomplete();
  Assert.False(File.Exists(TerminalMode.State));
  Assert.Contains("disabled-clean",File.ReadAllText(Path.Combine(Workspace.Folder,"terminal-backup",id,"disabled-state.json")));
 }
 [Fact]
 public void Disable_that_cannot_verify_application_control_is_not_reported_clean()
 {
  // A committed state with its marker; Disable(false) can't confirm application control on this
  // machine.
  Machine.Fresh();Write(State("committed",Guid.NewGuid().ToString("N")));
  var e=Assert.Throws<TerminalException>(()=>TerminalMode.Disable(false));
  Assert.Contains("не подтверждено",e.Message);
  // The marker is removed, but the state stays on disk marked rollback-failed.
  Assert.False(File.Exists(TerminalMode.Marker));
  Assert.Contains("rollback-failed",File.ReadAllText(TerminalMode.State));
 }
 [Fact]
 public void Failed_step_rolls_back_and_says_clean_only_when_verified()
 {
  var journal=new List<string>();
  // Each step writes begin, then PASS or FAIL; a failing step is rolled back, and ROLLBACK
  // VERIFIED is logged only after the verify callback returns.
  var e=Assert.Throws<TerminalException>(()=>TerminalTransaction.Run([("backup",()=>{}),("terminal-account",()=>throw new Win32Exception(5))],(n,st)=>journal.Add(n+" "+st),()=>{},()=>{},_=>{}));
  Assert.Equal(["backup begin","backup PASS","terminal-account begin","terminal-account FAIL","terminal-account ROLLBACK VERIFIED"],journal);
  Assert.Contains("Шаг: terminal-account",e.Message);Assert.Contains("Win32=5",e.Message);Assert.Contains("DISABLED / CLEAN",e.Message);
  // Here the fourth argument, the verify callback, throws, so the message must not claim DISABLED
  // / CLEAN.
  e=Assert.Throws<TerminalException>(()=>TerminalTransaction.Run([("policies",()=>throw new InvalidOperationException())],(_,_)=>{},()=>{},()=>throw new TerminalException("verify"),_=>{}));
  Assert.Contains("Rollback НЕ подтверждён",e.Message);Assert.DoesNotContain("DISABLED / CLEAN",e.Message);
 }
 /// <summary>The prior sign-in of user/domain/count, suspended by CaptureAndSuspend after Consent.</summary>
 static (Dictionary<string,object> State,IDisposable[] Undo) Suspend()
 {
  Machine.Fresh();
  // Each caller disposes these in finally, which puts back the Winlogon values used before the
  // test.
  var undo=new[]{Machine.Set(Machine.Winlogon,"DefaultUserName","alice"),Machine.Set(Machine.Winlogon,"DefaultDomainName","OFFICE"),Machine.Set(Machine.Winlogon,"AutoAdminLogon","0")};
  var s=State("applying",Guid.NewGuid().ToString("N"));
  // Consent must return true before the prior sign-in is captured into the state.
  Assert.True(AutologonMigration.Consent());AutologonMigration.CaptureAndSuspend(s);
  return (s,undo);
 }
 /// <summary>
 /// "own" matches the secret stored under L$FenleRia.&lt;id&gt;, and "foreign" does not, so Restore
 /// can tell whether the LSA password was replaced.
 /// </summary>
 static void TerminalSignIn(Dictionary<string,object> s,string lsa){using var k=Registry.LocalMachine.OpenSubKey(Machine.Winlogon,true)!;k.SetValue("AutoAdminLogon","1");k.SetValue("DefaultUserName","TelronoTerminal");k.SetValue("DefaultDomainName",Environment.MachineName);TerminalSecrets.Set("L$FenleRia."+s["id"],"own");TerminalSecrets.Set("DefaultPassword",lsa);}
 [Fact]
 public void Restore_puts_the_prior_sign_in_back_over_the_terminal_one()
 {
  var (s,undo)=Suspend();
  try
  {
   TerminalSignIn(s,"own");
   AutologonMigration.Restore(s);
   Assert.Equal("alice",Winlogon("DefaultUserName"));Assert.Equal("OFFICE",Winlogon("DefaultDomainName"));Assert.Equal("0",Winlogon("AutoAdminLogon"));
   Assert.False(TerminalSecrets.Exists("DefaultPassword"));
  }
  finally{TerminalSecrets.Set("DefaultPassword",null);TerminalSecrets.Set("L$FenleRia."+s["id"],null);foreach(var u in undo)u.Dispose();}
 }
 [Fact]
 public void Restore_leaves_a_sign_in_another_administrator_changed()
 {
  var (s,undo)=Suspend();
  try
  {
   // Another administrator changes the user; Restore must refuse and leave "bob" in place.
   using(var k=Registry.LocalMachine.OpenSubKey(Machine.Winlogon,true)!)k.SetValue("DefaultUserName","bob");
   Assert.Contains("другим администратором",Assert.Throws<TerminalException>(()=>AutologonMigration.Restore(s)).Message);
   Assert.Equal("bob",Winlogon("DefaultUserName"));
   // The terminal user is written back, so the next refusal can only come from the foreign LSA
   // password.
   TerminalSignIn(s,"foreign");
   Assert.Contains("LSA autologon изменён",Assert.Throws<TerminalException>(()=>AutologonMigration.Restore(s)).Message);
   // After the refusal, the foreign password and AutoAdminLogon=1 are still in place.
   Assert.Equal("foreign",TerminalSecrets.Get("DefaultPassword"));Assert.Equal("1",Winlogon("AutoAdminLogon"));
  }
  finally{TerminalSecrets.Set("DefaultPassword",null);TerminalSecrets.Set("L$FenleRia."+s["id"],null);foreach(var u in undo)u.Dispose();}
 }
 [Fact]
 public void Foreign_autologon_is_reported_and_never_taken_over_by_the_refresh()
 {
  Machine.Fresh();
  Assert.StartsWith("Terminal Mode не подготовлен",TerminalAutologon.Report());
  // bootReady with a committed state and marker makes the mode look prepared, unlike the report
  // just above.
  var s=State("committed",Guid.NewGuid().ToString("N"));s["bootReady"]=true;Write(s);
  using var user=Machine.Set(Machine.Winlogon,"DefaultUserName","alice");using var on=Machine.Set(Machine.Winlogon,"AutoAdminLogon","1");
  Assert.Contains("Владелец: сторонняя или неизвестная настройка",AutologonMigration.Report());
  TerminalAutologon.Maintain();
  // Maintain must not overwrite a sign-in it doesn't own or write a password.
  Assert.Equal("alice",Winlogon("DefaultUserName"));Assert.False(TerminalSecrets.Exists("DefaultPassword"));
  Assert.Contains("Winlogon DefaultUserName=TelronoTerminal: FAIL",TerminalAutologon.Report());
 }
 /// <summary>«Вернуться к 0.4.0», then «Yes»: the portal stand-in's download is not the pinned installer.</summary>
 [Fact]
 public void Rollback_to_0_4_0_refuses_and_deletes_a_download_that_is_not_the_pinned_installer()
 {
  string log=Path.Combine(Machine.Profile,"logs","launcher-0.4.5.log"),portal="/var/lib/fenleria-portal-standin/portal.log",setup=Path.Combine(Path.GetTempPath(),"FenleRia-Setup-0.4.0.exe");
  // The counts are taken first because both logs persist between runs.
  File.Delete(setup);int refused=Machine.Count(log,"terminal.admin exception=TerminalException"),served=Machine.Count(portal,"GET /download/FenleRia-Setup-0.4.0.exe -> 200");
  using var p=Machine.Start("--terminal-mode");
  try
  {
   // The first click targets the window whose title ends in 0.4.0, and the second confirms the
   // dialog.
   Machine.Click("0[.]4[.]0$",10,10);Machine.Click("^Yes$",5,5);
   Assert.True(Machine.Wait(()=>Machine.Count(log,"terminal.admin exception=TerminalException")>refused));
  }
  finally{Machine.Stop(p);}
  Assert.False(File.Exists(setup));
  // Exactly one more download was served, so the refusal followed a real download.
  Assert.Equal(served+1,Machine.Count(portal,"GET /download/FenleRia-Setup-0.4.0.exe -> 200"));
 }
 [Fact]
 public async Task Full_preflight_reads_the_build_and_reaches_the_portal()
 {
  Machine.Fresh();
  var rows=await TerminalPreflight.All();
  Assert.Equal("PASS",rows.Single(r=>r.Name=="Редакция / версия Windows").Result);
  Assert.Equal(("HTTPS Workspace","PASS"),(rows.Last().Name,rows.Last().Result));
  // A fresh work folder holds no installed launcher, so that row must fail.
  Assert.Contains(rows,r=>r.Name=="Установленный launcher"&&r.Fail);
  using var old=Machine.Set(Machine.Version,"UBR",2192);
  Assert.Equal("FAIL",TerminalPreflight.Local().Single(r=>r.Name=="Редакция / версия Windows").Result);
 }
}
