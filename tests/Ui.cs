/*
 * Ui shows a MainForm, pumps its messages until a condition holds, reaches private fields and
 * methods by reflection, and sends keys through ProcessCmdKey. Make writes test inputs into fresh
 * temporary folders: a hand-built PDF, single-colour pictures, and a JPEG with an EXIF segment
 * spliced in. The assembly attribute stops xunit running tests in parallel, since they share the
 * per-user settings file and registry keys.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace TelvoMex.Tests {
    /// <summary>Drives the program's own window: shown, with its messages pumped as the program's loop would.</summary>
    static class Ui {
        /// <summary>
        /// Covering static and instance members, public or not, lets one lookup serve both Get and
        /// Call.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Window messages are processed between checks, with 10 ms sleeps in between. After 30
        /// seconds a TimeoutException names what was awaited.
        /// </summary>
        public static void Pump(Func<bool> until, string what) {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!until()) {
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static MainForm Window() {
            var f = new MainForm(null);
            f.Show();
            Pump(() => f.Visible, "the window");
            return f;
        }

        public static MainForm Open(string path, string password = null) {
            MainForm f = Window();
            OpenIn(f, path, password);
            return f;
        }

        public static void OpenIn(MainForm f, string path, string password = null) {
            f.OpenFile(path, password);
            // The comparison uses the full path, so a relative path argument still matches.
            Pump(() => View(f).File != null && View(f).File.FilePath == Path.GetFullPath(path), Path.GetFileName(path));
        }

        public static PageView View(MainForm f) { return Get<PageView>(f, "view"); }

        /// <summary>
        /// Passing a Type reads a static field with a null target. Any other object reads its
        /// instance field.
        /// </summary>
        public static T Get<T>(object o, string field) {
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(field, Any).GetValue(o is Type ? null : o);
        }

        public static object Call(object o, string method, params object[] args) {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(method, Any).Invoke(o is Type ? null : o, args);
        }

        /// <summary>
        /// The key goes through ProcessCmdKey with an empty Message, and the result tells whether a
        /// shortcut handled it.
        /// </summary>
        public static bool Key(MainForm f, Keys keys) {
            return (bool)Call(f, "ProcessCmdKey", new Message(), keys);
        }
    }

    /// <summary>Files the tests make.</summary>
    static class Make {
        public static string Dir() {
            // Eight hex characters of a new Guid give each test its own folder.
            string d = Path.Combine(Path.GetTempPath(), "telvomex-tests", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Data(string name) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>A PDF with a page of each size (points): a blue square at 50,50 and the line "Page n".</summary>
        public static string Pdf(string path, params Size[] pages) {
            // Slot 2, the page tree, stays null until every page's object number is known. Slot 3
            // is the font that pages name F1.
            var objs = new System.Collections.Generic.List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new StringBuilder();
            for (int i = 0; i < pages.Length; i++) {
                // The text starts 100 points below the top edge, so a 792-high page puts it at
                // 692.
                string content = "0 0 1 rg 50 50 100 100 re f BT /F1 24 Tf 72 " + (pages[i].Height - 100) + " Td (Page " + (i + 1) + ") Tj ET\n";
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + pages[i].Width + " " + pages[i].Height +
                         "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objs.Count + " 0 R >>");
                kids.Append(objs.Count).Append(" 0 R ");
            }
            objs[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Length + " >>";
            var s = new StringBuilder("%PDF-1.4\n");
            // Every character is ASCII, so StringBuilder lengths equal the byte offsets the xref
            // table needs.
            var offsets = new int[objs.Count];
            for (int i = 0; i < objs.Count; i++) {
                offsets[i] = s.Length;
                s.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = s.Length;
            // The table has one entry more than there are objects, because entry 0 is the free
            // head.
            s.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            // Offsets are written as ten digits, independent of culture.
            foreach (int o in offsets) s.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            s.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, s.ToString(), Encoding.ASCII);
            return path;
        }

        /// <summary>A picture of one colour, in the format its extension names.</summary>
        public static string Picture(string path, int w, int h, Color c) {
            using (var b = new Bitmap(w, h)) {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Any extension other than png, gif or bmp, .jpg included, is saved as JPEG.
                b.Save(path, ext == ".png" ? ImageFormat.Png : ext == ".gif" ? ImageFormat.Gif : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>A JPEG stored w × h with EXIF orientation 6: shown turned a quarter, h × w.</summary>
        public static string SidewaysJpeg(string path, int w, int h) {
            Picture(path, w, h, Color.Red);
            byte[] j = File.ReadAllBytes(path);
            byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            using (var o = File.Create(path)) {
                // The EXIF segment goes right after the file's first two bytes, and the rest of
                // the JPEG follows unchanged.
                o.Write(j, 0, 2);
                o.Write(exif, 0, exif.Length);
                o.Write(j, 2, j.Length - 2);
            }
            return path;
        }
    }
}
