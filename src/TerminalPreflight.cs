/*
 * Gathers readiness checks before terminal mode is enabled and turns each one into a Row marked
 * PASS, FAIL, WARNING or PENDING. Each check runs through Add, so an exception, usually thrown by
 * Require, becomes a FAIL row instead of escaping. HomeRows covers the Winlogon shell, the exit
 * and user-switch policies, and mstsc.exe. Local adds state, elevation, edition, launcher, notice,
 * LSA, account, service, scheduler, disk and application-control checks, and it also includes
 * HomeRows. All appends a network check, Ensure throws one combined error when any row is FAIL,
 * and Run and Show display the joined report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
static class TerminalPreflight
{
    /// <summary>
    /// One check result. Fail is true only when Result is exactly "FAIL", so WARNING and PENDING
    /// rows never block Ensure.
    /// </summary>
    public sealed class Row
    {
        public string Name;
        public string Result;
        public string Detail;
        public string Source;
        public bool Fail => Result == "FAIL";
        public string Text => Name + ": " + Result + Environment.NewLine + "Source: " + Source + Environment.NewLine + Detail;
    }
    /// <summary>
    /// A TerminalException message passes through unchanged because Require builds it. Any other
    /// exception becomes its type name plus HResult as eight hex digits; a negative HResult prints
    /// as its 32-bit two's-complement form, and a Win32Exception also gets its native code.
    /// </summary>
    static string Error(Exception e)
    {
        return e is TerminalException ? e.Message : e.GetType().Name + " HRESULT=0x" + e.HResult.ToString("X8") + (e is System.ComponentModel.Win32Exception w ? " Win32=" + w.NativeErrorCode : "");
    }
    /// <summary>
    /// Whatever run returns becomes the PASS detail. Any exception from run is caught and recorded
    /// as a FAIL row, so one broken check never stops the others from running.
    /// </summary>
    static void Add(List<Row> rows, string name, string source, Func<string> run)
    {
        try { rows.Add(new Row { Name = name, Source = source, Detail = run(), Result = "PASS" }); }
        catch (Exception e) { rows.Add(new Row { Name = name, Source = source, Detail = Error(e), Result = "FAIL" }); }
    }
    static void Require(bool pass, string detail) { if (!pass) throw new TerminalException(detail); }
    public static List<Row> HomeRows()
    {
        var rows = new List<Row>();
        // The 64-bit registry view is opened explicitly so that a 32-bit process is not redirected
        // to the WOW64 copy of the key.
        Add(rows, "Глобальная shell администратора", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Shell [Registry64]", () =>
        {
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var win = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            var v = Convert.ToString(win?.GetValue("Shell"));
            // Whitespace and surrounding quotes are stripped before comparing, so "explorer.exe"
            // and a quoted full path such as "C:\Windows\explorer.exe" both pass when the Windows
            // folder is C:\Windows. Any other shell fails.
            var sh = v.Trim().Trim('"');
            Require(string.Equals(sh, "explorer.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(sh, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), StringComparison.OrdinalIgnoreCase), "Shell=" + NoticePolicy.Display(v) + "; чужая shell не изменяется.");
            return "Shell=" + NoticePolicy.Display(v) + "; HKLM Shell не изменяется.";
        });
        foreach (var name in new[] { "ForceAutoLogon", "IgnoreShiftOverride" })
            Add(rows, "Административный выход: " + name, @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\" + name + " [Registry64]", () =>
            {
                using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var win = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
                var v = win?.GetValue(name);
                // The value is compared as text, so both a DWORD 1 and a string "1" fail, while an
                // absent value or 0 passes.
                Require(Convert.ToString(v) != "1", name + "=1 мешает безопасному выходу; policy не изменена.");
                return name + "=" + (v == null ? "<absent>" : Convert.ToString(v));
            });
        Add(rows, "Смена пользователя", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\HideFastUserSwitching [Registry64]", () =>
        {
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var pol = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            var v = pol?.GetValue("HideFastUserSwitching");
            // An absent value counts as 0 and passes. A non-numeric string makes ToInt32 throw,
            // and Add records that as FAIL.
            Require(Convert.ToInt32(v ?? 0) == 0, "HideFastUserSwitching=" + Convert.ToString(v) + "; смена пользователя запрещена существующей policy.");
            return "HideFastUserSwitching=" + (v == null ? "<absent>" : Convert.ToString(v)) + "; Ctrl+Alt+Del не перехватывается.";
        });
        Add(rows, "mstsc.exe", "Windows system directory", () => { var p = Path.Combine(Environment.SystemDirectory, "mstsc.exe"); Require(File.Exists(p), "mstsc.exe отсутствует: " + p); return p; });
        return rows;
    }
    public static List<Row> Local()
    {
        var rows = new List<Row>();
        // This row only appears when a state file already exists. A missing transactionPhase key
        // gives an empty phase, which is reported as legacy.
        if (File.Exists(TerminalMode.State)) Add(rows, "Transaction / partial state", TerminalMode.State, () =>
        {
            var s = Workspace.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(TerminalMode.State));
            var phase = Convert.ToString(s.GetValueOrDefault("transactionPhase"));
            Require(phase != "applying" && phase != "rollback-pending" && phase != "rollback-failed", "Незавершённая транзакция. Восстановление выполняется перед Enable; для отдельного восстановления: --recover-terminal-mode.");
            return "phase=" + (phase == "" ? "legacy; status must be probed" : phase) + "; " + (File.Exists(TerminalMode.Marker) ? "prepared marker" : "marker absent; clean verified on recovery");
        });
        Add(rows, "Elevation / архитектура", "Current process token / OS", () =>
        {
            Require(Workspace.Admin, "Требуется UAC и существующий администратор.");
            Require(RuntimeInformation.OSArchitecture == Architecture.X64, "Нужна x64 Windows.");
            Require(!TerminalMode.IsTerminalUser, "Запустите admin tool из существующей administrator account.");
            return "UAC/elevation PASS; administrator account не меняется.";
        });
        Add(rows, "Редакция / версия Windows", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion [Registry64]", () =>
        {
            // Home editions skip the edition allow-list, and every other edition must match one of
            // the listed names exactly.
            Require(TerminalMode.IsHome || new[] { "Professional", "ProfessionalN", "ProfessionalEducation", "ProfessionalWorkstation", "Enterprise", "EnterpriseN", "EnterpriseS", "Education", "EducationN", "IoTEnterprise", "IoTEnterpriseS" }.Contains(TerminalMode.Edition), "Неподдерживаемая редакция: " + TerminalMode.Edition);
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var build = Convert.ToInt32(k.GetValue("CurrentBuildNumber"));
            var ubr = Convert.ToInt32(k.GetValue("UBR", 0));
            // Builds above 19045 pass at any UBR. Build 19045 needs UBR 2193 or higher, so
            // 19045.2000 fails and 19045.2193 passes.
            Require(build >= 19045 && (build != 19045 || ubr >= 2193), "Нужна Windows 10 22H2 19045.2193+ или Windows 11. build=" + build + " UBR=" + ubr);
            return TerminalMode.WindowsLabel + "; build=" + build + " UBR=" + ubr + "; backend=" + TerminalMode.Backend;
        });
        Add(rows, "Установленный launcher", Workspace.Exe, () =>
        {
            Require(File.Exists(Workspace.Exe), "Сначала установите launcher.");
            // Because of short-circuiting, the second byte is read only when the first is 'M'. At
            // end of file ReadByte returns -1, so an empty file fails.
            using var x = File.OpenRead(Workspace.Exe); Require(x.ReadByte() == 'M' && x.ReadByte() == 'Z', "Installed EXE не имеет MZ header.");
            return "EXE существует и читается; RDP flow 0.4.0 сохранён.";
        });
        // Including HomeRows here means EnsureLocal also enforces the Home-edition policy checks.
        rows.AddRange(HomeRows());
        foreach (var n in NoticePolicy.Collect())
            rows.Add(new Row { Name = "Interactive logon message / " + n.Name, Result = n.Effective && (n.Active || n.Error != "") ? "FAIL" : n.Active || n.Error != "" ? "WARNING" : "PASS", Source = n.Source, Detail = n.Report() });
        Add(rows, "LSA / диагностика существующего autologon", "Windows LSA + HKLM Winlogon", () =>
        {
            Require(Workspace.Admin, "Для LSA требуется elevation.");
            var p = TerminalSecrets.Exists("DefaultPassword");
            return "LSA access PASS; DefaultPassword presence=" + p + "; значение не выводится. " + (AutologonMigration.Exists() ? "Замена требует доказанного ownership или отдельного административного согласия." : "Существующий autologon credential не обнаружен.");
        });
        Add(rows, "Terminal account / state", TerminalMode.State, () =>
        {
            if (File.Exists(TerminalMode.State))
            {
                var s = Workspace.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(TerminalMode.State));
                Require(s.TryGetValue("sid", out var sid) && Convert.ToString(sid) != "", "Существующий terminal-state неполон; используйте восстановление, не перезаписывайте его.");
                // The name is resolved to its current SID and compared with the stored one, so an
                // account that was deleted and re-created under the same name gets a new SID and
                // fails.
                Require(((SecurityIdentifier)new NTAccount(Environment.MachineName, TerminalMode.Account).Translate(typeof(SecurityIdentifier))).Value == Convert.ToString(sid), "SID существующей account не совпадает со state.");
                Require(TerminalAccountCheck.Standard(), "Terminal account является Administrator.");
                // A missing "id" key makes the indexer throw, and Add turns that into FAIL.
                Require(TerminalSecrets.Exists("L$FenleRia." + Convert.ToString(s["id"])), "Собственный LSA local account secret отсутствует.");
                return "Собственная standard account и state совпадают; DPAPI profile сохраняется.";
            }
            // If translation succeeds, the name is taken without matching state, and the
            // TerminalException becomes FAIL. Only IdentityNotMappedException, meaning the name is
            // unused, yields PASS.
            try { new NTAccount(Environment.MachineName, TerminalMode.Account).Translate(typeof(SecurityIdentifier)); throw new TerminalException("TelronoTerminal уже существует без нашего state; чужая account не изменяется."); }
            catch (System.Security.Principal.IdentityNotMappedException) { return "Имя свободно; standard account будет создана после подтверждения."; }
        });
        foreach (var service in new[] { "Schedule", "seclogon" })
            Add(rows, "Служба " + service, @"HKLM\SYSTEM\CurrentControlSet\Services\" + service + "\\Start", () =>
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service);
                Require(k != null, "Служба отсутствует.");
                // A missing Start value defaults to 4, so it is treated the same as a disabled
                // service.
                var start = Convert.ToInt32(k.GetValue("Start", 4));
                Require(start != 4, "Служба отключена (Start=4). Она не включается вслепую.");
                return "Start=" + start + "; настройки службы не изменяются.";
            });
        Add(rows, "Task Scheduler API", "Schedule.Service COM root", () =>
        {
            // Passing true makes a missing ProgID throw instead of returning null. Connect with no
            // arguments targets the local machine as the current user.
            dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true))!;
            s.Connect();
            var root = (string)s.GetFolder("\\").Path;
            return "Read-only COM connection PASS: " + root;
        });
        Add(rows, "Место для runtime/profile backup", Path.GetPathRoot(Workspace.Folder)!, () =>
        {
            var d = new DriveInfo(Path.GetPathRoot(Workspace.Folder)!);
            // 256L * 1024 * 1024 is 268435456 bytes. Free space is shown in whole MiB through
            // integer division, so 300.9 MiB prints as 300.
            Require(d.AvailableFreeSpace >= 256L * 1024 * 1024, "Для нового профиля/runtime/backup требуется минимум 256 MiB; свободно " + (d.AvailableFreeSpace / 1024 / 1024) + " MiB.");
            return "Свободно " + (d.AvailableFreeSpace / 1024 / 1024) + " MiB; backup перед конфигурацией, passwords только в LSA.";
        });
        // The application-control check runs only on non-Home editions.
        if (!TerminalMode.IsHome) Add(rows, "Application control preflight", "Effective AppLocker policy / Application Identity", () => { TerminalControl.Preflight(); return "Чужая policy не перезаписывается."; });
        // This row is always added as PENDING because the steps it lists can only be confirmed
        // after the account exists.
        rows.Add(new Row { Name = "Device binding / direct desktop / reboot", Result = "PENDING", Source = "Dedicated Windows profile + actual native mstsc acceptance", Detail = "После создания account: однократная MAX-привязка, реальные credential stages и подтверждение Desktop. HTTP/process start не доказывают direct desktop; автоматического reboot нет." });
        return rows;
    }
    public static string Report(List<Row> rows) { return string.Join(Environment.NewLine + Environment.NewLine, rows.Select(r => r.Text)); }
    static void Ensure(List<Row> rows)
    {
        // When there is no FAIL row, nothing is thrown. Otherwise one exception carries the count
        // and the full text of every failing row.
        var fails = rows.Where(r => r.Fail).ToList();
        if (fails.Count != 0) throw new TerminalException("Полный preflight: " + fails.Count + " блокирующих условий. Никаких policy изменений не выполнено." + Environment.NewLine + Environment.NewLine + Report(fails) + Environment.NewLine + Environment.NewLine + "Кнопка «Полный preflight» показывает все PASS/WARNING/PENDING и значения public notice policy.");
    }
    public static void EnsureHome() { Ensure(HomeRows()); }
    public static void EnsureLocal() { Ensure(Local()); }
    public static async System.Threading.Tasks.Task<List<Row>> All()
    {
        // The local checks touch the registry, files, COM and disk, so they run on a thread-pool
        // thread to keep the calling UI thread responsive.
        var rows = await System.Threading.Tasks.Task.Run(Local);
        // A network failure is recorded as a FAIL row rather than rethrown, so All returns every
        // row whenever Local itself completes.
        try { await HomeTerminal.Network(); rows.Add(new Row { Name = "HTTPS Workspace", Result = "PASS", Source = Workspace.Origin + "/api/windows/release", Detail = "TLS + HTTP endpoint доступны; RDP grant не выпускался." }); }
        catch (Exception e) { rows.Add(new Row { Name = "HTTPS Workspace", Result = "FAIL", Source = Workspace.Origin, Detail = Error(e) }); }
        return rows;
    }
    public static async System.Threading.Tasks.Task EnsureAll()
    {
        Ensure(await All());
    }
    /// <summary>
    /// Starts its own message loop. The window appears first with placeholder text, then the Shown
    /// handler fills in the report. The copy button stays disabled until the report arrives, and it
    /// stays disabled if All throws.
    /// </summary>
    public static void Run()
    {
        using var f = new Form { Text = "Velvilio — Полный preflight 0.4.5", Width = 1050, Height = 760, StartPosition = FormStartPosition.CenterParent };
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false, Text = "Собираем полный preflight без изменения настроек…" };
        var copy = new Button { Text = "Скопировать preflight (без credentials)", Dock = DockStyle.Bottom, Height = 45, Enabled = false };
        copy.Click += (_, _) => Clipboard.SetText(text.Text);
        f.Controls.Add(text); f.Controls.Add(copy);
        f.Shown += async (_, _) => { try { var r = await All(); text.Text = Report(r); copy.Enabled = true; } catch (Exception e) { text.Text = Error(e); } };
        Application.Run(f);
    }
    /// <summary>
    /// Unlike Run, this waits for every check before building the window and then shows it modally,
    /// so the copy button is enabled from the start.
    /// </summary>
    public static async System.Threading.Tasks.Task Show()
    {
        var rows = await All();
        using var f = new Form { Text = "Velvilio — Полный preflight 0.4.5", Width = 1050, Height = 760, StartPosition = FormStartPosition.CenterParent };
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false, Text = Report(rows) };
        var copy = new Button { Text = "Скопировать preflight (без credentials)", Dock = DockStyle.Bottom, Height = 45 };
        copy.Click += (_, _) => Clipboard.SetText(text.Text);
        f.Controls.Add(text); f.Controls.Add(copy); f.ShowDialog();
    }
}
