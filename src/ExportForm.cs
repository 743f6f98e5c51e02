/*
 * Lets the user export either a range of PDF pages as separate JPEG files at a chosen resolution,
 * or a single picture as JPEG or PNG at its own pixel size. The constructor builds one of two
 * layouts depending on IDoc.IsImage, and Save routes to SavePages or SavePicture. These validate
 * the choice, ask for a target through a save dialog and hand the writing to Run, which performs
 * it on the UI thread and reports any exception as a message while the dialog stays open. Every
 * output is rendered, flattened by Redraw and written through a temporary file by Write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace TelvoMex {
    /// <summary>
    /// "Save pages as JPG" for a PDF (which pages, at what resolution) and
    /// "Save as JPG / PNG" for a picture (at its own pixel size).
    /// </summary>
    internal sealed class ExportForm : Form {
        readonly IDoc file;
        readonly SizeF[] sizes;     // in DIPs, 1/96 inch
        readonly int current;       // 0-based
        readonly float S;           // DPI factor for the fixed pixel sizes below
        readonly RadioButton rCurrent, rAll, rRange;
        readonly NumericUpDown fromBox, toBox, dpiBox;
        readonly ProgressBar progress;
        readonly Button save, cancel;

        public ExportForm(IDoc file, SizeF[] sizes, int current) {
            this.file = file; this.sizes = sizes; this.current = current;
            // S scales the fixed pixel measures to the screen's DPI and never drops below 1: at
            // 144 dpi it is 1.5, so the 12-pixel padding becomes 18.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, g.DpiX / 96f);
            Text = file.IsImage ? "Save as JPG / PNG" : "Save pages as JPG";
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding((int)(12 * S));

            int all = file.IsImage ? 1 : 4;   // Mono sizes no column from spanning controls alone
            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = all, Dock = DockStyle.Fill };
            int row = 0;
            if (file.IsImage) {
                SizeF px = file.ReadSizes()[0];   // a picture's own pixels
                Add(grid, new Label { Text = Path.GetFileName(file.FilePath) + "  (" + px.Width + " × " + px.Height + " pixels)\n\n" +
                    "Saved at its own size. Choose JPG or PNG in the next step;\nPNG keeps transparency, JPG gets a white background.",
                    AutoSize = true, Padding = new Padding(0, 0, 0, (int)(3 * S)),
                    Margin = new Padding(3, 3, 3, (int)(12 * S)) }, 0, row++, 1);
            } else {
                int n = sizes.Length;
                Add(grid, new Label { Text = "Pages", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 0, row++, 4);
                // Current page is checked by default, and both range boxes also start on the
                // current page.
                rCurrent = new RadioButton { Text = "Current page (" + (current + 1) + ")", AutoSize = true, Checked = true };
                rAll = new RadioButton { Text = "All pages (" + n + ")", AutoSize = true };
                rRange = new RadioButton { Text = "Pages", AutoSize = true };
                fromBox = Number(1, n, current + 1);
                toBox = Number(1, n, current + 1);
                // Changing either number selects the range option; the initial Value set inside
                // Number happens before these handlers are attached, so it does not select it.
                fromBox.ValueChanged += (s, e) => rRange.Checked = true;
                toBox.ValueChanged += (s, e) => rRange.Checked = true;
                Add(grid, rCurrent, 0, row++, 4);
                Add(grid, rAll, 0, row++, 4);
                Add(grid, rRange, 0, row, 1);
                Add(grid, fromBox, 1, row, 1);
                Add(grid, new Label { Text = "to", AutoSize = true, Anchor = AnchorStyles.Left }, 2, row, 1);
                Add(grid, toBox, 3, row++, 1);
                var res = new Label { Text = "Resolution", AutoSize = true, Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, (int)(14 * S), 3, 3) };
                // Resolution runs from 36 to 600 dpi, 150 by default, and the arrows step it by
                // 50.
                dpiBox = Number(36, 600, 150);
                dpiBox.Increment = 50;
                dpiBox.Margin = new Padding(3, (int)(12 * S), 3, 3);
                Add(grid, res, 0, row, 1);
                Add(grid, dpiBox, 1, row, 1);
                Add(grid, new Label { Text = "dpi", AutoSize = true, Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, (int)(14 * S), 3, 3) }, 2, row++, 2);
                progress = new ProgressBar { Height = (int)(14 * S), Anchor = AnchorStyles.Left | AnchorStyles.Right,
                    Margin = new Padding(3, (int)(12 * S), 3, (int)(6 * S)) };
                Add(grid, progress, 0, row++, 4);
            }
            save = new Button { Text = "Save…", AutoSize = true, MinimumSize = new Size((int)(80 * S), 0) };
            cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size((int)(80 * S), 0),
                DialogResult = DialogResult.Cancel };
            save.Click += (s, e) => { if (file.IsImage) SavePicture(); else SavePages(); };
            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right,
                Margin = new Padding(0, (int)(6 * S), 0, 0) };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            Add(grid, buttons, 0, row, all);
            Controls.Add(grid);
            AcceptButton = save;
            CancelButton = cancel;
        }

        static void Add(TableLayoutPanel grid, Control c, int col, int row, int span) {
            grid.Controls.Add(c, col, row);
            grid.SetColumnSpan(c, span);
        }

        NumericUpDown Number(int min, int max, int value) {
            // Maximum is raised to min when max is smaller, and the start value is clamped into
            // range, so a PDF with zero pages still gets a valid box (1 to 1, value 1) rather than
            // NumericUpDown throwing.
            return new NumericUpDown { Minimum = min, Maximum = Math.Max(min, max), Value = Math.Max(min, Math.Min(max, value)),
                Width = (int)(64 * S) };
        }

        // ---- the buttons: dialogs and messages around the writing ------------------

        void SavePages() {
            int from = (int)fromBox.Value, to = (int)toBox.Value;
            // The radio buttons override the boxes: for the current page both ends become current
            // + 1, and for all pages the range is 1 to the page count.
            if (rCurrent.Checked) from = to = current + 1;
            else if (rAll.Checked) { from = 1; to = sizes.Length; }
            string bad = RangeError(from, to);
            if (bad != null) { Tell(bad, MessageBoxIcon.Exclamation); return; }
            string target = AskTarget("JPEG picture|*.jpg", false);
            if (target == null) return;
            List<string> done = null;
            // done is filled inside the lambda and read only when Run returns true, that is, when
            // WritePages finished without throwing.
            if (!Run(() => done = WritePages(target, from, to, (int)dpiBox.Value))) return;
            Tell("Saved " + done.Count + (done.Count == 1 ? " page" : " pages") + " as JPG in\n" +
                 Path.GetDirectoryName(target), MessageBoxIcon.Information);
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        void SavePicture() {
            string target = AskTarget("JPEG picture|*.jpg|PNG picture|*.png", true);
            if (target != null && Run(() => WritePicture(target))) DialogResult = DialogResult.OK;
        }

        string AskTarget(string filter, bool picture) {
            // OverwritePrompt is on only for a picture, where the chosen name is the file written;
            // for pages the name only supplies the folder and the stem of the stem-page.jpg files.
            using (var d = new SaveFileDialog { Filter = filter, AddExtension = true, OverwritePrompt = picture,
                InitialDirectory = Path.GetDirectoryName(file.FilePath),
                FileName = Path.GetFileNameWithoutExtension(file.FilePath) + ".jpg" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                string ext = Path.GetExtension(d.FileName).ToLowerInvariant();
                // An accepted extension keeps the name as typed. Otherwise one is appended, and it
                // is .png only when the picture dialog's second filter is selected (FilterIndex is
                // 1-based). For example, "scan.tif" with the PNG filter becomes "scan.tif.png".
                if (ext == ".jpg" || ext == ".jpeg" || (picture && ext == ".png")) return d.FileName;
                return d.FileName + (picture && d.FilterIndex == 2 ? ".png" : ".jpg");
            }
        }

        // The work on the UI thread with the buttons off; a failure is told and the dialog stays.
        bool Run(Action work) {
            // Both buttons are disabled and the wait cursor is shown for the duration; the finally
            // block restores them whether the work succeeds or throws.
            save.Enabled = cancel.Enabled = false;
            UseWaitCursor = true;
            try {
                work();
                return true;
            } catch (Exception x) {
                UseWaitCursor = false;
                Tell(x.Message, MessageBoxIcon.Exclamation);
                // On failure the progress bar is reset so that a later attempt starts from empty.
                if (progress != null) progress.Value = 0;
                return false;
            } finally {
                UseWaitCursor = false;
                save.Enabled = cancel.Enabled = true;
            }
        }

        void Tell(string text, MessageBoxIcon icon) {
            MessageBox.Show(this, text, "TelvoMex", MessageBoxButtons.OK, icon);
        }

        // ---- the writing ---------------------------------------------------------

        string RangeError(int from, int to) {
            // A reversed order is reported before the bounds are checked: 5 to 3 gets this message
            // even if 5 is past the last page.
            if (from > to) return "There are no pages from " + from + " to " + to + ": the first page must not come after the last.";
            if (from < 1 || to > sizes.Length)
                return "This PDF has pages 1 to " + sizes.Length + " only; " + from + " to " + to + " is outside them.";
            return null;
        }

        /// <summary>PDF pages from..to (1-based, inclusive) at dpi as "name-page.jpg" beside target.</summary>
        internal List<string> WritePages(string target, int from, int to, int dpi) {
            // WritePages checks the range itself too and throws ArgumentException, so a caller
            // that bypasses SavePages cannot ask for pages outside the PDF.
            string bad = RangeError(from, to);
            if (bad != null) throw new ArgumentException(bad);
            string dir = Path.GetDirectoryName(target), stem = Path.GetFileNameWithoutExtension(target);
            var done = new List<string>();
            if (progress != null) { progress.Maximum = to - from + 1; progress.Value = 0; }
            for (int p = from; p <= to; p++) {
                // Each page goes to its own file, named stem-page.jpg in the target's folder with
                // the 1-based page number, e.g. report-3.jpg.
                string dest = Path.Combine(dir, stem + "-" + p + ".jpg");
                // The pixel width comes from the DIP width: a page 816 DIPs wide (8.5 inch) at 150
                // dpi gives 816 × 150 / 96 = 1275 pixels. At least 1 pixel is always asked for.
                int w = Math.Max(1, (int)Math.Round(sizes[p - 1].Width * dpi / 96.0));
                try {
                    using (Bitmap page = file.Render(p - 1, w))
                    using (Bitmap flat = Redraw(page, false)) {
                        flat.SetResolution(dpi, dpi);
                        Write(flat, dest, false);
                    }
                } catch (Exception x) {
                    // The exception is wrapped with the page number and path. Pages already
                    // written stay on disk, and the loop stops here.
                    throw new IOException("Page " + p + " couldn't be saved as " + dest + ":\n" + x.Message, x);
                }
                done.Add(dest);
                // Value counts finished pages: from 3 to 5 gives Maximum 3 and Value 2 after page
                // 4. Refresh repaints the bar at once because the loop holds the UI thread.
                if (progress != null) { progress.Value = p - from + 1; progress.Refresh(); }
            }
            return done;
        }

        /// <summary>The picture at its own pixel size: PNG when target ends in .png, JPEG otherwise.</summary>
        internal void WritePicture(string target) {
            // The format follows the extension, case-insensitively; AskTarget only returns names
            // ending in .jpg, .jpeg or .png.
            bool png = target.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
            try {
                // Rendering at the picture's own pixel width keeps its size unchanged.
                using (Bitmap pic = file.Render(0, file.PixelWidth(0)))
                using (Bitmap bmp = Redraw(pic, png))
                    Write(bmp, target, png);
            } catch (Exception x) {
                throw new IOException("The picture couldn't be saved as " + target + ":\n" + x.Message, x);
            }
        }

        // A plain copy to save: 32-bit with its transparency for PNG, 24-bit on white for JPEG.
        static Bitmap Redraw(Bitmap src, bool alpha) {
            // Drawing onto a fresh bitmap of the chosen format drops whatever pixel format src
            // had.
            var o = new Bitmap(src.Width, src.Height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(o)) {
                g.Clear(alpha ? Color.Transparent : Color.White);
                // SourceCopy copies alpha as it is instead of blending onto the transparent
                // ground; for JPEG, the default blending puts transparent areas onto the white
                // fill.
                if (alpha) g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
            }
            return o;
        }

        // Into a temp file beside dest, then swapped in: a failure leaves no half-written file.
        static void Write(Bitmap bmp, string dest, bool png) {
            string tmp = FileSafe.TempNear(dest);
            try {
                if (png) bmp.Save(tmp, ImageFormat.Png);
                else File.WriteAllBytes(tmp, PdfWriter.Jpeg(bmp, 90));
                FileSafe.Replace(tmp, dest);
                // Clearing tmp after the swap means the finally block passes a temp path to
                // TryDelete only when writing or replacing failed.
                tmp = null;
            } finally {
                FileSafe.TryDelete(tmp);
            }
        }
    }
}
