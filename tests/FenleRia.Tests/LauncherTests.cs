using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;
public class LauncherTests
{
 static string[] Rdp()=>Directory.Exists(Machine.Profile)?Directory.GetFiles(Machine.Profile,"*.rdp"):[];
 static string Binding=>Path.Combine(Machine.Profile,"device-binding.bin");
 static string Credentials=>Path.Combine(Machine.Standin,"windows","credentials");
 [Fact]
 public async Task Link_from_the_MAX_confirmation_connects_through_mstsc_and_keeps_the_binding()
 {
  // Without auto-redirect the response stays the redirect, so its Location header gives the link
  // itself.
  using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
  var link=(await http.GetAsync(Workspace.Origin+"/connect")).Headers.Location!.OriginalString;
  var before=Rdp();
  using var p=Machine.Start("--uri "+link);
  try{Assert.True(Machine.Wait(()=>Rdp().Except(before).Any()&&File.Exists(Path.Combine(Machine.Standin,"mstsc.log"))));}finally{Machine.Stop(p);}
  // Except(before) leaves the .rdp files written by this run, and Single requires exactly one.
  var rdp=File.ReadAllText(Rdp().Except(before).Single());
  Assert.Contains("full address:s:work.workspace-portal.example",rdp);
  // Substring(11) drops "username:s:", which is 11 characters; Trim removes a trailing \r.
  var user=rdp.Split('\n').Single(l=>l.StartsWith("username:s:")).Trim().Substring(11);
  Assert.True(Machine.Wait(()=>File.ReadAllText(Path.Combine(Machine.Standin,"mstsc.log")).Contains("username="+user+" credential=matches user"),10));
  Assert.True(File.Exists(Binding));
 }
 [Fact]
 public void Refused_binding_is_deleted_and_nothing_connects()
 {
  Directory.CreateDirectory(Machine.Profile);
  // Protected with CurrentUser DPAPI, so the launcher can decrypt the file but finds content the
  // portal never issued.
  File.WriteAllBytes(Binding,ProtectedData.Protect(Encoding.UTF8.GetBytes("not-a-binding-the-portal-issued"),null,DataProtectionScope.CurrentUser));
  var before=Rdp();
  using var p=Machine.Start("");
  try{Assert.True(Machine.Wait(()=>!File.Exists(Binding)));}finally{Machine.Stop(p);}
  Assert.Equal(before,Rdp());
 }
 [Fact]
 public void Cleanup_of_an_older_connection_keeps_the_newer_credential()
 {
  string older=Guid.NewGuid().ToString("N"),newer=Guid.NewGuid().ToString("N");
  Cred.Write(older,"employee-1","first");Cred.Write(newer,"employee-1","second");
  Cred.Clean(older);
  // Cleaning the older connection must leave one "*-2" file; only cleaning the newer one removes
  // it.
  Assert.Single(Directory.GetFiles(Credentials,"*-2"));
  Cred.Clean(newer);
  Assert.Empty(Directory.GetFiles(Credentials,"*-2"));
 }
}
