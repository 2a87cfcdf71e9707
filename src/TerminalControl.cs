/*
 * Runs a kiosk-style terminal for one dedicated Windows account. It locks that account down with
 * AppLocker rules tagged by six fixed rule IDs and keeps a full-screen form relaunching the
 * terminal processes. TerminalControl builds each PowerShell script and runs it through Run. Every
 * script first checks that no rule without one of those IDs exists, so a policy set by someone
 * else is left alone. The rule XML, the backups and the Application Identity start value all live
 * in Workspace.Folder, which Enable writes and Disable reads back. ShellController polls every
 * three seconds and restarts its child process whenever that process has exited.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class TerminalControl
{
    /// <summary>
    /// Rule IDs are this GUID with the last digit 1 to 6. Check only looks for Deny.
    /// </summary>
    private const string Allow = "a6c60e9f-403e-49f6-9b48-f0b278f33401", Deny = "a6c60e9f-403e-49f6-9b48-f0b278f33402";
    /// <summary>
    /// Doubles single quotes for a PowerShell single-quoted literal, so a folder C:\a'b becomes
    /// 'C:\a''b'.
    /// </summary>
    private static string QuotedFolder => "'" + Workspace.Folder.Replace("'", "''") + "'";
    /// <summary>
    /// With Stop, any failing cmdlet ends the script with a non-zero exit code, which Run turns
    /// into an exception. $d gives every script the workspace folder.
    /// </summary>
    private static string Prefix => "$ErrorActionPreference='Stop';Import-Module AppLocker;$d=" + QuotedFolder + ";";
    /// <summary>
    /// Throws if the effective policy holds any rule whose Id is not one of the six owned IDs.
    /// </summary>
    private static string Foreign => "[xml]$p=Get-AppLockerPolicy -Effective -Xml;if(@($p.SelectNodes('//RuleCollection/*[contains(local-name(),\"Rule\")]')|Where-Object {$_.Id -notin @('a6c60e9f-403e-49f6-9b48-f0b278f33401','a6c60e9f-403e-49f6-9b48-f0b278f33402','a6c60e9f-403e-49f6-9b48-f0b278f33403','a6c60e9f-403e-49f6-9b48-f0b278f33404','a6c60e9f-403e-49f6-9b48-f0b278f33405','a6c60e9f-403e-49f6-9b48-f0b278f33406')}).Count -gt 0){throw 'Existing policy: untouched'};";
    private static void Run(string script)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, so quotes in the script need no
        // command-line escaping.
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Prefix + script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both pipes are drained before waiting, so a full output buffer cannot stall the child
        // until the timeout.
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        // After 45 seconds the process is killed and nothing after that point in the script runs.
        if (!p.WaitForExit(45000)) { p.Kill(); throw new TerminalException("Проверка application control не завершилась. Изменения остановлены."); }
        Task.WaitAll(new[] { output, error }); Log.Event("terminal.application-control exit=" + p.ExitCode); if (p.ExitCode != 0) throw new TerminalException("Не удалось проверить/применить AppLocker. Существующая политика не перезаписывается. Проверьте журнал AppLocker Windows.");
    }
    public static void Preflight() => Run(Foreign);
    public static void Enable(string sid)
    {
        // Only SIDs of the form S-1-5-21-… are accepted. This also keeps the SID from breaking the
        // XML built below and the PowerShell literal in Check.
        if (!Regex.IsMatch(sid, "^S-1-5-21-[0-9-]+$")) throw new ArgumentException();
        // These paths are the only programs the account may still start. They are the workspace
        // executable plus the Windows logon, lock, input and elevation processes.
        string exceptions = ""; foreach (var e in new[] {Workspace.Exe,"%SYSTEM32%\\mstsc.exe","%SYSTEM32%\\userinit.exe","%SYSTEM32%\\sihost.exe","%SYSTEM32%\\ctfmon.exe","%SYSTEM32%\\RuntimeBroker.exe","%SYSTEM32%\\ApplicationFrameHost.exe","%SYSTEM32%\\backgroundTaskHost.exe","%SYSTEM32%\\LogonUI.exe","%SYSTEM32%\\LockApp.exe","%SYSTEM32%\\consent.exe","%WINDIR%\\SystemApps\\Microsoft.LockApp_*\\LockApp.exe","%WINDIR%\\SystemApps\\MicrosoftWindows.Client.CBS_*\\TextInputHost.exe"}) exceptions += "<FilePathCondition Path=\"" + SecurityElement.Escape(e) + "\"/>";
        // For each collection i rises by two, so Exe gets 3401/3402, Msi 3403/3404 and Script
        // 3405/3406. Everyone (S-1-1-0) is allowed every path, which keeps other users working.
        // The terminal SID is denied every path, and a deny outranks an allow. Only Exe has
        // exceptions, so the account can run no installer or script.
        string xml = "<AppLockerPolicy Version=\"1\">"; int i = 1; foreach (var type in new[] {"Exe","Msi","Script"}) { string allow = Allow[..^1] + i++, deny = Allow[..^1] + i++; xml += "<RuleCollection Type=\"" + type + "\" EnforcementMode=\"Enabled\"><FilePathRule Id=\"" + allow + "\" Name=\"Telrono preserve other users\" Description=\"Dedicated account only\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions><FilePathCondition Path=\"*\"/></Conditions></FilePathRule><FilePathRule Id=\"" + deny + "\" Name=\"Telrono terminal SID\" Description=\"Dedicated account only\" UserOrGroupSid=\"" + sid + "\" Action=\"Deny\"><Conditions><FilePathCondition Path=\"*\"/></Conditions>" + (type=="Exe"?"<Exceptions>"+exceptions+"</Exceptions>":"") + "</FilePathRule></RuleCollection>"; }
        File.WriteAllText(Path.Combine(Workspace.Folder, "terminal-applocker.xml"), xml + "</AppLockerPolicy>");
        // The backup and the old service start value are written only on the first run, so a later
        // Enable cannot overwrite them with an already-changed policy. Start=2 makes Application
        // Identity start automatically, and AppLocker needs this service to enforce rules.
        Run(Foreign + @"if(!(Test-Path ($d+'\terminal-applocker-before.xml'))){Get-AppLockerPolicy -Local -Xml|Set-Content ($d+'\terminal-applocker-before.xml');(Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\AppIDSvc').Start|Set-Content ($d+'\terminal-appidsvc-start.txt')};Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\AppIDSvc' -Name Start -Value 2;Start-Service AppIDSvc;Set-AppLockerPolicy -XmlPolicy ($d+'\terminal-applocker.xml');if((Get-Service AppIDSvc).Status -ne 'Running'){throw 'Application Identity not running'}");
    }
    /// <summary>
    /// Returns false instead of throwing. True means the deny rule in the effective policy targets
    /// this SID and Application Identity is running.
    /// </summary>
    public static bool Check(string sid) { try { if (!Regex.IsMatch(sid, "^S-1-5-21-[0-9-]+$")) return false; Run(@"[xml]$p=Get-AppLockerPolicy -Effective -Xml;$r=$p.SelectSingleNode('//*[@Id=""" + Deny + @"""]');if(!$r -or $r.UserOrGroupSid -ne '" + sid + @"' -or (Get-Service AppIDSvc).Status -ne 'Running'){throw 'Missing owned control'}"); return true; } catch { return false; } }
    /// <summary>
    /// Only inspects the local policy. It returns true or throws, never false.
    /// </summary>
    public static bool Absent() { Run(@"[xml]$p=Get-AppLockerPolicy -Local -Xml;foreach($i in 1..6){if($p.SelectSingleNode('//*[@Id=""a6c60e9f-403e-49f6-9b48-f0b278f3340'+$i+'""]')){throw 'Owned rules remain'}}"); return true; }
    /// <summary>
    /// Does nothing if no backup exists, meaning Enable never got that far. Owned rules are removed
    /// first. If no rules remain, the backup and the saved start value are restored. Otherwise the
    /// remaining rules are applied without ours.
    /// </summary>
    public static void Disable() { if (!File.Exists(Path.Combine(Workspace.Folder, "terminal-applocker-before.xml"))) return; Run(@"[xml]$p=Get-AppLockerPolicy -Local -Xml;foreach($id in 1..6){$key='a6c60e9f-403e-49f6-9b48-f0b278f3340'+$id;foreach($n in @($p.SelectNodes('//*[@Id=""'+$key+'""]'))){$n.ParentNode.RemoveChild($n)|Out-Null}};if(@($p.SelectNodes('//RuleCollection/*[contains(local-name(),""Rule"")]')).Count -eq 0){Set-AppLockerPolicy -XmlPolicy ($d+'\terminal-applocker-before.xml');$old=[int](Get-Content ($d+'\terminal-appidsvc-start.txt'));Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\AppIDSvc' -Name Start -Value $old}else{$p.Save($d+'\terminal-applocker-remaining.xml');Set-AppLockerPolicy -XmlPolicy ($d+'\terminal-applocker-remaining.xml')}"); }
}
internal class ShellController : Form
{
    /// <summary>
    /// child is the process being supervised. launching stops overlapping Supervise runs, because
    /// timer ticks keep firing during its await.
    /// </summary>
    private Process? child; private bool launching; private readonly bool watchdog; private System.Windows.Forms.Timer? timer; private Mutex? mutex;
    public ShellController(bool isWatchdog)
    {
        watchdog = isWatchdog;
        Text = "Рабочее место УК Квадрометр — 0.4.5"; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(16, 43, 53); ForeColor = Color.White; Font = new Font("Segoe UI", 22);
        var l = new Label { Text = "УК КВАДРОМЕТР\nРабочее место\n\nПодключаемся к рабочему месту…", Left = 65, Top = 100, Width = 1100, Height = 250 }; Controls.Add(l);
        var admin = new System.Windows.Forms.Button { Text = "Администратор", Left = 65, Top = 400, Width = 250, Height = 60 };
        // The runas verb asks for elevation through UAC. A refused prompt throws and is only
        // logged.
        admin.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(Workspace.Exe, "--terminal-mode") { UseShellExecute = true, Verb = "runas" }); } catch (Exception ex) { Log.Error("admin.escape UAC", ex); } };
        Controls.Add(admin);
        // Only a user close is cancelled, so shutdown and Application.Exit still close the form.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        // The mutex name includes the role and the user SID. This allows one watchdog and one
        // shell per user in a session, and a second copy exits at once.
        Shown += async (_, _) => { if (!TerminalMode.IsTerminalUser) throw new UnauthorizedAccessException(); mutex = new Mutex(true, @"Local\" + (watchdog ? "TelronoWatchdog-" : "TelronoShell-") + WindowsIdentity.GetCurrent().User!.Value, out bool owned); if (!owned) { Application.Exit(); return; } timer = new System.Windows.Forms.Timer { Interval = 3000 }; timer.Tick += async (_, _) => await Supervise(); timer.Start(); await Supervise(); };
        FormClosed += (_, _) => { try { mutex?.ReleaseMutex(); } catch { } mutex?.Dispose(); };
    }
    private async Task Supervise()
    {
        if (launching) return; launching = true;
        try
        {
            if (TerminalMode.IsHome) HomeTerminal.GuardOwnSession();
            // Without the marker file the session is ended instead of being left running
            // unsupervised.
            if (!File.Exists(TerminalMode.Marker)) { TerminalNative.ExitWindowsEx(0, 0); return; }
            if (child is not null && !child.HasExited) return;
            child?.Dispose(); child = null;
            if (watchdog)
            {
                bool userApplication = false;
                foreach (var process in Process.GetProcessesByName("FenleRia"))
                    try
                    {
                        // Only a visible window in this session counts. Access errors on other
                        // processes are swallowed below.
                        if (process.Id != Environment.ProcessId && process.SessionId == Process.GetCurrentProcess().SessionId && process.MainWindowHandle != IntPtr.Zero)
                        {
                            userApplication = true;
                            break;
                        }
                    }
                    catch { }
                    finally { process.Dispose(); }
                // While that application is open, the watchdog hides itself and starts no shell.
                if (userApplication) { Opacity = 0; return; }
                Opacity = 1;
                child = Process.Start(new ProcessStartInfo(Workspace.Exe, "--terminal-shell") { UseShellExecute = false });
                Log.Event("watchdog shell started");
            }
            else { child = Process.Start(new ProcessStartInfo(Workspace.Exe, "--terminal-ui") { UseShellExecute = false }); Log.Event("shell terminal UI started"); }
            // Gives the child half a second to fail. If it has, the next tick retries.
            await Task.Delay(500);
            if (child is null || child.HasExited) Log.Event("shell child startup failed; retry scheduled; Explorer is never started");
        }
        catch (Exception ex) { Log.Error("shell.supervisor", ex); }
        finally { launching = false; }
    }
}
