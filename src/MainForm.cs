/*
 * Main window of a PDF and picture viewer: it builds the toolbar, the crop bar, the page view and
 * the thumbnail strip, and routes keys, drops, menus and dialogs to them. Files open through
 * OpenFile, which reads the document on a thread-pool worker and hands it to Loaded on the UI
 * thread. A generation counter makes Loaded drop any result that a newer open has overtaken.
 * Pictures share one list, folder, which holds either a scanned folder or a picked set, and
 * folderIndex marks the entry on screen; navigation, the side strip, the title and PDF making all
 * read that pair. The PDF text layer loads on first request, and crop saving, export, printing and
 * full screen all work from the current view state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TelvoMex
{
    // The window: toolbar, the page area, and the keyboard/mouse handling.
    internal sealed class MainForm : Form
    {
        // Editing refuses above this (the picture is resampled into memory for it).
        public const long MaxEditPixels = 256L * 1024 * 1024;

        /// <summary>
        /// Screen DPI divided by 96, never below 1, and multiplied into every pixel size the window
        /// sets; at 144 DPI it is 1.5, so a 16-pixel icon is made at 24.
        /// </summary>
        private readonly float S;

        /// <summary>
        /// Builds the window and wires the view and side-strip events to this form's handlers; a
        /// start file is not opened here but handed to Start, which waits for the first Shown.
        /// </summary>
        public MainForm(string startFile)
        {
            // DPI scale from the screen (NOT the window: the window doesn't exist yet).
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                S = Math.Max(1f, g.DpiX / 96f);

            Text = "TelvoMex";
            Icon = AppIcon();
            Font = new Font("Segoe UI", 9f);
            // Sizes are multiplied by S by hand, so the framework's own font scaling is switched
            // off.
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            AllowDrop = true;
            // The view fills the client area, so it must accept drops itself; the form and the
            // view share the same drag handlers below.
            view.AllowDrop = true;
            MinimumSize = new Size((int)(420 * S), (int)(300 * S));

            PlaceWindow();
            BuildBar();

            view.Dock = DockStyle.Fill;
            var middle = new Panel { Dock = DockStyle.Fill };
            middle.Controls.Add(view);
            side.Dock = DockStyle.Left;
            side.Visible = false;
            // An index outside the current list is ignored rather than thrown on.
            side.Picked += i => { if (i >= 0 && i < folder.Count) OpenFile(folder[i], null); };
            side.MoveItem += MoveInSet;
            side.MoveTo += DragInSet;
            side.RemoveItem += RemoveFromSet;
            side.SaveAll += () => SaveAsPdf();
            middle.Controls.Add(side);
            // The toolbars are added after the middle panel so that they dock to the top edge
            // first and the middle panel fills what is left.
            Controls.Add(middle);
            BuildCropBar();
            Controls.Add(cropBar);
            Controls.Add(bar);
            view.CropChanged += UpdateCropBar;
            view.PageChanged += UpdateUi;
            view.ZoomChanged += UpdateUi;
            view.TextWanted += LoadTextLayer;
            // Wheel and double-click on an empty area act only for pictures; with a PDF open these
            // events do nothing here.
            view.WheelWithoutScroll += d => { if (ImageMode) NextPicture(d); };
            view.EmptyDoubleClick += () => { if (ImageMode) ToggleFull(); };
            view.ContextMenuStrip = BuildViewMenu();
            view.ShowMessage("Open a PDF or picture  (Ctrl+O)\nor drop a file here\n\n" +
                             "Drop several pictures to make them into one PDF");
            DragEnter += OnDragEnter;
            view.DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            view.DragDrop += OnDragDrop;
            UpdateUi();

            Shown += (s, e) => Program.Trace("window shown");
            // Only schedules the open; with no start file the welcome message stays.
            Start(startFile);
        }

        // Where the window opens: where the user left it, or a sane default.
        public void PlaceWindow()
        {
            // Saved bounds are reused only when they overlap the working area of some current
            // screen, so bounds left on a screen that is gone fall back to a centred default.
            var set = Settings.Load();
            var work = Screen.PrimaryScreen.WorkingArea;
            WindowState = FormWindowState.Normal;
            if (!set.Bounds.IsEmpty && IsOnScreen(set.Bounds))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = set.Bounds;
                // Bounds are set before maximizing, so leaving the maximized state returns to the
                // saved normal size.
                if (set.Maximized) WindowState = FormWindowState.Maximized;
            }
            else
            {
                StartPosition = FormStartPosition.CenterScreen;
                // Default size: width is the smaller of the work area minus 80 and 1000 × S,
                // height is the work area minus 60; on a 1920 × 1040 work area at S = 1 that gives
                // 1000 × 980.
                Size = new Size(Math.Min(work.Width - 80, (int)(1000 * S)), work.Height - 60);
            }
        }

        public void Start(string file)
        {
            // A null or empty name opens nothing.
            if (string.IsNullOrEmpty(file)) return;
            view.ShowMessage("Opening " + Path.GetFileName(file) + "…");
            EventHandler h = null;
            // The handler removes itself, so the file opens once, on the first Shown, after the
            // window is on screen.
            h = (s, e) => { Shown -= h; OpenFile(file, null); };
            Shown += h;
        }

        // Handle + controls for every control, now, so nothing is created (= nothing
        // happens) the first time the user shows the window.
        public void Prepare()
        {
            // Creates the form's handle, then each top-level child's, ahead of the first show.
            CreateHandle();
            foreach (Control c in Controls) c.CreateControl();
        }

        private static bool IsOnScreen(Rectangle r)
        {
            // True when the rectangle touches the working area of any screen, even by a sliver.
            foreach (Screen s in Screen.AllScreens)
                if (s.WorkingArea.IntersectsWith(r)) return true;
            return false;
        }

        private static Icon AppIcon()
        {
            // The icon travels embedded in the exe; the form uses it for Alt+Tab too.
            try
            {
                // If the embedded icon is missing or cannot be read, the stock application icon is
                // used.
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("TelvoMex.ico"))
                    if (s != null) return new Icon(s);
            }
            catch { }
            return SystemIcons.Application;
        }

        // ---- toolbar ------------------------------------------------------------

        private readonly PageView view = new PageView();
        private readonly ToolStrip bar = new ToolStrip();
        private readonly ToolStrip cropBar = new ToolStrip();

        // The folder viewing mode: every picture in the opened one's folder, so the
        // arrows (and swiping the wheel at the edge of a page) move between them.
        private readonly List<string> folder = new List<string>();
        /// <summary>
        /// Position of the shown picture in folder; -1 when a PDF is open or the picture is not in
        /// the list.
        /// </summary>
        private int folderIndex = -1;
        private readonly ThumbStrip side = new ThumbStrip();

        // A set picked on purpose (several pictures opened together): fixed list,
        // no re-reading along the way.
        private bool pickedSet;

        /// <summary>
        /// Raised by each OpenFile; a finished load whose number no longer matches is thrown away,
        /// so only the latest open reaches Loaded.
        /// </summary>
        private int loadGen;
        private bool fullscreen;
        /// <summary>
        /// Window state and normal bounds from before full screen, put back when it ends.
        /// </summary>
        private FormWindowState oldState;
        private Rectangle oldBounds;
        /// <summary>
        /// Direction and target of the last NextPicture, so SkipBroken can tell a failed step from
        /// any other failed open; skipDir 0 means no step is pending.
        /// </summary>
        private int skipDir;
        private string skipPath;
        /// <summary>
        /// Text-layer bookkeeping for the open PDF: textFor is the document it belongs to, with the
        /// path and password to reread it, and textState is 0 before loading, 1 while loading and 2
        /// once the layer is set on the view.
        /// </summary>
        private IDoc textFor;
        private string textPath;
        private string textPassword;
        private int textState;

        private ToolStripSplitButton bOpen;
        private ToolStripButton bJpg;
        private ToolStripButton bPdf;
        private ToolStripButton bCrop;
        private ToolStripLabel cropInfo;
        private ToolStripButton bPrint, bPrev, bNext, bZoomOut, bZoomIn, bFitW, bFitP, bRotL, bRotR, bFull;
        private ToolStripTextBox pageBox;
        private ToolStripLabel ofLabel;
        private ToolStripDropDownButton zoomDrop, bMore;

        /// <summary>
        /// Each button is appended to the bar as it is made, so the order of the Btn calls below is
        /// the left-to-right order on the toolbar.
        /// </summary>
        private ToolStripButton Btn(string icon, string tip, EventHandler click)
        {
            var b = new ToolStripButton
            {
                Image = Icons.Make(icon, (int)(16 * S)),
                ToolTipText = tip,
                DisplayStyle = ToolStripItemDisplayStyle.Image
            };
            b.Click += click;
            bar.Items.Add(b);
            return b;
        }

        private void BuildBar()
        {
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.ImageScalingSize = new Size((int)(16 * S), (int)(16 * S));
            bar.Padding = new Padding((int)(6 * S), (int)(3 * S), (int)(6 * S), (int)(3 * S));
            bar.Renderer = new BarRenderer();
            bar.CanOverflow = true;    // on a narrow window the right side takes a >> menu

            bOpen = new ToolStripSplitButton
            {
                Image = Icons.Make("open", (int)(16 * S)),
                Text = "Open",
                ToolTipText = "Open a PDF  (Ctrl+O)",
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
            };
            bOpen.ButtonClick += (s, e) => ShowOpenDialog();
            bOpen.DropDownOpening += (s, e) => FillRecent();
            // Placeholder only; FillRecent clears and refills the drop-down each time it opens.
            bOpen.DropDownItems.Add("(no recent files)");
            bar.Items.Add(bOpen);

            bPrint = Btn("print", "Print  (Ctrl+P)", (s, e) => Print());
            bJpg = Btn("jpg", "Save pages as JPG  (Ctrl+E)", (s, e) => Export());
            // Hidden until a picture from a folder or set is shown; UpdateUi decides its
            // visibility.
            bPdf = Btn("topdf", "Make a PDF from this picture or the whole folder  (Ctrl+Shift+S)",
                (s, e) => SaveAsPdf());
            bPdf.Text = "Save as PDF";
            bPdf.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            bPdf.Visible = false;

            bCrop = Btn("crop", "Crop the picture  (C)", (s, e) => StartCrop());
            bCrop.Text = "Crop";
            bCrop.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            // Shown by UpdateUi only while a picture is open.
            bCrop.Visible = false;

            bar.Items.Add(new ToolStripSeparator());

            bPrev = Btn("prev", "Previous page  (←)", (s, e) => Step(-1));
            pageBox = new ToolStripTextBox
            {
                AutoSize = false,
                Width = (int)(44 * S),
                TextBoxTextAlign = HorizontalAlignment.Center,
                ToolTipText = "Go to page  (Ctrl+G)"
            };
            pageBox.KeyDown += PageBoxKey;
            pageBox.Leave += (s, e) => UpdateUi();
            // Clicking into the box must replace the number, not insert a 1 in front:
            // select it once it has focus.
            pageBox.Enter += (s, e) => BeginInvoke(new Action(() => pageBox.SelectAll()));
            bar.Items.Add(pageBox);
            ofLabel = new ToolStripLabel("/ 0");
            bar.Items.Add(ofLabel);
            bNext = Btn("next", "Next page  (→)", (s, e) => Step(1));
            bar.Items.Add(new ToolStripSeparator());

            bZoomOut = Btn("zoomout", "Zoom out  (Ctrl −)", (s, e) => ZoomStep(-1));
            zoomDrop = new ToolStripDropDownButton
            {
                Text = "Fit width",
                AutoSize = false,
                Width = (int)(84 * S),
                ToolTipText = "Zoom  (Ctrl + mouse wheel)"
            };
            // Each preset captures its own copy of the percentage for its click handler.
            foreach (int p in new[] { 50, 75, 100, 125, 150, 200, 300, 400 })
            {
                int v = p;
                zoomDrop.DropDownItems.Add(p + "%", null, (s, e) => view.SetZoomPercent(v));
            }
            zoomDrop.DropDownItems.Add(new ToolStripSeparator());
            zoomDrop.DropDownItems.Add("Fit width   Ctrl+0", null,
                (s, e) => view.SetFit(FitMode.Width));
            zoomDrop.DropDownItems.Add("Fit page    Ctrl+2", null,
                (s, e) => view.SetFit(FitMode.Page));
            bar.Items.Add(zoomDrop);
            bZoomIn = Btn("zoomin", "Zoom in  (Ctrl +)", (s, e) => ZoomStep(1));

            bFitW = Btn("fitw", "Fit width  (Ctrl+0)", (s, e) => view.SetFit(FitMode.Width));
            bFitP = Btn("fitp", "Fit page  (Ctrl+2)", (s, e) => view.SetFit(FitMode.Page));
            bar.Items.Add(new ToolStripSeparator());
            bRotL = Btn("rotl", "Rotate left  (Ctrl+Shift+R)", (s, e) => view.Rotate(-1));
            bRotR = Btn("rotr", "Rotate right  (Ctrl+R)", (s, e) => view.Rotate(1));

            // Rare things live behind ⋯ on the right; the bar holds what is used every time:
            // navigation, zoom, print, full screen.
            bMore = new ToolStripDropDownButton
            {
                Image = Icons.Make("more", (int)(16 * S)),
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                ShowDropDownArrow = false,
                Alignment = ToolStripItemAlignment.Right,
                ToolTipText = "More"
            };
            bMore.DropDownItems.Add("Make a PDF from pictures…", null,
                (s, e) => SaveAsPdf());
            bMore.DropDownItems.Add(new ToolStripSeparator());
            bMore.DropDownItems.Add("Make TelvoMex the default PDF app…", null,
                (s, e) => MakeDefault());
            bMore.DropDownItems.Add("Make TelvoMex the default picture viewer…", null,
                (s, e) => MakePictureDefault());
            // Explorer's /select switch opens the folder with the file highlighted; a failed start
            // is ignored.
            bMore.DropDownItems.Add("Show file in folder", null, (s, e) =>
            {
                if (view.File != null)
                    try { System.Diagnostics.Process.Start("explorer.exe",
                          "/select,\"" + view.File.FilePath + "\""); } catch { }
            });
            bMore.DropDownItems.Add(new ToolStripSeparator());
            var miReady = new ToolStripMenuItem("Keep TelvoMex ready in the background (opens instantly)");
            miReady.Click += (s, e) => Prefs.KeepReady = !Prefs.KeepReady;
            var miStart = new ToolStripMenuItem("Start with Windows (first open is instant too)");
            // Turning start-with-Windows on also turns keep-ready on; turning it off leaves
            // keep-ready as it was.
            miStart.Click += (s, e) =>
            {
                bool on = !Prefs.StartWithWindows;
                Prefs.StartWithWindows = on;
                if (on) Prefs.KeepReady = true;
            };
            bMore.DropDownItems.Add(miReady);
            bMore.DropDownItems.Add(miStart);
            // Check marks are read from Prefs each time the menu opens, so they show the stored
            // value rather than the last click.
            bMore.DropDownOpening += (s, e) => { miReady.Checked = Prefs.KeepReady; miStart.Checked = Prefs.StartWithWindows; };
            bMore.DropDownItems.Add(new ToolStripSeparator());
            bMore.DropDownItems.Add("Keyboard shortcuts", null, (s, e) => ShowKeys());
            bar.Items.Add(bMore);
            bFull = new ToolStripButton
            {
                Image = Icons.Make("full", (int)(16 * S)),
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Alignment = ToolStripItemAlignment.Right,
                ToolTipText = "Full screen  (F11)"
            };
            bFull.Click += (s, e) => ToggleFull();
            bar.Items.Add(bFull);
        }

        // Right-click menu over the page: copy and the PDF actions.
        private ContextMenuStrip BuildViewMenu()
        {
            // Built once; the Opening handler below adjusts visibility and text to the current
            // file each time the menu is about to show.
            var miCopy = new ToolStripMenuItem("Copy", null, (s, e) => CopyText()) { ShortcutKeyDisplayString = "Ctrl+C" };
            var miAll = new ToolStripMenuItem("Select all text", null, (s, e) => view.SelectAll())
                { ShortcutKeyDisplayString = "Ctrl+A" };
            var miExport = new ToolStripMenuItem("Save pages as JPG…", null, (s, e) => Export())
                { ShortcutKeyDisplayString = "Ctrl+E" };
            var miNoText = new ToolStripMenuItem("This page has no selectable text (scanned image)") { Enabled = false };
            var miPdf = new ToolStripMenuItem("Save as PDF…", null, (s, e) => SaveAsPdf())
                { ShortcutKeyDisplayString = "Ctrl+Shift+S" };
            var m = new ContextMenuStrip();
            m.Items.AddRange(new ToolStripItem[] { miCopy, miAll, miNoText,
                new ToolStripSeparator(), miPdf, miExport });
            m.Opening += (s, e) =>
            {
                // With nothing open the menu does not appear at all.
                if (view.File == null) { e.Cancel = true; return; }
                miPdf.Visible = ImageMode;
                miExport.Text = ImageMode ? "Save as JPG / PNG…" : "Save pages as JPG…";
                if (ImageMode)
                {
                    // Pictures have no text, so copy, select all and the no-text note are all
                    // hidden.
                    miCopy.Visible = miAll.Visible = miNoText.Visible = false;
                    return;
                }
                miCopy.Enabled = view.HasSelection;
                miAll.Visible = view.HasText;
                // A page counts as empty only after the text layer has loaded (state 2); before
                // that, the no-text note stays hidden and Copy stays shown.
                var t = textState == 2 ? view.TextLayer : null;
                bool empty = textState == 2 && (t == null || view.PageIndex >= t.PageCount
                             || t.Page(view.PageIndex).Count == 0);
                miNoText.Visible = empty;
                // Copy remains visible on an empty page if a selection exists.
                miCopy.Visible = !empty || view.HasSelection;
            };
            return m;
        }

        // Clipboard refuses while another program holds it - retry a few times.
        private void CopyText()
        {
            string t = view.SelectedText();
            if (t.Length == 0) return;
            // At most five attempts 60 ms apart, about 300 ms in total; after the fifth failure
            // the copy is given up without a message.
            for (int tries = 0; tries < 5; tries++)
            {
                try { Clipboard.SetText(t); break; }
                catch { Thread.Sleep(60); }
            }
        }

        // Crop mode: one blue row with the crop's size and its buttons.
        private void BuildCropBar()
        {
            cropBar.GripStyle = ToolStripGripStyle.Hidden;
            cropBar.Padding = new Padding((int)(8 * S), (int)(4 * S), (int)(8 * S), (int)(4 * S));
            cropBar.Renderer = new CropRenderer();
            // Stays hidden until the view reports that cropping started, through UpdateCropBar.
            cropBar.Visible = false;

            cropInfo = new ToolStripLabel("Crop: drag the edges or corners, or draw a new box")
                { ForeColor = Color.White };

            var save = new ToolStripButton("Save as copy  (Enter)")
                { ForeColor = Color.White, Font = new Font(Font, FontStyle.Bold) };
            save.Click += (s, e) => SaveCrop(false);
            var replace = new ToolStripButton("Replace original") { ForeColor = Color.White };
            replace.Click += (s, e) => SaveCrop(true);
            var reset = new ToolStripButton("Reset") { ForeColor = Color.White };
            // Reset calls StartCrop again, which begins the crop box afresh.
            reset.Click += (s, e) => view.StartCrop();
            var cancel = new ToolStripButton("Cancel  (Esc)") { ForeColor = Color.White };
            cancel.Click += (s, e) => view.EndCrop();
            foreach (ToolStripItem it in new ToolStripItem[] { cancel, replace, save, reset })
                it.Alignment = ToolStripItemAlignment.Right;
            cropBar.Items.AddRange(new ToolStripItem[] { cropInfo, cancel, replace, save, reset });
        }

        private void StartCrop()
        {
            if (!ImageMode) return;
            // Full screen is left first, so cropping happens in the normal window with its
            // toolbar.
            if (fullscreen) ToggleFull();
            view.StartCrop();
        }

        // Leaving crop mode hands the bar back to the viewer; nav the crop must not use
        // is locked rather than left live (Home/End would dump the box and leave crop on).
        private void UpdateCropBar()
        {
            bool on = view.Cropping;
            if (cropBar.Visible != on) cropBar.Visible = on;
            if (on)
            {
                var px = view.CropPixels();
                cropInfo.Text = "Crop  ·  " + px.Width + " × " + px.Height + " px  ·  drag the edges or corners, or draw a new box";
            }
            // Each listed item is enabled only when not cropping and a file is open; Open is also
            // enabled with no file as long as cropping is off. So with nothing open only Open
            // works, and while cropping all eight are off.
            foreach (ToolStripItem it in new ToolStripItem[] { bOpen, bPrev, bNext, pageBox,
                bPdf, bJpg, bPrint, bCrop })
                it.Enabled = !on && view.File != null || (it == bOpen && !on);
            // On leaving crop mode UpdateUi puts the normal enabled states back.
            if (!on) UpdateUi();
        }

        // Cut the drawn box out of the picture and save it under a new name - the
        // drawing got back to the real pixels, so the crop is as sharp as the original.
        private void SaveCrop(bool replace)
        {
            var d = view.File as ImageDoc;
            // Works only for an open picture with an active crop box.
            if (d == null || !view.Cropping) return;
            string src = d.FilePath;
            string ext = Path.GetExtension(src).ToLowerInvariant();
            bool jpg = ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif";
            // JPEG-family, PNG and BMP keep their own format; anything else is written as PNG, so
            // photo.gif becomes "photo (edited).png".
            bool keep = jpg || ext == ".png" || ext == ".bmp";  // re-encodable without a codec of ours
            string outFmt = keep ? ext : ".png";
            // Replacing needs the same format as the original; when it cannot be kept, the call
            // turns into saving a copy.
            if (replace && !keep)
            {
                MessageBox.Show(this, "TelvoMex can't write " + ext + " files, so the cropped " +
                    "picture will be saved as a PNG copy.", "TelvoMex");
                replace = false;
            }
            if (replace && MessageBox.Show(this, "Replace " + Path.GetFileName(src) +
                    " with the cropped picture?\nThe original can't be brought back.",
                    "Replace original", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation)
                != DialogResult.OK) return;

            // A copy goes next to the original as "name (edited)" plus the output extension,
            // numbered by UniquePath if that name is taken.
            string dest = replace ? src : UniquePath(Path.Combine(Path.GetDirectoryName(src),
                Path.GetFileNameWithoutExtension(src) + " (edited)" + outFmt));
            var full = d.PixelSize(0);
            // Checked in 64-bit arithmetic so very large sizes do not overflow; the whole picture
            // is rendered below, hence the limit.
            if ((long)full.Width * full.Height > MaxEditPixels)
            {
                MessageBox.Show(this, "This picture is too large to crop here (" +
                    full.Width + " × " + full.Height + ").", "TelvoMex");
                return;
            }

            UseWaitCursor = true;
            string tmp = null;
            try
            {
                // The crop happens in the picture's own pixels: the chosen zoom only
                // decided which part of the picture is in the box.
                int rot = view.Rotation;
                // Crop what is on screen: rotation and the picture's own size.
                using (var src0 = d.Render(0, full.Width))
                {
                    // Rotation counts quarter turns, applied as 90, 180 or 270 degrees so the
                    // pixels match the orientation the box was drawn on.
                    if (rot == 1) src0.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    else if (rot == 2) src0.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    else if (rot == 3) src0.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    var cf = view.CropFraction;
                    // The box is kept as fractions of the shown picture; with Left 0.25 and Right
                    // 0.75 on a 2000-pixel-wide picture the cut runs from x 500 to x 1500.
                    Rectangle px = Rectangle.FromLTRB(
                        (int)Math.Round(cf.Left * src0.Width), (int)Math.Round(cf.Top * src0.Height),
                        (int)Math.Round(cf.Right * src0.Width), (int)Math.Round(cf.Bottom * src0.Height));
                    // Rounding can put an edge a pixel outside the picture, so the box is clipped
                    // to it; a box clipped to nothing is an error.
                    px.Intersect(new Rectangle(0, 0, src0.Width, src0.Height));
                    if (px.Width < 1 || px.Height < 1) throw new InvalidOperationException("The crop box is empty.");
                    bool flat = outFmt != ".png" && outFmt != ".bmp";   // JPG & co have no transparency
                    // PNG gets 32-bit ARGB to keep transparency; JPEG and BMP get 24-bit RGB.
                    using (var bmp = new Bitmap(px.Width, px.Height,
                        flat || outFmt == ".bmp" ? System.Drawing.Imaging.PixelFormat.Format24bppRgb
                                                 : System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // Formats without alpha are filled white first, so transparent parts
                            // of the source come out white.
                            if (flat || outFmt == ".bmp") g.Clear(Color.White);
                            g.DrawImage(src0, new Rectangle(0, 0, px.Width, px.Height), px, GraphicsUnit.Pixel);
                        }
                        // The file is encoded to a temporary path next to the destination and
                        // moved onto it only after encoding succeeds, so a failed encode leaves
                        // the destination untouched.
                        tmp = FileSafe.TempNear(dest);
                        if (flat)
                        {
                            System.Drawing.Imaging.ImageCodecInfo jpegCodec = null;
                            // Picks the installed JPEG encoder so quality 95 can be passed.
                            foreach (var c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                                if (c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) jpegCodec = c;
                            using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                            {
                                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                    System.Drawing.Imaging.Encoder.Quality, 95L);
                                bmp.Save(tmp, jpegCodec, ep);
                            }
                        }
                        else bmp.Save(tmp, outFmt == ".bmp" ? System.Drawing.Imaging.ImageFormat.Bmp
                                                            : System.Drawing.Imaging.ImageFormat.Png);
                        FileSafe.Replace(tmp, dest);
                        tmp = null;   // it is `dest` now - a failure below must not delete it
                    }
                }
            }
            catch (Exception x)
            {
                UseWaitCursor = false;
                // Only a temp file still set here is deleted; after a successful Replace tmp is
                // null.
                FileSafe.TryDelete(tmp);   // don't leave an orphan temp next to the picture
                MessageBox.Show(this, "Couldn't save the picture:\n" + x.Message, "TelvoMex",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            UseWaitCursor = false;
            view.EndCrop();
            // In a picked set a new copy joins the set right after the current picture, so it is
            // the next one when stepping forward.
            if (pickedSet && !string.Equals(dest, src, StringComparison.OrdinalIgnoreCase)
                && folderIndex >= 0 && !folder.Contains(dest)) folder.Insert(folderIndex + 1, dest);
            // Opens the result, so the cropped picture is shown at once.
            OpenFile(dest, null);
        }

        private static string UniquePath(string path)
        {
            // If "a (edited).png" exists, "a (edited) 2.png" is tried, then 3 and upward until a
            // free name is found.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path),
                   ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string p = Path.Combine(dir, name + " " + i + ext);
                if (!File.Exists(p)) return p;
            }
        }

        // A picked set of pictures is made into ONE PDF in their own order; a single
        // picture, and a folder the user merely opened inside, make a one-page PDF.
        private void SaveAsPdf()
        {
            // A picked set gives the whole set in its current order with the editable flag off; a
            // folder being browsed gives only the shown picture; with a PDF or nothing open, no
            // pictures are passed.
            if (ImageMode && pickedSet)
                MakePdf(new List<string>(folder), false);   // the set already has an order
            else if (ImageMode && folderIndex >= 0)
                MakePdf(new[] { folder[folderIndex] });
            else
                MakePdf(null);
        }

        public void MakePdf(IEnumerable<string> pictures)
        {
            MakePdf(pictures, true);
        }

        public void MakePdf(IEnumerable<string> pictures, bool editable)
        {
            // The set that was shown: asking after Save would choose someone else's pictures.
            var gallery = ImageMode && folder.Count > 0 && !pickedSet
                ? new List<string>(folder) : null;
            string created;
            using (var f = new ToPdfForm(pictures, gallery, editable))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                f.ShowDialog(this);
                // Read before the dialog is disposed; when it is set, that file is opened after
                // the dialog closes.
                created = f.CreatedPdf;
            }
            // Open what was made - this is what the user started from.
            if (created != null) OpenFile(created, null);
        }

        // ---- export ---------------------------------------------------------------

        private void Export()
        {
            if (view.File == null) return;
            // Page sizes of every page are collected from the view so the export dialog gets them
            // in one array.
            var sizes = new SizeF[view.PageCount];
            for (int i = 0; i < sizes.Length; i++) sizes[i] = view.PageSize(i);
            using (var f = new ExportForm(view.File, sizes, view.PageIndex))
                f.ShowDialog(this);
        }

        // ---- state ----------------------------------------------------------------

        private void UpdateUi()
        {
            bool open = view.File != null;
            // In a folder or set, the page field and the count describe pictures, not pages.
            bool inSet = ImageMode && folderIndex >= 0;
            int count = inSet ? folder.Count : view.PageCount;
            int cur = inSet ? folderIndex : view.PageIndex;
            // The field is not overwritten while the user is typing in it.
            if (!pageBox.Focused) pageBox.Text = open ? (cur + 1).ToString() : "";
            // With 12 pictures and the 5th shown, the field reads 5 and the label "/ 12".
            ofLabel.Text = "/ " + count;
            foreach (ToolStripItem it in new ToolStripItem[] { bJpg, bPrint, bPrev, bNext,
                bZoomOut, bZoomIn, bFitW, bFitP, bRotL, bRotR, zoomDrop, pageBox })
                it.Enabled = open;
            if (open)
            {
                // Prev and Next stay enabled within a folder while another picture or another page
                // of this one is left in that direction.
                bPrev.Enabled = cur > 0 || (inSet && view.PageIndex > 0);
                bNext.Enabled = cur < count - 1 || (inSet && view.PageIndex < view.PageCount - 1);
            }
            // A folder of pictures flips pictures with the same buttons a PDF uses for pages -
            // say so, or nobody knows the arrows leave the page.
            bPrev.ToolTipText = inSet ? "Previous picture  (←)" : "Previous page  (←)";
            bNext.ToolTipText = inSet ? "Next picture  (→)" : "Next page  (→)";
            bJpg.ToolTipText = ImageMode ? "Save as JPG / PNG  (Ctrl+E)"
                                         : "Save pages as JPG  (Ctrl+E)";
            bPdf.Visible = ImageMode && folderIndex >= 0;
            bCrop.Visible = ImageMode;
            // The zoom button shows the fit mode, or the percentage when no fit mode is set.
            zoomDrop.Text = !open ? "Zoom" : view.Fit == FitMode.Width ? "Fit width"
                          : view.Fit == FitMode.Page ? "Fit page" : view.ZoomPercent + "%";
            bFitW.Checked = open && view.Fit == FitMode.Width;
            bFitP.Checked = open && view.Fit == FitMode.Page;
        }

        /// <summary>
        /// Preset zoom percentages used by ZoomStep, in ascending order.
        /// </summary>
        private static readonly int[] Steps = { 10, 25, 33, 50, 67, 75, 90, 100, 110, 125, 150,
            175, 200, 250, 300, 400, 500, 650, 800 };

        private void ZoomStep(int dir)
        {
            int cur = view.ZoomPercent, next = cur;
            // Moves to the nearest preset beyond the current zoom: at 80 % zoom in gives 90 and
            // zoom out gives 75. At 800 zooming in, or at 10 zooming out, the zoom stays.
            if (dir > 0) { foreach (var s in Steps) if (s > cur) { next = s; break; } }
            else for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] < cur) { next = Steps[i]; break; }
            view.SetZoomPercent(next);
        }

        private void PageBoxKey(object s, KeyEventArgs e)
        {
            // Text that is not a whole number does nothing; for pictures a number outside
            // 1..folder.Count is ignored too, while for a PDF n − 1 goes to the view's GoTo.
            if (e.KeyCode == Keys.Return)
            {
                int n;
                if (int.TryParse(pageBox.Text.Trim(), out n))
                {
                    if (ImageMode && folder.Count > 0)
                    {
                        // Same unit as the label: folder numbers while flipping pictures.
                        if (n >= 1 && n <= folder.Count) OpenFile(folder[n - 1], null);
                    }
                    else view.GoTo(n - 1);
                }
                // Focus goes back to the page and the field is refreshed, so an unused entry shows
                // the current number again.
                view.Focus();
                UpdateUi();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                view.Focus();
                UpdateUi();
                e.SuppressKeyPress = true;
            }
        }

        // ---- opening files --------------------------------------------------------
        private void ShowOpenDialog()
        {
            // Built from the picture extension list; for entries .jpg and .png it reads
            // "*.jpg;*.png".
            string pics = "*" + string.Join(";*", ImageDoc.Extensions);
            using (var dlg = new OpenFileDialog
            {
                Filter = "PDF and pictures|*.pdf;" + pics + "|PDF documents|*.pdf|Pictures|" + pics
                       + "|All files|*.*",
                Title = "Open  (Ctrl+click several pictures to open them as a set)",
                Multiselect = true
            })
            {
                // Open where the open file lives - otherwise the dialog starts in "Recent places".
                if (view.File != null)
                    try { dlg.InitialDirectory = Path.GetDirectoryName(view.File.FilePath); }
                    catch { }
                // Opens in the folder of the open file when there is one; a path that cannot be
                // taken apart is skipped.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A multi-select of pictures opens as one set.
                var chosen = new List<string>(dlg.FileNames);
                var pictures = chosen.FindAll(ImageDoc.IsImagePath);
                // With several pictures chosen, the first name is moved to the end before the set
                // opens: for A, B, C the set is B, C, A and opens on B.
                if (pictures.Count > 1) { pictures.Add(pictures[0]); pictures.RemoveAt(0); OpenSet(pictures); }
                else OpenFile(pictures.Count == 1 ? pictures[0] : chosen[0], null);
            }
        }

        /// <summary>
        /// Rebuilt on each opening from the saved list: at most 12 entries, and files that no
        /// longer exist are skipped without counting.
        /// </summary>
        private void FillRecent()
        {
            bOpen.DropDownItems.Clear();
            int n = 0;
            foreach (var rec in Settings.Load().Items)
            {
                if (n >= 12) break;
                if (!File.Exists(rec.Path)) continue;
                string path = rec.Path;
                var item = new ToolStripMenuItem(Path.GetFileName(path)) { ToolTipText = path };
                item.Click += (s, e) => OpenFile(path, null);
                bOpen.DropDownItems.Add(item);
                n++;
            }
            if (n == 0)
            {
                bOpen.DropDownItems.Add(new ToolStripMenuItem("(no recent files)") { Enabled = false });
                return;
            }
            bOpen.DropDownItems.Add(new ToolStripSeparator());
            bOpen.DropDownItems.Add("Clear list", null, (s, e) => Settings.Forget(null));
        }

        // A picture (not a PDF) is open.
        private bool ImageMode { get { return view.File != null && view.File.IsImage; } }

        private void UpdateSide()
        {
            // The thumbnail strip is shown only for a picked set of pictures outside full screen.
            bool show = pickedSet && ImageMode && !fullscreen;
            if (side.Visible != show) side.Visible = show;
            if (show) side.SetItems(folder, folderIndex);
        }

        // Move the selected picture one place within the set; the current picture
        // keeps being the current one.
        private void MoveInSet(int i, int dir)
        {
            // Swaps item i with its neighbour and follows the shown picture: with folderIndex 2,
            // moving item 2 up (dir −1) swaps it with item 1 and folderIndex becomes 1.
            int j = i + dir;
            if (!pickedSet || i < 0 || j < 0 || i >= folder.Count || j >= folder.Count) return;
            string t = folder[i]; folder[i] = folder[j]; folder[j] = t;
            if (folderIndex == i) folderIndex = j;
            else if (folderIndex == j) folderIndex = i;
            UpdateSide();
            UpdateUi();
            RefreshTitle();   // this order is what a later PDF gets
        }

        private void DragInSet(int from, int to)
        {
            if (!pickedSet || from < 0 || from >= folder.Count || to < 0 || to >= folder.Count
                || from == to) return;
            // The shown picture is remembered by path and found again after the move: in A, B, C,
            // D showing C, dragging A to the end gives B, C, D, A and folderIndex 1.
            string curPath = folderIndex >= 0 ? folder[folderIndex] : null;
            string moved = folder[from];
            folder.RemoveAt(from);
            folder.Insert(to, moved);
            if (curPath != null) folderIndex = folder.IndexOf(curPath);   // same picture, new number
            UpdateSide();
            UpdateUi();
            RefreshTitle();
        }

        // Take a picture out of the set; when it was the one shown, its neighbour is opened.
        private void RemoveFromSet(int i)
        {
            // The last remaining picture cannot be removed.
            if (!pickedSet || i < 0 || i >= folder.Count || folder.Count <= 1) return;
            bool curChanged = (i == folderIndex);
            folder.RemoveAt(i);
            if (curChanged)
            {
                // The neighbour that takes its place opens; removing the last of three while it is
                // shown opens index 1.
                folderIndex = Math.Min(i, folder.Count - 1);
                UpdateSide();
                // The load finishes through Loaded, which refreshes the title and toolbar, so that
                // is not done here.
                OpenFile(folder[folderIndex], null);
                return;
            }
            // Removing an earlier item shifts the shown picture's number down by one.
            if (i < folderIndex) folderIndex--;
            UpdateSide();
            UpdateUi();
            RefreshTitle();
        }

        private void RefreshTitle()
        {
            var cur = view.File as ImageDoc;
            if (cur == null) return;
            var sz = cur.PixelSize(0);
            // For example "cat.jpg  (4000 × 3000)  · selected 2 of 5 — TelvoMex"; the set part
            // appears only for a picked set.
            Text = Path.GetFileName(cur.FilePath) + "  (" + sz.Width + " × " + sz.Height + ")"
                 + (pickedSet ? "  · selected " + (folderIndex + 1) + " of " + folder.Count : "")
                 + " — TelvoMex";
        }

        public void StartSet(List<string> pictures)
        {
            if (pictures == null || pictures.Count == 0) return;
            // Opens at once if the window is already showing, otherwise after its first Shown.
            if (IsHandleCreated && Visible) { OpenSet(pictures); return; }
            view.ShowMessage("Opening " + pictures.Count + " pictures…");
            EventHandler h = null;
            h = (s, e) => { Shown -= h; OpenSet(pictures); };
            Shown += h;
        }

        private void OpenSet(List<string> pictures)
        {
            folder.Clear();
            folder.AddRange(pictures);
            // Set before opening, so LoadFolder finds the path in this list and keeps the set
            // instead of scanning its folder.
            pickedSet = true;
            OpenFile(pictures[0], null);
        }

        // Finds the opened picture in its folder's list of pictures, reading the
        // folder only when the picture is not in the current list.
        private void LoadFolder(string path)
        {
            // The user picked this set on purpose (several pictures opened together):
            // keep its order and membership - a fresh scan would reorder the set.
            if (pickedSet && folder.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // Path comparisons here ignore case, matching Windows file names.
                folderIndex = folder.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                return;
            }
            // A path outside the picked set ends the set; its folder is scanned instead.
            if (pickedSet) folder.Clear();
            pickedSet = false;
            string dir = Path.GetDirectoryName(path);
            // Moving between pictures must not RE-READ the same folder every time -
            // that is what made tapping the arrows feel like it restarts the app.
            bool same = folder.Count > 0
                && string.Equals(Path.GetDirectoryName(folder[0]), dir, StringComparison.OrdinalIgnoreCase);
            // The folder is reread only when the path is not already in a list from the same
            // directory.
            if (!same || folder.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                folder.Clear();
                try
                {
                    foreach (string f in Directory.GetFiles(dir))
                        if (ImageDoc.IsImagePath(f)) folder.Add(f);
                    // Natural order by file name, so 2.jpg comes before 10.jpg.
                    folder.Sort((a, b) => StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b)));
                }
                catch { /* no access - single-picture mode stands */ }
            }
            // Stays -1 when the folder could not be read, so only the single picture is shown.
            folderIndex = folder.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Windows shell comparison that orders digit runs by numeric value; used as the sort key
        /// for picture lists.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        // Prev/next button and ←→: page while there are pages, picture beyond the ends.
        private void Step(int dir)
        {
            // Pictures have few pages, so stepping past the first or last page moves to the
            // previous or next picture; a PDF just asks the view to go to the page.
            int p = view.PageIndex + dir;
            if (ImageMode && (p < 0 || p >= view.PageCount)) { NextPicture(dir); return; }
            view.GoTo(p);
        }

        private void NextPicture(int dir)
        {
            if (folder.Count == 0 || folderIndex < 0) return;
            int i = folderIndex + dir;
            // Nothing happens past the first or last picture.
            if (i < 0 || i >= folder.Count) return;        // no wrap - last one tells so
            skipDir = dir;                                 // a broken neighbour is skipped past
            skipPath = folder[i];
            OpenFile(folder[i], null);
        }

        // A picture in the folder that can't be opened is taken out of the list and
        // the navigation continues past it - instead of dead-ending on the
        // "Couldn't open" message.
        private bool SkipBroken(string path)
        {
            // Applies only when the failed file is the one NextPicture was heading to; other
            // failures return false and get the error message.
            if (skipDir == 0 || !string.Equals(path, skipPath, StringComparison.OrdinalIgnoreCase)) return false;
            int i = folder.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            folder.RemoveAt(i);
            // Removing an entry before the shown picture shifts its number down by one.
            if (i < folderIndex) folderIndex--;
            UpdateSide();
            UpdateUi();
            RefreshTitle();
            // The direction is cleared, then NextPicture sets it again for the next neighbour, so
            // a run of broken files is skipped one at a time as each load fails.
            int d = skipDir; skipDir = 0;
            NextPicture(d);
            return true;
        }

        // ---- opening ------------------------------------------------------------

        // Opens `path` (a PDF or a single picture): reads the structure on a worker
        // thread so the window never freezes, shows it when it is there.
        public void OpenFile(string path, string password)
        {
            // If the path cannot be made absolute it is used as given.
            try { path = Path.GetFullPath(path); } catch { }
            if (!File.Exists(path)) { Fail("File not found:\n" + path); return; }
            // The current PDF's page and zoom are saved before it is replaced.
            RememberCurrent();
            int gen = ++loadGen;
            string name = Path.GetFileName(path);
            // The loading message appears only in an empty view; an open document stays visible
            // until the new one is ready.
            if (view.File == null) view.ShowMessage("Opening " + name + "…");
            UseWaitCursor = true;
            bool picture = ImageDoc.IsImagePath(path);
            ThreadPool.QueueUserWorkItem(delegate
            {
                IDoc doc = null; SizeF[] sz = null; Exception err = null;
                try
                {
                    // Reading the file and its page sizes runs on a pool thread; any exception is
                    // carried back as err rather than thrown there.
                    doc = picture ? (IDoc)ImageDoc.Open(path) : PdfFile.Open(path, password);
                    sz = doc.ReadSizes();
                }
                catch (Exception x) { err = x; }
                // Results reach the UI thread by BeginInvoke; if the window's handle is gone the
                // call throws and the result is dropped.
                try { BeginInvoke(new Action(() => { if (gen == loadGen) Loaded(path, password, doc, sz, err); })); }
                catch { }
            });
        }

        private void Loaded(string path, string password, IDoc f, SizeF[] sz, Exception err)
        {
            UseWaitCursor = false;
            string name = Path.GetFileName(path);
            // On a wrong password the user is asked again; the second argument tells the box
            // whether a password was already tried. Cancel leaves any open file as it was.
            if (err is WrongPasswordException)
            {
                string pw = PasswordBox.Ask(this, name, password != null);
                if (pw != null) OpenFile(path, pw);
                else if (view.File == null) view.ShowMessage(name + " is password protected.");
                return;
            }
            // A missing document, missing sizes or zero pages count as a failure, same as an
            // exception.
            if (err != null || f == null || sz == null || sz.Length == 0)
            {
                if (ImageMode && SkipBroken(path)) return;   // off an unreadable picture
                skipDir = 0;
                Fail("Couldn't open " + name + ":\n" + (err != null ? err.Message : "the file has no pages."));
                return;
            }
            skipDir = 0;

            // The previous text layer is closed only after the new file is on the view.
            TextSource keep = view.TextLayer;
            if (f.IsImage)
            {
                // Pictures open on their first page fitted to the window, and they are left out of
                // the recent-file memory.
                view.SetFile(f, sz, 0, FitMode.Page, 100);
                if (keep != null) keep.Close();
                LoadFolder(path);
                RefreshTitle();
                UpdateSide();
                view.Focus();
                UpdateUi();
                return;
            }
            // A PDF ends any folder or set of pictures and hides the strip.
            folder.Clear(); folderIndex = -1; pickedSet = false; UpdateSide();
            var rec = Settings.Recall(path);
            // A PDF opened before comes back at its saved page, fit mode and zoom; otherwise it
            // starts on page 1 at fit width.
            if (rec != null) view.SetFile(f, sz, rec.Page, rec.Fit, rec.Zoom);
            else view.SetFile(f, sz, 0, FitMode.Width, 100);
            if (keep != null) keep.Close();
            // The text layer is not read yet; LoadTextLayer reads it on first request.
            textFor = f; textPath = path; textPassword = password; textState = 0;

            // Stored straight away, so the file appears in the recent list even before it is
            // closed.
            Settings.Remember(path, view.PageIndex, view.Fit, view.ZoomPercent);
            Text = name + " — TelvoMex";
            view.Focus();
            UpdateUi();
        }

        // The text layer is read in the background the first time the user selects
        // text or opens Find - the viewer itself is usable before it arrives.
        private void LoadTextLayer()
        {
            IDoc f = view.File;
            // Runs once per opened PDF (state 0 only), and only while the document it was opened
            // for is still shown.
            if (textState != 0 || f == null || f.IsImage || f != textFor) return;
            textState = 1;
            string path = textPath, password = textPassword;
            ThreadPool.QueueUserWorkItem(delegate
            {
                TextSource t = TextSource.Open(path, password);
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The layer is set only if the same document is still shown; otherwise it
                        // is closed.
                        if (view.File == f) { view.SetText(t); textState = 2; }
                        else if (t != null) t.Close();
                    }));
                }
                catch { if (t != null) t.Close(); }
            });
        }

        private void Fail(string msg)
        {
            UseWaitCursor = false;
            // With nothing open the message goes into the page area; otherwise a dialog appears
            // and the open document stays.
            if (view.File == null) view.ShowMessage(msg);
            else MessageBox.Show(this, msg, "TelvoMex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        private void RememberCurrent()
        {
            // Only PDFs have a remembered page and zoom; pictures are skipped.
            if (view.File != null && !view.File.IsImage)
                Settings.Remember(view.File.FilePath, view.PageIndex, view.Fit, view.ZoomPercent);
        }

        // ---- drag & drop --------------------------------------------------------

        private void OnDragEnter(object s, DragEventArgs e)
        {
            // Only file drops are accepted, as copies.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object s, DragEventArgs e)
        {
            var names = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (names == null || names.Length == 0) return;
            // Several pictures dropped together (or a folder of pictures) = the make-a-PDF list.
            var pics = new List<string>();
            // Folders count alongside pictures, so a dropped folder can turn into a PDF list.
            foreach (var n in names) if (ImageDoc.IsImagePath(n) || Directory.Exists(n)) pics.Add(n);
            // Several names including at least two pictures or folders, or exactly one folder, go
            // to PDF making; anything else opens the first name. Three dropped JPGs make a PDF;
            // one JPG, or a PDF plus one JPG, just opens the first file.
            if ((names.Length > 1 && pics.Count > 1) || (names.Length == 1 && Directory.Exists(names[0])))
            {
                // A folder is expanded to its pictures - "make a PDF of this folder" should mean it.
                var expanded = new List<string>();
                foreach (var p in pics)
                {
                    if (Directory.Exists(p))
                    {
                        var inside = new List<string>();
                        try { foreach (var f in Directory.GetFiles(p)) if (ImageDoc.IsImagePath(f)) inside.Add(f); }
                        catch { }
                        // Each folder's pictures are put in natural name order; an unreadable
                        // folder adds none.
                        inside.Sort((a, b) => StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b)));
                        expanded.AddRange(inside);
                    }
                    else expanded.Add(p);
                }
                // Deferred with BeginInvoke so the modal dialog opens after the drop event has
                // returned.
                if (expanded.Count > 0) { BeginInvoke(new Action(() => MakePdf(expanded))); return; }
            }
            OpenFile(names[0], null);
        }

        // ---- keyboard -----------------------------------------------------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The order of checks matters: crop keys come first, then picture-only keys, then
            // global keys, then page shortcuts.
            Keys key = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) != 0;
            bool shift = (keyData & Keys.Shift) != 0;

            if (view.Cropping)
            {
                // While cropping, Enter saves a copy and Esc cancels; keys that move away are
                // swallowed rather than passed on.
                if (key == Keys.Return) { SaveCrop(false); return true; }
                if (key == Keys.Escape) { view.EndCrop(); return true; }
                // Keys that would move the viewer away from the picture are locked
                // instead of silently changing the view underneath the cropper.
                if (key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End
                    || key == Keys.Next || key == Keys.Prior || (ctrl && key == Keys.O)) return true;
            }
            else if (!ctrl && key == Keys.C && ImageMode && !pageBox.Focused)
            {
                StartCrop();
                return true;
            }
            else if (key == Keys.Delete && pickedSet && ImageMode && !pageBox.Focused)
            {
                // Take the picture back out of a picked set only, never out of a folder.
                RemoveFromSet(folderIndex);
                return true;
            }

            // These keys work with nothing open and while the page field has focus.
            if (ctrl && key == Keys.O) { ShowOpenDialog(); return true; }
            if (ctrl && key == Keys.W) { Close(); return true; }
            if (key == Keys.F11) { ToggleFull(); return true; }
            if (key == Keys.Escape && fullscreen) { ToggleFull(); return true; }
            // A text box keeps its own keys (select/cut/paste) - the shortcuts below
            // are for the page, not for the page field.
            if (view.File == null || pageBox.Focused) return base.ProcessCmdKey(ref msg, keyData);
            if (ctrl && key == Keys.P) { Print(); return true; }
            if (ctrl && key == Keys.C) { CopyText(); return true; }
            if (ctrl && key == Keys.A) { view.SelectAll(); return true; }
            if (ctrl && shift && key == Keys.S) { SaveAsPdf(); return true; }
            if (ctrl && key == Keys.E) { Export(); return true; }
            if (key == Keys.Escape && view.HasSelection) { view.ClearSelection(); return true; }
            if (ctrl && key == Keys.G) { pageBox.Focus(); return true; }
            if (ctrl && (key == Keys.Oemplus || key == Keys.Add)) { ZoomStep(1); return true; }
            if (ctrl && (key == Keys.OemMinus || key == Keys.Subtract)) { ZoomStep(-1); return true; }
            if (ctrl && (key == Keys.D0 || key == Keys.NumPad0)) { view.SetFit(FitMode.Width); return true; }
            if (ctrl && (key == Keys.D1 || key == Keys.NumPad1)) { view.SetZoomPercent(100); return true; }
            if (ctrl && (key == Keys.D2 || key == Keys.NumPad2)) { view.SetFit(FitMode.Page); return true; }
            if (ctrl && key == Keys.R) { view.Rotate(shift ? -1 : 1); return true; }
            // Other Ctrl combinations are left to the base handling.
            if (ctrl) return base.ProcessCmdKey(ref msg, keyData);

            // Arrow scrolling moves 60 pixels times S: at 144 DPI that is 90 pixels.
            int step = (int)(60 * S);
            switch (key)
            {
                case Keys.Down: view.ScrollBy(step, true); return true;
                case Keys.Up: view.ScrollBy(-step, true); return true;
                case Keys.Next: view.ScrollScreen(1); return true;
                case Keys.Prior: view.ScrollScreen(-1); return true;
                case Keys.Space: view.ScrollScreen(shift ? -1 : 1); return true;
                case Keys.Right: Step(1); return true;
                case Keys.Left: Step(-1); return true;
                case Keys.Home:
                    // In a folder or set, Home and End open the first and last picture; in a PDF
                    // they go to the first and last page.
                    if (ImageMode && folder.Count > 0) OpenFile(folder[0], null); else view.GoTo(0); return true;
                case Keys.End:
                    if (ImageMode && folder.Count > 0) OpenFile(folder[folder.Count - 1], null);
                    else view.GoTo(view.PageCount - 1);
                    return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        private void ShowKeys()
        {
            MessageBox.Show(this,
                "Ctrl+O\tOpen\nCtrl+P\tPrint\nCtrl+W\tClose\n\n" +
                "Wheel / ↑ ↓\tScroll\n" +
                "PgUp / PgDn / Space\tOne screen\n" +
                "← →\tPrevious / next page\nHome / End\tFirst / last page\n" +
                "Ctrl+G\tGo to page\nDrag\tMove the page\n\n" +
                "Ctrl + wheel\tZoom at the mouse\n" +
                "Ctrl + / Ctrl −\tZoom in / out\n" +
                "Ctrl+0\tFit width\nCtrl+1\tActual size\nCtrl+2\tFit page\n" +
                "Ctrl+R\tRotate (Shift = left)\nF11\tFull screen", "TelvoMex — shortcuts");
        }

        // ---- full screen --------------------------------------------------------

        private void ToggleFull()
        {
            if (!fullscreen)
            {
                oldState = WindowState;
                // When maximized, RestoreBounds holds the normal-size bounds, which are the ones
                // to return to.
                oldBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                bar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // The window is set to Normal before taking the whole screen's bounds, so the new
                // bounds apply to it.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                fullscreen = true;
            }
            else
            {
                fullscreen = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                bar.Visible = true;
                // Normal bounds are restored before the old state, so a window that was maximized
                // comes back maximized with its earlier normal size behind it.
                Bounds = oldBounds;
                WindowState = oldState;
            }
            // The side strip hides in full screen and reappears after it.
            UpdateSide();
            view.Focus();
        }

        // ---- default app --------------------------------------------------------

        private void MakePictureDefault()
        {
            // If registering fails, the user is told and the chooser is not shown.
            try { Installer.RegisterPictures(Application.ExecutablePath); }
            catch (Exception x)
            {
                MessageBox.Show(this, "Couldn't register TelvoMex:\n" + x.Message, "TelvoMex");
                return;
            }
            MessageBox.Show(this, "In the next window choose TelvoMex and tick \"Always use this app\"." +
                "\n\nWindows asks per picture type (this sets .jpg). For PNG and others use " +
                "Settings → Apps → Default apps → Choose default apps by file type.", "TelvoMex");
            // The current file is passed only when a picture is open.
            Installer.AskPictureDefault(ImageMode ? view.File.FilePath : null);
        }

        private void MakeDefault()
        {
            try { Installer.RegisterPdf(Application.ExecutablePath); }
            catch (Exception x)
            {
                MessageBox.Show(this, "Couldn't register TelvoMex:\n" + x.Message, "TelvoMex");
                return;
            }
            MessageBox.Show(this, "In the next window choose TelvoMex and tick \"Always use this app to open" +
                " .pdf files\".", "TelvoMex");
            // The current file is passed only when a PDF is open.
            Installer.AskDefault(view.File != null && !ImageMode ? view.File.FilePath : null);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The text layer is closed with the window.
            TextSource t = view.TextLayer;
            if (t != null) t.Close();
            base.OnFormClosed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            RememberCurrent();
            // Bounds are not saved in full screen, where they are the whole screen rather than the
            // user's window.
            if (!fullscreen)
                Settings.SaveWindow(
                    WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
                    WindowState == FormWindowState.Maximized);
            base.OnFormClosing(e);
        }

        // ---- toolbar looks: plain fills ----------------------------------------

        private sealed class CropRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Square corners; the bar is a flat fill.
            /// </summary>
            public CropRenderer() { RoundedEdges = false; }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (var b = new SolidBrush(Color.FromArgb(0x25, 0x63, 0xEB)))
                    e.Graphics.FillRectangle(b, e.AffectedBounds);
            }

            /// <summary>
            /// No border is drawn for the crop bar.
            /// </summary>
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

            protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
            {
                var r = new Rectangle(Point.Empty, e.Item.Size);
                // Buttons get a solid fill, in a different shade while the mouse is over them.
                using (var b = new SolidBrush(e.Item.Selected ? Color.FromArgb(0x1D, 0x4E, 0xD8)
                    : Color.FromArgb(0x3B, 0x82, 0xF6)))
                    e.Graphics.FillRectangle(b, r);
            }
        }

        // Quiet light-gray bar with a thin line below, instead of the Windows toolbar look.
        private sealed class BarRenderer : ToolStripProfessionalRenderer
        {
            public BarRenderer() { RoundedEdges = false; }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (var b = new SolidBrush(Color.FromArgb(246, 247, 249)))
                    e.Graphics.FillRectangle(b, e.AffectedBounds);
            }

            /// <summary>
            /// Only a single line along the bottom edge is drawn as the border.
            /// </summary>
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(218, 221, 226)))
                    e.Graphics.DrawLine(pen, 0, e.AffectedBounds.Bottom - 1,
                        e.AffectedBounds.Right, e.AffectedBounds.Bottom - 1);
            }
        }

        // ---- printing -----------------------------------------------------------

        private void Print()
        {
            var f = view.File;
            if (f == null) return;
            var doc = new PrintDocument { DocumentName = Path.GetFileName(f.FilePath) };
            // Page numbers in the print dialog are limited to the document's range.
            doc.PrinterSettings.MinimumPage = 1;
            doc.PrinterSettings.MaximumPage = f.PageCount;
            doc.PrinterSettings.FromPage = 1;
            doc.PrinterSettings.ToPage = f.PageCount;
            using (var dlg = new PrintDialog
                { Document = doc, AllowSomePages = true, AllowCurrentPage = true, UseEXDialog = true })
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // Printer pages are 1-based and the document 0-based: printing 3 to 5 of a 4-page file
            // gives next 2 and to 3, so pages 3 and 4 print.
            int next = 0, to = f.PageCount - 1;
            PrinterSettings ps = doc.PrinterSettings;
            if (ps.PrintRange == PrintRange.SomePages)
            {
                next = Math.Max(0, ps.FromPage - 1);
                to = Math.Min(f.PageCount - 1, ps.ToPage - 1);
            }
            else if (ps.PrintRange == PrintRange.CurrentPage)
                next = to = view.PageIndex;

            // Landscape pages print on landscape paper.
            doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e)
            {
                SizeF p = view.PageSize(next);
                e.PageSettings.Landscape = p.Width > p.Height;
            };
            doc.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                SizeF p = view.PageSize(next);
                float left = e.PageSettings.HardMarginX, top = e.PageSettings.HardMarginY;
                // The printable area follows the chosen orientation.
                if (e.PageSettings.Landscape) { float swap = left; left = top; top = swap; }
                float w = e.PageBounds.Width - 2 * left, h = e.PageBounds.Height - 2 * top;
                // Page sizes are 96-per-inch units turned into hundredths of an inch: a 816 × 1056
                // page is 850 × 1100, and scale is the smaller fit of that into the printable
                // area.
                float pt = p.Width / 96f * 100f, pth = p.Height / 96f * 100f;  // hundredths of an inch
                float scale = Math.Min(w / pt, h / pth);
                // A page about as wide as the paper prints at its own size rather than
                // being blown up to the printable area.
                if (scale > 1f && Math.Abs(pt - e.PageBounds.Width) < 30f) scale = Math.Min(scale, 1f);
                float pw = pt * scale, ph = pth * scale;
                var dest = new RectangleF((w - pw) / 2f, (h - ph) / 2f, pw, ph);
                // Enough pixels for the printer's own resolution on the printed size.
                int maxSide = (int)Math.Min(4000, pw / 100f * 220f);
                using (Bitmap bmp = f.Render(next, maxSide)) e.Graphics.DrawImage(bmp, dest);
                next++;
                // Printing continues until next passes the last page of the range.
                e.HasMorePages = next <= to;
            };
            // A failure while printing is shown as a message instead of being thrown.
            try { doc.Print(); }
            catch (Exception x)
            {
                MessageBox.Show(this, "Printing failed:\n" + x.Message, "TelvoMex",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
    }
}
