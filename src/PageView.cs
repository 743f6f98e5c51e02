/*
 * A scrollable Windows Forms control that stacks every page of a document in one vertical column
 * at a shared zoom and rotation, paints cached page bitmaps, and handles scrolling, zooming,
 * panning, text selection and image cropping. SetFile supplies page sizes, and Relayout turns them
 * into pixel rectangles in document space; painting and hit tests shift these by the centring
 * padding and the scroll position. Each paint calls Request for bitmaps of the visible and nearby
 * pages, and the render queue reports results to OnRendered, which passes them through BeginInvoke
 * to Accept to be cached and repainted. Selection and crop both map mouse points to fractions of a
 * page, so they hold across zoom changes; rotation is handled by converting between rotated view
 * fractions and unrotated page fractions.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TelvoMex {
    sealed class PageView : ScrollableControl {
        /// <summary>
        /// Upper limit on pixels in one render target; Target shrinks larger pages uniformly, e.g.
        /// 5000×5000 (25M) is scaled by sqrt(0.64) = 0.8 to 4000×4000.
        /// </summary>
        const long MaxPx = 16000000;
        static readonly Color Bg = Color.FromArgb(82, 86, 89);
        /// <summary>
        /// An alpha of 95 out of 255 lets the glyphs show through the selection fill.
        /// </summary>
        static readonly Color SelColor = Color.FromArgb(95, 0, 120, 215);
        /// <summary>
        /// Set once in the constructor from the screen DPI over 96 and never below 1; it scales
        /// margins, handles and wheel steps, and through Base it is also the zoom shown as 100%.
        /// </summary>
        readonly float S;   // dpi scale
        IDoc file;
        /// <summary>
        /// Unrotated page sizes in the document's own units, one per page; zoom multiplies them
        /// into pixels and PageCount is their count.
        /// </summary>
        SizeF[] sizes = new SizeF[0];
        /// <summary>
        /// Page rectangles in document pixel space, rebuilt by Relayout whenever zoom, rotation or
        /// sizes change; they are sorted by Y, which PageAtY's binary search relies on.
        /// </summary>
        Rectangle[] rects = new Rectangle[0];
        Size docSize = Size.Empty;
        /// <summary>
        /// Pixels per page unit; Clamp keeps it between 10% and 800% of Base.
        /// </summary>
        float zoom = 1f;
        /// <summary>
        /// Kept at -1 until CheckPage first settles on a page; PageIndex reports it as 0 until
        /// then.
        /// </summary>
        int page = -1;
        /// <summary>
        /// Quarter turns 0..3; with rot 1, Rotate moves the page's top-left corner (0,0) to the
        /// view's top-right (1,0), i.e. clockwise on screen.
        /// </summary>
        int rot;
        FitMode fit = FitMode.Width;
        /// <summary>
        /// Drawn only while no file or no page layout is present.
        /// </summary>
        string message;

        readonly RenderQueue queue = new RenderQueue();
        /// <summary>
        /// Rendered bitmaps by page index; the cache owns them, and every replacement or eviction
        /// disposes the old bitmap.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, Entry> cache =
            new System.Collections.Generic.Dictionary<int, Entry>();
        /// <summary>
        /// Rot and W record what the bitmap was rendered for, so Request can spot stale entries;
        /// with a null Bmp, Fails counts successive failed renders at the same target width.
        /// </summary>
        sealed class Entry { public Bitmap Bmp; public int Rot; public int W; public int Fails; }

        /// <summary>
        /// Destination of the animated scroll as a positive vertical offset; SmoothTick moves
        /// toward it.
        /// </summary>
        float targetY;
        bool smoothing;
        readonly Timer smooth = new Timer { Interval = 10 };

        bool panning;
        /// <summary>
        /// Cursor position in screen coordinates and scroll offset at the start of a pan; screen
        /// coordinates keep the drag delta unaffected by the scrolling the pan itself causes.
        /// </summary>
        Point panStart, panScroll;

        TextSource text;
        readonly Font msgFont;

        struct Caret { public int Page; public int Pos; }
        /// <summary>
        /// Pos indexes between characters: 0 is before the first, Count is after the last. The
        /// anchor may lie after the focus, so readers reorder with Compare.
        /// </summary>
        Caret selA, selB;           // anchor / focus
        bool hasSel;
        bool selecting;
        /// <summary>
        /// Runs during a selection drag so holding the mouse beyond the top or bottom edge keeps
        /// scrolling and extending.
        /// </summary>
        readonly Timer edgeTimer = new Timer { Interval = 30 };

        public event Action PageChanged, ZoomChanged;
        public event Action<int> WheelWithoutScroll; // +1 next, -1 prev
        public event Action EmptyDoubleClick;
        public event Action TextWanted;              // page text not ready yet
        public event Action SelectionChanged;
        /// <summary>
        /// Raises TextWanted only for non-image documents that have no text layer yet; mouse moves
        /// call it each time, so it keeps firing until SetText supplies a layer.
        /// </summary>
        void WantText() { if (text == null && file != null && !file.IsImage) { var a = TextWanted; if (a != null) a(); } }
        public TextSource TextLayer { get { return text; } }
        public bool HasText { get { return text != null; } }
        /// <summary>
        /// A click without dragging sets both carets equal, which this reports as no selection.
        /// </summary>
        public bool HasSelection { get { return hasSel && Compare(selA, selB) != 0; } }

        /// <summary>
        /// Drops the old selection flag without repainting or raising SelectionChanged.
        /// </summary>
        public void SetText(TextSource t) { text = t; hasSel = false; }

        /// <summary>
        /// Orders by page first, then position, e.g. (page 2, pos 0) comes after (page 1, pos 500).
        /// </summary>
        static int Compare(Caret a, Caret b) { return a.Page == b.Page ? a.Pos.CompareTo(b.Pos) : a.Page.CompareTo(b.Page); }

        /// <summary>
        /// Returns null rather than throwing when no layer exists or the index is out of range;
        /// callers skip such pages.
        /// </summary>
        PageText TextOf(int i) { return text != null && i >= 0 && i < text.PageCount ? text.Page(i) : null; }

        /// <summary>
        /// Inverse of Rotate: turns a rotated view fraction back into an unrotated page fraction.
        /// With rot 1, view (0.2, 0.7) gives page (0.7, 0.8), and Rotate(0.7, 0.8) gives back (0.2,
        /// 0.7).
        /// </summary>
        PointF Unrotate(float gx, float gy) {
            switch (rot) {
                case 1: return new PointF(gy, 1 - gx);
                case 2: return new PointF(1 - gx, 1 - gy);
                case 3: return new PointF(1 - gy, gx);
            }
            return new PointF(gx, gy);
        }
        /// <summary>
        /// Maps an unrotated page fraction to its place in the rotated view; ToView uses it to
        /// place character boxes on screen.
        /// </summary>
        PointF Rotate(float fx, float fy) {
            switch (rot) {
                case 1: return new PointF(1 - fy, fx);
                case 2: return new PointF(1 - fx, 1 - fy);
                case 3: return new PointF(fy, 1 - fx);
            }
            return new PointF(fx, fy);
        }

        // screen → page-space fraction (0..1 in unrotated space) and tolerance.
        // nearest=true snaps to the closest page (for drag); false requires being on the page.
        bool ToPage(Point client, bool nearest, out int pg, out PointF f, out float tol) {
            pg = -1; f = PointF.Empty; tol = 0;
            if (rects.Length == 0) return false;
            // AutoScrollPosition is negative when scrolled, so subtracting it and the centring
            // padding turns a client point into the document pixels used by rects.
            int dy = client.Y - AutoScrollPosition.Y - PadY;
            int dx = client.X - AutoScrollPosition.X - PadX;
            // PageAtY always returns an index, giving gap points up to half the gap to the page
            // above; in nearest mode a point off the page therefore still maps to a page, with
            // fractions outside 0..1.
            int i = PageAtY(dy);
            Rectangle r = rects[i];
            if (!nearest && !r.Contains(dx, dy)) return false;
            f = Unrotate((float)(dx - r.X) / r.Width, (float)(dy - r.Y) / r.Height);
            // The smaller side sets the scale, e.g. a 600×800 px page gives 3/600 = 0.005.
            tol = 3f / Math.Max(1, Math.Min(r.Width, r.Height)); // 3 screen px as page fraction
            pg = i;
            return true;
        }

        /// <summary>
        /// Returns the first character whose box, grown by tol on every side, contains f, or -1;
        /// boxes and f share unrotated page-fraction space, and zero-width boxes are skipped.
        /// </summary>
        static int CharAt(PageText pt, PointF f, float tol) {
            for (int i = 0; i < pt.Count; i++) {
                RectangleF b = pt.Boxes[i];
                if (b.Width <= 0) continue;
                if (f.X >= b.Left - tol && f.X <= b.Right + tol && f.Y >= b.Top - tol && f.Y <= b.Bottom + tol) return i;
            }
            return -1;
        }

        // Caret nearest to f: char i when left of its midpoint, i+1 when right.
        static int CaretAt(PageText pt, PointF f) {
            // Vertical distance counts eight times as much as horizontal, so a point beside a line
            // picks that line: 0.01 above a box scores 0.08, more than a box 0.05 to the side on
            // the point's own line.
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < pt.Count; i++) {
                RectangleF b = pt.Boxes[i];
                if (b.Width <= 0) continue;
                double dx = f.X < b.Left ? b.Left - f.X : f.X > b.Right ? f.X - b.Right : 0;
                double dy = f.Y < b.Top ? b.Top - f.Y : f.Y > b.Bottom ? f.Y - b.Bottom : 0;
                double d = dy * 8 + dx;
                if (d < bd) { bd = d; best = i; }
            }
            // A page with no usable boxes gives caret 0.
            if (best < 0) return 0;
            RectangleF m = pt.Boxes[best];
            return f.X > m.Left + m.Width / 2 ? best + 1 : best;
        }

        /// <summary>
        /// Combining marks count as word characters, so a letter written as base plus mark stays
        /// inside one word on double-click.
        /// </summary>
        static bool IsWordChar(char c) {
            if (char.IsLetterOrDigit(c) || c == '_') return true;
            UnicodeCategory u = char.GetUnicodeCategory(c);
            return u == UnicodeCategory.NonSpacingMark || u == UnicodeCategory.SpacingCombiningMark;
        }

        /// <summary>
        /// Stores the carets unordered, so the anchor stays in selA for a later shift-click to
        /// extend from.
        /// </summary>
        void SetSelection(Caret a, Caret b) {
            selA = a; selB = b; hasSel = true;
            Invalidate();
            Fire(SelectionChanged);
        }

        public void ClearSelection() {
            if (!hasSel) return;
            hasSel = false;
            Invalidate();
            Fire(SelectionChanged);
        }

        /// <summary>
        /// Requests the text layer first; if it is not yet available, nothing is selected.
        /// </summary>
        public void SelectAll() {
            WantText();
            if (text == null || text.PageCount == 0) return;
            int last = text.PageCount - 1;
            // The end caret is Count on the last page, i.e. after its final character.
            SetSelection(new Caret { Page = 0, Pos = 0 }, new Caret { Page = last, Pos = TextOf(last).Count });
        }

        public string SelectedText() {
            if (!HasSelection) return "";
            Caret a = selA, b = selB;
            // A backward drag leaves the anchor after the focus; swapping makes a the start.
            if (Compare(a, b) > 0) { Caret t = a; a = b; b = t; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int p = a.Page; p <= b.Page; p++) {
                PageText pt = TextOf(p);
                if (pt == null) continue;
                // Middle pages are copied whole; e.g. from page 0 pos 5 to page 2 pos 3 takes page
                // 0 from 5 to its end, all of page 1, page 2 up to 3, with a newline after each
                // page but the last. Clamping keeps carets past a page's text within range.
                int s = p == a.Page ? a.Pos : 0, e = p == b.Page ? b.Pos : pt.Count;
                s = Math.Max(0, Math.Min(s, pt.Count)); e = Math.Max(s, Math.Min(e, pt.Count));
                sb.Append(pt.Chars, s, e - s);
                if (p < b.Page) sb.Append('\n');
            }
            // normalise: CRLF; sentinels and control chars → '-' or removed
            System.Text.StringBuilder o = new System.Text.StringBuilder(sb.Length);
            // Second pass over the joined text: drops CR, writes each LF as CRLF and turns the
            // code-2 character into a hyphen.
            string s2 = sb.ToString();
            for (int i = 0; i < s2.Length; i++) {
                char c = s2[i];
                if (c == '\r') continue;
                if (c == '\n') { o.Append("\r\n"); continue; }
                if (c == 2) { o.Append('-'); continue; }   // hyphen sentinel
                // Tab is the only control character kept; all others below 32 are dropped.
                if (c < 32 && c != '\t') continue;
                o.Append(c);
            }
            // Trim removes whitespace at both ends, so a selection starting or ending on spaces or
            // line breaks copies without them.
            return o.ToString().Trim();
        }

        /// <summary>
        /// Both corners are rotated and min/max taken because a rotation can swap which corner is
        /// top-left; the result is in the same pixel space as r.
        /// </summary>
        RectangleF ToView(RectangleF f, Rectangle r) {
            PointF a = Rotate(f.Left, f.Top), b = Rotate(f.Right, f.Bottom);
            return RectangleF.FromLTRB(
                r.X + Math.Min(a.X, b.X) * r.Width, r.Y + Math.Min(a.Y, b.Y) * r.Height,
                r.X + Math.Max(a.X, b.X) * r.Width, r.Y + Math.Max(a.Y, b.Y) * r.Height);
        }

        /// <summary>
        /// Merges consecutive character boxes into line runs and fills each run once, so
        /// overlapping glyph boxes are not shaded twice by the translucent brush.
        /// </summary>
        void DrawSelection(Graphics g, int i, Rectangle r) {
            Caret a = selA, b = selB;
            if (Compare(a, b) > 0) { Caret t = a; a = b; b = t; }
            if (i < a.Page || i > b.Page) return;
            PageText pt = TextOf(i);
            if (pt == null) return;
            int s = i == a.Page ? a.Pos : 0, e = i == b.Page ? b.Pos : pt.Count;
            e = Math.Min(e, pt.Count);
            using (SolidBrush br = new SolidBrush(SelColor)) {
                RectangleF line = RectangleF.Empty;
                for (int k = s; k < e; k++) {
                    RectangleF f = pt.Boxes[k];
                    // Whitespace and zero-width boxes are skipped; the horizontal gap allowance
                    // below lets a run bridge the spaces.
                    if (f.Width <= 0 || char.IsWhiteSpace(pt.Chars[k])) continue;
                    RectangleF v = ToView(f, r);
                    float ov = Math.Min(v.Bottom, line.Bottom) - Math.Max(v.Top, line.Top);
                    // A box joins the run when their vertical overlap exceeds half the shorter
                    // height and it starts at most twice the taller height past the run; for 10 px
                    // text a box 15 px to the right joins, one 25 px away starts a new run.
                    bool same = !line.IsEmpty && ov > Math.Min(v.Height, line.Height) * 0.5f
                        && v.Left <= line.Right + Math.Max(v.Height, line.Height) * 2 && v.Right >= line.Left - 2;
                    if (same) line = RectangleF.Union(line, v);
                    else {
                        if (!line.IsEmpty) g.FillRectangle(br, line);
                        line = v;
                    }
                }
                if (!line.IsEmpty) g.FillRectangle(br, line);
            }
        }

        // keep extending selection while the drag is outside the client area
        void EdgeTick(object s, EventArgs e) {
            // Stops itself once mouse-up has cleared selecting.
            if (!selecting) { edgeTimer.Stop(); return; }
            Point p = PointToClient(Cursor.Position);
            // dy is how far the pointer lies beyond the edge, negative above; 30 px below scrolls
            // 30 px per 30 ms tick, capped at 80.
            int dy = p.Y < 0 ? p.Y : p.Y > ClientSize.Height ? p.Y - ClientSize.Height : 0;
            if (dy == 0) return;
            ScrollBy(Math.Max(-80, Math.Min(80, dy)), false);
            // ExtendTo snaps to the nearest page, so a pointer outside the client area still moves
            // the focus.
            ExtendTo(p);
        }

        void ExtendTo(Point p) {
            int pg; PointF f; float tol;
            if (!ToPage(p, true, out pg, out f, out tol)) return;
            PageText pt = TextOf(pg);
            if (pt == null) return;
            Caret c = new Caret { Page = pg, Pos = CaretAt(pt, f) };
            // Only the focus moves, with a repaint only on change; SelectionChanged is raised on
            // mouse-up.
            if (Compare(c, selB) != 0) { selB = c; Invalidate(); }
        }

        // ---------------- crop (images only) ----------------

        public event Action CropChanged;
        bool cropping;
        RectangleF crop;        // view fractions 0..1, left/top/right/bottom, full=1×1
        PointF cropStart;       // mouse-down fraction
        RectangleF cropOrig;    // crop at mouse-down
        int cropDrag = -1;      // -1 none, 0..7 corner/edge, 8 move, 9 new

        public bool Cropping { get { return cropping; } }
        public RectangleF CropFraction { get { return crop; } }

        public void StartCrop() {
            // Cropping needs an image with a laid-out page, and the crop works on rects[0] only.
            if (file == null || !file.IsImage || rects.Length == 0) return;
            ClearSelection();
            // The crop starts as the whole image.
            cropping = true; crop = new RectangleF(0, 0, 1, 1); Invalidate();
            Fire(CropChanged);
        }
        public void EndCrop() {
            if (!cropping) return;
            // Releases capture in case crop mode ends in the middle of a drag.
            cropping = false; cropDrag = -1; Capture = false; Cursor = Cursors.Default;
            Invalidate();
            Fire(CropChanged);
        }

        // output pixel size of the current crop in rotated view space (no upscale beyond source)
        public Size CropPixels() {
            ImageDoc im = file as ImageDoc;
            if (im == null) return Size.Empty;
            Size ps = im.PixelSize(0);
            // Crop fractions are in rotated view space, so odd rotations swap the source sides: a
            // 4000×3000 image turned once with a 0.5×0.5 crop gives 1500×2000.
            int vw = rot % 2 == 0 ? ps.Width : ps.Height, vh = rot % 2 == 0 ? ps.Height : ps.Width;
            // Each side is at least 1 pixel.
            return new Size(Math.Max(1, (int)Math.Round(crop.Width * vw)), Math.Max(1, (int)Math.Round(crop.Height * vh)));
        }

        /// <summary>
        /// The image's rectangle in client coordinates.
        /// </summary>
        Rectangle PicRect() {
            Rectangle r = rects[0];
            r.Offset(PadX + AutoScrollPosition.X, PadY + AutoScrollPosition.Y);
            return r;
        }
        RectangleF CropScreen(Rectangle r) {
            return new RectangleF(r.X + crop.X * r.Width, r.Y + crop.Y * r.Height,
                crop.Width * r.Width, crop.Height * r.Height);
        }

        static PointF[] Handles(RectangleF c) {    // 0..7 clockwise from NW
            float mx = c.X + c.Width / 2, my = c.Y + c.Height / 2;
            return new PointF[] {
                new PointF(c.Left, c.Top), new PointF(mx, c.Top), new PointF(c.Right, c.Top),
                new PointF(c.Right, my), new PointF(c.Right, c.Bottom),
                new PointF(mx, c.Bottom), new PointF(c.Left, c.Bottom), new PointF(c.Left, my)
            };
        }
        /// <summary>
        /// Handles are tested before the interior, so a point near a corner grabs the handle; it
        /// returns 0..7 for a handle, 8 inside the crop and 9 outside, which starts a new crop. The
        /// tolerance is 9 DIP.
        /// </summary>
        int CropHit(Point p) {
            RectangleF c = CropScreen(PicRect());
            float tol = 9 * S;
            PointF[] h = Handles(c);
            for (int i = 0; i < h.Length; i++)
                if (Math.Abs(p.X - h[i].X) <= tol && Math.Abs(p.Y - h[i].Y) <= tol) return i;
            if (c.Contains(p)) return 8;
            return 9;
        }
        static Cursor CropCursor(int h) {
            switch (h) {
                case 0: case 4: return Cursors.SizeNWSE;
                case 2: case 6: return Cursors.SizeNESW;
                case 1: case 5: return Cursors.SizeNS;
                case 3: case 7: return Cursors.SizeWE;
                case 8: return Cursors.SizeAll;
                default: return Cursors.Cross;
            }
        }

        /// <summary>
        /// Clamped to 0..1 so dragging past the image stops at its edge.
        /// </summary>
        PointF CropFrac(Point p) {
            Rectangle r = PicRect();
            return new PointF(Math.Max(0, Math.Min(1, (float)(p.X - r.X) / r.Width)),
                Math.Max(0, Math.Min(1, (float)(p.Y - r.Y) / r.Height)));
        }

        /// <summary>
        /// Each move recomputes the crop from cropOrig and cropStart captured at mouse-down, so
        /// repeated moves do not build up error.
        /// </summary>
        void CropMove(Point p) {
            PointF f = CropFrac(p);
            Rectangle r = PicRect();
            // The minimum crop is 12 screen pixels expressed as a fraction; the cap at 1 keeps it
            // valid when the image is shown smaller than 12 px.
            float minw = Math.Min(1f, 12f / r.Width), minh = Math.Min(1f, 12f / r.Height);
            float l = cropOrig.Left, t = cropOrig.Top, rt = cropOrig.Right, b = cropOrig.Bottom;
            if (cropDrag == 8) {    // move: keep the size, clamp to the page
                float dx = f.X - cropStart.X, dy = f.Y - cropStart.Y;
                // The delta is clamped so the box keeps its size inside 0..1, e.g. with left 0.7
                // and right 0.9 a move of +0.3 becomes +0.1.
                dx = Math.Max(-l, Math.Min(1 - rt, dx)); dy = Math.Max(-t, Math.Min(1 - b, dy));
                crop = new RectangleF(l + dx, t + dy, cropOrig.Width, cropOrig.Height);
            } else if (cropDrag == 9) {
                crop = RectangleF.FromLTRB(Math.Min(cropStart.X, f.X), Math.Min(cropStart.Y, f.Y),
                    Math.Max(cropStart.X, f.X), Math.Max(cropStart.Y, f.Y));
                // A new box smaller than the minimum is grown to it and shifted left or up if it
                // would then run past 1.
                if (crop.Width < minw || crop.Height < minh) {
                    float wv = Math.Max(minw, crop.Width), hv = Math.Max(minh, crop.Height);
                    crop = new RectangleF(Math.Min(crop.X, 1 - wv), Math.Min(crop.Y, 1 - hv), wv, hv);
                }
            } else {
                // Each handle moves the edges it touches (0 moves left and top, 7 left only, 5
                // bottom only), and clamping against the opposite edge keeps the minimum size, so
                // edges never cross.
                if (cropDrag == 0 || cropDrag == 6 || cropDrag == 7) l = Math.Min(f.X, rt - minw);
                if (cropDrag == 2 || cropDrag == 3 || cropDrag == 4) rt = Math.Max(f.X, l + minw);
                if (cropDrag == 0 || cropDrag == 1 || cropDrag == 2) t = Math.Min(f.Y, b - minh);
                if (cropDrag == 4 || cropDrag == 5 || cropDrag == 6) b = Math.Max(f.Y, t + minh);
                crop = RectangleF.FromLTRB(l, t, rt, b);
            }
            Invalidate();
            Fire(CropChanged);
        }

        void DrawCrop(Graphics g) {
            Rectangle r = PicRect();
            RectangleF c = CropScreen(r);
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) {
                // Four bands around the crop darken the rest of the image without covering the
                // crop itself.
                g.FillRectangle(shade, r.X, r.Y, r.Width, c.Top - r.Y);
                g.FillRectangle(shade, r.X, c.Bottom, r.Width, r.Bottom - c.Bottom);
                g.FillRectangle(shade, r.X, c.Top, c.Left - r.X, c.Height);
                g.FillRectangle(shade, c.Right, c.Top, r.Right - c.Right, c.Height);
            }
            using (Pen th = new Pen(Color.FromArgb(110, 255, 255, 255))) {
                // Two lines each way split the crop into thirds.
                for (int i = 1; i <= 2; i++) {
                    g.DrawLine(th, c.X + c.Width * i / 3f, c.Top, c.X + c.Width * i / 3f, c.Bottom);
                    g.DrawLine(th, c.X, c.Y + c.Height * i / 3f, c.Right, c.Y + c.Height * i / 3f);
                }
            }
            using (Pen bp = new Pen(Color.White, Math.Max(1f, 1.5f * S))) g.DrawRectangle(bp, c.X, c.Y, c.Width, c.Height);
            float hs = 8 * S;
            foreach (PointF h in Handles(c)) {
                g.FillRectangle(Brushes.White, h.X - hs / 2, h.Y - hs / 2, hs, hs);
                g.DrawRectangle(Pens.Black, h.X - hs / 2, h.Y - hs / 2, hs, hs);
            }
            Size px = CropPixels();
            string lbl = px.Width + " × " + px.Height;
            Size ts = TextRenderer.MeasureText(lbl, msgFont);
            // The size label sits above the crop; if that would leave the control at the top, it
            // moves inside, just below the crop's top edge.
            Rectangle tr = new Rectangle((int)c.X, (int)c.Y - ts.Height - 6, ts.Width + 10, ts.Height + 2);
            if (tr.Y < 0) tr.Y = (int)c.Y + 6;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 20, 22, 28))) g.FillRectangle(b, tr);
            TextRenderer.DrawText(g, lbl, msgFont, tr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        public IDoc File { get { return file; } }
        /// <summary>
        /// Never negative, even before CheckPage has picked a page.
        /// </summary>
        public int PageIndex { get { return Math.Max(0, page); } }
        public int PageCount { get { return sizes.Length; } }
        public FitMode Fit { get { return fit; } }
        public SizeF PageSize(int i) { return sizes[i]; }
        float Base { get { return S; } }  // 100% in DIP
        /// <summary>
        /// E.g. S 1.5 with zoom 3 reports 200.
        /// </summary>
        public int ZoomPercent { get { return (int)Math.Round(zoom / Base * 100); } }

        public PageView() {
            // OnPaint clears the whole area itself and OnPaintBackground does nothing; double
            // buffering keeps the redraw from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Read once from the screen; DPI below 96 is treated as 96.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, g.DpiX / 96f);
            BackColor = Bg;
            AutoScroll = true;
            TabStop = true;
            msgFont = new Font("Segoe UI", 11f);
            // Dispose unhooks this handler before stopping the queue.
            queue.Done += OnRendered;
            smooth.Tick += SmoothTick;
            edgeTimer.Tick += EdgeTick;
        }

        public void ShowMessage(string text) {
            message = text;
            // The message is drawn only while no file is loaded, so only then is a repaint needed.
            if (file == null) Invalidate();
        }

        // zoomPct <= 0 → 100%; >0 → manual percentage
        public void SetFile(IDoc f, SizeF[] sz, int startPage, FitMode fm, int zoomPct) {
            // Pending jobs and cached bitmaps of the previous file go first; Accept also drops
            // late results by comparing file references.
            queue.Clear();
            DropCache();
            text = null; hasSel = selecting = false;
            if (cropping) { cropping = false; cropDrag = -1; Fire(CropChanged); }
            file = f;
            sizes = sz;
            rot = 0;
            message = null;
            page = -1;
            fit = fm;
            // zoomPct 150 at S 1.25 gives 1.875; zoomPct 0 or less gives Base.
            zoom = Clamp(Base * (zoomPct > 0 ? zoomPct : 100) / 100f);
            // The fit is computed before Relayout because layout depends on zoom; an empty size
            // array clamps the start page to 0, and ComputeFit returns early.
            if (fit != FitMode.None) ComputeFit(Math.Max(0, Math.Min(startPage, sz.Length - 1)));
            Relayout();
            GoTo(startPage);
            Invalidate();
            Fire(ZoomChanged);
            // Forced so PageChanged fires for a new file even when the page index is unchanged.
            CheckPage(true);
        }

        public void GoTo(int i) {
            if (rects.Length == 0) return;
            i = Math.Max(0, Math.Min(rects.Length - 1, i));
            StopSmooth();
            // Puts the page's top Edge pixels below the view top (page 0 lands at scroll 0) and
            // keeps the horizontal scroll.
            ScrollTo(-AutoScrollPosition.X, rects[i].Y - Edge);
            CheckPage(false);
        }

        public void ScrollBy(int dy, bool animate) {
            if (file == null) return;
            if (!animate) {
                StopSmooth();
                ScrollTo(-AutoScrollPosition.X, -AutoScrollPosition.Y + dy);
                CheckPage(false);
                return;
            }
            // A new animation starts from the current position; during one, steps add onto the
            // existing target so quick wheel notches add up.
            if (!smoothing) targetY = -AutoScrollPosition.Y;
            targetY = Math.Max(0, Math.Min(MaxScrollY, targetY + dy));
            smoothing = true;
            smooth.Start();
        }

        /// <summary>
        /// 90% of the view height, so a strip of the previous screen stays visible.
        /// </summary>
        public void ScrollScreen(int dir) { ScrollBy((int)(dir * ClientSize.Height * 0.9f), true); }

        /// <summary>
        /// All three zoom around ViewAnchor, keeping the document point there in place.
        /// </summary>
        public void SetFit(FitMode f) { Zoom(zoom, f, ViewAnchor()); }
        public void SetZoomPercent(int pct) { Zoom(Base * pct / 100f, FitMode.None, ViewAnchor()); }
        public void ZoomBy(float k) { Zoom(zoom * k, FitMode.None, ViewAnchor()); }

        public void Rotate(int quarterTurns) {
            if (file == null) return;
            int p = PageIndex;
            // Adding 4 keeps the result non-negative for negative turns: rot 0 with -1 gives 3.
            rot = (rot + quarterTurns + 4) % 4;
            // The crop is reset because its fractions refer to the old orientation.
            if (cropping) { crop = new RectangleF(0, 0, 1, 1); Fire(CropChanged); }
            if (fit != FitMode.None) ComputeFit(p);
            Relayout();
            GoTo(p);
            Invalidate();
        }

        public int Rotation { get { return rot; } }

        int Edge { get { return (int)(12 * S); } }
        int Gap { get { return (int)(10 * S); } }
        /// <summary>
        /// Zero when the document fits in the view vertically.
        /// </summary>
        int MaxScrollY { get { return Math.Max(0, docSize.Height - ClientSize.Height); } }
        /// <summary>
        /// Centres the column when the document is narrower than the view; PadY does the same
        /// vertically.
        /// </summary>
        int PadX { get { return Math.Max(0, (ClientSize.Width - docSize.Width) / 2); } }
        int PadY { get { return Math.Max(0, (ClientSize.Height - docSize.Height) / 2); } }
        float PageW(int i) { return rot % 2 == 1 ? sizes[i].Height : sizes[i].Width; }
        float PageH(int i) { return rot % 2 == 1 ? sizes[i].Width : sizes[i].Height; }
        /// <summary>
        /// Zoom limits are 10% and 800% of Base.
        /// </summary>
        float Clamp(float z) { return Math.Max(Base * 0.1f, Math.Min(Base * 8f, z)); }

        /// <summary>
        /// Fit-width divides by the widest page in the whole document so every page shares one
        /// zoom; fit-page uses only the page around the given index. E.g. 800 px available and a
        /// widest page of 612 gives about 1.307.
        /// </summary>
        void ComputeFit(int around) {
            if (sizes.Length == 0 || fit == FitMode.None) return;
            float maxW = 1f;
            for (int i = 0; i < sizes.Length; i++) maxW = Math.Max(maxW, PageW(i));
            // Uses the outer Width and always subtracts a scroll bar's width, so the fit result
            // does not depend on whether the scroll bar is shown.
            float avail = Math.Max(50, Width - SystemInformation.VerticalScrollBarWidth - 2 * Edge);
            float z = avail / maxW;
            if (fit == FitMode.Page) {
                int i = Math.Max(0, Math.Min(sizes.Length - 1, around));
                float availH = Math.Max(50, Height - 2 * Edge);
                z = Math.Min(avail / PageW(i), availH / PageH(i));
            }
            // Fitting never enlarges an image beyond 100%.
            if (file != null && file.IsImage) z = Math.Min(z, Base);
            zoom = Clamp(z);
        }

        /// <summary>
        /// Pages are stacked with Gap between them and Edge around; two 100 px pages with Edge 12
        /// and Gap 10 occupy 12..112 and 122..222, giving a height of 232 − 10 + 12 = 234.
        /// </summary>
        void Relayout() {
            int n = sizes.Length;
            rects = new Rectangle[n];
            int y = Edge, maxW = 0;
            for (int i = 0; i < n; i++) {
                int w = Math.Max(1, (int)Math.Round(PageW(i) * zoom));
                int h = Math.Max(1, (int)Math.Round(PageH(i) * zoom));
                rects[i] = new Rectangle(0, y, w, h);
                y += h + Gap;
                maxW = Math.Max(maxW, w);
            }
            // Narrower pages are centred within the widest one.
            for (int i = 0; i < n; i++) rects[i].X = Edge + (maxW - rects[i].Width) / 2;
            docSize = n == 0 ? Size.Empty : new Size(maxW + 2 * Edge, y - Gap + Edge);
            // Setting AutoScrollMinSize makes the control show scroll bars for the whole column.
            AutoScrollMinSize = docSize;
        }

        /// <summary>
        /// Horizontal centre, one third down, matching the line CheckPage uses to pick the current
        /// page.
        /// </summary>
        Point ViewAnchor() { Size s = ClientSize; return new Point(s.Width / 2, ClientSize.Height / 3); }

        /// <summary>
        /// Binary search for the first page whose bottom plus half the gap reaches docY; points
        /// above the first page give 0 and points past the end give the last. It returns 0 for an
        /// empty array, so callers check rects first.
        /// </summary>
        int PageAtY(int docY) {
            int lo = 0, hi = rects.Length - 1;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (rects[mid].Bottom + Gap / 2 < docY) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Records where the anchor falls as a fraction of its page, relays out at the new zoom,
        /// then scrolls so the same fraction is under the anchor again.
        /// </summary>
        void Zoom(float z, FitMode f, Point anchor) {
            // With no layout, only the fit mode is stored.
            if (file == null || rects.Length == 0) { fit = f; return; }
            StopSmooth();
            int sx0 = -AutoScrollPosition.X, sy0 = -AutoScrollPosition.Y, pl = PadX, pt = PadY;
            int docY = anchor.Y + sy0 - pt, docX = anchor.X + sx0 - pl;
            int i = PageAtY(docY);
            Rectangle r = rects[i];
            // In a margin or gap the fractions fall outside 0..1, but the relative position is
            // still restored.
            float fy = (float)(docY - r.Y) / r.Height, fx = (float)(docX - r.X) / r.Width;
            fit = f;
            // Fit modes ignore z and recompute the zoom.
            if (f == FitMode.None) zoom = Clamp(z);
            else ComputeFit(PageIndex);
            Relayout();
            Rectangle nr = rects[i];
            int nx = (int)(nr.X + fx * nr.Width), ny = (int)(nr.Y + fy * nr.Height);
            ScrollTo(nx + PadX - anchor.X, ny + PadY - anchor.Y);
            Invalidate();
            Fire(ZoomChanged);
            CheckPage(false);
        }

        void ScrollTo(int x, int y) {
            // Clamps into the scroll range; the AutoScrollPosition setter takes positive offsets
            // while its getter returns negative ones.
            x = Math.Max(0, Math.Min(x, Math.Max(0, docSize.Width - ClientSize.Width)));
            y = Math.Max(0, Math.Min(y, MaxScrollY));
            AutoScrollPosition = new Point(x, y);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // While a fit mode is active, a resize re-fits around the top centre, keeping the top
            // of the view in place.
            if (file != null && fit != FitMode.None) Zoom(zoom, fit, new Point(ClientSize.Width / 2, 0));
        }

        /// <summary>
        /// Left empty because OnPaint clears with Bg.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Bg);
            if (file == null || rects.Length == 0) {
                if (!string.IsNullOrEmpty(message))
                    TextRenderer.DrawText(g, message, msgFont, ClientRectangle,
                        Color.FromArgb(225, 228, 232), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            int first, last;
            VisibleRange(out first, out last);
            int ox = PadX + AutoScrollPosition.X, oy = PadY + AutoScrollPosition.Y;
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) {
                for (int i = first; i <= last; i++) {
                    Rectangle r = rects[i];
                    r.Offset(ox, oy);
                    Rectangle cr = r; cr.Inflate(2, 2);
                    // Pages outside the invalidated area are skipped; the inflation covers the
                    // shadow drawn around each page.
                    if (!cr.IntersectsWith(e.ClipRectangle)) continue;
                    g.FillRectangle(sh, r.X - 1, r.Y, r.Width + 2, r.Height + 2);
                    Entry en;
                    // A bitmap is drawn only if it was rendered for the current rotation;
                    // otherwise the page shows white until a new render arrives.
                    if (cache.TryGetValue(i, out en) && en.Rot == rot && en.Bmp != null) {
                        Bitmap b = en.Bmp;
                        // Within 1 px the bitmap is drawn unscaled; otherwise the stale bitmap is
                        // stretched bilinearly until Request's new render replaces it.
                        if (Math.Abs(b.Width - r.Width) <= 1 && Math.Abs(b.Height - r.Height) <= 1) {
                            g.FillRectangle(Brushes.White, r);
                            g.DrawImageUnscaled(b, r.X, r.Y);
                        } else {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            g.DrawImage(b, r);
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
                        }
                    } else g.FillRectangle(Brushes.White, r);
                    if (HasSelection) DrawSelection(g, i, r);
                }
            }
            if (cropping && rects.Length > 0) DrawCrop(g);
            // Every paint requests the visible range; this is what triggers rendering after
            // scrolls and zooms.
            Request(first, last);
            CheckPage(false);
        }

        /// <summary>
        /// first comes from the scroll top; last grows while the next page starts above the view's
        /// bottom.
        /// </summary>
        void VisibleRange(out int first, out int last) {
            int top = -AutoScrollPosition.Y;
            first = PageAtY(top);
            last = first;
            while (last + 1 < rects.Length && rects[last + 1].Y < top + ClientSize.Height) last++;
        }

        /// <summary>
        /// Keeps the aspect ratio and only shrinks.
        /// </summary>
        void Target(Rectangle r, out int tw, out int th) {
            tw = r.Width; th = r.Height;
            long px = (long)tw * th;
            if (px > MaxPx) {
                double k = Math.Sqrt((double)MaxPx / px);
                tw = Math.Max(1, (int)(tw * k)); th = Math.Max(1, (int)(th * k));
            }
        }

        /// <summary>
        /// Prefetch order: the visible pages, then one after, one before, and two after.
        /// </summary>
        void Request(int first, int last) {
            System.Collections.Generic.List<int> want = new System.Collections.Generic.List<int>();
            for (int i = first; i <= last; i++) want.Add(i);
            if (last + 1 < rects.Length) want.Add(last + 1);
            if (first - 1 >= 0) want.Add(first - 1);
            if (last + 2 < rects.Length) want.Add(last + 2);

            System.Collections.Generic.List<RenderJob> jobs = new System.Collections.Generic.List<RenderJob>();
            foreach (int i in want) {
                int tw, th;
                Target(rects[i], out tw, out th);
                Entry en;
                // Re-renders when the page is missing, its rotation differs, its width is off by
                // more than 1 px, or it failed fewer than two times. After two failures at one
                // width it is not retried, but a zoom change alters the width and retries. Width
                // passed to the job is the unrotated width, so odd rotations use the target
                // height.
                if (!cache.TryGetValue(i, out en) || en.Rot != rot || Math.Abs(en.W - tw) > 1 || (en.Bmp == null && en.Fails < 2))
                    jobs.Add(new RenderJob { File = file, Page = i, Rot = rot, Target = tw, Width = rot % 2 == 0 ? tw : th });
            }
            queue.Want(jobs);

            // Evicts and disposes bitmaps more than 4 pages outside the visible range.
            System.Collections.Generic.List<int> drop = new System.Collections.Generic.List<int>();
            foreach (int k in cache.Keys)
                if (k < first - 4 || k > last + 4) drop.Add(k);
            foreach (int k in drop) {
                Entry e = cache[k];
                if (e.Bmp != null) e.Bmp.Dispose();
                cache.Remove(k);
            }
        }

        /// <summary>
        /// If the control is gone, or BeginInvoke throws, the catch disposes the bitmap, which no
        /// cache entry owns yet.
        /// </summary>
        void OnRendered(RenderJob job, Bitmap bmp) {
            try {
                if (IsDisposed || !IsHandleCreated) throw new ObjectDisposedException("view");
                BeginInvoke((Action)(() => Accept(job, bmp)));
            } catch { if (bmp != null) bmp.Dispose(); }
        }

        void Accept(RenderJob job, Bitmap bmp) {
            // Results for a replaced file or for pages beyond the current layout are discarded;
            // rotation mismatches are kept and ignored by OnPaint.
            if (!ReferenceEquals(job.File, file) || job.Page >= rects.Length) {
                if (bmp != null) bmp.Dispose();
                return;
            }
            Entry old;
            if (cache.TryGetValue(job.Page, out old) && old.Bmp != null) old.Bmp.Dispose();
            // A failure following a failure at the same width adds 1, a first failure gives 1, and
            // success resets to 0; two failures at width 800 leave Fails at 2, and Request stops
            // asking.
            int fails = bmp == null && old != null && old.Bmp == null && old.W == job.Target ? old.Fails + 1 : (bmp == null ? 1 : 0);
            cache[job.Page] = new Entry { Bmp = bmp, Rot = job.Rot, W = job.Target, Fails = fails };
            Rectangle r = rects[job.Page];
            r.Offset(PadX + AutoScrollPosition.X, PadY + AutoScrollPosition.Y);
            // Inflated to cover the shadow drawn around the page.
            r.Inflate(3, 3);
            Invalidate(r);
        }

        void DropCache() {
            foreach (Entry e in cache.Values) if (e.Bmp != null) e.Bmp.Dispose();
            cache.Clear();
        }

        /// <summary>
        /// The current page is the one under the line a third of the way down the view; at the very
        /// bottom of the scroll range it is the last page, so a short final page can still become
        /// current. force fires even when the page is unchanged.
        /// </summary>
        void CheckPage(bool force) {
            if (rects.Length == 0) return;
            int top = -AutoScrollPosition.Y;
            int p;
            if (top >= MaxScrollY && MaxScrollY > 0) p = rects.Length - 1;
            else p = PageAtY(top + ClientSize.Height / 3);
            if (p != page || force) { page = p; Fire(PageChanged); }
        }

        static void Fire(Action a) { if (a != null) a(); }

        protected override void OnScroll(ScrollEventArgs se) {
            base.OnScroll(se);
            CheckPage(false);
        }

        void StopSmooth() {
            smoothing = false;
            smooth.Stop();
        }

        /// <summary>
        /// Each tick covers 30% of the remaining distance, at least 1 px, and snaps when within 1.5
        /// px: 100 px left moves 30, then 21, and so on. If clamping stops the scroll from moving,
        /// the animation ends.
        /// </summary>
        void SmoothTick(object s, EventArgs e) {
            float cur = -AutoScrollPosition.Y;
            float err = targetY - cur;
            if (Math.Abs(err) < 1.5f) {
                ScrollTo(-AutoScrollPosition.X, (int)targetY);
                StopSmooth();
            } else {
                float step = err * 0.3f;
                if (Math.Abs(step) < 1f) step = Math.Sign(err);
                ScrollTo(-AutoScrollPosition.X, (int)Math.Round(cur + step));
                if (-AutoScrollPosition.Y == (int)cur) StopSmooth();
            }
            CheckPage(false);
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            HandledMouseEventArgs h = e as HandledMouseEventArgs;
            // Marking the wheel event handled keeps it from being passed on to the parent.
            if (h != null) h.Handled = true;
            if (file == null) return;
            if ((ModifierKeys & Keys.Control) != 0) {
                // Ctrl+wheel zooms by 12% per notch around the mouse pointer.
                Zoom(zoom * (e.Delta > 0 ? 1.12f : 1 / 1.12f), FitMode.None, e.Location);
                return;
            }
            // One notch (delta 120) scrolls 120 DIP, e.g. 180 px at S 1.5.
            int step = (int)(e.Delta / 120f * 120 * S);
            if ((ModifierKeys & Keys.Shift) != 0) {
                // Shift+wheel scrolls horizontally, without animation.
                ScrollTo(-AutoScrollPosition.X - step, -AutoScrollPosition.Y);
                return;
            }
            // When there is nothing to scroll, the wheel becomes a next/previous request through
            // WheelWithoutScroll, except during cropping.
            if (MaxScrollY == 0 && cropping) return;
            if (MaxScrollY == 0) {
                Action<int> w = WheelWithoutScroll;
                if (w != null) w(e.Delta > 0 ? -1 : 1);
                return;
            }
            ScrollBy(-step, true);
        }

        /// <summary>
        /// Crop mode takes the press first; otherwise a left press on or near text starts a
        /// selection, and any other left or middle press pans.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
            WantText();
            if (file == null) return;
            if (cropping) {
                if (e.Button != MouseButtons.Left) return;
                cropDrag = CropHit(e.Location);
                cropStart = CropFrac(e.Location);
                cropOrig = crop;
                Capture = true;
                return;
            }
            if (e.Button == MouseButtons.Left) {
                StopSmooth();
                int pg; PointF f; float tol;
                if (text != null && ToPage(e.Location, false, out pg, out f, out tol)) {
                    PageText pt = TextOf(pg);
                    bool shift = (ModifierKeys & Keys.Shift) != 0;
                    // A selection starts only on or near a character (four times the usual
                    // tolerance), or with Shift over an existing selection; otherwise the left
                    // drag pans.
                    if (pt != null && (CharAt(pt, f, tol * 4) >= 0 || (shift && hasSel))) {
                        Caret c = new Caret { Page = pg, Pos = CaretAt(pt, f) };
                        // Shift keeps the old anchor and moves only the focus.
                        if (shift && hasSel) SetSelection(selA, c); else SetSelection(c, c);
                        selecting = true;
                        Capture = true;
                        edgeTimer.Start();
                        return;
                    }
                }
                // Pressing away from text clears the selection before panning.
                ClearSelection();
                panning = true;
                panStart = Cursor.Position;
                panScroll = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
                Cursor = Cursors.SizeAll;
            } else if (e.Button == MouseButtons.Middle) {
                StopSmooth();
                panning = true;
                panStart = Cursor.Position;
                panScroll = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
                Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            WantText();
            if (cropping) {
                // Without a drag, only the cursor changes, to match the part under the pointer.
                if (cropDrag >= 0) CropMove(e.Location);
                else { Cursor c = CropCursor(CropHit(e.Location)); if (Cursor != c) Cursor = c; }
                return;
            }
            if (selecting) { ExtendTo(e.Location); return; }
            if (panning) {
                Point p = Cursor.Position;
                // The screen delta is subtracted from the starting scroll, so dragging down moves
                // the content down.
                ScrollTo(panScroll.X - (p.X - panStart.X), panScroll.Y - (p.Y - panStart.Y));
                CheckPage(false);
                return;
            }
            Cursor c2 = Cursors.Default;
            int pg; PointF f; float tol;
            if (text != null && ToPage(e.Location, false, out pg, out f, out tol)) {
                PageText pt = TextOf(pg);
                // The I-beam shows only over a character, using the normal tolerance.
                if (pt != null && CharAt(pt, f, tol) >= 0) c2 = Cursors.IBeam;
            }
            if (Cursor != c2) Cursor = c2;
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Ends the drag but stays in crop mode.
            if (cropping) { cropDrag = -1; Capture = false; return; }
            if (selecting) {
                selecting = false;
                Capture = false;
                edgeTimer.Stop();
                // Raised again when the drag ends, since ExtendTo does not raise it.
                Fire(SelectionChanged);
                return;
            }
            // Any other mouse-up ends a pan.
            panning = false;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Double-clicking a character selects its word; anywhere else raises EmptyDoubleClick.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left || cropping) return;
            int pg = -1;
            PageText pt = null;
            int hit = -1;
            PointF f; float tol;
            if (text != null && ToPage(e.Location, false, out pg, out f, out tol)) {
                pt = TextOf(pg);
                if (pt != null) hit = CharAt(pt, f, tol);
            }
            if (hit < 0) {
                panning = false;
                Cursor = Cursors.Default;
                Action em = EmptyDoubleClick;
                if (em != null) em();
                return;
            }
            int s = hit, e2 = hit + 1;
            // A non-word character selects only itself; a word character spreads both ways over
            // word characters, so "foo_bar2" is taken whole.
            if (IsWordChar(pt.Chars[hit])) {
                while (s > 0 && IsWordChar(pt.Chars[s - 1])) s--;
                while (e2 < pt.Count && IsWordChar(pt.Chars[e2])) e2++;
            }
            // Cancels the drag selection begun by the double-click's first press.
            selecting = false;
            Capture = false;
            edgeTimer.Stop();
            SetSelection(new Caret { Page = pg, Pos = s }, new Caret { Page = pg, Pos = e2 });
        }

        /// <summary>
        /// Arrow keys count as input keys, so the control gets them instead of focus moving to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) {
            switch (keyData & Keys.KeyCode) {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Done is unhooked before the queue stops, so a render that finishes now no longer reaches
        /// this control; cached bitmaps and the font are then disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                queue.Done -= OnRendered;
                queue.Stop();
                file = null;
                text = null;
                smooth.Dispose();
                edgeTimer.Dispose();
                DropCache();
                msgFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
