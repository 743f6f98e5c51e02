/*
 * What the program remembers between runs is tested here: each file's page and zoom, a recent list
 * with the newest first, the window bounds, the clear-list command, a damaged settings file, and
 * the ⋯ menu choices with the Run registry value they write. Values are checked in a fresh
 * MainForm or through Settings.Load, so they must have been stored, not merely held in memory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelvoMex.Tests {
    public class SettingsTests {
        [Fact]
        public void PdfComesBackWhereItWasLeftAndLeadsTheRecentList() {
            string dir = Make.Dir();
            string left = Make.Pdf(Path.Combine(dir, "left.pdf"), new Size(612, 792), new Size(612, 792), new Size(612, 792), new Size(612, 792));
            string other = Make.Pdf(Path.Combine(dir, "other.pdf"), new Size(612, 792));
            using (MainForm f = Ui.Open(left)) {
                PageView v = Ui.View(f);
                // Setting a zoom percent turns fitting off, which is checked after reopening.
                v.SetZoomPercent(150);
                // Page indexes start at 0, so this is the third of four pages.
                v.GoTo(2);
                Ui.OpenIn(f, other);                 // leaving it remembers where it was
                f.Close();
            }
            // other was opened last, so it leads, with left after it.
            Assert.Equal(new[] { other, left }, Settings.Load().Items.ConvertAll(i => i.Path).GetRange(0, 2).ToArray());
            using (MainForm f = Ui.Open(left)) {
                PageView v = Ui.View(f);
                Assert.Equal(2, v.PageIndex);
                Assert.Equal(FitMode.None, v.Fit);
                Assert.Equal(150, v.ZoomPercent);
                Assert.Equal(left, Settings.Load().Items[0].Path);
                Assert.NotNull(Settings.Recall(left.ToUpperInvariant()));   // paths compare ignoring case
            }
        }

        [Fact]
        public void ClearListEmptiesTheRecentFiles() {
            string pdf = Make.Pdf(Path.Combine(Make.Dir(), "recent.pdf"), new Size(612, 792));
            using (MainForm f = Ui.Open(pdf)) {
                Ui.Call(f, "FillRecent");           // what opening the Open ▾ menu does
                var open = Ui.Get<ToolStripSplitButton>(f, "bOpen");
                Assert.Contains(open.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "recent.pdf");
                // Clear list empties the stored list at once, before the menu is refilled.
                open.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Clear list").PerformClick();
                Assert.Empty(Settings.Load().Items);
                Ui.Call(f, "FillRecent");
                // An empty list fills the menu with a placeholder as its first item.
                Assert.Equal("(no recent files)", open.DropDownItems[0].Text);
            }
        }

        [Fact]
        public void WindowOpensWhereItWasClosed() {
            var place = new Rectangle(60, 40, 700, 500);
            using (MainForm f = Ui.Window()) {
                f.Bounds = place;
                // The new bounds can take effect only after window messages are processed.
                Ui.Pump(() => f.Bounds == place, "the window to move");
                f.Close();
            }
            // A window that is constructed but not yet shown already takes the stored bounds.
            using (var f = new MainForm(null))
                Assert.Equal(place, f.Bounds);
        }

        [Fact]
        public void DamagedSettingsReadAsEmpty() {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelvoMex", "settings.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // An "x" where a number belongs and "Width" in the recent line make both lines
            // unreadable. Loading must then yield empty bounds and no items rather than throw.
            File.WriteAllText(file, "window\t1\t2\tx\t4\t0\nrecent\t1\tWidth\t100\t/a.pdf\n");
            Settings.Stored s = Settings.Load();
            Assert.True(s.Bounds.IsEmpty);
            Assert.Empty(s.Items);
        }

        [Fact]
        public void MoreMenuChoicesKeepTheirValues() {
            using (MainForm f = Ui.Window()) {
                var more = Ui.Get<ToolStripDropDownButton>(f, "bMore");
                ToolStripItem ready = more.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("Keep TelvoMex ready"));
                ToolStripItem start = more.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("Start with Windows"));
                Prefs.KeepReady = false;
                // Turning on Start with Windows also switches KeepReady on and writes a Run value
                // that starts the running executable with /background.
                start.PerformClick();
                Assert.True(Prefs.StartWithWindows);
                Assert.True(Prefs.KeepReady);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.EndsWith("TelvoMex.Tests.exe\" /background", (string)run.GetValue("TelvoMex"));
                // A second click clears Start with Windows but leaves KeepReady on, which the
                // ready item then switches off.
                start.PerformClick();
                Assert.False(Prefs.StartWithWindows);
                ready.PerformClick();
                Assert.False(Prefs.KeepReady);
            }
        }
    }
}
