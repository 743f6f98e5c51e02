/*
 * Normalises the command line, runs install or uninstall, and otherwise either passes the
 * arguments to an instance already running for the same user or opens them itself. When no
 * instance is listening, it either runs one window and ends with it, or stays on. In that case a
 * hidden control on the UI thread receives requests, a background thread serves the named pipe,
 * and a hidden MainForm is prepared ahead so the next request can show it at once. Show and the
 * pipe thread share ui, next and windows, and every change to them happens on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace TelvoMex {
    /// <summary>
    /// The start: files to open, /topdf pictures…, /background, /install and /uninstall [/quiet].
    /// A program kept ready (Prefs.KeepReady, or started with /background) takes the work of later
    /// starts: they hand their arguments to it over a named pipe and end.
    /// </summary>
    static class Program {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly string Pipe = "TelvoMex-" + Environment.UserName;
        static readonly string[] Switches = { "/topdf", "/background", "/install", "/uninstall", "/quiet" };
        static Control ui;        // where requests from the pipe are carried out
        static MainForm next;     // the prepared, hidden window the next start shows
        static int windows;

        public static void Trace(string what) {
            System.Diagnostics.Trace.WriteLine(clock.ElapsedMilliseconds + " ms  " + what);
        }

        [STAThread]
        static void Main(string[] args) {
            var list = new List<string>();
            foreach (string a in args) {
                string s = Array.Find(Switches, w => string.Equals(w, a, StringComparison.OrdinalIgnoreCase));
                // Paths are made absolute here because a kept-ready instance receiving them has
                // its own current directory; an argument GetFullPath rejects is passed on
                // unchanged.
                if (s == null) try { s = Path.GetFullPath(a); } catch { s = a; }
                list.Add(s);
            }
            // /quiet is taken out first so it can combine with either install switch.
            bool quiet = list.Remove("/quiet");
            if (list.Contains("/uninstall")) { Uninstall(quiet); return; }
            if (list.Contains("/install")) { Install(quiet); return; }
            // When a kept-ready instance accepts the arguments, this start ends at once.
            if (Hand(list)) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A single existing non-picture file is warmed on the thread pool while the window is
            // being built.
            if (list.Count == 1 && File.Exists(list[0]) && !ImageDoc.IsImagePath(list[0]))
                ThreadPool.QueueUserWorkItem(delegate { PdfFile.Warm(list[0]); });
            bool background = list.Remove("/background");
            if (!background && !Prefs.KeepReady) {
                var f = new MainForm(null);
                Give(f, list);
                Application.Run(f);
                // If KeepReady was turned on while the window was open, the process carries on
                // into the kept-ready loop below instead of ending.
                if (!Prefs.KeepReady) return;
                background = true;   // ticked while the window was open: stay on as the kept-ready program
            }
            // CreateControl forces the handle to exist on this thread, so BeginInvoke calls from
            // the pipe thread run their work here.
            ui = new Control();
            ui.CreateControl();
            // A background thread does not keep the process alive once the message loop ends.
            new Thread(Serve) { IsBackground = true, Name = "TelvoMex starts" }.Start();
            next = Prepared();
            if (!background) Show(list);
            Application.Run();
        }

        // Files open in the window: one file, or several pictures as a set; /topdf makes a PDF of them.
        internal static void Give(MainForm f, List<string> args) {
            bool topdf = args.Remove("/topdf");
            List<string> pictures = args.FindAll(ImageDoc.IsImagePath);
            if (topdf) {
                EventHandler h = null;
                // The handler removes itself so that MakePdf runs only for the first Shown, and
                // BeginInvoke lets the window finish showing before the work starts.
                h = (s, e) => { f.Shown -= h; f.BeginInvoke(new Action(() => f.MakePdf(pictures))); };
                f.Shown += h;
            } else if (pictures.Count > 1) f.StartSet(pictures);
            else if (args.Count > 0) f.Start(pictures.Count == 1 ? pictures[0] : args[0]);
        }

        // ---- keep ready -----------------------------------------------------------

        static bool Hand(List<string> args) {
            try {
                using (var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.Out)) {
                    // A timeout of 0 fails at once when no server is listening, and the catch
                    // turns that into false.
                    pipe.Connect(0);
                    // Arguments are sent one per line; the server reads lines until the writer
                    // closes the pipe.
                    using (var w = new StreamWriter(pipe)) foreach (string a in args) w.WriteLine(a);
                }
                return true;
            } catch { return false; }   // nobody is kept ready
        }

        static void Serve() {
            try {
                while (true)
                    using (var pipe = new NamedPipeServerStream(Pipe, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances)) {
                        Trace("ready for the next start");
                        pipe.WaitForConnection();
                        var args = new List<string>();
                        using (var r = new StreamReader(pipe))
                            for (string line; (line = r.ReadLine()) != null; ) args.Add(line);
                        // Show runs on the UI thread through the hidden control.
                        ui.BeginInvoke(new Action(() => Show(args)));
                    }
            } catch (Exception x) { Trace("no longer kept ready: " + x.Message); }
        }

        static MainForm Prepared() {
            var f = new MainForm(null);
            f.Prepare();
            return f;
        }

        static void Show(List<string> args) {
            // A later start with /background asks for nothing to be shown.
            if (args.Remove("/background")) return;   // already running in the background
            MainForm f = next ?? Prepared();
            next = null;
            f.PlaceWindow();
            Give(f, args);
            // When the last window closes, the message loop ends, unless KeepReady is on, in which
            // case the process stays for the next start.
            f.FormClosed += (s, e) => { if (--windows == 0 && !Prefs.KeepReady) Application.ExitThread(); };
            windows++;
            f.Show();
            f.Activate();
            // Preparing the following window is queued so that the one just shown gets activated
            // first.
            ui.BeginInvoke(new Action(() => { if (next == null) next = Prepared(); }));
        }

        // ---- install and uninstall ------------------------------------------------

        static void Install(bool quiet) {
            try {
                Installer.StopOthers();
                bool first = !Installer.IsInstalled;
                Directory.CreateDirectory(Installer.Dir);
                long size = 0;
                // Every file beside the running executable is copied, overwriting, and their sizes
                // are summed for the uninstall entry.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath))) {
                    File.Copy(f, Path.Combine(Installer.Dir, Path.GetFileName(f)), true);
                    size += new FileInfo(f).Length;
                }
                Installer.WriteUninstallEntry(size);
                // Shortcuts and Send To entries are made on a first install, and otherwise only
                // where they already exist.
                Installer.Shortcuts(first || Installer.HasDesktopLink);
                Installer.SendTo(first || Installer.HasSendTo);
                Say(quiet, "TelvoMex is installed.");
            } catch (Exception x) {
                // A failed install exits with code 1, which a quiet caller can check.
                Environment.ExitCode = 1;
                Say(quiet, "Couldn't install TelvoMex:\n" + x.Message);
            }
        }

        static void Uninstall(bool quiet) {
            if (!quiet && MessageBox.Show("Remove TelvoMex from this computer?", "TelvoMex",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Installer.StopOthers();
            Installer.RemoveAll();
            Say(quiet, "TelvoMex has been removed.");
            Installer.DeleteFolderAfterExit();
        }

        static void Say(bool quiet, string text) {
            if (!quiet) MessageBox.Show(text, "TelvoMex");
        }
    }
}
