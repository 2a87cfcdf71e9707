using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

static class AutologonMigration
{
    private const string WL = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private static readonly string[] Keys = ["AutoAdminLogon", "DefaultUserName", "DefaultDomainName", "AutoLogonCount"];
    private static string? consentFingerprint;

    private static string Text(Dictionary<string, object?> d, string k) => d.TryGetValue(k, out var a) ? Convert.ToString(a) ?? "" : "";
    private static Dictionary<string, object?> State() => Workspace.Json.Deserialize<Dictionary<string, object?>>(File.ReadAllText(TerminalMode.State))!;
    private static void Save(Dictionary<string, object?> s) => TerminalMode.Save(s);
    /// <summary>
    /// JSON state brings numbers back as generic objects; DWord and QWord values are converted to
    /// Int32 and Int64 so SetValue writes the saved kind.
    /// </summary>
    private static object? Typed(object? v, RegistryValueKind kind) => kind == RegistryValueKind.QWord ? Convert.ToInt64(v) : (kind == RegistryValueKind.DWord ? Convert.ToInt32(v) : v);

    private static bool RegistryPassword(RegistryKey w) => w.GetValueNames().Contains("DefaultPassword", StringComparer.OrdinalIgnoreCase);
    private static string? RegistrySecret(RegistryKey w)
    {
        if (!RegistryPassword(w)) return null;
        var value = w.GetValue("DefaultPassword", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // A DefaultPassword that is not REG_SZ stops the migration rather than being coerced, and
        // the message never contains the value.
        if (value is null || w.GetValueKind("DefaultPassword") != RegistryValueKind.String) throw new TerminalException("Нестандартный тип DefaultPassword. Миграция остановлена; секрет не показан.");
        return value;
    }
    /// <summary>
    /// Returns true only when every check passes: a valid state id with created=true, the
    /// TelronoTerminal account on this machine, a matching SID, a standard account, and a stored
    /// password equal to the marker secret. Any exception counts as not owned.
    /// </summary>
    private static bool Own(RegistryKey w)
    {
        try
        {
            if (!File.Exists(TerminalMode.State)) return false;
            var s = State();
            var id = Text(s, "id");
            var sid = Text(s, "sid");
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{32}$") || s.GetValueOrDefault("created") is not true) return false;
            if (!string.Equals(Convert.ToString(w.GetValue("DefaultUserName")), TerminalMode.Account, StringComparison.OrdinalIgnoreCase)) return false;
            var domain = Convert.ToString(w.GetValue("DefaultDomainName"));
            // A domain of "." and the machine name both mean a local account.
            if (domain != "." && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
            var actualSid = (SecurityIdentifier)new NTAccount(Environment.MachineName, TerminalMode.Account).Translate(typeof(SecurityIdentifier));
            if (actualSid.Value != sid || !TerminalAccountCheck.Standard()) return false;
            var marker = "L$FenleRia." + id;
            if (!TerminalSecrets.Exists(marker)) return false;
            var secret = TerminalSecrets.Get(marker);
            return (TerminalSecrets.Exists("DefaultPassword") && string.Equals(TerminalSecrets.Get("DefaultPassword"), secret, StringComparison.Ordinal))
                || (RegistryPassword(w) && string.Equals(RegistrySecret(w), secret, StringComparison.Ordinal));
        }
        catch { return false; }
    }
    /// <summary>
    /// Hashes all Winlogon values, their kinds and both stored passwords, so even a password-only
    /// change alters the result. The hash is never displayed.
    /// </summary>
    private static string Fingerprint()
    {
        using var w = Registry.LocalMachine.OpenSubKey(WL)!;
        var sb = new StringBuilder();
        foreach (var k in Keys)
        {
            // The kind is part of the hash, so a change such as String to DWord counts as a change
            // even when the text is the same.
            sb.Append(k).Append(':').Append(w.GetValue(k, null, RegistryValueOptions.DoNotExpandEnvironmentNames))
              .Append(':').Append(w.GetValueNames().Contains(k) ? w.GetValueKind(k).ToString() : "absent")
              .Append('\0');
        }
        sb.Append(RegistryPassword(w) ? RegistrySecret(w) : "<absent>").Append('\0')
          .Append(TerminalSecrets.Exists("DefaultPassword") ? TerminalSecrets.Get("DefaultPassword") : "<absent>");
        return Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(sb.ToString())));
    }

    public static bool Exists()
    {
        using var w = Registry.LocalMachine.OpenSubKey(WL)!;
        return Convert.ToString(w.GetValue("AutoAdminLogon")) == "1" || RegistryPassword(w) || TerminalSecrets.Exists("DefaultPassword");
    }
    public static bool IsOwned() { using var w = Registry.LocalMachine.OpenSubKey(WL)!; return Own(w); }

    public static void Show()
    {
        using var f = new Form { Text = "Velvilio — Диагностика autologon 0.4.5", Width = 890, Height = 600, StartPosition = FormStartPosition.CenterScreen };
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = Report() };
        var copy = new Button { Text = "Скопировать диагностику (без secrets)", Dock = DockStyle.Bottom, Height = 45 };
        copy.Click += (_, _) => System.Windows.Forms.Clipboard.SetText(text.Text);
        f.Controls.Add(text); f.Controls.Add(copy);
        f.ShowDialog();
    }
    public static string Report()
    {
        if (!Workspace.Admin) return "Диагностика autologon требует подтверждения администратора (UAC).";
        using var w = Registry.LocalMachine.OpenSubKey(WL)!;
        var registryPassword = RegistryPassword(w);
        var lsaPassword = TerminalSecrets.Exists("DefaultPassword");
        var owned = Own(w);
        var autologon = Convert.ToString(w.GetValue("AutoAdminLogon"));
        var marker = File.Exists(TerminalMode.Marker) ? "есть" : "нет";
        var hasState = File.Exists(TerminalMode.State) ? "есть" : "нет";
        var version = "нет";
        if (File.Exists(TerminalMode.Marker))
        {
            // Only a version of the form 0.x.y is shown; any other marker content is reported as
            // unknown.
            version = File.ReadAllText(TerminalMode.Marker).Split(' ').FirstOrDefault() ?? "неизвестна";
            if (!System.Text.RegularExpressions.Regex.IsMatch(version, @"^0\.[0-9]+\.[0-9]+$")) version = "неизвестна";
        }
        var sysinternals = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sysinternals", "Autologon.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sysinternals", "Autologon64.exe") }.Any(File.Exists);
        return string.Join(Environment.NewLine,
        [
            "Автоматический вход: " + (autologon == "1" ? "включён" : "выключен; проверяются также оставшиеся credentials"),
            "Владелец: " + (owned ? "FenleRia (SID и LSA credential совпадают)" : Exists() ? "сторонняя или неизвестная настройка" : "настройка отсутствует"),
            "Механизм: " + (lsaPassword ? "Winlogon + LSA secret" : registryPassword ? "Winlogon + registry credential" : autologon == "1" ? "Winlogon; credential не найден" : "не активен"),
            "Учётная запись: " + Convert.ToString(w.GetValue("DefaultUserName")),
            "Домен: " + Convert.ToString(w.GetValue("DefaultDomainName")),
            "Winlogon AutoAdminLogon: " + (autologon == "" ? "отсутствует" : autologon),
            "DefaultUserName: " + Convert.ToString(w.GetValue("DefaultUserName")),
            "DefaultDomainName: " + Convert.ToString(w.GetValue("DefaultDomainName")),
            "DefaultPassword в registry: " + (registryPassword ? "есть (значение скрыто)" : "нет"),
            "LSA DefaultPassword: " + (lsaPassword ? "есть (значение скрыто)" : "нет"),
            "Sysinternals Autologon: " + (sysinternals ? "утилита найдена;" : "в стандартном каталоге не найдена;") + " LSA-схема совместима, автор настройки по ней не определяется",
            "Workspace marker: " + marker + "; версия: " + version,
            "Workspace state 0.4.x: " + hasState,
            "Имя TelronoTerminal/marker сами по себе не доказывают принадлежность настройки.",
            "Пароли/secrets не показываются и не экспортируются в файлы.",
        ]);
    }

    public static bool Consent()
    {
        if (!Workspace.Admin) throw new UnauthorizedAccessException();
        // With no sign-in configured, there is nothing to lose and no dialog is shown.
        if (!Exists())
        {
            consentFingerprint = Fingerprint();
            return true;
        }
        using var w = Registry.LocalMachine.OpenSubKey(WL)!;
        if (Own(w))
        {
            consentFingerprint = Fingerprint();
            Log.Event("autologon verified prior Workspace owner; migration authorized");
            return true;
        }
        // The fingerprint is taken before the dialog, so a change made while it is open is caught
        // at capture time.
        var previousFingerprint = Fingerprint();
        var replace = false;
        var currentUser = Convert.ToString(w.GetValue("DefaultUserName")) ?? "";
        using var f = new Form { Text = "Существующий автоматический вход", Width = 830, Height = 350, StartPosition = FormStartPosition.CenterScreen };
        var label = new Label { Text = $"На компьютере уже настроен автоматический вход:\nучётная запись: {(currentUser == "" ? "не определена" : currentUser)}\n\nДля Terminal Mode его необходимо заменить на TelronoTerminal.\nПеред заменой настройки будут сохранены. Secrets — только в защищённых LSA secrets Windows.\nПосле отключения режима можно восстановить прежний вход.", Left = 20, Top = 20, Width = 780, Height = 200 };
        var cancel = new Button { Text = "Сохранить текущую настройку и отменить", Left = 20, Top = 230, Width = 380, Height = 55 };
        cancel.Click += (_, _) => f.Close();
        var replaceButton = new Button { Text = "Создать резервную копию и заменить", Left = 415, Top = 230, Width = 380, Height = 55 };
        replaceButton.Click += (_, _) => { replace = true; f.Close(); };
        f.Controls.AddRange([label, cancel, replaceButton]);
        f.CancelButton = cancel;
        f.ShowDialog();
        // Cancel clears the fingerprint, so a later CaptureAndSuspend call fails instead of
        // replacing a sign-in the user chose to keep.
        consentFingerprint = replace ? previousFingerprint : null;
        return replace;
    }

    public static void CaptureAndSuspend(Dictionary<string, object?> s)
    {
        if (!Workspace.Admin) throw new UnauthorizedAccessException();
        // The fingerprint from Consent must match the current state, so a change made between the
        // dialog and this call is never overwritten.
        if (consentFingerprint is null || Fingerprint() != consentFingerprint)
            throw new TerminalException("Autologon изменился после подтверждения. Повторите диагностику; чужая настройка не перезаписана.");
        using var w = Registry.LocalMachine.OpenSubKey(WL, true)!;
        var owned = Own(w);
        var hadRegistry = RegistryPassword(w);
        var hadLsa = TerminalSecrets.Exists("DefaultPassword");
        var key = "L$FenleRia.AutologonBackup." + Guid.NewGuid().ToString("N");
        // When both a registry and an LSA password exist they must be equal, otherwise it is
        // unclear which one Winlogon would use and nothing is changed.
        if (hadRegistry && hadLsa && RegistrySecret(w) != TerminalSecrets.Get("DefaultPassword"))
            throw new TerminalException("В registry и LSA заданы разные credentials. Безопасная автоматическая замена остановлена; требуется диагностика ИТ. Secrets скрыты.");
        var backup = new Dictionary<string, object?>();
        var kinds = new Dictionary<string, object?>();
        foreach (var k in Keys)
        {
            backup[k] = w.GetValue(k, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            kinds[k] = backup[k] is null ? null : w.GetValueKind(k).ToString();
        }
        if (hadLsa)
            TerminalSecrets.Set(key + ".lsa", TerminalSecrets.Get("DefaultPassword"));
        if (hadRegistry)
            TerminalSecrets.Set(key + ".registry", RegistrySecret(w));
        // "previous" is written only for settings this program did not create, so restoring never
        // brings back its own kiosk account as the prior sign-in.
        if (!owned) s["previous"] = backup;
        // An earlier backup is moved into the history array before being replaced, so repeated
        // suspends never drop a backed-up entry.
        if (s.TryGetValue("autologonBackup", out var earlierBackup))
        {
            var history = s.TryGetValue("autologonBackupHistory", out var h) ? ((object?[])h!).ToList() : new List<object?>();
            history.Add(earlierBackup);
            s["autologonBackupHistory"] = history.ToArray();
        }
        s["autologonBackup"] = new Dictionary<string, object?> { ["values"] = backup, ["kinds"] = kinds, ["hadRegistry"] = hadRegistry, ["hadLsa"] = hadLsa, ["key"] = key, ["ownedPrior"] = owned, ["phase"] = "suspended", ["utc"] = DateTime.UtcNow.ToString("O") };
        Save(s);
        // Checked again after the backup is saved, so a change made during capture stops the run
        // before Winlogon is touched, while the backup is kept.
        if (Fingerprint() != consentFingerprint)
            throw new TerminalException("Autologon изменился во время backup. Изменения остановлены, backup сохранён.");
        // Only AutoAdminLogon and the passwords are cleared; user, domain and count stay so
        // Restore can compare the current account with the backup.
        w.SetValue("AutoAdminLogon", "0");
        if (hadLsa) TerminalSecrets.Set("DefaultPassword", null);
        w.DeleteValue("DefaultPassword", false);
        consentFingerprint = null;
        Log.Event("autologon backup saved protected LSA-only credentials; prior logon suspended");
    }
    public static bool HasBackup(Dictionary<string, object?> s) => s.ContainsKey("autologonBackup");
    public static void Restore(Dictionary<string, object?> s)
    {
        if (!HasBackup(s)) return;
        if (!Workspace.Admin) throw new UnauthorizedAccessException();
        var b = (Dictionary<string, object?>)s["autologonBackup"]!;
        // Stops a second restore from running, since the phase is saved as "restored" only after a
        // complete restore.
        if (Text(b, "phase") == "restored") return;
        var values = (Dictionary<string, object?>)b["values"]!;
        var kinds = (Dictionary<string, object?>)b["kinds"]!;
        var key = Text(b, "key");
        var user = Text(values, "DefaultUserName");
        var domain = Text(values, "DefaultDomainName");
        // Backed-up secrets are checked before the key is opened for writing, so a missing secret
        // leaves the current sign-in exactly as it is.
        if ((Convert.ToBoolean(b["hadLsa"]) && !TerminalSecrets.Exists(key + ".lsa")) || (Convert.ToBoolean(b["hadRegistry"]) && !TerminalSecrets.Exists(key + ".registry")))
            throw new TerminalException("Защищённый backup secret не найден. Текущий autologon не изменён.");
        using var w = Registry.LocalMachine.OpenSubKey(WL, true)!;
        var currentUser = Convert.ToString(w.GetValue("DefaultUserName"));
        var currentDomain = Convert.ToString(w.GetValue("DefaultDomainName"));
        // If the account differs from the backup, it must still be TelronoTerminal on this
        // machine; otherwise another administrator changed it and restore stops.
        if (currentUser != user || currentDomain != domain)
        {
            if (currentUser != TerminalMode.Account || !string.Equals(currentDomain, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new TerminalException("Autologon изменён другим администратором. Его настройка не перезаписана; защищённый backup сохранён.");
        }
        var marker = "L$FenleRia." + Text(s, "id");
        var currentLsa = TerminalSecrets.Exists("DefaultPassword");
        if (currentLsa)
        {
            // Any current LSA DefaultPassword must match either this program's marker secret or
            // the backed-up LSA secret; anything else is treated as set by another administrator
            // and left untouched.
            var lsaSecret = TerminalSecrets.Get("DefaultPassword");
            if (!((TerminalSecrets.Exists(marker) && lsaSecret == TerminalSecrets.Get(marker)) || (Convert.ToBoolean(b["hadLsa"]) && lsaSecret == TerminalSecrets.Get(key + ".lsa"))))
                throw new TerminalException("LSA autologon изменён другим администратором. Чужой secret не удалён.");
        }
        if (RegistryPassword(w))
        {
            if (!Convert.ToBoolean(b["hadRegistry"]) || RegistrySecret(w) != TerminalSecrets.Get(key + ".registry"))
                throw new TerminalException("Registry autologon изменён другим администратором. Чужой credential не удалён.");
        }
        // Sign-in is turned off and both password stores are cleared before the old values go
        // back, so no step can pair the new user with a stale password.
        w.SetValue("AutoAdminLogon", "0");
        w.DeleteValue("DefaultPassword", false);
        TerminalSecrets.Set("DefaultPassword", null);
        // With ownedPrior set, the values restored come from the legacy "previous" entry, and no
        // credential from this backup is written back to LSA.
        var legacy = Convert.ToBoolean(b["ownedPrior"]);
        // Whether the old password came from LSA or the registry, it goes back only to LSA, never
        // to the registry in plain text.
        if (!legacy)
        {
            if (Convert.ToBoolean(b["hadLsa"])) TerminalSecrets.Set("DefaultPassword", TerminalSecrets.Get(key + ".lsa"));
            else if (Convert.ToBoolean(b["hadRegistry"])) TerminalSecrets.Set("DefaultPassword", TerminalSecrets.Get(key + ".registry"));
        }
        var prior = legacy ? (Dictionary<string, object?>)s["previous"]! : values;
        foreach (var name in Keys.Where(n => n != "AutoAdminLogon"))
        {
            // A value that was absent in the backup is deleted, not written as empty, so the key
            // ends up as it was before.
            if (prior.GetValueOrDefault(name) is null) w.DeleteValue(name, false);
            else if (!legacy) w.SetValue(name, Typed(prior[name], Enum.Parse<RegistryValueKind>(Text(kinds, name)))!, Enum.Parse<RegistryValueKind>(Text(kinds, name)));
            else w.SetValue(name, prior[name] is double ? Typed(prior[name], RegistryValueKind.DWord)! : Convert.ToString(prior[name])!);
        }
        // A legacy entry that had sign-in enabled is restored with AutoAdminLogon at "0", because
        // no credential is put back for it.
        if (legacy && Text(prior, "AutoAdminLogon") == "1")
        {
            w.SetValue("AutoAdminLogon", "0");
            Log.Event("legacy previous autologon lacks backed-up credential; kept disabled for safe admin recovery");
        }
        else if (prior.GetValueOrDefault("AutoAdminLogon") is null) w.DeleteValue("AutoAdminLogon", false);
        else w.SetValue("AutoAdminLogon", legacy ? Convert.ToString(prior["AutoAdminLogon"])! : Typed(prior["AutoAdminLogon"], Enum.Parse<RegistryValueKind>(Text(kinds, "AutoAdminLogon")))!, legacy ? RegistryValueKind.String : Enum.Parse<RegistryValueKind>(Text(kinds, "AutoAdminLogon")));
        b["phase"] = "restored";
        Save(s);
        Log.Event("autologon prior settings restored; legacy registry credential restored as protected LSA, not plaintext registry");
    }
}
