using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The wizard's jobs, driven as a user would: the form built from the arguments as `Main` builds it,
/// consent ticked, buttons clicked, and the message loop pumped until the work ends. The Connect
/// service stand-in and the home folder are temporary (test.sh sets HOME), never the real ones.
/// </summary>
public class WizardTests : IDisposable
{
    const string Code = "AB12-CD34";
    static readonly string Key = new string('k', 32);
    readonly string service = Path.Combine(Path.GetTempPath(), "ZalnoniaService-" + Guid.NewGuid().ToString("N"));
    readonly List<Setup> forms = new List<Setup>();
    readonly string pairing = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalnonia-remote", "device.json");

    /// <summary>
    /// Sets up what stubs/start sets up: PATH with the PowerShell tool and stubs/windows as the
    /// working directory, against which Mono resolves PowerShell's path.
    /// </summary>
    static WizardTests()
    {
        string root = Path.GetDirectoryName(typeof(WizardTests).Assembly.Location);
        while (!Directory.Exists(Path.Combine(root, "stubs", "windows"))) root = Path.GetDirectoryName(root);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, ".tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.SetCurrentDirectory(Path.Combine(root, "stubs", "windows"));
    }

    /// <summary>
    /// A new, empty Connect service for each test, and no saved pairing.
    /// </summary>
    public WizardTests()
    {
        Assert.True(pairing.StartsWith(Path.GetTempPath()), "run the tests with a temporary HOME, as test.sh does");
        Environment.SetEnvironmentVariable("ZALNONIA_SERVICE", service);
        Directory.CreateDirectory(Path.Combine(service, "invitations"));
        Directory.CreateDirectory(Path.Combine(service, "devices"));
        if (Directory.Exists(Path.GetDirectoryName(pairing))) Directory.Delete(Path.GetDirectoryName(pairing), true);
    }

    /// <summary>
    /// Closing, unlike disposing, stops the form's timer and deletes its extracted folder.
    /// </summary>
    public void Dispose()
    {
        foreach (Setup form in forms) if (!form.IsDisposed) form.Close();
        Directory.Delete(service, true);
    }

    void Issue(string code, string key) { File.WriteAllText(Path.Combine(service, "invitations", code), key); }

    /// <summary>
    /// A device paired earlier, in the given state at the service.
    /// </summary>
    void Paired(string state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pairing));
        File.WriteAllText(pairing, "{\"device\":\"d1\"}");
        SetDevice(state);
    }

    void SetDevice(string state) { File.WriteAllText(Path.Combine(service, "devices", "d1"), state); }

    static T Field<T>(Setup form, string name) { return (T)typeof(Setup).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    static string State(Setup form) { return Field<Label>(form, "state").Text; }

    /// <summary>
    /// Shows the form with the synchronization context that `Application.Run` would install, so the
    /// handlers' awaits come back to this thread.
    /// </summary>
    Setup Open(params string[] args)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Setup form = new Setup(args);
        forms.Add(form);
        form.Show();
        return form;
    }

    static void Pump(Func<bool> done, int seconds = 60)
    {
        Stopwatch wait = Stopwatch.StartNew();
        while (!done() && wait.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
    }

    static void PumpUntilState(Setup form, string expected, int seconds = 60)
    {
        Pump(() => State(form) == expected && !Field<bool>(form, "busy"), seconds);
        Assert.Equal(expected, State(form));
    }

    /// <summary>
    /// Ticks consent and clicks the main button, then pumps until the install has ended.
    /// </summary>
    static void Install(Setup form)
    {
        Field<CheckBox>(form, "consent").Checked = true;
        Field<Button>(form, "install").PerformClick();
        Pump(() => !Field<bool>(form, "busy"), 240);
    }

    [Fact]
    public void PrivateInvitationFromArgumentsInstallsOnce()
    {
        Issue(Code, Key);
        string[] args = { "connect", "remote", "https://zalnoniaconnect.example", Code, Key };
        Setup form = Open(args);
        Field<CheckBox>(form, "consent").Checked = true;
        Field<Button>(form, "install").PerformClick();
        form.Close();
        Assert.False(form.IsDisposed, "Close during an install is refused");
        Pump(() => !Field<bool>(form, "busy"), 240);
        Assert.Equal("Installed and activated", State(form));
        Assert.Equal(100, Field<ProgressBar>(form, "progress").Value);
        string extracted = Field<string>(form, "workDir");
        Assert.True(Directory.Exists(extracted));
        form.Close();
        Assert.False(Directory.Exists(extracted), "closing deletes the extracted folder");
        Assert.True(File.Exists(pairing));
        Assert.False(File.Exists(Path.Combine(service, "invitations", Code)), "enrolment uses the invitation up");
        Setup again = Open(args);
        Install(again);
        Assert.Equal("Invalid or expired pairing invitation", State(again));
    }

    [Fact]
    public void TypedInvitationNeedsAValidKey()
    {
        Issue(Code, Key);
        Setup form = Open("connect");
        Field<TextBox>(form, "code").Text = Code;
        Field<TextBox>(form, "secret").Text = "short";
        Field<CheckBox>(form, "consent").Checked = true;
        Assert.False(Field<Button>(form, "install").Enabled);
        Field<TextBox>(form, "secret").Text = Key;
        Assert.True(Field<Button>(form, "install").Enabled);
        Install(form);
        Assert.Equal("Installed and activated", State(form));
    }

    [Fact]
    public void SavedPairingIsCheckedAndRevocationAsksForANewFile()
    {
        Paired("online");
        Setup form = Open();
        PumpUntilState(form, "Already connected");
        SetDevice("revoked");
        Field<Button>(form, "check").PerformClick();
        PumpUntilState(form, "This saved link is no longer authorized");
        Assert.Equal("Get new connection file", Field<Button>(form, "install").Text);
        Setup manual = Open("connect");
        Install(manual);
        Assert.Equal("This saved link is no longer authorized", State(manual));
    }

    [Fact]
    public void OfflineDeviceIsRetriedUntilOnline()
    {
        Paired("offline");
        Setup form = Open();
        PumpUntilState(form, "Not activated — connection not confirmed");
        Install(form);
        Assert.Equal("Installed — waiting for connection confirmation", State(form));
        SetDevice("online");
        PumpUntilState(form, "Installed and activated", 30);
    }
}
