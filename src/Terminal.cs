using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
/// <summary>
/// The launcher window. Connect asks the portal for a grant with the one-use code from the
/// fenleria:// link, else with the stored device binding, else opens the MAX confirmation in the
/// browser. A grant becomes a credential and an .rdp file named by one Guid, mstsc on that file and a
/// "--cleanup" child. No code, password or binding is logged.
/// </summary>
sealed class Terminal:Form
{
 string? code;readonly Label state=new Label{Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter};readonly Button connect=new Button{Text="Подключиться",Dock=DockStyle.Bottom,Height=55};
 static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Telrono","Workspace");
 static string Binding=>Path.Combine(Folder,"device-binding.bin");
 public Terminal(string? code,bool terminalUi)
 {
  this.code=code;Text="Рабочее место УК Velvilio";Size=new System.Drawing.Size(640,360);StartPosition=FormStartPosition.CenterScreen;Font=new System.Drawing.Font(Font.FontFamily,12);
  // The kiosk screen that ShellController starts: full screen, no border, connecting on its own.
  if(terminalUi){FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Maximized;}
  state.Text=File.Exists(Binding)?"Устройство привязано.":"Нажмите «Подключиться» и подтвердите вход через MAX.";
  connect.Click+=async(_,_)=>await Connect();Controls.Add(state);Controls.Add(connect);
  if(code!=null||terminalUi||File.Exists(Binding))Shown+=async(_,_)=>await Connect();
 }
 async Task Connect()
 {
  connect.Enabled=false;
  try
  {
   Dictionary<string,object> body;bool bound=false;
   if(code!=null){body=new(){{"code",code}};code=null;}
   else if(File.Exists(Binding)){body=new(){{"binding",Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Binding),null,DataProtectionScope.CurrentUser))}};bound=true;}
   else{Process.Start(new ProcessStartInfo(Workspace.Origin+"/connect"){UseShellExecute=true});state.Text="Подтвердите вход через MAX в открывшемся браузере.";Log.Event("connect.browser opened for MAX confirmation");return;}
   state.Text="Подключаемся к рабочему месту…";Log.Event("connect.request "+(bound?"binding":"code"));
   using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
   using var r=await http.PostAsync(Workspace.Origin+"/api/windows/connect",new StringContent(Workspace.Json.Serialize(body),Encoding.UTF8,"application/json"));
   if(r.StatusCode==System.Net.HttpStatusCode.Unauthorized||r.StatusCode==System.Net.HttpStatusCode.Forbidden)
   {
    // A refused binding is deleted, so the next connect asks for the MAX confirmation again.
    if(bound)File.Delete(Binding);Log.Event("connect.refused status="+(int)r.StatusCode+(bound?" binding deleted":""));
    state.Text="Вход не подтверждён. Нажмите «Подключиться» и подтвердите вход через MAX ещё раз.";return;
   }
   r.EnsureSuccessStatusCode();
   var grant=Workspace.Json.Deserialize<Dictionary<string,object>>(await r.Content.ReadAsStringAsync());
   string user=Convert.ToString(grant["username"]);var id=Guid.NewGuid();string rdp=Path.Combine(Folder,id.ToString("D")+".rdp");
   Directory.CreateDirectory(Folder);File.WriteAllBytes(Binding,ProtectedData.Protect(Encoding.UTF8.GetBytes(Convert.ToString(grant["binding"])),null,DataProtectionScope.CurrentUser));Log.Event("connect.binding stored");
   Cred.Write(id.ToString("N"),user,Convert.ToString(grant["password"]));Log.Event("connect.credential written");
   File.WriteAllText(rdp,"full address:s:"+Workspace.Target.Substring("TERMSRV/".Length)+"\r\nusername:s:"+user+"\r\nprompt for credentials:i:0\r\nscreen mode id:i:2\r\n");
   Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"mstsc.exe"),"\""+rdp+"\""){UseShellExecute=false});Log.Event("connect.mstsc started");
   Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--cleanup "+id.ToString("N")+" --profile-cleanup \""+rdp+"\""){UseShellExecute=false});Log.Event("connect.cleanup scheduled");
   state.Text="Рабочее место открыто.";
  }
  catch(Exception e){Log.Error("connect",e);state.Text="Не удалось подключиться к рабочему месту ("+(e is HttpRequestException||e is TaskCanceledException?"нет связи с "+Workspace.Origin:e.GetType().Name)+"). Проверьте сеть и нажмите «Подключиться».";}
  finally{connect.Enabled=true;}
 }
}
/// <summary>
/// The RDP credential in Windows Credential Manager (CRED_TYPE_DOMAIN_PASSWORD for Workspace.Target).
/// Its comment carries the connection id, so an older cleanup never removes a newer connection's
/// credential.
/// </summary>
static class Cred
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct Credential{public uint Flags;public uint Type;public string TargetName;public string Comment;public long LastWritten;public uint CredentialBlobSize;public IntPtr CredentialBlob;public uint Persist;public uint AttributeCount;public IntPtr Attributes;public string TargetAlias;public string UserName;}
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CredWriteW(ref Credential credential,uint flags);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CredReadW(string target,uint type,uint flags,out IntPtr credential);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CredDeleteW(string target,uint type,uint flags);
 [DllImport("advapi32.dll")] static extern void CredFree(IntPtr buffer);
 public static void Write(string id,string user,string password)
 {
  var blob=Marshal.StringToHGlobalUni(password);
  // CRED_PERSIST_SESSION: the credential ends with the logon session at the latest.
  try{var c=new Credential{Type=2,TargetName=Workspace.Target,Comment=id,CredentialBlobSize=(uint)password.Length*2,CredentialBlob=blob,Persist=1,UserName=user};if(!CredWriteW(ref c,0))throw new Win32Exception();}finally{Marshal.ZeroFreeGlobalAllocUnicode(blob);}
 }
 public static void Clean(string id)
 {
  // 1168 is ERROR_NOT_FOUND: nothing left to clean.
  if(!CredReadW(Workspace.Target,2,0,out var p)){int e=Marshal.GetLastWin32Error();if(e==1168){Log.Event("cleanup.credential absent");return;}throw new Win32Exception(e);}
  string owner;try{owner=Marshal.PtrToStructure<Credential>(p).Comment;}finally{CredFree(p);}
  if(owner!=id){Log.Event("cleanup.credential kept: newer connection");return;}
  if(!CredDeleteW(Workspace.Target,2,0))throw new Win32Exception();Log.Event("cleanup.credential deleted");
 }
}
