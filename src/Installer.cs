/*
 * Installs and removes the app for the current user only, using HKCU keys and per-user folders.
 * Install stops running copies, extracts the embedded payload, copies the running setup executable
 * in as uninstall.exe, carries over settings from a previous copy, writes the ini, creates
 * shortcuts and registers an uninstall entry. FindExisting locates a previous copy through that
 * uninstall entry or the startup shortcut's target, and reads its ini settings for the caller.
 * Uninstall reads the same entry, deletes only known file names and shortcuts that point into the
 * folder, then starts a hidden cmd process to remove uninstall.exe and the folder after this
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace OopsSetup
{
    /// <summary>
    /// The whole install/uninstall safety story. Only ever writes or deletes
    /// oops-related names inside the chosen folder, never other
    /// files there. HKCU keys and owned shortcuts only. Never elevates.
    /// Settings survive a new version and, if they live in another folder,
    /// are brought along.
    /// </summary>
    internal static class Installer
    {
        public const string Version = "1.2.0";
        public const string AppExe = "oops-english.exe";
        const string AppName = "אופס, אנגלית";
        const string ProcessName = "oops-english";
        const string UninstallExe = "uninstall.exe";
        const string StartupLinkName = "oops-english.lnk";
        /// <summary>
        /// Uninstall entry under HKCU; Install writes it, FindExisting and Uninstall read its
        /// InstallLocation, and Uninstall deletes it.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OopsEnglish";

        /// <summary>
        /// Unicode Win32 profile functions; IniRead and IniWrite use them for the Settings section
        /// of the ini.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder buf, int size, string file);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool WritePrivateProfileString(string section, string key, string val, string file);

        /// <summary>Where to put it by default: per-user, no admin required.</summary>
        public static string DefaultFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "OopsEnglish");

        /// <summary>
        /// Unlike the Start menu and desktop links, the startup link has a fixed name, which
        /// FindExisting uses to find an older copy.
        /// </summary>
        static string StartupLink => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupLinkName);
        static string StartMenuLink => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
        static string DesktopLink => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

        public class Existing
        {
            public string Folder;          // install location from the uninstall key, if a real install exists
            public string SettingsFolder;  // wherever the ini actually is — may be another copy that was moved away
            public bool HasSettings, AutoFix, Mute;
            public string FixHotkey;
            /// <summary>
            /// Starts true, matching the "1" default IniRead uses for BubbleSticky, so an install
            /// without settings reports sticky.
            /// </summary>
            public bool Sticky = true;
        }

        public static Existing FindExisting()
        {
            string loc = null;
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                loc = k?.GetValue("InstallLocation") as string;
            // A registered location only counts while the app executable still exists there.
            if (loc != null && !File.Exists(Path.Combine(loc, AppExe))) loc = null;

            // find the copy the old shortcut points at, even if it later got moved
            string fromLink = null;
            try
            {
                if (File.Exists(StartupLink))
                {
                    string t = ShortcutTarget(StartupLink);
                    if (!string.IsNullOrEmpty(t) && File.Exists(t)) fromLink = Path.GetDirectoryName(t);
                }
            }
            catch { }

            // Prefers the registered folder over the shortcut's folder, and takes whichever first
            // holds an ini; neither holding one leaves SettingsFolder null.
            string fromDisk = new[] { loc, fromLink }.FirstOrDefault(f => f != null
                && File.Exists(Path.Combine(f, "oops-english.ini")));
            // A registered install with no ini still returns an Existing, with HasSettings false
            // and the field defaults.
            if (loc == null && fromDisk == null) return null;

            var ex = new Existing { Folder = loc, SettingsFolder = fromDisk };
            if (fromDisk != null)
            {
                string ini = Path.Combine(fromDisk, "oops-english.ini");
                ex.HasSettings  = true;
                // Any stored value other than "0" counts as on; a missing key falls back to the
                // given default.
                ex.AutoFix      = IniRead(ini, "AutoFix", "0") != "0";
                ex.Sticky       = IniRead(ini, "BubbleSticky", "1") != "0";
                ex.Mute         = IniRead(ini, "Mute", "0") != "0";
                ex.FixHotkey    = IniRead(ini, "FixHotkey", "^+Space");
            }
            return ex;
        }

        public class Options
        {
            public string Folder;
            public string FixHotkey;
            public bool AutoFix, Sticky, Mute;
            public bool Startup, StartMenu, Desktop;
        }

        public static void Install(Options o, IProgress<(double f, string s)> progress)
        {
            progress.Report((0.1, "סוגרים גרסה פתוחה, אם יש"));
            // Running copies are stopped first, since a running executable cannot be overwritten
            // by Extract.
            StopRunning();

            progress.Report((0.3, "מעתיקים קבצים"));
            Directory.CreateDirectory(o.Folder);
            Extract("payload.exe", Path.Combine(o.Folder, AppExe));
            Extract("payload.ico", Path.Combine(o.Folder, "oops-english.ico"));
            string me = Process.GetCurrentProcess().MainModule.FileName;
            string destUninst = Path.Combine(o.Folder, UninstallExe);
            // Running from the destination uninstall.exe itself, copying onto the same file is
            // skipped.
            if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(destUninst), StringComparison.OrdinalIgnoreCase))
                File.Copy(me, destUninst, true);
            System.Threading.Thread.Sleep(250);

            progress.Report((0.5, "שומרים את ההגדרות שלכם"));
            // Called before the registry entry is rewritten, so it still finds the previous
            // install or the startup shortcut's old target.
            var prev = FindExisting();
            if (prev?.SettingsFolder != null && !SameFolder(prev.SettingsFolder, o.Folder))
                foreach (var f in SettingsFiles(prev.SettingsFolder))
                {
                    string dest = Path.Combine(o.Folder, Path.GetFileName(f));
                    // Files already in the new folder win; only missing ones are copied.
                    if (!File.Exists(dest)) File.Copy(f, dest);
                }

            string ini = Path.Combine(o.Folder, "oops-english.ini");
            // Creating the file as UTF-16 with a byte order mark makes the Unicode profile API
            // keep writing it as UTF-16 instead of creating an ANSI file.
            if (!File.Exists(ini)) File.WriteAllText(ini, "[Settings]\r\n", Encoding.Unicode);
            IniWrite(ini, "AutoFix",      o.AutoFix ? "1" : "0");
            IniWrite(ini, "BubbleSticky", o.Sticky  ? "1" : "0");
            IniWrite(ini, "Mute",         o.Mute    ? "1" : "0");
            IniWrite(ini, "FixHotkey",    o.FixHotkey);
            System.Threading.Thread.Sleep(250);

            progress.Report((0.75, "יוצרים קיצורי דרך"));
            string target = Path.Combine(o.Folder, AppExe);
            // Passing false removes an existing shortcut that belongs to this install, so an
            // unticked option also undoes an earlier choice.
            SetShortcut(StartupLink,   o.Startup,   target, o.Folder);
            SetShortcut(StartMenuLink, o.StartMenu, target, o.Folder);
            SetShortcut(DesktopLink,   o.Desktop,   target, o.Folder);
            System.Threading.Thread.Sleep(250);

            progress.Report((0.92, "רושמים את ההתקנה ב-Windows"));
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("DisplayIcon", target);
                k.SetValue("Publisher", AppName);
                k.SetValue("InstallLocation", o.Folder);
                // Quoted path plus "/uninstall", the argument App checks to open the window in
                // uninstall mode.
                k.SetValue("UninstallString", "\"" + destUninst + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in KB, each file truncated separately: a 2,050,000-byte app and a
                // 300,000-byte uninstaller give 2001 + 292 = 2293.
                k.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024 + new FileInfo(destUninst).Length / 1024),
                           RegistryValueKind.DWord);
            }
            progress.Report((1, "סיימנו"));
        }

        public static void Launch(string folder)
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(folder, AppExe)) { WorkingDirectory = folder, UseShellExecute = true }); }
            catch { }
        }

        // ---------- uninstall ----------
        public static void Uninstall(bool keepData, IProgress<(double f, string s)> progress)
        {
            string folder;
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                folder = k?.GetValue("InstallLocation") as string;
            // Without a registry entry, the folder the uninstaller runs from is used.
            if (string.IsNullOrEmpty(folder))
                folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            progress.Report((0.2, "סוגרים את הכלי"));
            StopRunning();
            System.Threading.Thread.Sleep(200);

            progress.Report((0.5, "מסירים קיצורי דרך"));
            foreach (var link in new[] { StartupLink, StartMenuLink, DesktopLink })
                if (File.Exists(link) && PointsInto(link, folder)) File.Delete(link);

            progress.Report((0.75, "מוחקים קבצים"));
            foreach (var f in new[] { AppExe, "oops-english.ico" })
                TryDelete(Path.Combine(folder, f));
            // With keepData the ini and word-list files stay, so the final rmdir leaves the folder
            // in place.
            if (!keepData)
                foreach (var f in SettingsFiles(folder)) TryDelete(f);

            // Passing false means no exception when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

            // the running uninstaller locks itself — hand it off to a helper to finish
            string self = Path.Combine(folder, UninstallExe);
            // The three localhost pings delay the deletion about two seconds so this process can
            // exit and release uninstall.exe; rmdir without /s removes the folder only if it is
            // empty.
            string cmd = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\" & rmdir \"" + folder + "\"";
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false,
                                                                 WindowStyle = ProcessWindowStyle.Hidden });
            progress.Report((1, "סיימנו"));
        }

        // ---------- helpers ----------
        static IEnumerable<string> SettingsFiles(string folder)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            return Directory.GetFiles(folder, "oops-english.ini")
                    .Concat(Directory.GetFiles(folder, "user-*.txt"))
                    .Concat(Directory.GetFiles(folder, "ignore-*.txt"));
        }

        static bool SameFolder(string a, string b)
        {
            // Trimming trailing backslashes makes "C:\Apps\X\" equal "c:\apps\x".
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        static void StopRunning()
        {
            foreach (var p in Process.GetProcessesByName(ProcessName))
            {
                // Waits up to 3 seconds per process; failures to kill are ignored.
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
        }

        static void Extract(string resource, string dest)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (var f = File.Create(dest)) s.CopyTo(f);
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        static void SetShortcut(string link, bool want, string target, string workDir)
        {
            if (!want)
            {
                // The existing shortcut is left alone when it points at some other program.
                if (File.Exists(link) && PointsInto(link, workDir)) File.Delete(link);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            ShellLink.Create(link, target, workDir,
                "מזהה הקלדה בשפה הלא נכונה ומציע תיקון");
        }

        static string ShortcutTarget(string link) => ShellLink.Target(link);

        // only touch a shortcut that points into the folder or at the app itself
        static bool PointsInto(string link, string folder)
        {
            try
            {
                string t = ShortcutTarget(link);
                // A shortcut with an empty target, or one that cannot be read, is treated as
                // belonging to the folder and is therefore deleted by callers.
                return string.IsNullOrEmpty(t) || SameFolder(Path.GetDirectoryName(t), folder)
                    || Path.GetFileName(t).Equals(AppExe, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        static string IniRead(string file, string key, string def)
        {
            var sb = new StringBuilder(512);
            // Reads from the Settings section into a 512-character buffer.
            GetPrivateProfileString("Settings", key, def, sb, sb.Capacity, file);
            return sb.ToString();
        }
        static void IniWrite(string file, string key, string val) => WritePrivateProfileString("Settings", key, val, file);

        /// <summary>"^+Space" -> ["Ctrl","Shift","Space"]</summary>
        public static List<string> HotkeyParts(string hk)
        {
            var parts = new List<string>();
            int i = 0;
            // Scans leading modifier symbols; '<', '>', '*', '~' and '$' are skipped without
            // adding a part. For "<^>!x": Ctrl, Alt, then the key "x".
            for (; i < hk.Length && "^!+#<>*~$".IndexOf(hk[i]) >= 0; i++)
                switch (hk[i])
                {
                    case '^': parts.Add("Ctrl");  break;
                    case '!': parts.Add("Alt");   break;
                    case '+': parts.Add("Shift"); break;
                    case '#': parts.Add("Win");   break;
                }
            string key = hk.Substring(i);
            // A single-character key is uppercased, so "x" becomes "X"; "^+" alone ends with an
            // empty part.
            parts.Add(key.Length == 1 ? key.ToUpperInvariant() : key);
            return parts;
        }

        /// <summary>
        /// Joins the parts with "+", e.g. "&lt;^&gt;!x" gives "Ctrl+Alt+X".
        /// </summary>
        public static string HotkeyLabel(string hk) => string.Join("+", HotkeyParts(hk));
    }
}
