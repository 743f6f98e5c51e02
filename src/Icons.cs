using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelvoMex {
    /// <summary>Toolbar glyphs drawn in code: one dark colour on a transparent ground, any size.</summary>
    static class Icons {
        static readonly Color Ink = Color.FromArgb(55, 65, 81);

        /// <summary>A size × size glyph for a toolbar button; an unknown name gives an empty image.</summary>
        public static Image Make(string name, int size) {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var p = new Pad(bmp)) {
                switch (name) {
                    case "open":    // open folder: back with tab, front flap tilted
                        p.Line(2, 12, 1, 12, 1, 2, 6, 2, 8, 4, 13, 4, 13, 6);
                        p.Poly(false, 1, 12, 4, 6, 15, 6, 12, 12);
                        break;
                    case "print":   // paper in, body, paper out
                        p.Line(4, 4, 4, 1, 11, 1, 11, 4);
                        p.Line(3, 11, 1, 11, 1, 4, 14, 4, 14, 11, 12, 11);
                        p.Poly(false, 4, 9, 11, 9, 11, 14, 4, 14);
                        p.Line(11, 6, 12, 6);
                        break;
                    case "jpg": {  // picture over the letters JPG
                        float b = p.Bits("111 001 001 101 111", "111 101 111 100 100", "111 100 101 101 111") - 2;
                        p.Poly(false, 1, 1, 14, 1, 14, b, 1, b);
                        p.Poly(true, 3, b - 1, 6, b - 4, 9, b - 1);
                        p.Poly(true, 8, b - 1, 10, b - 3, 12, b - 1);
                        break;
                    }
                    case "topdf":   // arrow into a folded page, a picture in front of it
                        p.Line(1, 3, 4, 3);
                        p.Line(3, 1, 5, 3, 3, 5);
                        p.Line(7, 6, 7, 1, 11, 1, 14, 4, 14, 14, 11, 14);
                        p.Line(11, 1, 11, 4, 14, 4);
                        p.Poly(false, 1, 8, 10, 8, 10, 14, 1, 14);
                        p.Poly(true, 3, 12, 5, 10, 7, 12);
                        break;
                    case "crop":    // two interlocking crop marks
                        p.Line(4, 1, 4, 11, 14, 11);
                        p.Line(1, 4, 11, 4, 11, 14);
                        break;
                    case "prev":
                        p.Line(2, 7, 13, 7);
                        p.Line(7, 2, 2, 7, 7, 12);
                        break;
                    case "next":
                        p.Line(1, 7, 12, 7);
                        p.Line(7, 2, 12, 7, 7, 12);
                        break;
                    case "zoomout":
                    case "zoomin":  // lens with − or +, heavy handle
                        p.Ring(6, 6, 4);
                        p.Line(4, 6, 8, 6);
                        if (name == "zoomin") p.Line(6, 4, 6, 8);
                        p.Thick(9.5f, 9.5f, 13, 13);
                        break;
                    case "fitw":    // double arrow between two walls
                        p.Line(1, 3, 1, 12);
                        p.Line(14, 3, 14, 12);
                        p.Line(3, 7, 12, 7);
                        p.Line(6, 4, 3, 7, 6, 10);
                        p.Line(9, 4, 12, 7, 9, 10);
                        break;
                    case "fitp":    // page with a double arrow from top to bottom
                        p.Poly(false, 2, 1, 12, 1, 12, 14, 2, 14);
                        p.Line(7, 3, 7, 12);
                        p.Line(4, 6, 7, 3, 10, 6);
                        p.Line(4, 9, 7, 12, 10, 9);
                        break;
                    case "rotl":    // anticlockwise, head at the top pointing left
                        p.Turn(-1);
                        break;
                    case "rotr":
                        p.Turn(1);
                        break;
                    case "more":
                        p.Dot(2, 7, 1.75f);
                        p.Dot(7, 7, 1.75f);
                        p.Dot(12, 7, 1.75f);
                        break;
                    case "full":    // four outward corners
                        p.Line(1, 5, 1, 1, 5, 1);
                        p.Line(10, 1, 14, 1, 14, 5);
                        p.Line(14, 10, 14, 14, 10, 14);
                        p.Line(5, 14, 1, 14, 1, 10);
                        break;
                }
            }
            return bmp;
        }

        /// <summary>Draws on a 16-unit grid (unit c is the pixel c at 16 px), scaled and snapped to the real size.</summary>
        sealed class Pad : IDisposable {
            readonly Graphics g;
            readonly Pen pen;
            readonly SolidBrush brush = new SolidBrush(Ink);
            readonly float k;
            readonly int w;

            public Pad(Bitmap bmp) {
                g = Graphics.FromImage(bmp);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.None;   // pixel centres at integers for strokes
                g.Clear(Color.Transparent);
                k = bmp.Width / 16f;
                w = Math.Max(1, (int)Math.Round(k, MidpointRounding.AwayFromZero));
                pen = new Pen(Ink, w) { StartCap = LineCap.Square, EndCap = LineCap.Square, LineJoin = LineJoin.Miter };
            }

            // Unit c (the pixel c at 16 px) in GDI+ stroke coordinates, where a pixel's centre is at
            // an integer; snapped so a line of the given width covers whole pixels.
            float U(float c) { return (c + 0.5f) * k - 0.5f; }
            float S(float c, int width) {
                return width % 2 == 1 ? (float)Math.Round(U(c)) : (float)Math.Floor(U(c)) + 0.5f;
            }

            PointF[] Pts(float[] xy, int width) {
                var pts = new PointF[xy.Length / 2];
                for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(S(xy[2 * i], width), S(xy[2 * i + 1], width));
                return pts;
            }

            public void Line(params float[] xy) { g.DrawLines(pen, Pts(xy, w)); }

            public void Poly(bool fill, params float[] xy) {
                PointF[] pts = Pts(xy, w);
                if (fill) g.FillPolygon(brush, pts);
                g.DrawPolygon(pen, pts);
            }

            public void Thick(params float[] xy) {
                using (var thick = new Pen(Ink, 2 * w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(thick, Pts(xy, 2 * w));
            }

            public void Ring(float cx, float cy, float r) {
                float x = S(cx, w), y = S(cy, w), rr = (float)Math.Round(r * k);
                g.DrawEllipse(pen, x - rr, y - rr, 2 * rr, 2 * rr);
            }

            // A filled dot; its rim is stroked so the edge sits where the lines' edges do.
            public void Dot(float cx, float cy, float r) {
                float x = U(cx), y = U(cy), rr = r * k - w / 2f;
                g.FillEllipse(brush, x - rr, y - rr, 2 * rr, 2 * rr);
                g.DrawEllipse(pen, x - rr, y - rr, 2 * rr, 2 * rr);
            }

            // Most of a circle round (7, 8), ending at the top in an arrowhead: dir 1 clockwise, -1 anticlockwise.
            public void Turn(int dir) {
                float cx = S(7, w), cy = S(8, w), r = (float)Math.Round(5 * k), h = 2f * k;
                g.DrawArc(pen, cx - r, cy - r, 2 * r, 2 * r, dir > 0 ? 0 : 180, dir * 255);
                var head = new[] {
                    new PointF(cx + dir * 0.8f * h, cy - r), new PointF(cx - dir * 0.4f * h, cy - r - h),
                    new PointF(cx - dir * 0.4f * h, cy - r + h) };
                g.FillPolygon(brush, head);
                g.DrawPolygon(pen, head);
            }

            // Letters from 3×5 bit rows ("111 101 ..."), whole pixels per bit, centred at the bottom;
            // returns their top in units.
            public float Bits(params string[] letters) {
                int cell = Math.Max(1, (int)Math.Round(k, MidpointRounding.AwayFromZero));
                int size = (int)Math.Round(16 * k), x0 = (size - (4 * letters.Length - 1) * cell) / 2, y0 = size - 5 * cell;
                g.SmoothingMode = SmoothingMode.None;
                for (int n = 0; n < letters.Length; n++) {
                    string[] rows = letters[n].Split(' ');
                    for (int r = 0; r < rows.Length; r++)
                        for (int c = 0; c < rows[r].Length; c++)
                            if (rows[r][c] == '1')
                                g.FillRectangle(brush, x0 + (n * 4 + c) * cell, y0 + r * cell, cell, cell);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                return y0 / k;
            }

            public void Dispose() { pen.Dispose(); brush.Dispose(); g.Dispose(); }
        }
    }
}
