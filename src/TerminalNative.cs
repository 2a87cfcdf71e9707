using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
/// <summary>
/// A rule message for the user; TerminalMode.ShowError and TerminalPreflight show only its Message.
/// </summary>
sealed class TerminalException:Exception{public TerminalException(string message):base(message){}}
/// <summary>
/// Win32 calls of Terminal Mode. The NetAPI functions return NET_API_STATUS; User has the
/// USER_INFO_1 layout, so Marshal.OffsetOf reads fields of a NetUserGetInfo level-1 buffer.
/// </summary>
static class TerminalNative
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] public struct User{public string name;public string password;public uint password_age;public uint priv;public string home_dir;public string comment;public uint flags;public string script_path;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] public struct FullNameInfo{public string fullName;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] public struct Member{public string name;}
 [StructLayout(LayoutKind.Sequential,Pack=4)] struct Privileges{public uint Count;public long Luid;public uint Attributes;}
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserAdd(string server,uint level,ref User buffer,out uint error);
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserDel(string server,string user);
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserSetInfo(string server,string user,uint level,ref uint flags,out uint error);
 /// <summary>NetUserSetInfo at level 1011 (USER_INFO_1011, the full name).</summary>
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserSetInfo(string server,string user,uint level,ref FullNameInfo buffer,out uint error);
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetLocalGroupAddMembers(string server,string group,uint level,ref Member buffer,uint count);
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserGetInfo(string server,string user,uint level,out IntPtr buffer);
 [DllImport("netapi32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] public static extern uint NetUserGetLocalGroups(string server,string user,uint level,uint flags,out IntPtr buffer,uint max,out uint read,out uint total);
 [DllImport("netapi32.dll",ExactSpelling=true)] public static extern uint NetApiBufferFree(IntPtr buffer);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,EntryPoint="RegLoadKeyW")] public static extern int RegLoadKey(IntPtr key,string subKey,string file);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,EntryPoint="RegUnLoadKeyW")] public static extern int RegUnLoadKey(IntPtr key,string subKey);
 [DllImport("user32.dll",SetLastError=true)] public static extern bool ExitWindowsEx(uint flags,uint reason);
 [DllImport("advapi32.dll",SetLastError=true)] public static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="LogonUserW")] public static extern bool LogonUser(string user,string domain,string password,int type,int provider,out IntPtr token);
 [DllImport("kernel32.dll",SetLastError=true)] public static extern bool CloseHandle(IntPtr handle);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="LookupPrivilegeValueW")] static extern bool LookupPrivilegeValue(string system,string name,out long luid);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool AdjustTokenPrivileges(IntPtr token,bool disableAll,ref Privileges state,uint length,IntPtr previous,IntPtr returned);
 /// <summary>
 /// Enables the privilege on this process's token (TOKEN_ADJUST_PRIVILEGES|TOKEN_QUERY). A privilege
 /// the token lacks is reported by AdjustTokenPrivileges as ERROR_NOT_ALL_ASSIGNED through the last
 /// error, so a success with a non-zero last error throws too.
 /// </summary>
 public static void Privilege(string name){if(!OpenProcessToken(Process.GetCurrentProcess().Handle,0x28,out var token))throw new Win32Exception();try{var p=new Privileges{Count=1,Attributes=2};if(!LookupPrivilegeValue(null,name,out p.Luid))throw new Win32Exception();if(!AdjustTokenPrivileges(token,false,ref p,0,IntPtr.Zero,IntPtr.Zero)||Marshal.GetLastWin32Error()!=0)throw new Win32Exception();}finally{CloseHandle(token);}}
 /// <summary>Signs the terminal account in with the password (LOGON32_LOGON_INTERACTIVE); throws when Windows refuses it.</summary>
 public static void Prove(string password){if(!LogonUser(TerminalMode.Account,".",password,2,0,out var token))throw new Win32Exception();CloseHandle(token);}
}
/// <summary>
/// LSA private data, the store Winlogon reads "DefaultPassword" from. A missing secret is
/// STATUS_OBJECT_NAME_NOT_FOUND; Set with null deletes and accepts an absent secret.
/// </summary>
static class TerminalSecrets
{
 [StructLayout(LayoutKind.Sequential)] struct Text{public ushort Length;public ushort MaximumLength;public IntPtr Buffer;}
 [StructLayout(LayoutKind.Sequential)] struct Attributes{public int Length;public IntPtr RootDirectory;public IntPtr ObjectName;public uint Flags;public IntPtr SecurityDescriptor;public IntPtr SecurityQualityOfService;}
 [DllImport("advapi32.dll")] static extern uint LsaOpenPolicy(IntPtr system,ref Attributes attributes,uint access,out IntPtr policy);
 [DllImport("advapi32.dll")] static extern uint LsaStorePrivateData(IntPtr policy,ref Text key,IntPtr data);
 [DllImport("advapi32.dll")] static extern uint LsaRetrievePrivateData(IntPtr policy,ref Text key,out IntPtr data);
 [DllImport("advapi32.dll")] static extern uint LsaFreeMemory(IntPtr buffer);
 [DllImport("advapi32.dll")] static extern uint LsaClose(IntPtr policy);
 [DllImport("advapi32.dll")] static extern int LsaNtStatusToWinError(uint status);
 const uint NotFound=0xC0000034;
 static Text Unicode(string s)=>new Text{Length=(ushort)(s.Length*2),MaximumLength=(ushort)(s.Length*2+2),Buffer=Marshal.StringToHGlobalUni(s)};
 static void Check(uint status){if(status!=0)throw new Win32Exception(LsaNtStatusToWinError(status));}
 /// <summary>Opens the local policy with POLICY_GET_PRIVATE_INFORMATION|POLICY_CREATE_SECRET for one call.</summary>
 static T Policy<T>(string name,Func<IntPtr,Text,T> call){var a=new Attributes{Length=Marshal.SizeOf<Attributes>()};Check(LsaOpenPolicy(IntPtr.Zero,ref a,0x24,out var policy));var key=Unicode(name);try{return call(policy,key);}finally{Marshal.FreeHGlobal(key.Buffer);LsaClose(policy);}}
 static string Read(string name)=>Policy(name,(policy,key)=>{uint st=LsaRetrievePrivateData(policy,ref key,out var data);if(st==NotFound)return null;Check(st);try{var t=Marshal.PtrToStructure<Text>(data);return Marshal.PtrToStringUni(t.Buffer,t.Length/2);}finally{LsaFreeMemory(data);}});
 public static bool Exists(string name)=>Read(name)!=null;
 public static string Get(string name)=>Read(name)??throw new Win32Exception(2);
 public static void Set(string name,string value)=>Policy(name,(policy,key)=>{if(value==null){uint st=LsaStorePrivateData(policy,ref key,IntPtr.Zero);if(st!=NotFound)Check(st);return true;}
  var v=Unicode(value);var p=Marshal.AllocHGlobal(Marshal.SizeOf<Text>());try{Marshal.StructureToPtr(v,p,false);Check(LsaStorePrivateData(policy,ref key,p));}finally{Marshal.FreeHGlobal(p);Marshal.FreeHGlobal(v.Buffer);}return true;});
}
static class TerminalAccountCheck
{
 /// <summary>
 /// True only for USER_PRIV_USER (1) without membership, direct or indirect (LG_INCLUDE_INDIRECT), in
 /// the Administrators group, whose name is read from its SID S-1-5-32-544 because it depends on the
 /// system language.
 /// </summary>
 public static bool Standard()
 {
  uint r=TerminalNative.NetUserGetInfo(null,TerminalMode.Account,1,out var info);if(r!=0)throw new Win32Exception((int)r);
  try{if((uint)Marshal.ReadInt32(info,Marshal.OffsetOf<TerminalNative.User>("priv").ToInt32())!=1)return false;}finally{TerminalNative.NetApiBufferFree(info);}
  string admins=((NTAccount)new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount))).Value.Split('\\').Last();
  r=TerminalNative.NetUserGetLocalGroups(null,TerminalMode.Account,0,1,out var groups,0xFFFFFFFF,out uint read,out _);if(r!=0)throw new Win32Exception((int)r);
  try{for(int i=0;i<read;i++)if(string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(groups,i*IntPtr.Size)),admins,StringComparison.OrdinalIgnoreCase))return false;}finally{TerminalNative.NetApiBufferFree(groups);}
  return true;
 }
}
