/*
 * Runs a per-user setup wizard window. After the user ticks a consent box, it unpacks a zip
 * embedded in the executable into a temp folder, checks the bundled runtime, runs a PowerShell
 * install script and then probes the connection. Probe exit codes are turned into localized
 * states, colors, button labels and timer retries. Two flags decide what any result may do: an
 * invitation in progress suppresses all probe results, and `busy` serialises every install and
 * check. The same executable also has command-line self-test modes. These drive the form's state
 * without installing anything and test how the process runner treats descendants that keep its
 * output pipes open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Setup : Form
{
    /// <summary>
    /// Opened by the My devices button.
    /// </summary>
    const string MyDevicesUrl = "https://zalnoniaconnect.example/?section=devices";
    /// <summary>
    /// Base of the relink page; `NewConnectionUrl` appends the current language so the page opens
    /// in the wizard's language.
    /// </summary>
    const string RelinkUrl = "https://zalnoniaconnect.example/?section=devices&setup=windows&relink=1";
    /// <summary>
    /// `code` holds the pairing code, limited to 9 upper-case characters (`XXXX-XXXX`); `secret` is
    /// masked and holds up to 128 characters.
    /// </summary>
    readonly TextBox code = new TextBox(), secret = new TextBox();
    readonly Label heading = new Label(), intro = new Label(), codeLabel = new Label(), secretLabel = new Label(), state = new Label(), detail = new Label(), footer = new Label(), pairingHint = new Label();
    readonly Button install = new Button(), check = new Button(), website = new Button(), logs = new Button(), close = new Button();
    readonly CheckBox consent = new CheckBox();
    readonly LinkLabel invitationLink = new LinkLabel();
    readonly Panel consentPanel = new Panel();
    readonly Label consentPrompt = new Label();
    readonly ComboBox languages = new ComboBox();
    readonly ProgressBar progress = new ProgressBar();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// `stateKey` and `detailKey` hold message keys rather than text, so `Localize` can re-render
    /// the current state in a newly chosen language. `workDir` is the extracted payload folder and
    /// is null until extraction starts. `lastLog` is the newest log written by `Run`. `issue` is
    /// the preflight code; when it is non-null, install stays disabled.
    /// </summary>
    string lang = "en", stateKey = "consent", detailKey = "consentHelp", workDir, lastLog, issue;
    /// <summary>
    /// `busy` serialises install and check work, and `backgroundCheck` marks a timer- or
    /// startup-triggered check that must not block Close. `finished` means a probe confirmed the
    /// connection, while `installed` means the install script succeeded in this session. The last
    /// four flags record which invitation route is active.
    /// </summary>
    bool busy, backgroundCheck, finished, installed, automaticInvitation, existingPairing, requiresInvitation, manualInvitation;
    /// <summary>
    /// Progress bar value: 0, 25 after the runtime check, 75 after install, and 100 once an install
    /// in this session is confirmed.
    /// </summary>
    int phase;
    static readonly Color Red = Color.FromArgb(185, 28, 28);
    static readonly Color Green = Color.FromArgb(21, 128, 61);
    static readonly Color Amber = Color.FromArgb(146, 85, 0);
    static readonly Color PaleRed = Color.FromArgb(254, 242, 242);
    static readonly Color PaleGreen = Color.FromArgb(240, 253, 244);
    /// <summary>
    /// Mirrors the Win32 OS version structure; `size` must be set to the struct size before the
    /// call, as `Preflight` does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OSINFO { public uint size, major, minor, build, platform; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string servicePack; }
    /// <summary>
    /// Returns 0 on success and reports the real OS version, whatever compatibility settings the
    /// executable has.
    /// </summary>
    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    static extern int RtlGetVersion(ref OSINFO info);

    /// <summary>
    /// The handle and process imports below are used only by the runner self-test helpers, not by
    /// the wizard.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr GetStdHandle(int handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetFileType(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessW(string app, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inheritHandles, uint flags, IntPtr environment, string directory, ref TEST_STARTUPINFO startup, out TEST_PROCESSINFO process);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetHandleInformation(IntPtr handle, out uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Sequential layout matching the Win32 STARTUPINFOW structure, so `CreateProcessW` can read
    /// the standard handles placed in it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TEST_STARTUPINFO
    {
        public uint cb; public string lpReserved, lpDesktop, lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public ushort wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    struct TEST_PROCESSINFO { public IntPtr hProcess, hThread; public uint processId, threadId; }

    /// <summary>
    /// Thread-safe collector for one redirected stream. Output events arrive on pool threads while
    /// `Snapshot` is read from the caller.
    /// </summary>
    sealed class CapturedOutput
    {
        private readonly object gate = new object();
        private readonly StringBuilder text = new StringBuilder();
        /// <summary>
        /// Set once any text has been dropped, so the snapshot can say the log is incomplete.
        /// </summary>
        private bool truncated;

        public void Add(string line)
        {
            if (line == null) return;
            lock (gate)
            {
                // Caps the text at 262144 characters. For example, with 262140 already stored and
                // a 10-character line, only 4 characters are kept and the rest is dropped.
                int remaining = 262144 - text.Length;
                // The trailing newline can push the length past the cap, so `remaining` may be
                // negative. Every later line is then dropped.
                if (remaining <= 0) { truncated = true; return; }
                if (line.Length > remaining) { text.Append(line, 0, remaining); truncated = true; }
                else { text.Append(line); text.AppendLine(); }
            }
        }

        /// <summary>
        /// Taken under the same lock, so a line being appended is never half-copied.
        /// </summary>
        public string Snapshot()
        {
            lock (gate)
            {
                return text.ToString() + (truncated ? "\n[Output truncated]\n" : "");
            }
        }
    }

    /// <summary>
    /// Chooses the translation by `lang`; any value other than "ar" or "de" falls back to English.
    /// </summary>
    string T(string en, string de, string ar) { return lang == "ar" ? ar : lang == "de" ? de : en; }

    /// <summary>
    /// Maps a state key to localized text. Unknown keys and the empty key used by transient states
    /// give an empty string, which blanks the detail label.
    /// </summary>
    string Message(string key)
    {
        switch (key)
        {
            case "consent": return T("Not activated — approval required", "Nicht aktiviert — Zustimmung erforderlich", "غير مفعّل — يلزم تحديد علامة الصح");
            case "consentHelp": return T("Tick the box below, then select Install and activate.", "Bitte das Kästchen markieren, dann Installieren und aktivieren wählen.", "حدّد علامة الصح أدناه، ثم اضغط تثبيت وتفعيل.");
            case "ready": return T("Ready to install", "Bereit zur Installation", "جاهز للتثبيت");
            case "readyHelp": return T("Your approval is recorded for this setup. Activation is checked after installation.", "Die Zustimmung gilt für diese Installation. Die Verbindung wird anschließend geprüft.", "تم تحديد الموافقة لهذه العملية. سنفحص الاتصال بعد اكتمال التثبيت.");
            case "verify": return T("Checking included components…", "Komponenten werden geprüft…", "جارٍ فحص المكونات المضمّنة…");
            case "install": return T("Installing Connect…", "Connect wird installiert…", "جارٍ تثبيت كونكت…");
            case "connecting": return T("Checking the connection…", "Verbindung wird geprüft…", "جارٍ التحقق من الاتصال…");
            case "active": return T("Installed and activated", "Installation und Aktivierung erfolgreich", "تم التثبيت والتفعيل");
            case "existingActive": return T("Already connected", "Bereits verbunden", "متصل بالفعل");
            case "activeHelp": return T("This computer is connected. You can now close this window or open My devices.", "Dieser Computer ist verbunden. Sie können das Fenster schließen oder Meine Geräte öffnen.", "هذا الكمبيوتر متصل الآن. يمكنك إغلاق النافذة أو فتح أجهزتي.");
            case "pending": return T("Installed — waiting for connection confirmation", "Installiert — Verbindung wird noch bestätigt", "تم التثبيت — بانتظار تأكيد الاتصال");
            case "pendingHelp": return T("The files are installed. We are checking the connection automatically. You can close this window or use Check connection.", "Die Dateien sind installiert. Die Verbindung wird automatisch erneut geprüft. Sie können das Fenster schließen oder Verbindung prüfen wählen.", "تم تثبيت الملفات. نعيد فحص الاتصال تلقائياً. يمكنك إغلاق النافذة أو الضغط على فحص الاتصال.");
            case "statusUnavailable": return T("Installed — connection status unavailable", "Installiert — Verbindungsstatus nicht verfügbar", "تم التثبيت — تعذّر قراءة حالة الاتصال");
            case "statusHelp": return T("The connection status could not be read. We will check again automatically; Details opens the local log.", "Der Verbindungsstatus konnte nicht gelesen werden. Die Prüfung wird automatisch wiederholt; Details öffnet das lokale Protokoll.", "تعذّر قراءة حالة الاتصال. سنعيد الفحص تلقائياً؛ يمكنك فتح التفاصيل للاطلاع على السجل.");
            case "offline": return T("Not activated — connection not confirmed", "Nicht aktiviert — Verbindung nicht bestätigt", "غير مفعّل — لم يتم تأكيد الاتصال");
            case "offlineHelp": return T("Check your Internet connection and select Check connection. If needed, download a fresh private installer from My devices.", "Internetverbindung prüfen und Verbindung prüfen wählen. Bei Bedarf eine neue private Installationsdatei aus Meine Geräte laden.", "تحقق من الإنترنت واضغط فحص الاتصال. عند الحاجة، نزّل ملف ربط جديداً من أجهزتي.");
            case "unpaired": return T("Installation needs account linking", "Verknüpfung mit dem Konto erforderlich", "التثبيت يحتاج ربطاً بالحساب");
            case "unpairedHelp": return T("Open My devices and download a new private setup file. Invitations expire after five minutes.", "Meine Geräte öffnen und eine neue private Installationsdatei laden. Einladungen laufen nach fünf Minuten ab.", "افتح أجهزتي ونزّل ملف تثبيت خاصاً جديداً. تنتهي صلاحية الدعوة بعد خمس دقائق.");
            case "revoked": return T("This saved link is no longer authorized", "Diese gespeicherte Verknüpfung ist nicht mehr autorisiert", "تم إلغاء الربط — تحتاج دعوة جديدة");
            case "newLink": return T("Link this computer again", "Diesen Computer neu verknüpfen", "اربط هذا الكمبيوتر من جديد");
            case "newLinkHelp": return T("Choose Get new connection file. On the website, download the new Windows file and open it. The old invitation cannot be reused.", "Neue Verbindungsdatei wählen. Auf der Website die neue Windows-Datei herunterladen und öffnen. Die alte Einladung ist nicht wiederverwendbar.", "اضغط تنزيل ملف ربط جديد، ثم نزّل ملف ويندوز الجديد من الموقع وافتحه. لا يمكن إعادة استخدام الدعوة القديمة.");
            case "inviteRejected": return T("Invalid or expired pairing invitation", "Einladung ungültig oder abgelaufen", "دعوة الربط غير صالحة أو منتهية");
            // Chosen when the text is produced, so the wording follows `manualInvitation`.
            // `Localize` re-reads it, keeping the text right after a language switch.
            case "inviteRejectedHelp": return manualInvitation
                ? T("Pairing did not complete. Correct the invitation below, or get a fresh private setup file from My devices.", "Die Verknüpfung wurde nicht abgeschlossen. Einladung unten korrigieren oder eine neue private Datei aus Meine Geräte laden.", "لم يكتمل الربط. صحّح بيانات الدعوة أدناه، أو نزّل ملف ربط خاصاً جديداً من أجهزتي.")
                : T("Pairing did not complete. Choose Get new connection file, then download and open the new Windows file.", "Die Verknüpfung wurde nicht abgeschlossen. Neue Verbindungsdatei wählen, dann die neue Windows-Datei herunterladen und öffnen.", "لم يكتمل الربط. اضغط تنزيل ملف ربط جديد، ثم نزّل ملف ويندوز الجديد وافتحه.");
            case "invalid": return T("Check the pairing details", "Verbindungsdaten prüfen", "تحقق من بيانات الربط");
            case "invalidHelp": return T("Enter both the pairing code and private pairing key, or use a fresh private setup file. The pairing key is not your Windows password.", "Verbindungscode und privaten Schlüssel eingeben oder eine neue private Installationsdatei verwenden. Der Schlüssel ist nicht Ihr Windows-Passwort.", "أدخل رمز الربط والمفتاح الخاص معاً، أو استخدم ملف تثبيت خاصاً جديداً. مفتاح الربط ليس كلمة مرور ويندوز.");
            case "failed": return T("Installation did not complete", "Installation nicht abgeschlossen", "لم يكتمل التثبيت");
            case "failedHelp": return T("You can retry. Open Details to inspect the local log, or download a fresh setup file if the invitation expired.", "Sie können es erneut versuchen. Details zeigt das lokale Protokoll. Bei abgelaufener Einladung eine neue Datei laden.", "يمكنك إعادة المحاولة. افتح التفاصيل لفحص السجل، أو نزّل ملفاً جديداً إذا انتهت صلاحية الدعوة.");
            case "unsupported": return T("This Windows configuration is not supported by this package", "Diese Windows-Konfiguration wird von diesem Paket nicht unterstützt", "حزمة التثبيت هذه لا تدعم إعداد ويندوز الحالي");
            case "unsupportedHelp": return T("Use Windows 8.1 or newer on x86/x64. ARM is not validated. Only Windows 11 has been verified for this runtime.", "Windows 8.1 oder neuer auf x86/x64 verwenden. ARM ist nicht validiert. Diese Laufzeit wurde nur unter Windows 11 geprüft.", "يلزم ويندوز 8.1 أو أحدث بمعمارية x86 أو x64. لم يتم التحقق من ARM؛ جرى اختبار بيئة التشغيل السابقة على ويندوز 11 فقط.");
        }
        return "";
    }

    /// <summary>
    /// The order matters here. The invitation flags are derived from the arguments and the saved
    /// pairing file before the view and the initial state are set up. The preflight result is
    /// applied last, so it overrides the invitation state.
    /// </summary>
    public Setup(string[] args)
    {
        // `MinimumSize` copies `Size`, which reflects the client size just set, so the fixed
        // dialog cannot shrink.
        Text = "Connect Zalnonia — Setup"; ClientSize = new Size(660, 630); MinimumSize = Size; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.White; ForeColor = Color.FromArgb(31, 41, 55);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        heading.SetBounds(28, 24, 440, 42); heading.Font = new Font(Font.FontFamily, 22, FontStyle.Bold);
        languages.SetBounds(500, 30, 130, 30); languages.DropDownStyle = ComboBoxStyle.DropDownList; languages.Items.AddRange(new object[] { "English", "Deutsch", "العربية" });
        intro.SetBounds(30, 78, 590, 46);
        Panel summary = new Panel { BackColor = Color.FromArgb(249, 250, 251) }; summary.SetBounds(28, 136, 604, 106);
        state.SetBounds(14, 12, 576, 28); state.Font = new Font(Font, FontStyle.Bold); detail.SetBounds(14, 44, 576, 56);
        summary.Controls.AddRange(new Control[] { state, detail });
        codeLabel.SetBounds(30, 250, 215, 25); code.SetBounds(30, 280, 210, 28); code.MaxLength = 9; code.CharacterCasing = CharacterCasing.Upper;
        secretLabel.SetBounds(264, 250, 366, 25); secret.SetBounds(264, 280, 366, 28); secret.UseSystemPasswordChar = true; secret.MaxLength = 128; code.RightToLeft = secret.RightToLeft = RightToLeft.No;
        pairingHint.SetBounds(30, 256, 600, 50); pairingHint.Visible = false;
        invitationLink.SetBounds(30, 310, 600, 22); invitationLink.Font = new Font(Font.FontFamily, 9); invitationLink.LinkColor = Color.FromArgb(0, 112, 92);
        consentPanel.SetBounds(28, 336, 604, 82);
        consentPrompt.SetBounds(12, 6, 578, 22); consentPrompt.Font = new Font(Font, FontStyle.Bold);
        consent.SetBounds(12, 28, 578, 48); consent.Checked = false; consentPanel.Controls.AddRange(new Control[] { consentPrompt, consent });
        // The border color is read from the checkbox on every repaint, so `RefreshButtons` calls
        // `Invalidate` to recolor it after each change.
        consentPanel.Paint += (s, e) => { using (Pen border = new Pen(consent.Checked ? Green : Red, 2)) e.Graphics.DrawRectangle(border, 1, 1, consentPanel.ClientSize.Width - 3, consentPanel.ClientSize.Height - 3); };
        progress.SetBounds(30, 425, 600, 8); progress.Maximum = 100;
        install.SetBounds(30, 452, 280, 44); install.BackColor = Color.FromArgb(0, 112, 92); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat;
        check.SetBounds(326, 452, 304, 44); website.SetBounds(30, 512, 194, 36); logs.SetBounds(235, 512, 194, 36); close.SetBounds(440, 512, 190, 36);
        footer.SetBounds(30, 568, 600, 40); footer.ForeColor = Color.DimGray; footer.Font = new Font(Font.FontFamily, 9);
        Controls.AddRange(new Control[] { heading, languages, intro, summary, codeLabel, code, secretLabel, secret, pairingHint, invitationLink, consentPanel, progress, install, check, website, logs, close, footer });
        // The starting language comes from the Windows UI culture, and cultures other than Arabic
        // or German start in English. Index and `lang` are set together, so the first `Localize`
        // matches the drop-down.
        string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; languages.SelectedIndex = culture == "ar" ? 2 : culture == "de" ? 1 : 0; lang = culture == "ar" ? "ar" : culture == "de" ? "de" : "en";
        languages.SelectedIndexChanged += delegate { lang = languages.SelectedIndex == 2 ? "ar" : languages.SelectedIndex == 1 ? "de" : "en"; Localize(); };
        // The state is rewritten only when idle, not yet confirmed and with no unmet invitation
        // requirement. This stops ticking the box from hiding an error such as "Link this computer
        // again".
        consent.CheckedChanged += delegate { if (!busy && !finished && (!requiresInvitation || HasFreshInvitation())) SetState(consent.Checked ? "ready" : "consent", consent.Checked ? "readyHelp" : "consentHelp", consent.Checked ? Amber : Red); RefreshButtons(); };
        code.TextChanged += delegate { RefreshButtons(); }; secret.TextChanged += delegate { RefreshButtons(); };
        // In manual mode the link opens the relink page. Otherwise it switches to manual entry of
        // a fresh code and key.
        invitationLink.LinkClicked += delegate { if (manualInvitation) Open(NewConnectionUrl()); else RevealNewInvitation(); };
        install.Click += async delegate { await BeginInstall(); };
        check.Click += async delegate { await CheckConnection(); };
        website.Click += delegate { Open(MyDevicesUrl); };
        logs.Click += delegate { if (lastLog != null && File.Exists(lastLog)) Open(lastLog); };
        close.Click += delegate { Close(); };
        // Closing is refused only during foreground work. Background checks may be closed over,
        // and `CheckConnection` then tolerates the disposed form. On close, the secret is cleared
        // and the extracted folder removed.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy && !backgroundCheck) e.Cancel = true; else { timer.Stop(); secret.Clear(); Cleanup(); } };
        // Periodic re-check. It runs only after an install or a confirmed connection, never while
        // another task runs, and never while an invitation is pending.
        timer.Interval = 15000; timer.Tick += async delegate { if ((finished || installed) && !busy && !PendingInvitation()) await CheckConnection(true); };
        // `ValidInvitation` also accepts an empty code and key, so the extra length test makes
        // sure a blank invitation in the arguments is not treated as automatic. Example:
        // "AB12-CD34" with a 32-character key passes, and the form hides the input fields.
        if (args.Length == 5 && args[0] == "connect" && args[1] == "remote" && args[2] == "https://zalnoniaconnect.example") { code.Text = args[3]; secret.Text = args[4]; automaticInvitation = ValidInvitation(code.Text.Trim().ToUpperInvariant(), secret.Text.Trim()) && secret.Text.Trim().Length > 0; }
        // A saved pairing file in the user profile means the account was linked before, so no
        // invitation is needed.
        existingPairing = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalnonia-remote", "device.json"));
        requiresInvitation = !automaticInvitation && !existingPairing;
        // Any other non-empty argument set, including a malformed invitation, falls back to
        // visible manual entry.
        manualInvitation = args.Length > 0 && !automaticInvitation;
        UpdateInvitationView();
        // Confirms a saved pairing once the window is visible, as a background check, so the user
        // can still close the window.
        Shown += async delegate { if (existingPairing && !PendingInvitation() && !busy) await CheckConnection(true); };
        // The consent state is set first as the default and then replaced by the unsupported or
        // relink state when one applies.
        issue = Preflight(); Localize(); SetState("consent", "consentHelp", Red); if (issue != null) SetState("unsupported", "unsupportedHelp", Red); else if (requiresInvitation) SetState("newLink", "newLinkHelp", Red); RefreshButtons();
    }
    void Localize()
    {
        // Arabic mirrors the entire form through `RightToLeftLayout`; the text boxes stay
        // left-to-right because the constructor set them explicitly.
        bool ar = lang == "ar"; RightToLeft = ar ? RightToLeft.Yes : RightToLeft.No; RightToLeftLayout = ar;
        heading.Text = "Connect Zalnonia"; intro.Text = T("Install, approve, connect.\nEverything needed is included in one application.", "Installieren, zustimmen, verbinden.\nAlle benötigten Komponenten sind enthalten.", "ثبّت، وافق، واتصل.\nكل المكونات المطلوبة ضمن تطبيق واحد.");
        codeLabel.Text = T("Pairing code", "Verbindungscode", "رمز الربط"); secretLabel.Text = T("Private pairing key — not a Windows password", "Privater Schlüssel — kein Windows-Passwort", "مفتاح الربط الخاص — ليس كلمة مرور ويندوز");
        consent.Text = T("I agree to install Connect and enable the connection for this Windows account. Existing startup settings are preserved.", "Ich stimme der Installation von Connect und der Verbindung für dieses Windows-Konto zu. Bestehende Autostart-Einstellungen bleiben erhalten.", "أوافق على تثبيت كونكت وتفعيل الاتصال لحساب ويندوز هذا، مع الاحتفاظ بإعداد التشغيل التلقائي الحالي.");
        check.Text = T("Check connection", "Verbindung prüfen", "فحص الاتصال"); website.Text = T("My devices", "Meine Geräte", "أجهزتي"); logs.Text = T("Details", "Details", "التفاصيل"); close.Text = T("Close", "Schließen", "إغلاق");
        footer.Text = T("Setup 2026.11.16.4 · Current Windows account\nYour pairing and existing startup preferences are preserved.", "Setup 2026.11.16.4 · Aktuelles Windows-Konto\nVerknüpfung und bestehende Autostart-Einstellungen bleiben erhalten.", "المثبّت 2026.11.16.4 · حساب ويندوز الحالي\nيتم الاحتفاظ بالربط وإعدادات التشغيل التلقائي الموجودة.");
        // Three hints: no invitation at all (send the user to the website), an automatic
        // invitation from the arguments, or an existing saved link still to be checked.
        pairingHint.Text = requiresInvitation ? T("The website opens the Windows download. You do not need to copy pairing codes or keys.", "Die Website öffnet den Windows-Download. Verbindungscodes oder Schlüssel müssen nicht kopiert werden.", "يفتح الموقع صفحة تنزيل ويندوز. لا تحتاج إلى نسخ رموز الربط أو المفاتيح.") : automaticInvitation ? T("Your private invitation is included. No Windows password is needed.", "Ihre private Einladung ist enthalten. Kein Windows-Passwort nötig.", "دعوة الربط الخاصة مرفقة؛ لا تحتاج إلى كلمة مرور ويندوز.") : T("A saved link was found. Its current authorization must be checked.", "Eine gespeicherte Verknüpfung wurde gefunden. Ihre aktuelle Berechtigung wird geprüft.", "تم العثور على ربط محفوظ؛ يلزم التحقق من أن صلاحيته ما زالت فعّالة.");
        invitationLink.Text = manualInvitation ? T("Get a new Windows connection file", "Neue Windows-Verbindungsdatei herunterladen", "تنزيل ملف ربط جديد لويندوز") : T("Enter a new pairing code (optional)", "Neuen Verbindungscode eingeben (optional)", "إدخال رمز ربط جديد (اختياري)");
        // Re-renders the stored state keys, so a language switch translates the current status
        // rather than resetting it.
        state.Text = Message(stateKey); detail.Text = Message(detailKey); RefreshButtons();
    }
    /// <summary>
    /// Derives every control's enabled state, label and color from the flags, so all state changes
    /// end by calling it.
    /// </summary>
    void RefreshButtons()
    {
        bool needsFile = NeedsConnectionFile();
        bool upToDate = installed && finished;
        // The label order sets priority. For example, after a revoked link (`requiresInvitation`
        // set, no manual mode, empty fields), `needsFile` is true, so the button is enabled
        // without consent and reads "Get new connection file". With a confirmed fresh install it
        // reads "Activated" and is disabled.
        install.Enabled = !busy && !upToDate && (needsFile || (consent.Checked && issue == null && (!requiresInvitation || HasFreshInvitation()))); install.Text = needsFile ? T("Get new connection file", "Neue Verbindungsdatei", "تنزيل ملف ربط جديد") : upToDate ? T("Activated", "Aktiviert", "تم التفعيل") : requiresInvitation ? T("Link and activate", "Verknüpfen und aktivieren", "ربط وتفعيل") : existingPairing && finished && !installed ? T("Update and activate", "Aktualisieren und aktivieren", "تحديث وتفعيل") : installed ? T("Repair and retry", "Reparieren und erneut versuchen", "إصلاح وإعادة المحاولة") : T("Install and activate", "Installieren und aktivieren", "تثبيت وتفعيل");
        // The check button is off while any invitation is pending, so a probe of the old link
        // cannot run before enrollment. Close stays usable during background checks.
        consent.Enabled = code.Enabled = secret.Enabled = !busy && !upToDate; check.Enabled = !busy && !PendingInvitation(); close.Enabled = !busy || backgroundCheck; languages.Enabled = !busy; website.Enabled = !busy; logs.Enabled = !busy && lastLog != null; invitationLink.Enabled = !busy;
        bool visibleProgress = busy && !backgroundCheck;
        progress.Style = visibleProgress ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // A confirmed connection always shows a full bar; otherwise the bar shows the last reached
        // phase.
        progress.Value = upToDate ? 100 : phase;
        progress.Visible = visibleProgress || upToDate;
        UseWaitCursor = visibleProgress;
        consentPanel.BackColor = consent.Checked ? PaleGreen : PaleRed;
        consent.ForeColor = consentPrompt.ForeColor = consent.Checked ? Green : Red;
        consentPrompt.Text = consent.Checked ? (upToDate ? T("Installation and activation complete", "Installation und Aktivierung abgeschlossen", "اكتمل التثبيت والتفعيل") : T("Approved — ready to install", "Zugestimmt — bereit zur Installation", "تمت الموافقة — جاهز للتثبيت")) : T("Tick this box to continue", "Dieses Kästchen zum Fortfahren markieren", "ضع علامة الصح هنا للمتابعة");
        // Hidden while a new connection file is needed, because consent is irrelevant then. After
        // success it stays visible only if the box was ticked.
        consentPanel.Visible = !needsFile && (!upToDate || consent.Checked);
        consentPanel.Invalidate();
    }
    /// <summary>
    /// True only when a new link is required, no manual fields are offered and nothing valid has
    /// been typed. In that case the main button opens the website instead of installing.
    /// </summary>
    bool NeedsConnectionFile() { return requiresInvitation && !manualInvitation && !HasFreshInvitation(); }
    string NewConnectionUrl() { return RelinkUrl + "&lang=" + lang; }
    /// <summary>
    /// Any invitation route or any typed text counts as pending. While pending, probe results are
    /// ignored and the check button, timer and startup check stay idle.
    /// </summary>
    bool PendingInvitation() { return automaticInvitation || manualInvitation || requiresInvitation || code.Text.Trim().Length > 0 || secret.Text.Trim().Length > 0; }
    /// <summary>
    /// Requires a non-empty code, because `ValidInvitation` alone would accept an empty code with
    /// an empty key.
    /// </summary>
    bool HasFreshInvitation() { return code.Text.Trim().Length > 0 && ValidInvitation(code.Text.Trim().ToUpperInvariant(), secret.Text.Trim()); }
    void UpdateInvitationView() { codeLabel.Visible = secretLabel.Visible = code.Visible = secret.Visible = manualInvitation; pairingHint.Visible = !manualInvitation; }
    /// <summary>
    /// Resets to the "needs a new link" state and stops retries. Clearing consent fires its
    /// handler, which may set a state, so the explicit `SetState` after it has the final word.
    /// </summary>
    void RequireNewInvitation(string message, string explanation, bool manual, bool preserveInputs)
    {
        timer.Stop(); finished = false; phase = 0; requiresInvitation = true; existingPairing = false; automaticInvitation = false; manualInvitation = manual;
        // Kept only for a rejected manual entry, so the user can correct a typo instead of
        // retyping.
        if (!preserveInputs) { code.Clear(); secret.Clear(); }
        consent.Checked = false; UpdateInvitationView(); Localize(); SetState(message, explanation, Red); RefreshButtons();
    }
    /// <summary>
    /// Ignored during work, so the invitation flags cannot change under a running install.
    /// </summary>
    void RevealNewInvitation() { if (!busy) RequireNewInvitation("newLink", "newLinkHelp", true, false); }
    /// <summary>
    /// Manual entries keep their fields and stay manual; an automatic invitation is wiped and the
    /// user is sent to the website for a new file.
    /// </summary>
    void InvitationRejected() { RequireNewInvitation("inviteRejected", "inviteRejectedHelp", manualInvitation, manualInvitation); }
    void MarkInstallationComplete()
    {
        // `finished` stays false until a probe confirms the connection. The saved pairing becomes
        // the active route, so later probes are no longer suppressed.
        finished = false; installed = true; phase = 75; requiresInvitation = false; automaticInvitation = false; existingPairing = true; manualInvitation = false;
        // The code and key are cleared together right after use, so `PendingInvitation` turns
        // false and the following probe result is accepted.
        code.Clear(); secret.Clear(); UpdateInvitationView(); Localize();
    }
    /// <summary>
    /// Saves the keys along with the rendered text, so `Localize` can translate the state later.
    /// </summary>
    void SetState(string key, string explanation, Color color) { stateKey = key; detailKey = explanation; state.Text = Message(key); detail.Text = Message(explanation); state.ForeColor = color; }
    /// <summary>
    /// Windows 8.1 is version 6.3, so 6.2 or lower, or a failed call, gives "WINDOWS_VERSION". The
    /// WOW64 variable is read first, so a 32-bit process on 64-bit Windows sees the machine's real
    /// architecture. Any ARM name yields "ARM_UNVALIDATED", and null means supported.
    /// </summary>
    static string Preflight() { try { OSINFO info = new OSINFO(); info.size = (uint)Marshal.SizeOf(typeof(OSINFO)); if (RtlGetVersion(ref info) != 0 || info.major < 6 || (info.major == 6 && info.minor < 3)) return "WINDOWS_VERSION"; string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? ""; return arch.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) >= 0 ? "ARM_UNVALIDATED" : null; } catch { return "PREFLIGHT_FAILED"; } }
    /// <summary>
    /// Wraps a path in double quotes for a command line, removing any embedded quote so the
    /// argument cannot end early.
    /// </summary>
    static string Q(string value) { return "\"" + value.Replace("\"", "") + "\""; }
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so both empty is accepted (no invitation, relying on
    /// the saved link). Otherwise the code must be `XXXX-XXXX` in upper-case letters or digits and
    /// the key 20 to 128 characters from letters, digits, `_` and `-`. "AB12-CD34" with an empty
    /// key is rejected.
    /// </summary>
    static bool ValidInvitation(string c, string s) { return c.Length == 0 && s.Length == 0 || (Regex.IsMatch(c, @"^[A-Z0-9]{4}-[A-Z0-9]{4}$") && Regex.IsMatch(s, @"^[A-Za-z0-9_-]{20,128}$")); }
    /// <summary>
    /// Extracts the embedded zip, rejecting any entry whose resolved path would land outside the
    /// target folder. Entries with an empty name are directories and only get their folder created.
    /// Existing files are overwritten.
    /// </summary>
    static string Extract(string target) { Directory.CreateDirectory(target); using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) { if (input == null) throw new IOException("PAYLOAD_MISSING"); using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read)) foreach (ZipArchiveEntry entry in zip.Entries) { string destination = Path.GetFullPath(Path.Combine(target, entry.FullName)); if (!destination.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("INVALID_ARCHIVE_PATH"); Directory.CreateDirectory(Path.GetDirectoryName(destination)); if (entry.Name.Length > 0) entry.ExtractToFile(destination, true); } } return target; }
    /// <summary>
    /// Extracts at most once per form into a new unique temp folder. `workDir` is set before the
    /// background extraction begins, and `Cleanup` resets it, so the next call extracts again.
    /// </summary>
    Task EnsurePayload() { if (workDir != null) return Task.FromResult<object>(null); string destination = Path.Combine(Path.GetTempPath(), "ConnectZalnonia-" + Guid.NewGuid().ToString("N")); workDir = destination; return Task.Run(() => Extract(destination)); }
    /// <summary>
    /// Runs a child process hidden and without the shell, in the payload folder, with optional
    /// stdin. It returns the exit code after writing the combined output to a timestamped, redacted
    /// log, and throws on timeout.
    /// </summary>
    int Run(string file, string arguments, string logName, int timeout, string input)
    {
        using (Process process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null };
            CapturedOutput output = new CapturedOutput(), error = new CapturedOutput();
            TaskCompletionSource<bool> outputEnd = new TaskCompletionSource<bool>(), errorEnd = new TaskCompletionSource<bool>();
            // A null line marks end of stream, which completes the matching task used for the
            // grace wait below.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data == null) outputEnd.TrySetResult(true); else output.Add(e.Data); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data == null) errorEnd.TrySetResult(true); else error.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                // The stream is closed after one line, so a script reading stdin to the end sees
                // end of input.
                if (input != null) { process.StandardInput.WriteLine(input); process.StandardInput.Close(); }
                // On timeout the whole process tree is killed with taskkill, falling back to
                // killing just the process, and a TimeoutException is thrown, so no log is
                // written.
                if (!process.WaitForExit(timeout)) { try { using (Process killer = new Process()) { killer.StartInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"), "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true }; killer.Start(); killer.WaitForExit(10000); } } catch { try { process.Kill(); } catch { } } throw new TimeoutException("OPERATION_TIMEOUT"); }
                int exitCode = process.ExitCode;
                // Waits at most 1500 ms for end of stream after the process exits. A descendant
                // that inherited the pipes can keep them open much longer, and `RunnerSelfTest`
                // checks that the runner does not wait for it.
                bool completedBeforeGraceEnd = Task.WaitAll(new Task[] { outputEnd.Task, errorEnd.Task }, 1500);
                string content = output.Snapshot() + error.Snapshot();
                if (!completedBeforeGraceEnd) content += "\n[Parent exited; background output handles remained open. Capture stopped after 1500 ms.]\n";
                string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoniaConnect", "SetupLogs");
                Directory.CreateDirectory(logDirectory);
                // Millisecond timestamps keep repeated runs with the same log name from
                // overwriting each other.
                string logPath = Path.Combine(logDirectory, logName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
                // Replaces every run of 20 or more letters, digits, `_` or `-` before writing.
                // Every string the key pattern accepts is such a run, so a key echoed by a child
                // never reaches the log.
                content = Regex.Replace(content, @"[A-Za-z0-9_-]{20,}", "[redacted]"); File.WriteAllText(logPath, content, Encoding.UTF8);
                lastLog = logPath;
                return exitCode;
            }
            finally
            {
                // Stops the asynchronous readers on every exit path, including timeout. An
                // InvalidOperationException from these calls is ignored.
                try { process.CancelOutputRead(); } catch (InvalidOperationException) { }
                try { process.CancelErrorRead(); } catch (InvalidOperationException) { }
            }
        }
    }
    /// <summary>
    /// Runs the bundled status script with its own timeout; the runner allows 20 seconds more (e.g.
    /// 20 gives 40000 ms). `since` uses invariant culture so the decimal separator is always a dot.
    /// </summary>
    Task<int> Probe(int seconds, double since) { return Task.Run(() => Run(Path.Combine(workDir, "runtime", "python.exe"), Q(Path.Combine(workDir, "status_probe.py")) + " --timeout " + seconds + " --since " + since.ToString(CultureInfo.InvariantCulture), "connection", (seconds + 20) * 1000, null)); }
    /// <summary>
    /// Turns a probe exit code into state: 0 connected, 10 unpaired, 13 revoked, 11 not confirmed
    /// yet, 12 status unreadable, anything else a failure. Results are dropped while an invitation
    /// is pending, so an old link's probe cannot undo a relink.
    /// </summary>
    void ConnectionResult(int result)
    {
        if (PendingInvitation()) return;
        // A revoked or unpaired link stops retries and sends the user to get a new connection
        // file.
        if (result == 13) { RequireNewInvitation("revoked", "newLinkHelp", false, false); return; }
        if (result == 10) { RequireNewInvitation("unpaired", "newLinkHelp", false, false); return; }
        finished = result == 0;
        if (finished)
        {
            // Only an install from this session fills the bar. A device that was already connected
            // reports success with an empty bar.
            phase = installed ? 100 : 0;
            SetState(installed ? "active" : "existingActive", "activeHelp", Green);
            timer.Interval = 15000;
            // Keeps watching every 15 seconds, so a later loss of connection turns success back
            // into a warning.
            timer.Start();
            return;
        }
        phase = 0;
        // Codes 11 and 12 after an install in this session become retrying warnings. Without an
        // install they mean offline and need a manual check.
        if (result == 11) SetState(installed ? "pending" : "offline", installed ? "pendingHelp" : "offlineHelp", installed ? Amber : Red);
        else if (result == 12) SetState(installed ? "statusUnavailable" : "offline", installed ? "statusHelp" : "offlineHelp", Red);
        else
        {
            // Unknown codes stop automatic retries, because repeating the same probe is not
            // expected to help.
            timer.Stop();
            SetState("failed", "failedHelp", Red);
            return;
        }
        // After an install, an unconfirmed connection is retried every 5 seconds; before one,
        // retries stop.
        if (installed) { timer.Interval = 5000; timer.Start(); } else timer.Stop();
    }
    /// <summary>
    /// Install flow: extract, check a saved link if there is no invitation, verify the runtime, run
    /// the install script with the invitation on stdin, then probe.
    /// </summary>
    async Task BeginInstall()
    {
        if (busy) return;
        // When only a new file can help, the button opens the relink page instead of installing.
        if (NeedsConnectionFile()) { Open(NewConnectionUrl()); SetState("newLink", "newLinkHelp", Red); return; }
        if (!consent.Checked || issue != null) return;
        // The locals shadow the text box fields from here on and hold the trimmed, upper-cased
        // code and trimmed key.
        string code = this.code.Text.Trim().ToUpperInvariant(), secret = this.secret.Text.Trim();
        if (!ValidInvitation(code, secret) || (requiresInvitation && !HasFreshInvitation())) { SetState("invalid", "invalidHelp", Red); return; }
        // With no invitation and no saved pairing file there is nothing to link with, so the
        // install stops before work begins.
        if (code.Length == 0 && !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalnonia-remote", "device.json"))) { RequireNewInvitation("unpaired", "newLinkHelp", false, false); return; }
        finished = false; phase = 0; busy = true; timer.Stop(); RefreshButtons(); SetState("verify", "", Amber);
        try
        {
            await EnsurePayload();
            // When reusing a saved link, a quick probe runs first, so a revoked or unpaired link
            // stops here instead of reinstalling files. It asks for a new link directly, because
            // `ConnectionResult` drops results in manual mode even with empty fields.
            if (code.Length == 0)
            {
                int probed = await Probe(0, 0);
                if (probed == 10 || probed == 13) { RequireNewInvitation(probed == 13 ? "revoked" : "unpaired", "newLinkHelp", false, false); return; }
            }
            // Any non-zero result from the runtime check goes to the catch below as a failure.
            if (await Task.Run(() => Verify()) != 0) throw new IOException("RUNTIME_CHECK_FAILED");
            phase = 25; SetState("install", "", Amber);
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            // `since` is taken as Unix seconds before the install starts, so the later probe can
            // take it as its start time. The key patterns allow no quotes or backslashes, so plain
            // concatenation produces valid JSON; with no invitation both values are empty.
            double since = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; string input = "{\"code\":\"" + code + "\",\"secret\":\"" + secret + "\"}";
            // The invitation goes through stdin rather than the command line, and the script gets
            // up to 3 minutes.
            int result = await Task.Run(() => Run(ps, "-NoProfile -ExecutionPolicy Bypass -File " + Q(Path.Combine(workDir, "install-standalone.ps1")) + " -ReadInvitationFromStdin", "install", 180000, input));
            // Exit 21 means the invitation was refused. Exit 20 means files were installed but the
            // connection is not confirmed, which is handled below like probe code 11.
            if (result == 21) { InvitationRejected(); return; }
            if (result != 0 && result != 20) throw new IOException("INSTALL_FAILED");
            MarkInstallationComplete();
            if (result == 20) { ConnectionResult(11); return; }
            SetState("connecting", "", Amber); detail.Text = T("Checking the connection. If it cannot be confirmed shortly, you can retry without reinstalling.", "Die Verbindung wird geprüft. Falls sie nicht zeitnah bestätigt wird, können Sie ohne Neuinstallation erneut prüfen.", "جارٍ فحص الاتصال. إذا لم يتأكد خلال لحظات، يمكنك إعادة الفحص دون إعادة التثبيت.");
            // Waits up to 20 seconds for the connection to come up after the install.
            ConnectionResult(await Probe(20, since));
        }
        catch { finished = false; SetState("failed", "failedHelp", Red); Cleanup(); }
        finally { busy = false; RefreshButtons(); }
    }
    /// <summary>
    /// Probes the current link. Automatic checks are background checks, so the window can close
    /// meanwhile, and each step checks `IsDisposed` before touching controls.
    /// </summary>
    async Task CheckConnection(bool automatic = false)
    {
        if (busy || IsDisposed || PendingInvitation()) return;
        busy = true; backgroundCheck = automatic; RefreshButtons();
        // The "connecting" state is shown only for user-started checks; background checks change
        // the display only once they have a result.
        try { await EnsurePayload(); if (IsDisposed) return; if (!automatic) SetState("connecting", "", Amber); int result = await Probe(0, 0); if (!IsDisposed) ConnectionResult(result); }
        catch { if (!IsDisposed) { finished = false; phase = 0; timer.Stop(); SetState("failed", "failedHelp", Red); Cleanup(); } }
        finally { busy = false; backgroundCheck = false; if (!IsDisposed) RefreshButtons(); else Cleanup(); }
    }
    /// <summary>
    /// Deletes the extracted folder. `workDir` is cleared only when deletion succeeds, so a locked
    /// folder is retried on the next cleanup.
    /// </summary>
    void Cleanup() { if (workDir == null) return; try { Directory.Delete(workDir, true); workDir = null; } catch { } }
    /// <summary>
    /// Opens a web page or the log file through the shell; any failure is shown as a failed state.
    /// </summary>
    void Open(string target) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { SetState("failed", "failedHelp", Red); } }
    /// <summary>
    /// Runs the bundled verification script with a one-minute limit; 0 means the runtime is
    /// complete.
    /// </summary>
    int Verify() { return Run(Path.Combine(workDir, "runtime", "python.exe"), Q(Path.Combine(workDir, "verify.py")), "verify", 60000, null); }
    static void Assert(bool result, string name) { if (!result) throw new Exception("SELFTEST: " + name); }
    /// <summary>
    /// Drives two hidden forms through consent, invitation, revoke, relink and Arabic cases by
    /// setting fields and calling handlers directly. Nothing is installed. Every check throws on
    /// failure, and `Main` turns that into a FAIL report.
    /// </summary>
    static int SelfTest(string report)
    {
        // Arguments form a valid automatic invitation, so the first form starts on the automatic
        // enrollment route.
        using (Setup form = new Setup(new[] { "connect", "remote", "https://zalnoniaconnect.example", "AB12-CD34", new string('a', 32) }))
        {
            Assert(!form.consent.Checked && !form.install.Enabled, "unchecked blocks install");
            Assert(form.state.ForeColor == Setup.Red && form.consentPanel.BackColor == Setup.PaleRed && form.consent.ForeColor == Setup.Red, "initial red checkbox area");
            form.consent.Checked = true;
            Assert(form.install.Enabled == (form.issue == null), "checked enables install");
            Assert(form.consentPanel.BackColor == Setup.PaleGreen && form.consent.ForeColor == Setup.Green, "checked green checkbox area");
            form.consent.Checked = false;
            Assert(!form.install.Enabled, "unchecking blocks install");
            Assert(ValidInvitation("AB12-CD34", new string('a', 32)), "invitation accepts valid");
            Assert(!ValidInvitation("AB12-CD34", ""), "partial rejects");
            Assert(!ValidInvitation("AB12-CD34", "bad\";key"), "injection rejects");
            // No install happened yet, so code 11 must give the red offline state, not a success.
            form.ConnectionResult(11);
            Assert(!form.finished && form.state.ForeColor == Setup.Red, "offline cannot succeed");
            // Fields are filled before completing, so the test can see that
            // `MarkInstallationComplete` clears them.
            form.code.Text = "AB12-CD34"; form.secret.Text = new string('a', 32); form.MarkInstallationComplete(); form.ConnectionResult(0); form.RefreshButtons();
            Assert(form.finished && form.state.ForeColor == Setup.Green && !form.install.Enabled, "verified success");
            Assert(form.code.Text.Length == 0 && form.secret.Text.Length == 0, "completed invitation cleared together");
            form.languages.SelectedIndex = 2;
            Assert(form.state.Text == "تم التثبيت والتفعيل" && form.RightToLeftLayout, "Arabic localization");
            form.ConnectionResult(11); form.RefreshButtons();
            Assert(!form.finished, "later loss clears success");
            // After an install, code 11 must keep retrying on the timer with an empty bar.
            Assert(form.phase == 0 && form.timer.Enabled && form.stateKey == "pending", "installed pending state retries without unfinished progress");
            form.busy = true; form.backgroundCheck = true; form.RefreshButtons();
            Assert(form.close.Enabled && !form.UseWaitCursor && form.progress.Style == ProgressBarStyle.Continuous, "background checks keep Close usable without busy animation");
            form.busy = false; form.backgroundCheck = false; form.timer.Stop();
            form.ConnectionResult(13); form.RefreshButtons();
            Assert(form.requiresInvitation && !form.finished && form.phase == 0 && !form.timer.Enabled, "revoked state stops retries and requires a new invitation");
            Assert(!form.consent.Checked && form.install.Enabled && !form.check.Enabled, "revoked primary action opens new linking without restoring credentials");
            // Child controls report `Visible` as false while their form is hidden, so the form is
            // shown, fully transparent and off the taskbar, before checking the consent panel.
            form.ShowInTaskbar = false; form.Opacity = 0; form.Show();
            Assert(form.NeedsConnectionFile() && !form.consentPanel.Visible && form.install.Text == "تنزيل ملف ربط جديد", "relink requests a new file without showing installation consent");
            Assert(form.NewConnectionUrl() == "https://zalnoniaconnect.example/?section=devices&setup=windows&relink=1&lang=ar", "relink opens the Windows setup route in the selected language; My devices stays unchanged");
            // The relink flags make the invitation pending, so this success code must be ignored.
            form.ConnectionResult(0);
            Assert(!form.finished, "stale online state cannot restore revoked link");
            form.RevealNewInvitation(); form.RefreshButtons();
            Assert(form.manualInvitation && form.consentPanel.Visible && form.code.Visible && form.secret.Visible && form.code.Enabled && form.secret.Enabled && !form.install.Enabled, "manual relink restores consent and editable inputs; incomplete invitation cannot install");
            form.code.Text = "EF56-GH78"; form.secret.Text = new string('b', 32); form.consent.Checked = true; form.RefreshButtons();
            Assert(!form.NeedsConnectionFile() && form.install.Enabled == (form.issue == null), "fresh invitation and consent enable normal enrollment");
            form.MarkInstallationComplete(); form.ConnectionResult(0); form.RefreshButtons();
            Assert(!form.requiresInvitation && form.finished && form.state.ForeColor == Setup.Green, "successful fresh enrollment can return to green");
            form.manualInvitation = true; form.code.Text = "EF56-GH78"; form.secret.Text = new string('b', 32);
            form.InvitationRejected();
            Assert(form.requiresInvitation && form.manualInvitation && !form.finished && form.code.Text == "EF56-GH78" && form.secret.Text.Length == 32, "invalid manual invitation retains editable fields");
            form.manualInvitation = false; form.automaticInvitation = true; form.code.Text = "AB12-CD34"; form.secret.Text = new string('a', 32);
            form.InvitationRejected();
            Assert(form.requiresInvitation && !form.manualInvitation && !form.automaticInvitation && form.code.Text.Length == 0 && form.secret.Text.Length == 0 && form.install.Enabled, "invalid private invitation offers new website setup without forcing manual fields");
            Assert(form.state.Text == "دعوة الربط غير صالحة أو منتهية", "invalid or expired invitation title is accurate");
            form.timer.Stop();
        }
        // Second form, with no arguments, covers an existing pairing: read-only success, update
        // after consent, and a manual relink that a stale probe must not overwrite.
        using (Setup form = new Setup(new string[0]))
        {
            form.languages.SelectedIndex = 0;
            form.existingPairing = true; form.requiresInvitation = false; form.automaticInvitation = false; form.manualInvitation = false; form.code.Clear(); form.secret.Clear(); form.installed = false; form.consent.Checked = false;
            form.ConnectionResult(0); form.RefreshButtons();
            Assert(form.finished && !form.installed && form.consent.Enabled && !form.install.Enabled, "read-only online leaves update consent available");
            form.consent.Checked = true; form.RefreshButtons();
            Assert(form.install.Enabled == (form.issue == null) && form.install.Text == "Update and activate", "already connected device can install updated components after consent");
            form.RevealNewInvitation();
            form.code.Text = "EF56-GH78"; form.secret.Text = new string('b', 32); form.consent.Checked = true; form.RefreshButtons();
            form.ConnectionResult(0); form.RefreshButtons();
            Assert(!form.finished && form.requiresInvitation && form.code.Text == "EF56-GH78" && form.secret.Text.Length == 32 && !form.check.Enabled, "old connection probe cannot discard pending manual invitation");
            form.timer.Stop();
        }
        File.WriteAllText(report, "PASS: consent, guided Windows relink route, invitation recovery, revoked-to-relink, read-only online update, pending invitation preservation, Arabic RTL, and connection states. No installation or enrollment performed."); return 0;
    }
    /// <summary>
    /// Helper child for the runner test. It records whether its stdout and stderr are pipes (file
    /// type 3) along with its process id, holds them for 12 seconds, then writes a ".done" marker.
    /// </summary>
    static int HoldInheritedOutput(string marker)
    {
        bool inherited = GetFileType(GetStdHandle(-11)) == 3 && GetFileType(GetStdHandle(-12)) == 3;
        File.WriteAllText(marker, (inherited ? "PIPE_HANDLES_HELD" : "NO_INHERITED_PIPES") + "\n" + Process.GetCurrentProcess().Id);
        Thread.Sleep(12000);
        File.WriteAllText(marker + ".done", "DONE");
        return 0;
    }
    /// <summary>
    /// Middle process for the runner test. It lends its redirected stdout and stderr to a hidden
    /// grandchild and exits soon after, leaving the grandchild holding the pipes.
    /// </summary>
    static int SpawnInheritedOutputHolder(string marker)
    {
        string testBinary = Assembly.GetExecutingAssembly().Location;
        IntPtr outputHandle = GetStdHandle(-11), errorHandle = GetStdHandle(-12);
        Assert(GetFileType(outputHandle) == 3 && GetFileType(errorHandle) == 3, "test parent owns redirected output pipes");
        uint oldOutput, oldError = 0;
        Assert(GetHandleInformation(outputHandle, out oldOutput) && GetHandleInformation(errorHandle, out oldError), "test parent handle flags available");
        // Opens the NUL device for reading to give the grandchild a harmless stdin. An invalid
        // handle value of -1 means the open failed.
        IntPtr nullInput = CreateFileW("NUL", 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (nullInput == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Flag 1 is the inherit bit; the handles must be inheritable, or the grandchild would
            // not receive them.
            Assert(SetHandleInformation(outputHandle, 1, 1) && SetHandleInformation(errorHandle, 1, 1) && SetHandleInformation(nullInput, 1, 1), "test handles made inheritable");
            // The start-info flag makes the child use the three standard handles set here.
            TEST_STARTUPINFO startup = new TEST_STARTUPINFO { cb = (uint)Marshal.SizeOf(typeof(TEST_STARTUPINFO)), dwFlags = 0x00000100, hStdInput = nullInput, hStdOutput = outputHandle, hStdError = errorHandle };
            TEST_PROCESSINFO child;
            // Inheritance is enabled, and the creation flag starts the grandchild with no console
            // window.
            if (!CreateProcessW(testBinary, new StringBuilder(Q(testBinary) + " --runner-hold-stdio " + Q(marker)), IntPtr.Zero, IntPtr.Zero, true, 0x08000000, IntPtr.Zero, Path.GetDirectoryName(marker), ref startup, out child)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The grandchild's handles are not needed, so they are closed at once; the process
            // keeps running.
            CloseHandle(child.hThread); CloseHandle(child.hProcess);
        }
        finally { SetHandleInformation(outputHandle, 1, oldOutput & 1); SetHandleInformation(errorHandle, 1, oldError & 1); CloseHandle(nullInput); }
        // Waits up to 5 seconds for the grandchild's marker and returns 2 if it never appears.
        Stopwatch wait = Stopwatch.StartNew();
        while (!File.Exists(marker) && wait.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        if (!File.Exists(marker)) return 2;
        Console.Out.WriteLine("PARENT_EXIT");
        Console.Error.WriteLine("PARENT_STDERR");
        return 0;
    }
    /// <summary>
    /// Runs the middle process through `Run` with an 8-second limit. It checks that `Run` keeps the
    /// exit code and both streams and returns within 7 seconds, while the grandchild still holds
    /// the pipes and is left running until it finishes.
    /// </summary>
    static int RunnerSelfTest(string report)
    {
        string testDirectory = Path.Combine(Path.GetTempPath(), "ConnectRunnerTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(testDirectory);
        string helperMarker = Path.Combine(testDirectory, "holder.txt");
        using (Setup form = new Setup(new string[0]))
        {
            // Points `Run` at the test folder, which becomes the working directory, without
            // extracting the payload.
            form.workDir = testDirectory;
            Stopwatch stopwatch = Stopwatch.StartNew();
            int exitCode = form.Run(Assembly.GetExecutingAssembly().Location, "--runner-parent-stdio " + Q(helperMarker), "runner-selftest", 8000, null);
            stopwatch.Stop();
            string[] markerLines = File.ReadAllLines(helperMarker);
            Assert(exitCode == 0, "runner preserved parent exit code");
            Assert(markerLines.Length == 2 && markerLines[0] == "PIPE_HANDLES_HELD", "child inherited both output pipes");
            Assert(stopwatch.ElapsedMilliseconds < 7000, "runner returned without waiting for descendant EOF");
            // The grandchild sleeps 12 seconds, so a missing ".done" file proves `Run` returned
            // without waiting for the pipes to close.
            Assert(!File.Exists(helperMarker + ".done"), "descendant still holding output after runner returned");
            string log = File.ReadAllText(form.lastLog);
            Assert(log.Contains("PARENT_EXIT") && log.Contains("PARENT_STDERR"), "runner retained stdout and stderr");
            int helperProcessId = int.Parse(markerLines[1], CultureInfo.InvariantCulture);
            using (Process helper = Process.GetProcessById(helperProcessId))
            {
                Assert(!helper.HasExited, "runner did not kill descendant");
                Assert(helper.WaitForExit(15000), "test child completed its bounded lifetime");
            }
            Assert(File.Exists(helperMarker + ".done"), "test child completed normally");
            File.WriteAllText(report, "PASS: parent exit preserved; stdout/stderr captured; inherited pipe holder survived; runner returned in " + stopwatch.ElapsedMilliseconds + " ms without waiting for EOF. No installation or enrollment performed.");
            form.Cleanup();
            return 0;
        }
    }
    /// <summary>
    /// Chooses the mode from exactly two arguments; anything else opens the wizard with those
    /// arguments. The two runner helper modes are checked before visual styles are set, because
    /// they never show a window.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "--runner-hold-stdio") return HoldInheritedOutput(args[1]);
            if (args.Length == 2 && args[0] == "--runner-parent-stdio") return SpawnInheritedOutputHolder(args[1]);
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--runner-self-test") return RunnerSelfTest(args[1]);
            if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
            if (args.Length == 2 && args[0] == "--verify")
            {
                using (Setup form = new Setup(new string[0]))
                {
                    // Extracts into the given folder, runs the runtime check and writes PASS or
                    // FAIL there.
                    form.workDir = Extract(Path.GetFullPath(args[1]));
                    int result = form.Verify();
                    File.WriteAllText(Path.Combine(form.workDir, "verify-result.txt"), result == 0 ? "PASS" : "FAIL");
                    return result;
                }
            }
            Application.Run(new Setup(args)); return 0;
        }
        catch (Exception ex)
        {
            // In test and verify modes, failures are written to the result file instead of shown,
            // and the exit code is 1.
            if (args.Length == 2 && (args[0] == "--self-test" || args[0] == "--verify" || args[0] == "--runner-self-test" || args[0] == "--runner-parent-stdio" || args[0] == "--runner-hold-stdio"))
            {
                try
                {
                    // For `--verify` the argument is a folder, so the result file goes inside it;
                    // other modes take the report file path directly.
                    string resultFile = args[0] == "--verify" ? Path.Combine(args[1], "verify-result.txt") : args[1];
                    string directory = Path.GetDirectoryName(Path.GetFullPath(resultFile));
                    Directory.CreateDirectory(directory); File.WriteAllText(resultFile, "FAIL: " + ex.GetType().Name + " " + ex.Message);
                }
                catch { }
                return 1;
            }
            // In wizard mode, any startup exception shows a message box and exits with 1.
            MessageBox.Show("Connect Zalnonia could not start. Please download a fresh setup file from zalnoniaconnect.example.", "Connect Zalnonia", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1;
        }
    }
}
