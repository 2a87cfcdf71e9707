using System.Runtime.InteropServices;
using Microsoft.Win32;
/// <summary>
/// The read-only copyable report: each part that fails becomes a FAIL line with its exception type
/// and HRESULT, never an exception and never a secret.
/// </summary>
static class Diagnostics
{
 public static async Task<string> Report()
 {
  var r=new List<string>{"Версия: 0.4.5"};
  // Each probe runs in its own try, so one failure adds a single FAIL line and the rest of the
  // report is still collected. Only the exception type and its HRESULT as eight hex digits are
  // written, never the message.
  void Line(string name,Func<string> value){try{r.Add(name+": "+value());}catch(Exception e){r.Add(name+": FAIL "+e.GetType().Name+" HRESULT=0x"+e.HResult.ToString("X8"));}}
  Line("Windows",()=>TerminalMode.WindowsLabel);
  Line("Архитектура",()=>"process="+RuntimeInformation.ProcessArchitecture+" OS="+RuntimeInformation.OSArchitecture);
  Line("Права администратора",()=>Workspace.Admin?"да":"нет");
  Line("Лог",()=>Log.PathName);
  Line("Установленный EXE",()=>File.Exists(Workspace.Exe)?Workspace.Exe+"; SHA-256 "+Installer.Hash(Workspace.Exe):"отсутствует ("+Workspace.Exe+")");
  Line("Ярлык",()=>File.Exists(Installer.Shortcut)?Installer.Shortcut+" → "+Installer.ShortcutTarget():"отсутствует ("+Installer.Shortcut+")");
  Line("Протокол fenleria",()=>{using var k=Registry.LocalMachine.OpenSubKey(Installer.Protocol+@"\shell\open\command");return k==null?"не зарегистрирован":Convert.ToString(k.GetValue(""));});
  Line("mstsc.exe",()=>{var p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"mstsc.exe");return p+(File.Exists(p)?"":" отсутствует");});
  // Line takes a synchronous delegate, so the portal check is awaited here first. A caught
  // exception is rethrown inside the delegate on the next line, so it is reported in the same FAIL
  // form.
  Exception? network=null;try{await HomeTerminal.Network();}catch(Exception e){network=e;}
  Line("Портал "+Workspace.Origin,()=>network==null?"PASS":throw network);
  Line("Terminal Mode",TerminalMode.StatusText);
  return string.Join(Environment.NewLine,r);
 }
 public static async Task Show(IWin32Window owner){var text=await Report();using var f=new DiagnosticForm(text){StartPosition=FormStartPosition.CenterParent};f.ShowDialog(owner);}
}
sealed class DiagnosticForm:Form
{
 /// <summary>Without a report, it is collected once the window is shown; copy stays off until then.</summary>
 public DiagnosticForm(string? report=null)
 {
  Text="Velvilio — Диагностика 0.4.5";Width=890;Height=600;StartPosition=FormStartPosition.CenterScreen;
  var text=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Text=report??"Собираем диагностику…"};
  var copy=new Button{Text="Скопировать диагностику (без secrets)",Dock=DockStyle.Bottom,Height=45,Enabled=report!=null};
  copy.Click+=(_,_)=>Clipboard.SetText(text.Text);Controls.Add(text);Controls.Add(copy);
  // The report is collected after Shown, so the window appears first. Copy is enabled only once
  // real text has replaced the placeholder.
  if(report==null)Shown+=async(_,_)=>{text.Text=await Diagnostics.Report();copy.Enabled=true;};
 }
}
