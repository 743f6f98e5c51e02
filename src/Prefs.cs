/*
 * Keeps the KeepReady choice as a DWORD under the app's key in HKEY_CURRENT_USER, and hands
 * StartWithWindows on to Installer.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelvoMex {
    /// <summary>The ⋯ menu's two choices, kept in the registry.</summary>
    static class Prefs {
        // The app's own key, which Installer.RemoveAll deletes.
        const string Key = @"Software\" + Installer.AppName;

        public static bool KeepReady {
            get {
                // A missing key or value, a value of another kind, or any registry error reads as
                // false; write errors are ignored.
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k != null && (k.GetValue("KeepReady") as int? ?? 0) != 0; }
                catch { return false; }
            }
            set {
                try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("KeepReady", value ? 1 : 0, RegistryValueKind.DWord); }
                catch { }
            }
        }

        public static bool StartWithWindows {
            get { return Installer.StartWithWindows; }
            set { Installer.SetStartWithWindows(value, Application.ExecutablePath); }
        }
    }
}
