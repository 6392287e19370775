/*
 * xUnit tests that call Installer directly against a temporary folder tree and the current user's
 * real Uninstall registry key. xUnit makes a new instance for each test. The constructor and
 * Dispose both delete the key, and Dispose also removes the temp root, so every test starts with
 * no registration. The Install helper installs into a subfolder of the root and checks that
 * progress finished at 1. The tests cover a fresh install, an upgrade that carries settings over,
 * an uninstall with and without kept data, and the rules FindExisting follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using OopsSetup;
using Xunit;

// Runs Installer as the window does, under Mono: kernel32's profile calls and cmd.exe are the
// stand-ins in stubs/. Shortcuts stay off, since there is no COM here.
public class InstallerTests : IDisposable
{
    /// <summary>
    /// The same key Installer writes, as the registry assertions below confirm.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OopsEnglish";
    /// <summary>
    /// A new Guid per test instance; the "N" format leaves out hyphens.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "oops-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Keeps only the reported fractions and drops the messages, so the helper can check the last
    /// one.
    /// </summary>
    class Steps : List<double>, IProgress<(double f, string s)>
    {
        public void Report((double f, string s) p) => Add(p.f);
    }

    /// <summary>
    /// Passing false avoids a throw when the key is absent; clearing it makes FindExisting start at
    /// null.
    /// </summary>
    public InstallerTests() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    string Install(string name, bool autoFix = false, bool sticky = true, bool mute = false, string hotkey = "^+Space")
    {
        var folder = Path.Combine(root, name);
        var steps = new Steps();
        Installer.Install(new Installer.Options { Folder = folder, AutoFix = autoFix, Sticky = sticky, Mute = mute, FixHotkey = hotkey }, steps);
        // The final report must be exactly 1, which shows Install ran to its end.
        Assert.Equal(1, steps[steps.Count - 1]);
        return folder;
    }

    /// <summary>
    /// The tests read and write this file as UTF-16 (Encoding.Unicode).
    /// </summary>
    static string Ini(string folder) => Path.Combine(folder, "oops-english.ini");

    [Fact]
    public void FreshInstallWritesFilesSettingsAndRegistration()
    {
        var folder = Install("app", autoFix: true, sticky: false, mute: true, hotkey: "!a");
        foreach (var f in new[] { "oops-english.exe", "oops-english.ico", "uninstall.exe", "oops-english.ini" })
            Assert.True(File.Exists(Path.Combine(folder, f)), f);
        // The installed exe must match the embedded "payload.exe" resource in length.
        using (var res = typeof(Installer).Assembly.GetManifestResourceStream("payload.exe"))
            Assert.Equal(res.Length, new FileInfo(Path.Combine(folder, "oops-english.exe")).Length);

        var ex = Installer.FindExisting();
        Assert.Equal(folder, ex.Folder);
        // On a fresh install, settings live in the install folder.
        Assert.Equal(folder, ex.SettingsFolder);
        Assert.True(ex.HasSettings && ex.AutoFix && !ex.Sticky && ex.Mute);
        Assert.Equal("!a", ex.FixHotkey);

        using (var k = Registry.CurrentUser.OpenSubKey(Key))
        {
            Assert.Equal(Installer.Version, k.GetValue("DisplayVersion"));
            Assert.Equal(folder, k.GetValue("InstallLocation"));
            // The path is quoted so that a folder containing spaces still parses, followed by the
            // /uninstall switch.
            Assert.Equal("\"" + Path.Combine(folder, "uninstall.exe") + "\" /uninstall", k.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void UpgradeBringsSettingsAlongWithoutOverwriting()
    {
        var old = Install("old", autoFix: true);
        // An extra line in the old ini shows the file is carried over, not rebuilt.
        File.AppendAllText(Ini(old), "Extra=kept\r\n", Encoding.Unicode);
        File.WriteAllText(Path.Combine(old, "user-words.txt"), "old");
        File.WriteAllText(Path.Combine(old, "ignore-words.txt"), "old");
        var fresh = Path.Combine(root, "new");
        Directory.CreateDirectory(fresh);
        // A word list already in the new folder must survive: carried files don't overwrite
        // existing ones.
        File.WriteAllText(Path.Combine(fresh, "user-words.txt"), "mine");

        Install("new", autoFix: false, mute: true, hotkey: "#x");

        Assert.Equal("mine", File.ReadAllText(Path.Combine(fresh, "user-words.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(fresh, "ignore-words.txt")));
        // The old ini's extra line remains, while the checks below show that the new options
        // replaced the old values.
        Assert.Contains("Extra=kept", File.ReadAllText(Ini(fresh), Encoding.Unicode));
        var ex = Installer.FindExisting();
        Assert.Equal(fresh, ex.SettingsFolder);
        Assert.True(!ex.AutoFix && ex.Mute);
        Assert.Equal("#x", ex.FixHotkey);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UninstallRemovesOnlyItsOwnFiles(bool keepData)
    {
        var folder = Install("app");
        File.WriteAllText(Path.Combine(folder, "user-words.txt"), "x");
        File.WriteAllText(Path.Combine(folder, "foreign.txt"), "x");

        // Uninstall takes no folder, so it finds the installation by itself.
        Installer.Uninstall(keepData, new Steps());

        Assert.False(File.Exists(Path.Combine(folder, "oops-english.exe")));
        Assert.False(File.Exists(Path.Combine(folder, "oops-english.ico")));
        // keepData decides whether the ini and word list stay; foreign.txt stays either way.
        Assert.Equal(keepData, File.Exists(Ini(folder)));
        Assert.Equal(keepData, File.Exists(Path.Combine(folder, "user-words.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "foreign.txt")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        // The helper waits about two seconds before it deletes uninstall.exe.
        var uninstaller = Path.Combine(folder, "uninstall.exe");
        // Polls up to 100 × 100 ms, about 10 s.
        for (int i = 0; i < 100 && File.Exists(uninstaller); i++) Thread.Sleep(100);
        Assert.False(File.Exists(uninstaller));
    }

    [Fact]
    public void FindExistingRules()
    {
        Assert.Null(Installer.FindExisting());

        var folder = Install("app", autoFix: true, sticky: false);
        // With only a section header left, each option falls back to its default, yet HasSettings
        // stays true.
        File.WriteAllText(Ini(folder), "[Settings]\r\n", Encoding.Unicode);
        var ex = Installer.FindExisting();
        Assert.True(ex.HasSettings && !ex.AutoFix && ex.Sticky && !ex.Mute);
        Assert.Equal("^+Space", ex.FixHotkey);

        // With the exe gone, FindExisting returns null even though the ini and registry entry
        // remain.
        File.Delete(Path.Combine(folder, "oops-english.exe"));
        Assert.Null(Installer.FindExisting());
    }
}
