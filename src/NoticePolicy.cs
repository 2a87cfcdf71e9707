/*
 * Gathers evidence about the interactive logon notice caption and text from registry keys, MDM
 * PolicyManager keys, local and cached Group Policy Registry.pol files and GptTmpl.inf templates,
 * and records each observation as an Entry. Collect runs every reader in a fixed order. After
 * gathering, it relabels the effective entries using evidence from the rest. Blockers keeps only
 * effective entries that have content or a read error, while Report renders every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text;
static class NoticePolicy {
 /// <summary>
 /// EffectivePath holds the values that decide the notice, while Legacy and Mdm are read only as
 /// evidence. Names also filters which Registry.pol records get decoded.
 /// </summary>
 public const string EffectivePath=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"; const string Legacy=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"; const string Mdm=@"SOFTWARE\Microsoft\PolicyManager\current\device\LocalPoliciesSecurityOptions"; static string[] Names=["LegalNoticeCaption","LegalNoticeText"];
 /// <summary>
 /// Report picks the first matching result: an Error, then Active with Effective, then Active
 /// alone, then inactive. For example, Active true with Effective false prints "CONFIGURED
 /// evidence".
 /// </summary>
 public sealed class Entry { public string Source, Name, Kind, Value; public string Managed="UNKNOWN (registry alone does not prove LOCAL/GPO/MDM)"; public bool Active, Effective; public string Error=""; public string Report()=>"Policy: Interactive logon message"+Environment.NewLine+"Source: "+Source+Environment.NewLine+"Name: "+Name+"; Type: "+Kind+Environment.NewLine+"Value: "+Value+Environment.NewLine+"Managed: "+Managed+Environment.NewLine+"Result: "+(Error!=""?"FAIL: "+Error:Active&&Effective?"ACTIVE — blocks autologon":Active?"CONFIGURED evidence; not an effective notice by itself":"INACTIVE (empty/missing)"); }
        /// <summary>
        /// Text is cut at the first NUL, so "Hi\0x" is tested as "Hi". It counts as content only if
        /// some character is neither whitespace nor a Unicode format character. An array counts if
        /// any element does, and a non-string value throws.
        /// </summary>
        public static bool Content(object? raw){if(raw is null)return false;if(raw is string[] a)return a.Any(x=>Content(x));if(raw is not string s)throw new InvalidDataException("Unexpected notice value type");int nul=s.IndexOf('\0');if(nul>=0)s=s[..nul];return s.Any(c=>!char.IsWhiteSpace(c)&&char.GetUnicodeCategory(c)!=System.Globalization.UnicodeCategory.Format);}
 /// <summary>
 /// Backslashes are escaped first so the escapes added afterwards are not doubled. The reported
 /// length is that of the unescaped string.
 /// </summary>
 public static string Display(object? raw)=>raw is null?"<absent>":raw is string[] a?"["+string.Join(", ",a.Select(Display))+"]":raw is not string s?"<unsupported value type; no data dumped>":"\""+s.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\0","\\0").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t")+"\" (length="+s.Length+")";
 /// <summary>
 /// Always appends exactly one Entry. A missing key or value yields Kind "absent" and stays
 /// inactive. A non-string kind throws into the catch, which sets Error but keeps the Value already
 /// displayed. Environment names are left unexpanded so the stored text is shown as is.
 /// </summary>
 static void Read(List<Entry> list,RegistryHive hive,RegistryView view,string path,string name,bool effective,string managed=null){var e=new Entry{Source=(hive==RegistryHive.LocalMachine?"HKLM":"HKCU")+"\\"+path+" ["+view+"]",Name=name,Effective=effective};if(managed!=null)e.Managed=managed;try{using var x=RegistryKey.OpenBaseKey(hive,view);using var k=x.OpenSubKey(path);var raw=k?.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);e.Kind=raw is null?"absent":k.GetValueKind(name).ToString();e.Value=Display(raw);if(raw is not null&&e.Kind is not "String" and not "ExpandString" and not "MultiString")throw new InvalidDataException();e.Active=Content(raw);}catch(Exception ex){e.Value??="<unreadable>";e.Error=$"Cannot verify value ({ex.GetType().Name}, HRESULT 0x{ex.HResult:X8})";}list.Add(e);}
 /// <summary>
 /// A missing file adds nothing. Any parse failure appends one error entry, and entries found
 /// before the failure are kept.
 /// </summary>
 static void RegistryPolicy(List<Entry> list,string file,string managed)
 { try { if(!File.Exists(file))return; using var fs=File.OpenRead(file); using var r=new BinaryReader(fs,Encoding.Unicode);
 // ReadString collects UTF-16 units up to a zero terminator and rejects strings longer than 32768
 // units. Sep demands one exact delimiter unit.
 string ReadString(){var s=new StringBuilder();while(true){var b=r.ReadUInt16();if(b==0)return s.ToString();if(s.Length>32768)throw new InvalidDataException();s.Append((char)b);}} void Sep(char c){if(r.ReadUInt16()!=c)throw new InvalidDataException();}
 // Each record is read as [key;name;type;size;data] after two fixed header words. Size is checked
 // against the remaining bytes before any read or seek. Types 1 and 2 decode to one string and
 // type 7 is split on NUL. Any other type gives a null value, so the entry is never active.
 if(r.ReadUInt32()!=0x67655250||r.ReadUInt32()!=1)throw new InvalidDataException();int recs=0; while(fs.Position<fs.Length){ if(++recs>100000)throw new InvalidDataException(); Sep('['); string scope=ReadString();Sep(';'); string name=ReadString();Sep(';'); uint type=r.ReadUInt32();Sep(';'); uint size=r.ReadUInt32();Sep(';'); if(size>(ulong)(fs.Length-fs.Position))throw new InvalidDataException(); if(scope.Equals(EffectivePath,StringComparison.OrdinalIgnoreCase)&&Names.Contains(name,StringComparer.OrdinalIgnoreCase)){if(size>65536)throw new InvalidDataException();var raw=r.ReadBytes((int)size);object? value=type switch{1 or 2=>Encoding.Unicode.GetString(raw),7=>Encoding.Unicode.GetString(raw).Split('\0'),_=>null};list.Add(new Entry{Source=file+" → "+scope,Name=name,Kind="Registry.pol type="+type,Value=type is 1 or 2 or 7?Display(value):"<unsupported public notice type>",Managed=managed,Active=value is not null&&Content(value),Effective=false});}else fs.Seek(size,SeekOrigin.Current); Sep(']'); } }
 catch(Exception ex){list.Add(new Entry{Source=file,Name="notice registry policy",Kind="Registry.pol",Value="<unavailable>",Error=ex.GetType().Name});}
 }
 /// <summary>
 /// Every read appends to the same list, which the final relabeling step scans as a whole.
 /// </summary>
 public static List<Entry> Collect() { var list=new List<Entry>();
  foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}) foreach(var name in Names) {
   // Only these 64-bit reads are marked Effective, so they alone can become blockers.
   Read(list,RegistryHive.LocalMachine,view,EffectivePath,name,view==RegistryView.Registry64);
   Read(list,RegistryHive.LocalMachine,view,Legacy,name,false,"LEGACY observation; not proof of effective Windows 10/11 policy");
   Read(list,RegistryHive.CurrentUser,view,EffectivePath,name,false,"USER observation; machine pre-logon policy is HKLM");
  }
  // Current MDM evidence, when an MDM Policy CSP currently writes registry evidence.
  foreach(var name in new[]{"InteractiveLogon_MessageTitleForUsersAttemptingToLogOn","InteractiveLogon_MessageTextForUsersAttemptingToLogOn"}) {
   Read(list,RegistryHive.LocalMachine,RegistryView.Registry64,Mdm,name,false,"MDM PolicyManager current evidence");
   // Also reads a value named "value" inside a subkey named after the policy.
   Read(list,RegistryHive.LocalMachine,RegistryView.Registry64,Mdm+@"\"+name,"value",false,"MDM PolicyManager current evidence");
  }
  // Checks at most 64 provider subkeys, each with both policy names.
  try { using var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64); using var providers=machine.OpenSubKey(@"SOFTWARE\Microsoft\PolicyManager\providers"); foreach(var provider in(providers?.GetSubKeyNames()??[]).Take(64))foreach(var name in new[]{"InteractiveLogon_MessageTitleForUsersAttemptingToLogOn","InteractiveLogon_MessageTextForUsersAttemptingToLogOn"}) Read(list,RegistryHive.LocalMachine,RegistryView.Registry64,@"SOFTWARE\Microsoft\PolicyManager\providers\"+provider+@"\default\Device\LocalPoliciesSecurityOptions\"+name,"value",false,"MDM provider cache, not active by itself"); } catch(Exception ex){list.Add(new Entry{Source=@"HKLM\SOFTWARE\Microsoft\PolicyManager\providers",Name="notice provider enumeration",Kind="metadata",Value="<unavailable>",Error=ex.GetType().Name});}
  var win=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
  // Starts with the local template; cached templates are appended below and scanned afterwards.
  var templates=new List<(string Path,string Managed)>{(Path.Combine(win,"System32","GroupPolicy","Machine","Microsoft","Windows NT","SecEdit","GptTmpl.inf"),"LOCAL GPO template evidence")};
  RegistryPolicy(list,Path.Combine(win,"System32","GroupPolicy","Machine","Registry.pol"),"LOCAL GPO registry template evidence");
  var cache=Path.Combine(win,"System32","GroupPolicy","DataStore");
  try{if(Directory.Exists(cache))foreach(var f in Directory.EnumerateFiles(cache,"GptTmpl.inf",SearchOption.AllDirectories).Take(64))templates.Add((f,"GPO cached template evidence"));}catch(Exception ex){list.Add(new Entry{Source=cache,Name="GPO cache",Kind="metadata",Value="<unavailable>",Error=ex.GetType().Name});}
  try{if(Directory.Exists(cache))foreach(var f in Directory.EnumerateFiles(cache,"Registry.pol",SearchOption.AllDirectories).Take(64))RegistryPolicy(list,f,"GPO cached registry template evidence");}catch(Exception ex){list.Add(new Entry{Source=cache,Name="GPO registry cache",Kind="metadata",Value="<unavailable>",Error=ex.GetType().Name});}
  // Every matching line becomes a non-effective entry carrying the template's Managed label.
  foreach(var tpl in templates) { try{ if(!File.Exists(tpl.Path))continue; foreach(var line in File.ReadLines(tpl.Path).Where(x=>x.IndexOf(@"\Policies\System\LegalNotice",StringComparison.OrdinalIgnoreCase)>=0)) list.Add(new Entry{Source=tpl.Path,Name="legal notice template",Kind="INF public notice line",Value=line,Managed=tpl.Managed,Active=!string.IsNullOrWhiteSpace(line),Effective=false}); } catch(Exception ex){list.Add(new Entry{Source=tpl.Path,Name="notice template",Kind="INF",Value="<unreadable>",Error=ex.GetType().Name});}}
  // Each prefix matches fixed labels. "MDM PolicyManager current" excludes the provider cache,
  // "GPO cached" covers both cached sources, and "LOCAL GPO" covers both local files. For example,
  // active MDM and cached GPO evidence together yields the UNKNOWN label.
  foreach(var e in list.Where(x=>x.Effective)) { bool mdm=list.Any(x=>x.Active&&x.Managed.StartsWith("MDM PolicyManager current"));bool gpo=list.Any(x=>x.Active&&x.Managed.StartsWith("GPO cached"));bool local=list.Any(x=>x.Active&&x.Managed.StartsWith("LOCAL GPO"));e.Managed=mdm&&gpo?"UNKNOWN (both MDM/GPO evidence; winning authority not proven)":mdm?"MDM evidence exists; effective registry checked separately":gpo?"GPO evidence exists; winning GPO not proven":local?"LOCAL policy template evidence":"UNKNOWN (LOCAL/GPO/MDM cannot be inferred from registry alone)";}
  return list;
 }
 /// <summary>
 /// Effective entries with a read error count as blockers because the notice could not be verified.
 /// </summary>
 public static List<Entry> Blockers(List<Entry> list)=>list.Where(x=>x.Effective&&(x.Active||x.Error!="")).ToList();
 /// <summary>
 /// Entries are separated by a blank line.
 /// </summary>
 public static string Report(List<Entry> list)=>string.Join(Environment.NewLine+Environment.NewLine,list.Select(x=>x.Report()));
}
