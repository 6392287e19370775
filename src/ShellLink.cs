using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace OopsSetup
{
    /// <summary>
    /// .lnk files through the Windows shell's own link object, which keeps Unicode paths intact:
    /// the Start-menu and desktop link names are Hebrew.
    /// </summary>
    internal static class ShellLink
    {
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class CShellLink { }

        // Slots that are never called are declared bare, only to keep the vtable order.
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, int flags);
            void GetIDList(); void SetIDList(); void GetDescription();
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
            void GetWorkingDirectory();
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments(); void SetArguments(); void GetHotkey(); void SetHotkey(); void GetShowCmd();
            void SetShowCmd(); void GetIconLocation(); void SetIconLocation(); void SetRelativePath(); void Resolve();
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>Writes the link, replacing one that is already there.</summary>
        public static void Create(string link, string target, string workDir, string description)
        {
            var l = (IShellLinkW)new CShellLink();
            l.SetPath(target);
            l.SetWorkingDirectory(workDir);
            l.SetDescription(description);
            ((IPersistFile)l).Save(link, true);
        }

        public static string Target(string link)
        {
            var l = (IShellLinkW)new CShellLink();
            ((IPersistFile)l).Load(link, 0); // STGM_READ
            var sb = new StringBuilder(260);
            l.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            return sb.ToString();
        }
    }
}
