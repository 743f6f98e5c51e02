/*
 * A modal dialog that gathers a list of picture files, lets the user reorder it and pick a page
 * size, then writes them as one PDF. It keeps two independent lists, the pictures passed in and a
 * copy of the gallery, and Pictures returns whichever one the radio buttons select; every edit and
 * every Fill works on that list. Save asks for a target and calls Write, which counts the frames
 * of each picture first and then feeds PdfWriter one frame at a time from a callback that opens
 * pictures only as their pages come up. Write goes to a temporary file, and only a finished file
 * replaces the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TelvoMex {
    /// <summary>
    /// Makes one PDF out of pictures: every picture (every frame of a multi-page one) is a page,
    /// in the order listed. Only one picture is held in memory at a time while writing.
    /// </summary>
    internal sealed class ToPdfForm : Form {
        /// <summary>
        /// Screen scale relative to 96 dpi, never below 1; P multiplies every layout number by it.
        /// </summary>
        readonly float S;
        readonly List<string> own;      // the pictures handed in, as edited here
        readonly List<string> folder;   // the gallery's pictures, as edited here; null without a gallery
        /// <summary>
        /// Null when no gallery choice is offered; Pictures checks for that before reading Checked.
        /// </summary>
        readonly RadioButton whole;
        readonly Label count = new Label { AutoSize = true };
        readonly ListBox box = new ListBox { IntegralHeight = false };
        readonly ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ProgressBar bar = new ProgressBar { Visible = false };
        readonly Button save = new Button { Text = "Save…" };
        /// <summary>
        /// Null when the form is not editable; Enable returns before touching them in that case.
        /// </summary>
        readonly Button remove, up, down;
        /// <summary>
        /// When false, the list can only be viewed: Add, Remove and the move buttons are not
        /// created.
        /// </summary>
        readonly bool editable;

        /// <summary>
        /// Set only after the finished file has replaced the target; it stays null if the user
        /// cancels or writing fails.
        /// </summary>
        public string CreatedPdf { get; private set; }

        /// <summary>The pictures that become pages, in the order shown, following the gallery choice.</summary>
        internal List<string> Pictures { get { return whole != null && whole.Checked ? folder : own; } }

        internal PdfPageSize PageSize {
            // The combo box items must be listed in the same order as the PdfPageSize values,
            // because the index is cast straight to the enum.
            get { return (PdfPageSize)size.SelectedIndex; }
            set { size.SelectedIndex = (int)value; }
        }

        public ToPdfForm(IEnumerable<string> pictures, List<string> gallery, bool editable) {
            // Reads the DPI of the desktop's device context, so 144 dpi gives S = 1.5 and 72 dpi
            // stays at 1.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, g.DpiX / 96f);
            this.editable = editable;
            // Copies the sequence, so removing or reordering here never changes the caller's
            // collection.
            own = pictures != null ? new List<string>(pictures) : new List<string>();

            Text = "Make a PDF — TelvoMex";
            Font = new Font("Segoe UI", 9f);
            // Automatic scaling is off because every position and size is already scaled by P.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(P(460), P(400));
            // Set after ClientSize, so the window cannot be shrunk below its starting size.
            MinimumSize = Size;

            int y = 12;
            // The choice is offered only for a gallery of two or more pictures; "one" starts
            // checked, so Pictures begins as own.
            if (gallery != null && gallery.Count > 1) {
                folder = new List<string>(gallery);
                var one = new RadioButton { Text = own.Count == 1 ? "This picture" : "These pictures", AutoSize = true, Checked = true };
                whole = new RadioButton { Text = "The whole folder (" + folder.Count + " pictures)", AutoSize = true };
                Place(one, 12, y, 0, 0, AnchorStyles.Top | AnchorStyles.Left);
                Place(whole, 12, y + 24, 0, 0, AnchorStyles.Top | AnchorStyles.Left);
                // CheckedChanged fires both when whole is checked and when it is unchecked, so
                // either switch redraws the other list; Fill(0) selects nothing if that list is
                // empty.
                whole.CheckedChanged += (s, e) => Fill(0);
                y += 56;
            }
            Place(count, 12, y, 0, 0, AnchorStyles.Top | AnchorStyles.Left);
            y += 22;
            // 460 minus a 12-pixel margin on each side, minus 108 for the button column (100 for
            // the buttons and an 8-pixel gap), gives 328, so the list ends at 340 and the buttons
            // start at 348.
            int listW = editable ? 460 - 24 - 108 : 460 - 24;
            // The height is 312 - y, so the list always ends at 312, above the page size row at
            // 324; with no gallery y is 34 and the height is 278.
            Place(box, 12, y, listW, 312 - y, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            box.SelectedIndexChanged += (s, e) => Enable();

            if (editable) {
                var add = new Button { Text = "Add…" };
                remove = new Button { Text = "Remove" };
                up = new Button { Text = "Move up" };
                down = new Button { Text = "Move down" };
                var right = AnchorStyles.Top | AnchorStyles.Right;
                Place(add, 348, y, 100, 28, right);
                Place(remove, 348, y + 34, 100, 28, right);
                Place(up, 348, y + 78, 100, 28, right);
                Place(down, 348, y + 112, 100, 28, right);
                add.Click += (s, e) => Add();
                // The same row index stays selected, or the last row if the removed item was last;
                // removing the only item gives Min(0, -1) = -1, so nothing is selected.
                remove.Click += (s, e) => { int i = box.SelectedIndex; if (i >= 0) { Pictures.RemoveAt(i); Fill(Math.Min(i, Pictures.Count - 1)); } };
                up.Click += (s, e) => Step(-1);
                down.Click += (s, e) => Step(1);
            }

            var bottomLeft = AnchorStyles.Bottom | AnchorStyles.Left;
            Place(new Label { Text = "Page size:", AutoSize = true }, 12, 328, 0, 0, bottomLeft);
            size.Items.AddRange(new object[] { "A4", "Letter", "The picture's own size" });
            size.SelectedIndex = (int)PdfPageSize.A4;
            Place(size, 90, 324, 200, 0, bottomLeft);

            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // The bar fills the space left of the two 88-pixel buttons: 460 - 24 - 176 - 16 = 244
            // wide, ending at 256, 8 pixels short of Save at 264.
            Place(bar, 12, 364, 460 - 24 - 2 * 88 - 16, 24, AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            Place(save, 460 - 12 - 88 - 8 - 88, 360, 88, 28, AnchorStyles.Bottom | AnchorStyles.Right);
            Place(cancel, 460 - 12 - 88, 360, 88, 28, AnchorStyles.Bottom | AnchorStyles.Right);
            save.Click += (s, e) => Save();
            // Enter runs Save and Escape closes the form with Cancel.
            AcceptButton = save;
            CancelButton = cancel;
            Fill(own.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// The result is truncated, so 460 at S = 1.25 gives 575.
        /// </summary>
        int P(int v) { return (int)(v * S); }

        void Place(Control c, int x, int y, int w, int h, AnchorStyles anchor) {
            c.Location = new Point(P(x), P(y));
            // A width or height of 0 leaves the control's own size, as for the auto-sized labels
            // and the combo box height.
            if (w > 0) c.Width = P(w);
            if (h > 0) c.Height = P(h);
            c.Anchor = anchor;
            Controls.Add(c);
        }

        // Show the list again, numbered, with the given row selected.
        void Fill(int select) {
            List<string> list = Pictures;
            box.BeginUpdate();
            box.Items.Clear();
            // Rows are numbered from 1, while a row's index still equals its position in the list,
            // which Step and Remove rely on.
            for (int i = 0; i < list.Count; i++) box.Items.Add((i + 1) + ".  " + Path.GetFileName(list[i]));
            box.EndUpdate();
            if (select >= 0 && select < list.Count) box.SelectedIndex = select;
            // The text also tells the user whether Add is available.
            count.Text = list.Count == 0 ? "No pictures yet" + (editable ? " — add some with Add…" : "")
                : "Pictures in the PDF, in this order (" + list.Count + "):";
            Enable();
        }

        void Enable() {
            // With nothing selected, i is -1, which disables Remove and both move buttons.
            int i = box.SelectedIndex, n = Pictures.Count;
            save.Enabled = n > 0;
            if (!editable) return;
            remove.Enabled = i >= 0;
            up.Enabled = i > 0;
            // Move up is off on the first row and Move down on the last.
            down.Enabled = i >= 0 && i < n - 1;
        }

        void Step(int step) {
            List<string> list = Pictures;
            // For example, with row 2 selected, step -1 swaps items 2 and 1 and then selects row
            // 1.
            int i = box.SelectedIndex, j = i + step;
            if (i < 0 || j < 0 || j >= list.Count) return;
            string t = list[i]; list[i] = list[j]; list[j] = t;
            Fill(j);
        }

        void Add() {
            List<string> list = Pictures;
            using (var dlg = new OpenFileDialog { Multiselect = true, Title = "Add pictures" }) {
                // Each entry of ImageDoc.Extensions is prefixed with "*" and the entries are
                // joined by ";".
                dlg.Filter = "Pictures|*" + string.Join(";*", ImageDoc.Extensions);
                if (list.Count > 0) dlg.InitialDirectory = Path.GetDirectoryName(list[list.Count - 1]);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The new files go to the end of whichever list is shown, and Fill then selects
                // the last one added.
                list.AddRange(dlg.FileNames);
                Fill(list.Count - 1);
            }
        }

        void Save() {
            List<string> list = Pictures;
            if (list.Count == 0) return;
            string target;
            using (var dlg = new SaveFileDialog { Filter = "PDF documents|*.pdf", DefaultExt = "pdf", OverwritePrompt = true, Title = "Save the PDF as" }) {
                dlg.InitialDirectory = Path.GetDirectoryName(list[0]);
                // The suggested name and folder come from the first picture in the list.
                dlg.FileName = Path.GetFileNameWithoutExtension(list[0]) + ".pdf";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                target = dlg.FileName;
            }
            try {
                Write(target);
            } catch (Exception x) {
                // After an error the form stays open with the list as it was, so the user can
                // change it and try again.
                MessageBox.Show(this, "Couldn't make the PDF:\n" + x.Message, "TelvoMex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Setting DialogResult closes the modal form and reports success to the caller.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Writes Pictures at PageSize into a temp file beside target, then swaps it into place.
        /// On failure the temp file is deleted, target is left as it was, and the exception is thrown on.
        /// </summary>
        internal void Write(string target) {
            List<string> list = Pictures;
            string tmp = FileSafe.TempNear(target);
            Cursor = Cursors.WaitCursor;
            try {
                // Count the pages first, one picture at a time, so no two are held at once.
                var frames = new int[list.Count];
                int total = 0;
                // Each picture is opened only to read its PageCount, and the reference is not
                // kept, so at most one picture is loaded at a time.
                for (int i = 0; i < list.Count; i++) total += frames[i] = Open(list[i]).PageCount;

                bar.Maximum = Math.Max(1, total);
                bar.Value = 0;
                bar.Visible = true;
                Refresh();   // the save dialog has just closed over this form
                // The work below runs on the UI thread and no messages are handled during it, so
                // each control is painted now or it would not appear at all.
                foreach (Control c in Controls) c.Update();
                ImageDoc doc = null;
                int at = -1, first = 0;   // the picture open now, and the number of its first page
                // The callback only moves forward, so pages must be asked for in increasing order
                // from 0; with frames {1, 3}, n = 0 is frame 0 of picture 0, n = 1 opens picture 1
                // at frame 0, and n = 3 is its frame 2.
                PdfWriter.Write(tmp, total, n => {
                    // A while loop rather than an if, so a picture with no frames is passed over.
                    while (doc == null || n - first >= frames[at]) {
                        if (doc != null) first += frames[at];
                        doc = null;   // let the last picture go before reading the next
                        doc = Open(list[++at]);
                    }
                    return PdfWriter.FromPicture(doc, n - first);
                }, PageSize, n => { bar.Value = n; bar.Update(); });
                doc = null;
                bar.Value = bar.Maximum;
                bar.Update();
                // The target is touched only here, after every page has been written.
                FileSafe.Replace(tmp, target);
                CreatedPdf = target;
            } catch {
                FileSafe.TryDelete(tmp);
                throw;
            } finally {
                bar.Visible = false;
                Cursor = Cursors.Default;
            }
        }

        static ImageDoc Open(string path) {
            try {
                return ImageDoc.Open(path);
            } catch (Exception x) {
                // Wraps any failure to open a picture so that the message Save shows starts with
                // that picture's file name.
                throw new InvalidDataException(Path.GetFileName(path) + ": " + x.Message, x);
            }
        }
    }
}
