/*
 * Registers and unregisters the app for the current user only: every registry write goes under
 * HKEY_CURRENT_USER and the files live in the per-user Local AppData Programs folder. RegisterPdf
 * and RegisterPictures each build a ProgID and share the Applications and Capabilities keys.
 * Shortcuts and SendTo make links through shell COM automation, and WriteUninstallEntry and
 * SetStartWithWindows add the Apps entry and the Run value. RemoveAll undoes each of these by the
 * same key paths and value names, so a name changed in one place must change in both. The Ask
 * methods only open Windows' own chooser and never set a default themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace TelvoMex {
  /// <summary>Registers the app so Windows treats it like a real installed program:
  /// an entry under Settings → Apps, Start Menu/desktop shortcuts, an uninstaller,
  /// and (optionally) the .pdf file association and Start with Windows.</summary>
  internal static class Installer {
    /// <summary>
    /// AppName is also the value name under Run and RegisteredApplications, the Software subkey
    /// name and the process name StopOthers searches for, so renaming it moves all of these at
    /// once.
    /// </summary>
    public const string AppName = "TelvoMex";
    public const string Version = "1.0";
    /// <summary>
    /// WriteUninstallEntry fills this key and RemoveAll deletes its whole tree.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelvoMex";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// RegisterPictures advertises these extensions and RemoveAll walks the same list, so an entry
    /// added here is both registered and cleaned up.
    /// </summary>
    static readonly string[] PictureTypes = { ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico" };

    [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    public static string Dir {
      // Exe, the uninstall entry, the icon copy and DeleteFolderAfterExit all derive their paths
      // from this folder.
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\TelvoMex"); }
    }
    public static string Exe { get { return Path.Combine(Dir, "TelvoMex.exe"); } }
    static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TelvoMex.lnk"); } }
    static string SendToLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "TelvoMex (make PDF).lnk"); } }
    public static bool HasSendTo { get { return File.Exists(SendToLink); } }

    public static void SendTo(bool on) {
      // The link passes /topdf, so the exe gets that switch ahead of the files Explorer appends.
      if (on) MakeLink(SendToLink, Exe, "Make one PDF from the selected pictures", "/topdf");
      else TryDelete(SendToLink);
    }
    static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TelvoMex.lnk"); } }

    /// <summary>
    /// Installed means only that the exe exists at the fixed path; registry state is not checked.
    /// </summary>
    public static bool IsInstalled { get { return File.Exists(Exe); } }

    // --- file association: make TelvoMex *offered* as a PDF app, never forcing it ---
    // We add ourselves to the "Open with" list and declare ourselves as capable.
    public static void RegisterPdf(string exe) {
      // Both the exe path and %1 are quoted, so paths with spaces arrive as single arguments.
      string cmd = "\"" + exe + "\" \"%1\"";
      // When the icon resource is absent or cannot be copied, WriteFileIcon returns null and the
      // exe's own icon at index 0 is used.
      string ico = WriteFileIcon() ?? "\"" + exe + "\",0";
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\TelvoMex.pdf")) {
        k.SetValue("", "PDF document");
        using (RegistryKey ik = k.CreateSubKey("DefaultIcon")) ik.SetValue("", ico);
        using (RegistryKey ck = k.CreateSubKey(@"shell\open\command")) ck.SetValue("", cmd);
      }
      // Only the value's name matters, so it is written with empty data of kind None; this adds
      // the ProgID to the Open with list for .pdf without replacing the current default.
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
        k.SetValue("TelvoMex.pdf", new byte[0], RegistryValueKind.None);
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\TelvoMex.exe")) {
        k.SetValue("FriendlyAppName", AppName);
        using (RegistryKey ck = k.CreateSubKey(@"shell\open\command")) ck.SetValue("", cmd);
        using (RegistryKey tk = k.CreateSubKey("SupportedTypes")) tk.SetValue(".pdf", "");
      }
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\" + AppName + @"\Capabilities")) {
        k.SetValue("ApplicationName", AppName);
        k.SetValue("ApplicationDescription", "Fast PDF viewer");
        using (RegistryKey fk = k.CreateSubKey("FileAssociations")) fk.SetValue(".pdf", "TelvoMex.pdf");
      }
      // This value must be the exact path of the Capabilities key written just above.
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        k.SetValue(AppName, @"Software\TelvoMex\Capabilities");
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    // --- picture association, same treatment as PDF ---
    public static void RegisterPictures(string exe) {
      string cmd = "\"" + exe + "\" \"%1\"";
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\TelvoMex.image")) {
        k.SetValue("", "Picture");
        using (RegistryKey ik = k.CreateSubKey("DefaultIcon")) ik.SetValue("", "\"" + exe + "\",0");
        using (RegistryKey ck = k.CreateSubKey(@"shell\open\command")) ck.SetValue("", cmd);
      }
      // These keys are also written by RegisterPdf; CreateSubKey opens them if present and creates
      // them otherwise, so the two register methods work in either order.
      using (RegistryKey tk = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\TelvoMex.exe\SupportedTypes")) {
        using (RegistryKey fk = Registry.CurrentUser.CreateSubKey(@"Software\" + AppName + @"\Capabilities\FileAssociations")) {
          foreach (string ext in PictureTypes) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids"))
              k.SetValue("TelvoMex.image", new byte[0], RegistryValueKind.None);
            // Each extension ends up in three places: its own OpenWithProgids, SupportedTypes and
            // Capabilities\FileAssociations.
            tk.SetValue(ext, "");
            fk.SetValue(ext, "TelvoMex.image");
          }
        }
      }
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Asks the user to pick the default picture app in native UI: the Win32
    /// "Open With" dialog on a picture, or the Settings default apps page if that fails.</summary>
    public static void AskPictureDefault(string anyPicture) {
      string p = anyPicture;
      // With no usable picture path, a placeholder picture is written to the temp folder so the
      // chooser has a file to act on.
      if (string.IsNullOrEmpty(p) || !File.Exists(p)) {
        p = Path.Combine(Path.GetTempPath(), "TelvoMex picture.jpg");
        try {
          // A 640 by 400 red bitmap with one line of white text is saved as JPEG; any failure is
          // swallowed and the chooser is still launched on that path.
          using (var bmp = new System.Drawing.Bitmap(640, 400)) {
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var f = new System.Drawing.Font("Segoe UI", 28f)) {
              g.Clear(System.Drawing.Color.FromArgb(220, 38, 38));
              g.DrawString("TelvoMex shows your pictures", f, System.Drawing.Brushes.White, 40, 160);
            }
            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Jpeg);
          }
        } catch {}
      }
      // If rundll32 cannot be started, the Settings default apps page is opened instead; a failure
      // of both is silent.
      try { Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + p); }
      catch { try { Process.Start("ms-settings:defaultapps"); } catch {} }
    }

    // Document icon for the .pdf association, copied out of the exe into the install folder.
    static string WriteFileIcon() {
      try {
        // The resource name must match the embedded name exactly; a null stream means it is not
        // embedded and the caller falls back.
        using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("PdfFile.ico")) {
          if (s == null) return null;
          // The folder is created when missing, and any existing icon file is overwritten.
          Directory.CreateDirectory(Dir);
          string f = Path.Combine(Dir, "PdfFile.ico");
          using (FileStream o = File.Create(f)) s.CopyTo(o);
          return f;
        }
      } catch { return null; }
    }

    /// <summary>Opens Windows' "how do you want to open a .pdf" list on the actual file,
    /// so the user confirms the set the supported way.</summary>
    public static void AskDefault(string anyPdf) {
      string f = anyPdf;
      if (string.IsNullOrEmpty(f) || !File.Exists(f)) {
        // No PDF at hand: write a welcome PDF to ask on.
        f = Path.Combine(Path.GetTempPath(), "Welcome to TelvoMex.pdf");
        // The welcome PDF overwrites any earlier copy; a write failure is ignored and the chooser
        // is still opened on that path.
        try { File.WriteAllBytes(f, WelcomePdf()); } catch {}
      }
      try { Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + f); }
      catch { try { Process.Start("ms-settings:defaultapps"); } catch {} }
    }

    public static bool StartWithWindows {
      get {
        // Enabled means the Run key has a value named AppName, whatever its data; a missing key or
        // a read error counts as off.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(AppName) != null; }
        catch { return false; }
      }
    }
    public static void SetStartWithWindows(bool on, string exe) {
      try {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
          // The Run entry starts the exe with /background; DeleteValue with false does not throw
          // when the value is absent, and every other error is swallowed.
          if (on) k.SetValue(AppName, "\"" + exe + "\" /background");
          else k.DeleteValue(AppName, false);
        }
      } catch {}
    }

    /// <summary>Writes the entry Settings → Apps lists. Idempotent.</summary>
    public static void WriteUninstallEntry(long sizeBytes) {
      // Repeat calls are harmless because CreateSubKey opens the existing key and SetValue
      // overwrites each value.
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
        k.SetValue("DisplayName", "TelvoMex — PDF viewer");
        k.SetValue("DisplayVersion", Version);
        k.SetValue("Publisher", AppName);
        k.SetValue("DisplayIcon", "\"" + Exe + "\",0");
        k.SetValue("InstallLocation", Dir);
        k.SetValue("UninstallString", "\"" + Exe + "\" /uninstall");
        k.SetValue("QuietUninstallString", "\"" + Exe + "\" /uninstall /quiet");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes: 5,242,880 bytes gives 5120, and anything under 1024 bytes
        // would give 0, so it is raised to 1.
        k.SetValue("EstimatedSize", (int)Math.Max(1, sizeBytes / 1024), RegistryValueKind.DWord);
        // InstallDate is local time in yyyyMMdd form and is rewritten on every call.
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
      }
    }

    /// <summary>Always makes the Start Menu link; the desktop link is made or removed.</summary>
    public static void Shortcuts(bool desktop) {
      // The Start Menu link is rebuilt on every call; only the desktop link follows the flag.
      MakeLink(StartMenuLink, Exe, "Fast PDF viewer");
      if (desktop) MakeLink(DesktopLink, Exe, "Fast PDF viewer");
      else TryDelete(DesktopLink);
    }
    public static bool HasDesktopLink { get { return File.Exists(DesktopLink); } }

    /// <summary>
    /// Each step has its own try or tolerant call, so one failure or missing item does not stop the
    /// rest.
    /// </summary>
    public static void RemoveAll() {
      TryDelete(StartMenuLink);
      TryDelete(DesktopLink);
      TryDelete(SendToLink);
      SetStartWithWindows(false, Exe);
      // These trees belong to this app alone and are deleted whole; the shared keys below lose
      // only the values this app added.
      foreach (string key in new[] { @"Software\Classes\TelvoMex.pdf", @"Software\Classes\TelvoMex.image", @"Software\Classes\Applications\TelvoMex.exe", @"Software\" + AppName, UninstallKey }) {
        try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch {}
      }
      try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true)) if (k != null) k.DeleteValue("TelvoMex.pdf", false); } catch {}
      foreach (string ext in PictureTypes) {
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids", true)) if (k != null) k.DeleteValue("TelvoMex.image", false); } catch {}
      }
      try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true)) if (k != null) k.DeleteValue(AppName, false); } catch {}
      // The same shell notification as after registration, so removals show up too.
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Closes other running copies of the installed exe, excluding this process:
    /// first asks them to close, then kills what is still running.</summary>
    public static void StopOthers() {
      int me = Process.GetCurrentProcess().Id;
      // The name is matched without extension, so other programs with the same name are filtered
      // by full path below.
      foreach (Process q in Process.GetProcessesByName(AppName)) {
        if (q.Id == me) continue;
        try {
          string f = q.MainModule.FileName;
          // Only copies at exactly Exe, compared ignoring case, are touched; MainModule throws for
          // processes this one cannot inspect, and the catch below skips them.
          if (!string.Equals(f, Exe, StringComparison.OrdinalIgnoreCase)) continue;
          // CloseMainWindow returns false when the process has no main window, so such copies go
          // straight to Kill; a copy that closes within 1.5 seconds is left alone.
          if (q.CloseMainWindow() && q.WaitForExit(1500)) continue;
          q.Kill();
          q.WaitForExit(3000);
        } catch {} // someone else's, or access denied: leave it
      }
    }

    /// <summary>We cannot delete our own folder while running, so hand the job to a
    /// tiny hidden helper that waits a moment before deleting.</summary>
    public static void DeleteFolderAfterExit() {
      // ping sends three echoes about a second apart to the local machine, which gives roughly two
      // seconds for this process to exit and release its files before rmdir removes Dir without
      // prompting; no console window is shown.
      var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Dir + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
      try { Process.Start(psi); } catch {}
    }

    static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch {} }

    static void MakeLink(string link, string target, string description, string args = null) {
      // The shell object is bound late by ProgID, so every member below is reached by name through
      // InvokeMember.
      Type t = Type.GetTypeFromProgID("WScript.Shell");
      object sh = Activator.CreateInstance(t);
      try {
        // CreateShortcut returns a shortcut object for the path, and Save writes it, overwriting
        // an existing link.
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { link });
        Type ts = sc.GetType();
        ts.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        ts.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
        ts.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
        if (args != null) ts.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
        // The icon is index 0 of the target exe.
        ts.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        ts.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        Marshal.ReleaseComObject(sc);
      } finally { Marshal.ReleaseComObject(sh); }
    }

    // A real one-page PDF, so the default-app picker has a file to offer.
    static byte[] WelcomePdf() {
      // Each BT to ET block places one line in Helvetica (F1) at the given size and position, in
      // points from the bottom-left corner; the text must stay ASCII because /Length below counts
      // characters as bytes.
      string content = "BT /F1 26 Tf 72 700 Td (TelvoMex is ready) Tj ET\n" +
                       "BT /F1 13 Tf 72 664 Td (Double-click any PDF and it opens here.) Tj ET\n" +
                       "BT /F1 13 Tf 72 644 Td (Ctrl+O opens a file, Ctrl + mouse wheel zooms, F11 is full screen.) Tj ET\n";
      // Object numbers are array position plus one: catalog 1 points to pages 2, which lists page
      // 3, which uses font 4 and contents 5, so reordering the array breaks the references.
      string[] objs = {
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream",
      };
      string s = "%PDF-1.4\n";
      var offs = new int[objs.Length];
      for (int i = 0; i < objs.Length; i++) {
        // Offsets are taken before each object is appended; since the output is ASCII, string
        // length equals byte offset, so the first object sits at 9, the length of the header line.
        offs[i] = s.Length;
        s += (i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n";
      }
      int xref = s.Length;
      // The xref has a free entry 0 and then one 20-byte line per object with its offset padded to
      // ten digits, so 9 becomes 0000000009; with five objects the count is 6.
      s += "xref\n0 " + (objs.Length + 1) + "\n0000000000 65535 f \n";
      foreach (var n in offs) s += n.ToString("D10") + " 00000 n \n";
      // startxref gives the byte position where the xref section begins.
      s += "trailer\n<< /Size " + (objs.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n";
      return Encoding.ASCII.GetBytes(s);
    }
  }
}
