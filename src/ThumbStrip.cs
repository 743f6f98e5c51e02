using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TelvoMex {
    /// <summary>Live page thumbnails: click to jump, drag to reorder, click the cross to remove.</summary>
    sealed class ThumbStrip : ScrollableControl {
        static readonly Color Bg = Color.FromArgb(52, 55, 59), Accent = Color.FromArgb(59, 130, 246);
        /// <summary>
        /// Keyed by path, case-insensitively, so paths differing only in case share one bitmap; it
        /// is read and written only on the UI thread.
        /// </summary>
        readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths still waiting for a thumbnail; read by the worker, so every access is under gate.
        /// </summary>
        readonly Queue<string> todo = new Queue<string>();
        readonly object gate = new object();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        List<string> items = new List<string>();
        /// <summary>
        /// -1 means none. dropGap is an insertion point from 0 to items.Count, and removePress is
        /// the item whose cross was pressed.
        /// </summary>
        int current = -1, hover = -1, menuIndex = -1, pressIndex = -1, dropGap = -1, removePress = -1;
        Point pressPt;
        bool dragging, overX;
        /// <summary>
        /// Auto-scrolls every 30 ms while a drag sits near the top or bottom edge.
        /// </summary>
        readonly System.Windows.Forms.Timer edge = new System.Windows.Forms.Timer { Interval = 30 };
        Thread worker;
        /// <summary>
        /// Volatile so the worker loop sees Dispose without taking the lock.
        /// </summary>
        volatile bool disposed;
        readonly float S;      // DPI factor: every pixel below is in DIPs and multiplied here
        readonly int thumb;    // width/height of the square thumbnail
        readonly int itemH;    // thumbnail + numbered file-name caption
        readonly int pad;
        readonly Font font, numFont;

        public event Action<int> Picked, RemoveItem;
        /// <summary>Move an item one step up (-1) or down (+1).</summary>
        public event Action<int, int> MoveItem;   // (index, direction)

        /// <summary>Drag-and-drop: move an item from one index to another.</summary>
        public event Action<int, int> MoveTo;
        public event Action SaveAll;           // save all as PDF

        public ThumbStrip() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The factor comes from screen DPI and never goes below 1; at 144 DPI S is 1.5, so
            // thumb becomes 198.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, g.DpiX / 96f);
            thumb = (int)(132 * S); pad = (int)(10 * S); itemH = thumb + (int)(34 * S);
            // Wide enough for one thumbnail, padding on both sides and the vertical scrollbar.
            Width = thumb + 2 * pad + SystemInformation.VerticalScrollBarWidth;
            BackColor = Bg;
            AutoScroll = true;
            font = new Font("Segoe UI", 8.5f); numFont = new Font("Segoe UI Semibold", 8.5f);
            // Menu actions use menuIndex, set by the right-click in OnMouseUp before the menu is
            // shown.
            var miUp = new ToolStripMenuItem("Move up", null, (s, e) => { if (menuIndex > 0) Fire(MoveItem, menuIndex, -1); });
            var miDown = new ToolStripMenuItem("Move down", null, (s, e) => { if (menuIndex >= 0 && menuIndex < items.Count - 1) Fire(MoveItem, menuIndex, 1); });
            var miRemove = new ToolStripMenuItem("Remove from this list", null, (s, e) => { if (menuIndex >= 0) { var h = RemoveItem; if (h != null) h(menuIndex); } });
            var miSave = new ToolStripMenuItem("Save all as PDF…", null, (s, e) => { var h = SaveAll; if (h != null) h(); });
            menu.Items.AddRange(new ToolStripItem[] { miUp, miDown, miRemove, new ToolStripSeparator(), miSave });
            edge.Tick += (s, e) => {
                if (!dragging) { edge.Stop(); return; }
                Point p = PointToClient(Cursor.Position);
                int zone = itemH / 3, step = 0;
                // The step grows with the cursor's distance into the edge zone; with S=1, itemH is
                // 166 and zone is 55, so Y=15 gives -(40)/2-2 = -22.
                if (p.Y < zone) step = -(zone - p.Y) / 2 - 2;
                else if (p.Y > ClientSize.Height - zone) step = (p.Y - (ClientSize.Height - zone)) / 2 + 2;
                if (step == 0) return;
                // AutoScrollPosition reads back negative, so it is negated, moved by step and
                // clamped at 0.
                AutoScrollPosition = new Point(0, Math.Max(0, -AutoScrollPosition.Y + step));
                dropGap = GapAt(p.Y);
                Invalidate();
            };
            // Remove is disabled when only one item remains, matching the hidden cross button.
            menu.Opening += (s, e) => { miUp.Enabled = menuIndex > 0; miDown.Enabled = menuIndex >= 0 && menuIndex < items.Count - 1; miRemove.Enabled = menuIndex >= 0 && items.Count > 1; };
        }

        static void Fire(Action<int, int> a, int x, int y) { if (a != null) a(x, y); }

        /// <summary>
        /// The list is copied, so later changes by the caller do not reach the strip; only paths
        /// neither cached nor queued are enqueued.
        /// </summary>
        public void SetItems(List<string> list, int currentIndex) {
            items = new List<string>(list); current = currentIndex;
            AutoScrollMinSize = new Size(0, pad + items.Count * itemH);
            lock (gate) { foreach (string p in items) if (!cache.ContainsKey(p) && !todo.Contains(p)) todo.Enqueue(p); }
            StartWorker();
            EnsureVisible(current);
            Invalidate();
        }

        /// <summary>
        /// Scrolls just enough to bring item i fully into view, keeping a pad margin.
        /// </summary>
        void EnsureVisible(int i) {
            if (i < 0) return;
            int y = pad + i * itemH;
            int view = -AutoScrollPosition.Y;
            if (y < view) AutoScrollPosition = new Point(0, y - pad);
            else if (y + itemH > view + ClientSize.Height) AutoScrollPosition = new Point(0, y + itemH - ClientSize.Height + pad);
        }

        void StartWorker() {
            // Only one worker runs at a time; a live worker picks up newly queued paths itself.
            lock (gate) if (worker != null && worker.IsAlive) return;
            worker = new Thread(() => {
                while (!disposed) {
                    string path;
                    // The worker clears its own field under gate when the queue is empty, so a
                    // later StartWorker can start a new thread.
                    lock (gate) { if (todo.Count == 0) { worker = null; break; } path = todo.Dequeue(); }
                    Bitmap bmp = null;
                    try {
                        var doc = ImageDoc.Open(path);
                        Size px = doc.PixelSize(0);
                        // The scale fits the page into the square, and Math.Min(1, scale) never
                        // upscales: a 1000x500 page with thumb 132 is requested at width 132.
                        double scale = Math.Min((double)thumb / px.Width, (double)thumb / px.Height);
                        bmp = doc.Render(0, Math.Max(1, (int)(px.Width * Math.Min(1, scale))));
                    } catch { }
                    // The cache is swapped on the UI thread, and any bitmap it replaces is
                    // disposed. If posting fails, the new bitmap is disposed and the loop ends.
                    try { BeginInvoke((Action)(() => { if (bmp != null) { Bitmap old; if (cache.TryGetValue(path, out old) && old != null) old.Dispose(); cache[path] = bmp; Invalidate(); } })); }
                    catch { if (bmp != null) bmp.Dispose(); break; }
                }
            }) { IsBackground = true, Name = "sidebar thumbnails" };
            worker.Start();
        }

        /// <summary>
        /// Client coordinates including scroll offset; OnPaint computes the same rectangle, so the
        /// hit tests line up with what is drawn.
        /// </summary>
        Rectangle Cell(int i) {
            return new Rectangle(pad / 2, pad + i * itemH + AutoScrollPosition.Y, thumb + pad, itemH - (int)(4 * S));
        }

        /// <summary>
        /// The 22-DIP cross button is placed in the cell's top-right corner.
        /// </summary>
        Rectangle XRect(int i) {
            Rectangle c = Cell(i); int s = (int)(22 * S);
            return new Rectangle(c.Right - s - (int)(4 * S), c.Y + (int)(4 * S), s, s);
        }

        /// <summary>
        /// Rounds to the nearest item boundary: with pad 10, itemH 166 and no scroll, y=100 gives
        /// 90/166 ≈ 0.54, so gap 1, clamped to 0..Count.
        /// </summary>
        int GapAt(int y) {
            int top = y - AutoScrollPosition.Y - pad;
            int g = (int)Math.Round((double)top / itemH);
            return Math.Max(0, Math.Min(items.Count, g));
        }

        /// <summary>
        /// Floors to an item, so the spacing below a cell counts as that item; positions above the
        /// first or past the last give -1.
        /// </summary>
        int IndexAt(Point p) {
            int y = p.Y - AutoScrollPosition.Y - pad;
            if (y < 0) return -1;
            int i = y / itemH;
            return i >= items.Count ? -1 : i;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.Clear(Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int offset = AutoScrollPosition.Y;
            for (int i = 0; i < items.Count; i++) {
                Rectangle cell = new Rectangle(pad / 2, pad + i * itemH + offset, thumb + pad, itemH - (int)(4 * S));
                if (!cell.IntersectsWith(e.ClipRectangle)) continue;
                // The current-item highlight takes precedence over the hover tint.
                if (i == current) using (var b = new SolidBrush(Color.FromArgb(70, Accent))) g.FillRectangle(b, cell);
                else if (i == hover) using (var b = new SolidBrush(Color.FromArgb(25, 255, 255, 255))) g.FillRectangle(b, cell);
                Rectangle box = new Rectangle(cell.X + pad / 2, cell.Y + (int)(4 * S), thumb, thumb);
                Bitmap bmp;
                if (cache.TryGetValue(items[i], out bmp) && bmp != null) {
                    // The bitmap is centred in the square box, with a translucent shadow offset by
                    // 2 pixels.
                    Rectangle r = new Rectangle(box.X + (thumb - bmp.Width) / 2, box.Y + (thumb - bmp.Height) / 2, bmp.Width, bmp.Height);
                    using (var sh = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillRectangle(sh, r.X + 2, r.Y + 2, r.Width, r.Height);
                    g.DrawImage(bmp, r);
                    if (i == current) using (var pen = new Pen(Accent, 2.5f * S)) g.DrawRectangle(pen, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
                } else {
                    using (var sh = new SolidBrush(Color.FromArgb(70, 74, 80))) g.FillRectangle(sh, box.X + thumb / 6, box.Y + thumb / 6, thumb * 2 / 3, thumb * 2 / 3);
                }
                // Numbered badge on the thumbnail itself.
                string num = (i + 1).ToString();
                Size ns = TextRenderer.MeasureText(num, numFont);
                // The badge is at least as wide as it is tall, so one-digit numbers give a circle.
                Rectangle badge = new Rectangle(box.X + (int)(3 * S), box.Y + (int)(3 * S), Math.Max(ns.Width, ns.Height) + (int)(2 * S), ns.Height);
                using (var b = new SolidBrush(i == current ? Accent : Color.FromArgb(210, 20, 22, 28))) g.FillEllipse(b, badge);
                TextRenderer.DrawText(g, num, numFont, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // File name under the thumbnail
                Rectangle name = new Rectangle(cell.X + (int)(2 * S), box.Bottom + (int)(3 * S), cell.Width - (int)(4 * S), (int)(18 * S));
                TextRenderer.DrawText(g, Path.GetFileName(items[i]), font, name,
                    i == current ? Color.White : Color.FromArgb(200, 204, 210),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
                // Dims the item being dragged so the drop bar stands out.
                if (dragging && i == pressIndex) using (var b = new SolidBrush(Color.FromArgb(150, Bg))) g.FillRectangle(b, cell);
                // Drawn under the same conditions that OnMouseDown and OnMouseMove use to hit-test
                // the cross.
                if (!dragging && i == hover && items.Count > 1) {
                    Rectangle x = XRect(i);
                    using (var b = new SolidBrush(overX ? Color.FromArgb(220, 38, 38) : Color.FromArgb(220, 20, 22, 28))) g.FillEllipse(b, x);
                    using (var pen = new Pen(Color.White, 1.8f * S)) {
                        float m = x.Width * .32f;
                        g.DrawLine(pen, x.X + m, x.Y + m, x.Right - m, x.Bottom - m);
                        g.DrawLine(pen, x.Right - m, x.Y + m, x.X + m, x.Bottom - m);
                    }
                }
            }
            if (dragging && dropGap >= 0) {
                // The bar is centred on the boundary above item dropGap, so gap Count draws below
                // the last item.
                int y = pad + dropGap * itemH + offset - (int)(3 * S);
                using (var b = new SolidBrush(Accent)) {
                    g.FillRectangle(b, pad / 2, y, thumb + pad, (int)(4 * S));
                    float d = 5 * S;
                    g.FillEllipse(b, pad / 2 - d / 2, y + 2 * S - d / 2, d, d);
                    g.FillEllipse(b, pad / 2 + thumb + pad - d / 2, y + 2 * S - d / 2, d, d);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            int i = IndexAt(e.Location);
            // A press on the cross skips drag setup; removal waits for the release.
            if (i >= 0 && items.Count > 1 && XRect(i).Contains(e.Location)) { removePress = i; return; }
            pressIndex = i; pressPt = e.Location;
            // Capture keeps move and release events coming when the cursor leaves the control
            // mid-drag.
            if (i >= 0) Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // A drag starts only after moving more than 5 pixels on either axis, and never with a
            // single item.
            if (pressIndex >= 0 && !dragging && (Math.Abs(e.X - pressPt.X) > 5 || Math.Abs(e.Y - pressPt.Y) > 5) && items.Count > 1) {
                dragging = true;
                Capture = true;
                Cursor = Cursors.SizeNS;
                edge.Start();
            }
            // While dragging, only the drop gap is tracked; hover and the cross state stay frozen.
            if (pressIndex >= 0 && dragging) {
                int gap = GapAt(e.Y);
                if (gap != dropGap) { dropGap = gap; Invalidate(); }
                return;
            }
            int i = IndexAt(e.Location);
            bool x = i >= 0 && items.Count > 1 && XRect(i).Contains(e.Location);
            if (i != hover || x != overX) {
                hover = i; overX = x; Invalidate();
                Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != -1) { hover = -1; Invalidate(); } }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            int i = IndexAt(e.Location);
            if (e.Button == MouseButtons.Left && dragging) {
                int from = pressIndex, gap = dropGap;
                dragging = false; pressIndex = -1; dropGap = -1; Capture = false;
                edge.Stop(); Cursor = Cursors.Default; Invalidate();
                // Removing the item shifts later ones up: from 1, gap 4 gives to 3; gap 1 or 2
                // gives to 1, so nothing is raised.
                int to = gap > from ? gap - 1 : gap;       // gap is an insertion point; "to" is the final index
                if (from >= 0 && gap >= 0 && to != from) { var h = MoveTo; if (h != null) h(from, to); }
                return;
            }
            // Any other release ends a press without moving anything.
            pressIndex = -1; Capture = false;
            // Removal is raised only if the release lands on the same item's cross; releasing
            // elsewhere cancels it.
            if (e.Button == MouseButtons.Left && removePress >= 0) { int r = removePress; removePress = -1; if (r == i && XRect(i).Contains(e.Location)) { var h = RemoveItem; if (h != null) h(r); } return; }
            // Clicking the current item raises nothing. A right-click on empty space sets
            // menuIndex to -1, so only Save stays enabled.
            if (e.Button == MouseButtons.Left && i >= 0 && i != current) { var h = Picked; if (h != null) h(i); }
            else if (e.Button == MouseButtons.Right) { menuIndex = i; menu.Show(this, e.Location); }
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            var hm = e as HandledMouseEventArgs;
            if (hm != null) hm.Handled = true;
            // One 120-unit notch scrolls half an item; a Delta of -120 moves down itemH/2 pixels.
            int step = -AutoScrollPosition.Y - (e.Delta / 120) * itemH / 2;
            AutoScrollPosition = new Point(0, Math.Max(0, step));
            Invalidate();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Tells the worker loop to stop before the cached bitmaps are disposed.
                disposed = true;
                foreach (var b in cache.Values) if (b != null) b.Dispose();
                cache.Clear(); font.Dispose(); numFont.Dispose(); menu.Dispose(); edge.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
