/*
 * Makes switching a local account into a locked-down terminal reversible and checkable, using a
 * state dictionary that carries an id, the account SID, profile path and backups. Run executes
 * named apply steps in order and journals each one; on the first failure it rolls back, runs a
 * verify callback and always throws a TerminalException. The Backup* methods take first-time
 * snapshots of machine values and of the terminal user's hive, and RestoreUser writes those values
 * back. VerifyDisabled compares the system against those snapshots and throws on the first
 * difference. Probe reports the same checks as text rows without stopping at a failure.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
static class TerminalTransaction
{
    const string WL=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    /// <summary>
    /// Returns "" for a missing key, so callers compare against "" instead of checking for null.
    /// </summary>
    static string Text(Dictionary<string,object> s,string k){object v; return s.TryGetValue(k,out v)?Convert.ToString(v):"";}
    /// <summary>
    /// Writes text to a uniquely named temp file, flushes it through to disk, then moves it over
    /// path, so path holds either its old content or the full new content. If the write or move
    /// throws, the finally block removes the temp file; after a successful move it no longer
    /// exists.
    /// </summary>
    public static void Atomic(string path,string text)
    {
        string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=System.Text.Encoding.UTF8.GetBytes(text);f.Write(b,0,b.Length);f.Flush(true);} File.Move(tmp,path,true);}
        finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    /// <summary>
    /// Each step is a (name, action) pair run in list order. journal and log receive begin and PASS
    /// around every step, so the last journaled begin without a PASS names the failing step.
    /// </summary>
    public static void Run(IReadOnlyList<(string,Action)> steps,Action<string,string> journal,Action rollback,Action verify,Action<string> log)
    {
        // Holds "backup" only until the loop assigns the first step's name; after that it always
        // names the step that threw.
        string phase="backup";
        try{foreach(var step in steps){phase=step.Item1;journal(phase,"begin");log("terminal.apply.step="+phase+" begin");step.Item2();journal(phase,"PASS");log("terminal.apply.step="+phase+" PASS");}}
        catch(Exception error)
        {
            System.ComponentModel.Win32Exception win=error as System.ComponentModel.Win32Exception;
            // Prefers the native code of a Win32Exception. Otherwise it extracts a code from an
            // HRESULT whose top 16 bits are 0x8007: for example, 0x80070005 gives 5. Any other
            // HRESULT gives 0, which selects the generic text.
            int win32=win==null ? ((error.HResult & unchecked((int)0xFFFF0000))==unchecked((int)0x80070000) ? error.HResult & 0xFFFF : 0) : win.NativeErrorCode;
            string text=win32!=0 ? new System.ComponentModel.Win32Exception(win32).Message : "Ошибка шага; подробности в журнале";
            log("terminal.apply.step="+phase+" FAIL HRESULT=0x"+error.HResult.ToString("X8")+" Win32="+win32+" message="+text);
            Log.Error("terminal.apply.step="+phase,error);
            // A journal failure here is only logged, so it cannot stop the rollback attempt that
            // follows.
            try{journal(phase,"FAIL");}catch(Exception journalError){Log.Error("terminal.journal failure",journalError);}
            bool clean=false;
            // clean becomes true only if rollback, verify and the ROLLBACK VERIFIED journal entry
            // all complete. An exception from any of them leaves it false.
            try{log("terminal.rollback begin");rollback();verify();journal(phase,"ROLLBACK VERIFIED");clean=true;log("terminal.rollback PASS; TERMINAL MODE: DISABLED / CLEAN");}
            catch(Exception rollbackError){Log.Error("terminal.rollback FAIL",rollbackError);try{journal(phase,"ROLLBACK FAILED");}catch{}log("terminal.rollback FAIL; state retained; CLEAN not asserted");}
            // Thrown on every failure path, whether or not rollback succeeded. The message carries
            // the step, the HRESULT, the Win32 code and the rollback outcome; the original
            // exception is only logged.
            throw new TerminalException("Не удалось включить Terminal Mode. Шаг: "+phase+".\nHRESULT=0x"+error.HResult.ToString("X8")+"; Win32="+win32+".\n"+text+"\n"+(clean?"Автоматический rollback проверен. TERMINAL MODE: DISABLED / CLEAN.":"Rollback НЕ подтверждён. Включение и reboot запрещены; откройте диагностику и восстановление."));
        }
    }
    /// <summary>
    /// Archives and removes the state file only for a disabled-clean transaction that has no SID
    /// and whose account no longer exists.
    /// </summary>
    public static void ArchiveEmptyClean(Dictionary<string,object> s)
    {
        if(Text(s,"transactionPhase")!="disabled-clean"||Text(s,"sid")!=""||Flags().HasValue) return;
        string dir=Path.Combine(Workspace.Folder,"terminal-backup",Text(s,"id")); Directory.CreateDirectory(dir);
        // The archive copy is written before the state file is deleted, so an error while writing
        // leaves the state file in place.
        Atomic(Path.Combine(dir,"disabled-state.json"),Workspace.Json.Serialize(s)); File.Delete(TerminalMode.State);
    }
    /// <summary>
    /// Each snapshot file is written only if it does not exist yet. Calling this again after
    /// changes have started therefore keeps the values from before the first call.
    /// </summary>
    public static void BackupGlobal(Dictionary<string,object> s)
    {
        string dir=Path.Combine(Workspace.Folder,"terminal-backup",Text(s,"id")); Directory.CreateDirectory(dir);
        using(RegistryKey wl=Registry.LocalMachine.OpenSubKey(WL)){string path=Path.Combine(dir,"global-shell-before.txt");if(!File.Exists(path))Atomic(path,Convert.ToString(wl.GetValue("Shell")));}
        string global=Path.Combine(dir,"global-public-before.json"); if(!File.Exists(global)) Atomic(global,Workspace.Json.Serialize(PublicGlobal()));
        string tx=Path.Combine(dir,"transaction-before.json"); if(!File.Exists(tx)) Atomic(tx,Workspace.Json.Serialize(s));
    }
    /// <summary>
    /// Keys are "keyPath\name", and all six names are read under both keys. A missing key or value
    /// is stored as null, so its absence is recorded too. Unexpanded text keeps later comparisons
    /// exact.
    /// </summary>
    static Dictionary<string,object> PublicGlobal()
    {
        var data=new Dictionary<string,object>();
        foreach(string keyPath in new[]{WL,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"})
            using(RegistryKey key=Registry.LocalMachine.OpenSubKey(keyPath))
                foreach(string name in new[]{"Shell","LegalNoticeCaption","LegalNoticeText","HideFastUserSwitching","ForceAutoLogon","IgnoreShiftOverride"})
                    data[keyPath+"\\"+name]=key==null?null:key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
        return data;
    }
    /// <summary>
    /// Per-user values, relative to the root of the terminal user's hive, that BackupUser
    /// snapshots, RestoreUser writes back and VerifyUser checks.
    /// </summary>
    static readonly Dictionary<string,string[]> Keys=new Dictionary<string,string[]>{
        {@"Software\Microsoft\Windows\CurrentVersion\Policies\System",new[]{"Shell","DisableTaskMgr","DisableChangePassword"}},
        {@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon",new[]{"Shell"}},
        {@"Software\Microsoft\Windows\CurrentVersion\Run",new[]{"TelronoTerminalWatchdog"}},
        {@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",new[]{"NoRun","NoControlPanel","NoWinKeys","DisallowRun"}},
        {@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun",new[]{"1","2","3","4","5","6","7","8"}}
    };
    /// <summary>
    /// Returns the account's flags from NetUserGetInfo level 1, or null when the result is 2221,
    /// which Probe reports as "absent". Any other nonzero result throws. The flags field is read at
    /// its marshalled offset, and the buffer is freed even if the read throws.
    /// </summary>
    static uint? Flags()
    {
        IntPtr buffer; uint result=TerminalNative.NetUserGetInfo(null,TerminalMode.Account,1,out buffer);
        if(result==2221) return null;
        if(result!=0)throw new System.ComponentModel.Win32Exception((int)result);
        try{return (uint)Marshal.ReadInt32(buffer,Marshal.OffsetOf<TerminalNative.User>("flags").ToInt32());}finally{TerminalNative.NetApiBufferFree(buffer);}
    }
    /// <summary>
    /// Returns "" when the state has no SID or ProfileList has no path for it. Otherwise it returns
    /// the expanded full path, throwing if a profile path already stored in state differs, ignoring
    /// case.
    /// </summary>
    internal static string OwnProfile(Dictionary<string,object> s)
    {
        if(Text(s,"sid")=="")return "";
        TerminalMode.ValidateAccount(s);
        using(RegistryKey profile=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\"+Text(s,"sid")))
        { string p=profile==null?null:Environment.ExpandEnvironmentVariables(Convert.ToString(profile.GetValue("ProfileImagePath"))); if(string.IsNullOrEmpty(p))return "";p=Path.GetFullPath(p);
            if(Text(s,"profile")!=""&&!string.Equals(p,Path.GetFullPath(Text(s,"profile")),StringComparison.OrdinalIgnoreCase))throw new TerminalException("SID ProfileList отличается от state; чужой профиль не изменён.");return p;
        }
    }
    /// <summary>
    /// Does nothing when OwnProfile returns "". If the SID's hive is already loaded under
    /// HKEY_USERS it is used directly. Otherwise NTUSER.DAT is loaded under a name built from the
    /// state id, and unloaded in finally.
    /// </summary>
    static void Hive(Dictionary<string,object> s,Action<RegistryKey> action)
    {
        string profile=OwnProfile(s);if(profile=="")return;
        if(!File.Exists(Path.Combine(profile,"NTUSER.DAT")))throw new TerminalException("Terminal profile hive отсутствует; rollback не подтверждён.");
        string mount=Text(s,"sid"); bool loaded=false;
        // 0x80000003 is the predefined HKEY_USERS handle, the same root Registry.Users opens.
        // Loading a hive file needs both the restore and the backup privilege.
        using(RegistryKey own=Registry.Users.OpenSubKey(mount)) if(own==null){TerminalNative.Privilege("SeRestorePrivilege");TerminalNative.Privilege("SeBackupPrivilege");mount="TelronoInspect-"+Text(s,"id");int r=TerminalNative.RegLoadKey(new IntPtr(unchecked((int)0x80000003)),mount,Path.Combine(profile,"NTUSER.DAT"));if(r!=0)throw new System.ComponentModel.Win32Exception(r);loaded=true;}
        try{using(RegistryKey root=Registry.Users.OpenSubKey(mount,true))action(root);}
        finally{if(loaded){int r=TerminalNative.RegUnLoadKey(new IntPtr(unchecked((int)0x80000003)),mount);if(r!=0)throw new System.ComponentModel.Win32Exception(r);}}
    }
    /// <summary>
    /// Keeps only the first snapshot. Each entry is stored as "subkey|name" holding the value and
    /// its kind name, with null for both when absent, plus the current list of RunOnce value names.
    /// The snapshot is saved into the state at once.
    /// </summary>
    public static void BackupUser(Dictionary<string,object> s)
    {
        if(s.ContainsKey("userValuesBefore")) return; var data=new Dictionary<string,object>();
        Hive(s,delegate(RegistryKey root){foreach(var item in Keys)using(RegistryKey key=root.OpenSubKey(item.Key))foreach(string name in item.Value){object v=key==null?null:key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);data[item.Key+"|"+name]=new Dictionary<string,object>{{"value",v},{"kind",v==null?null:key.GetValueKind(name).ToString()}};}using(RegistryKey run=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))data["runOnceNames"]=run==null?new string[0]:run.GetValueNames();});
        s["userValuesBefore"]=data;TerminalMode.Save(s);
    }
    /// <summary>
    /// Converts a value loaded from state into the CLR type SetValue needs for kind. For example, a
    /// DWord stored in another numeric form is written as Int32, and a MultiString array becomes
    /// string[].
    /// </summary>
    static object Typed(object value,RegistryValueKind kind)
    {
        if(kind==RegistryValueKind.QWord)return Convert.ToInt64(value);if(kind==RegistryValueKind.DWord)return Convert.ToInt32(value);
        if(kind==RegistryValueKind.MultiString)return ((object[])value).Select(Convert.ToString).ToArray();return value;
    }
    /// <summary>
    /// Returns false when no snapshot exists. Otherwise each saved value is deleted if it was null,
    /// without failing if it is already missing, or is set with its recorded kind. RunOnce is not
    /// written; VerifyUser only compares its names.
    /// </summary>
    public static bool RestoreUser(Dictionary<string,object> s)
    {
        if(!s.ContainsKey("userValuesBefore"))return false;var data=(Dictionary<string,object>)s["userValuesBefore"];
        Hive(s,delegate(RegistryKey root){foreach(var item in data.Where(p=>p.Key!="runOnceNames")){string[] parts=item.Key.Split(new[]{'|'});var b=(Dictionary<string,object>)item.Value;using(RegistryKey key=root.CreateSubKey(parts[0])){if(b["value"]==null)key.DeleteValue(parts[1],false);else{RegistryValueKind k=(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),Text(b,"kind"));key.SetValue(parts[1],Typed(b["value"],k),k);}}}});return true;
    }
    static void VerifyUser(Dictionary<string,object> s)
    {
        Hive(s,delegate(RegistryKey root){
            object beforeValue;
            if(s.TryGetValue("userValuesBefore", out beforeValue)){
                var data=(Dictionary<string,object>)beforeValue;
                foreach(var item in data.Where(p=>p.Key!="runOnceNames")){
                    string[] parts=item.Key.Split(new[]{'|'});
                    var b=(Dictionary<string,object>)item.Value;
                    using(var key=root.OpenSubKey(parts[0])){
                        object current=key==null?null:key.GetValue(parts[1],null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // Values are compared through their serialized form, so a value and its
                        // baseline match only when Workspace.Json serializes both identically.
                        if(Workspace.Json.Serialize(current)!=Workspace.Json.Serialize(b["value"])) throw new TerminalException("Rollback verify: terminal profile baseline не восстановлен.");
                    }
                }
                using(var run=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce")){
                    // Compares RunOnce names as sorted sequences, so order does not matter, but
                    // any added or removed name fails.
                    if(!((object[])data["runOnceNames"]).Select(Convert.ToString).OrderBy(x=>x).SequenceEqual((run==null?new string[0]:run.GetValueNames()).OrderBy(x=>x))) throw new TerminalException("Rollback verify: RunOnce изменился; чужие значения не удалены.");
                }
            }else{
                // Without a snapshot, the baseline is that none of the listed values exists.
                foreach(var item in Keys){using(var key=root.OpenSubKey(item.Key))foreach(string name in item.Value)if(key!=null&&key.GetValue(name)!=null)throw new TerminalException("Rollback verify: осталась terminal shell/policy/Run value.");}
            }
        });
    }
    static void VerifyAutologon(Dictionary<string,object> s)
    {
        using(RegistryKey wl=Registry.LocalMachine.OpenSubKey(WL))
        {
            object value;
            if(s.TryGetValue("autologonBackup", out value))
            {
                if(wl.GetValue("DefaultPassword")!=null)throw new TerminalException("Rollback verify: plaintext registry credential не допустим.");var backup=(Dictionary<string,object>)value;
                // When the prior autologon belonged to this code, the expected values come from
                // "previous", with AutoAdminLogon "1" expected as "0"; otherwise they come from
                // the backup.
                if(Text(backup,"phase")!="restored")throw new TerminalException("Rollback verify: предыдущий autologon не восстановлен.");bool owned=Convert.ToBoolean(backup["ownedPrior"]);var expected=(Dictionary<string,object>)(owned?s["previous"]:backup["values"]);
                foreach(string n in new[]{"AutoAdminLogon","DefaultUserName","DefaultDomainName","AutoLogonCount"}){string ev=Text(expected,n);if(owned&&n=="AutoAdminLogon"&&ev=="1")ev="0";if(Convert.ToString(wl.GetValue(n))!=ev)throw new TerminalException("Rollback verify: Winlogon "+n+" не восстановлен.");}
                // An LSA DefaultPassword is expected only when the prior autologon was not owned
                // and had a password in LSA or in the registry. Its content must equal the backup
                // secret named key plus ".lsa" or ".registry".
                bool secret=!owned&&(Convert.ToBoolean(backup["hadLsa"])||Convert.ToBoolean(backup["hadRegistry"]));
                if(TerminalSecrets.Exists("DefaultPassword")!=secret)throw new TerminalException("Rollback verify: наличие LSA secret не совпадает с backup.");
                if(secret)
                {
                    string source=Text(backup,"key")+(Convert.ToBoolean(backup["hadLsa"])?".lsa":".registry"); if(TerminalSecrets.Get("DefaultPassword")!=TerminalSecrets.Get(source))throw new TerminalException("Rollback verify: защищённый LSA secret не совпадает с backup.");
                }
            }
            else
            {
                // Without an autologon backup, only autologon for the terminal account fails; the
                // earlier settings and password presence must still match what was recorded.
                if(Convert.ToString(wl.GetValue("DefaultUserName"))==TerminalMode.Account&&Convert.ToString(wl.GetValue("AutoAdminLogon"))=="1")throw new TerminalException("Rollback verify: terminal autologon ещё включён.");
                object previous; if(s.TryGetValue("previous",out previous)){var expected=(Dictionary<string,object>)previous;foreach(string n in new[]{"AutoAdminLogon","DefaultUserName","DefaultDomainName","AutoLogonCount"})if(Convert.ToString(wl.GetValue(n))!=Text(expected,n))throw new TerminalException("Rollback verify: прежний autologon изменён до шага migration.");}
                object presence; if(s.TryGetValue("autologonPresenceBefore",out presence)){var expected=(Dictionary<string,object>)presence;if(Convert.ToBoolean(expected["registry"])!=(wl.GetValue("DefaultPassword")!=null)||Convert.ToBoolean(expected["lsa"])!=TerminalSecrets.Exists("DefaultPassword"))throw new TerminalException("Rollback verify: исходное наличие secret изменилось.");}
            }
        }
    }
    /// <summary>
    /// Checks run in a fixed order and stop at the first mismatch. The account checks run only when
    /// the account still exists, and flag bit 2 is the bit Probe reports as disabled.
    /// </summary>
    public static void VerifyDisabled(Dictionary<string,object> s)
    {
        if(!Workspace.Admin)throw new TerminalException("Для проверки CLEAN нужен UAC.");
        if(File.Exists(TerminalMode.Marker))throw new TerminalException("Rollback verify: marker ещё присутствует.");
        var flags=Flags();
        if(flags.HasValue){
            TerminalMode.ValidateAccount(s); if((flags.Value&2)==0||!TerminalAccountCheck.Standard())throw new TerminalException("Rollback verify: terminal account активна или Administrator."); VerifyUser(s);
        }
        if(Text(s,"sid")!=""&&!TerminalTasks.Absent(s))throw new TerminalException("Rollback verify: watchdog task осталась.");
        VerifyAutologon(s);
        string global=Path.Combine(Workspace.Folder,"terminal-backup",Text(s,"id"),"global-public-before.json");
        // Compares stored snapshot text with a fresh serialization, so this relies on
        // serialization producing the same text for unchanged values.
        if(File.Exists(global)&&File.ReadAllText(global)!=Workspace.Json.Serialize(PublicGlobal()))throw new TerminalException("Rollback verify: global administrator shell/logon policy изменились; чужая policy не перезаписывается.");
        if(!TerminalMode.IsHome&&!TerminalControl.Absent())throw new TerminalException("Rollback verify: application control rules остались.");
    }
    /// <summary>
    /// Gathers one "name=value" row per check. A check that throws becomes "UNKNOWN" with its
    /// HRESULT rather than ending the report, and the rows are joined with newlines.
    /// </summary>
    public static string Probe(Dictionary<string,object> s)
    {
        var rows=new List<string>{"transaction.phase="+Text(s,"transactionPhase"),"apply.step="+Text(s,"applyStep"),"marker.present="+File.Exists(TerminalMode.Marker)};
        Action<string,Func<string>> Add=delegate(string name,Func<string> f){try{rows.Add(name+"="+f());}catch(Exception e){rows.Add(name+"=UNKNOWN HRESULT=0x"+e.HResult.ToString("X8"));}};
        Add("terminal.account",delegate{var f=Flags();return f==null?"absent":"exists; disabled="+((f.Value&2)!=0);});
        Add("terminal.localLSA",delegate{return TerminalSecrets.Exists("L$FenleRia."+Text(s,"id")).ToString();});
        Add("terminal.profile",delegate{string p=OwnProfile(s);return p==""?"absent":"ProfileList present; hive="+File.Exists(Path.Combine(p,"NTUSER.DAT"));});
        Add("watchdog.tasks.absent",delegate{return Text(s,"sid")==""?"UNKNOWN":TerminalTasks.Absent(s).ToString();});Add("autologon.LSA.present",delegate{return TerminalSecrets.Exists("DefaultPassword").ToString();});
        Add("autologon",delegate{using(RegistryKey k=Registry.LocalMachine.OpenSubKey(WL))return "AutoAdminLogon="+Convert.ToString(k.GetValue("AutoAdminLogon"))+"; account="+Convert.ToString(k.GetValue("DefaultUserName"))+"; registry-password-present="+(k.GetValue("DefaultPassword")!=null);});
        // Runs the same checks that rollback verification uses, so PASS here means that check
        // would pass.
        Add("shell.policies.Run.RunOnce.restored",delegate{VerifyUser(s);return "PASS";});
        Add("disabled.clean",delegate{VerifyDisabled(s);return "PASS";});
        return string.Join(Environment.NewLine,rows.ToArray());
    }
}
