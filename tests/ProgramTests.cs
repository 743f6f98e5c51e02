/*
 * Start-up paths are tested here. The program runs either in-process, by calling Program.Main
 * through reflection, or as separate mono processes whose trace lines are collected from their
 * output. The tests cover a program kept ready that later starts hand their files to, the install
 * and uninstall switches and what they leave in the current user's registry, and the /topdf
 * argument. Preferences such as Prefs.KeepReady outlive a test, so tests that set them put them
 * back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelvoMex.Tests {
    public class ProgramTests {
        /// <summary>
        /// Main takes one string array, so the array is wrapped in an object array to arrive as a
        /// single argument rather than spread over parameters.
        /// </summary>
        static void Run(params string[] args) { Ui.Call(typeof(Program), "Main", new object[] { args }); }

        /// <summary>
        /// The assembly path is quoted so a path with spaces survives. Output lines arrive on
        /// another thread, so they are added to said under its lock.
        /// </summary>
        static Process Start(string args, List<string> said) {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";   // Program.Trace's lines
            Process p = Process.Start(psi);
            // A null Data marks the end of the output stream and is not recorded.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (said) said.Add(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>
        /// Lines are matched on their ending, so any prefix before the traced message doesn't
        /// affect the count.
        /// </summary>
        static int Count(List<string> said, string what) {
            lock (said) return said.FindAll(l => l.EndsWith(what)).Count;
        }

        [Fact]
        public void LaterStartHandsItsPdfToTheProgramKeptReady() {
            string pdf = Make.Pdf(Path.Combine(Make.Dir(), "handed.pdf"), new Size(612, 792));
            var first = new List<string>();
            Prefs.KeepReady = true;
            Process ready = Start("", first);
            try {
                // The first program must have shown its window and reported that it is ready
                // before a second start can hand anything over.
                Ui.Pump(() => Count(first, "window shown") == 1 && Count(first, "ready for the next start") == 1, "the first start");
                Process second = Start("\"" + pdf + "\"", new List<string>());
                // The second start only passes the PDF on and ends, and its window then appears
                // inside the first program.
                Assert.True(second.WaitForExit(20000), "the second start ends");
                Ui.Pump(() => Count(first, "window shown") == 2, "a window for the PDF in the first program");
                Ui.Pump(() => Settings.Recall(pdf) != null, "the PDF opened there");
            } finally {
                // The ready program does not end by itself, so it is killed.
                ready.Kill();
                Prefs.KeepReady = false;
            }
        }

        [Fact]
        public void KeepReadyTickedInAPlainStartKeepsThatProgramReadyOnceItsWindowCloses() {
            string pdf = Make.Pdf(Path.Combine(Make.Dir(), "kept.pdf"), new Size(612, 792));
            Process second = null;
            Prefs.KeepReady = false;
            using (var watch = new Timer { Interval = 50 }) {
                // One timer drives three phases inside Run's message loop. While Program's ui
                // field is null, it waits for a visible window, ticks KeepReady and closes the
                // window with Ctrl+W. Once Program's next field holds a form, it launches a second
                // process with the PDF. When the PDF shows up in settings, it closes the window
                // and ends the loop so Run returns.
                watch.Tick += (s, e) => {
                    var shown = Application.OpenForms.Count > 0 ? Application.OpenForms[0] as MainForm : null;
                    if (Ui.Get<Control>(typeof(Program), "ui") == null) {
                        if (shown == null || !shown.Visible) return;
                        Prefs.KeepReady = true;                      // ticked in the ⋯ menu
                        Ui.Key(shown, Keys.Control | Keys.W);
                    } else if (second == null && Ui.Get<MainForm>(typeof(Program), "next") != null)
                        second = Start("\"" + pdf + "\"", new List<string>());
                    else if (second != null && shown != null && Settings.Recall(pdf) != null) {
                        shown.Close();
                        Application.ExitThread();
                    }
                };
                watch.Start();
                try { Run(); }
                finally {
                    Prefs.KeepReady = false;
                    Ui.Get<Control>(typeof(Program), "ui")?.Dispose();   // ends its pipe server at the next start
                    // Waiting until Hand no longer succeeds keeps a later test from finding this
                    // pipe server still open.
                    Ui.Pump(() => !(bool)Ui.Call(typeof(Program), "Hand", new List<string>()), "the pipe closed");
                }
            }
            // A non-null second proves the loop reached its second phase.
            Assert.True(second != null && second.WaitForExit(20000), "a second start handed its PDF over and ended");
        }

        [Fact]
        public void InstallCopiesTheProgramAndWritesTheUninstallEntry() {
            try {
                Run("/install", "/quiet");     // the shortcuts after these steps need COM, which Mono lacks
                Assert.True(Installer.IsInstalled);
                Assert.True(File.Exists(Path.Combine(Installer.Dir, "pdfium.dll")));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelvoMex")) {
                    Assert.Equal("\"" + Installer.Exe + "\" /uninstall /quiet", k.GetValue("QuietUninstallString"));
                    Assert.Equal(Installer.Dir, k.GetValue("InstallLocation"));
                    Assert.True((int)k.GetValue("EstimatedSize") > 1000);    // kilobytes of the files copied
                }
            } finally {
                // This resets any exit code the install run set, so it doesn't become the test
                // process's result.
                Environment.ExitCode = 0;
                Run("/uninstall", "/quiet");
            }
            // Uninstalling removes the whole uninstall entry.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelvoMex"));
        }

        [Fact]
        public void QuietUninstallRemovesTheRunValueAndTheAppKey() {
            // Both preferences are switched on so the uninstall has a Run value and the app key to
            // remove.
            Prefs.KeepReady = true;
            Prefs.StartWithWindows = true;
            Run("/uninstall", "/quiet");
            Assert.False(Installer.StartWithWindows);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\TelvoMex"));
        }

        [Fact]
        public void TopdfOpensTheMakePdfDialogOnItsPictures() {
            string dir = Make.Dir();
            string a = Make.Picture(Path.Combine(dir, "a.jpg"), 30, 20, Color.Red), b = Make.Picture(Path.Combine(dir, "b.png"), 30, 20, Color.Blue);
            List<string> listed = null;
            using (var watch = new Timer { Interval = 50 })
            using (var f = new MainForm(null)) {
                // The dialog is caught from the open forms, its list is recorded, and it is closed
                // so the pump can finish.
                watch.Tick += (s, e) => {
                    foreach (Form o in Application.OpenForms)
                        if (o is ToPdfForm) { listed = ((ToPdfForm)o).Pictures; o.Close(); watch.Stop(); break; }
                };
                watch.Start();
                // Give receives the arguments as a later start would pass them.
                Program.Give(f, new List<string> { "/topdf", a, b });
                f.Show();
                Ui.Pump(() => listed != null, "the make-a-PDF dialog");
            }
            // The pictures come through in the given order, without the /topdf switch.
            Assert.Equal(new[] { a, b }, listed);
        }
    }
}
