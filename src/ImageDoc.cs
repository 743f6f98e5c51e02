using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace TelvoMex {
    /// <summary>
    /// A picture as a document: the frames of a multi-page TIFF are its pages, and every frame is
    /// given as it is displayed, EXIF orientation applied. The file is read into memory once, so
    /// nothing keeps it open (Replace original overwrites it while it is on show); each render
    /// decodes its own copy, under the document's lock.
    /// </summary>
    internal sealed class ImageDoc : IDoc {
        // Installer.PictureTypes, plus .jpe, which PdfWriter and SaveCrop read as JPEG.
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico" };

        public static bool IsImagePath(string path) {
            string ext = Path.GetExtension(path);
            return Array.FindIndex(Extensions, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        readonly byte[] data;
        readonly Size[] sizes;          // per frame, as displayed
        readonly RotateFlipType turn;   // what the EXIF orientation asks for
        readonly object gate = new object();

        public string FilePath { get; private set; }
        public int PageCount { get { return sizes.Length; } }
        public bool IsImage { get { return true; } }

        ImageDoc(string path, byte[] d, Size[] s, RotateFlipType t) {
            FilePath = path; data = d; sizes = s; turn = t;
        }

        public static ImageDoc Open(string path) {
            byte[] d = File.ReadAllBytes(path);
            try {
                using (Image img = Image.FromFile(path)) {   // from the file: Mono reads EXIF from files only
                    RotateFlipType t = Turn(img);
                    bool sideways = t == RotateFlipType.Rotate90FlipNone || t == RotateFlipType.Rotate270FlipNone
                                 || t == RotateFlipType.Rotate90FlipX || t == RotateFlipType.Rotate270FlipX;
                    var s = new Size[Frames(img)];
                    for (int i = 0; i < s.Length; i++) {
                        if (s.Length > 1) img.SelectActiveFrame(FrameDimension.Page, i);
                        s[i] = sideways ? new Size(img.Height, img.Width) : img.Size;
                    }
                    return new ImageDoc(path, d, s, t);
                }
            } catch (Exception x) {
                throw new InvalidDataException("This is not a picture TelvoMex can read, or it is damaged.", x);
            }
        }

        static int Frames(Image img) {
            foreach (Guid g in img.FrameDimensionsList)
                if (g == FrameDimension.Page.Guid) return Math.Max(1, img.GetFrameCount(FrameDimension.Page));
            return 1;
        }

        // EXIF orientation (tag 0x0112) as the turn that shows the picture upright.
        static RotateFlipType Turn(Image img) {
            if (Array.IndexOf(img.PropertyIdList, 0x0112) < 0) return RotateFlipType.RotateNoneFlipNone;
            byte[] v = img.GetPropertyItem(0x0112).Value;
            switch (v != null && v.Length >= 2 ? BitConverter.ToUInt16(v, 0) : 1) {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.RotateNoneFlipY;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        public Size PixelSize(int frame) { return sizes[frame]; }
        public int PixelWidth(int page) { return sizes[page].Width; }

        public SizeF[] ReadSizes() {
            var r = new SizeF[sizes.Length];
            for (int i = 0; i < r.Length; i++) r[i] = sizes[i];
            return r;
        }

        /// <summary>A new 32-bit bitmap of the frame as displayed, widthPx wide, its aspect kept.</summary>
        public Bitmap Render(int frame, int widthPx) {
            Size s = sizes[frame];
            int w = Math.Max(1, widthPx), h = Math.Max(1, (int)Math.Round((double)w * s.Height / s.Width));
            lock (gate)
                using (var ms = new MemoryStream(data))
                using (Image img = Image.FromStream(ms)) {
                    if (sizes.Length > 1) img.SelectActiveFrame(FrameDimension.Page, frame);
                    if (turn != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(turn);
                    var o = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(o))
                    using (var edges = new ImageAttributes()) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        edges.SetWrapMode(WrapMode.TileFlipXY);   // no faded border when scaling
                        g.DrawImage(img, new Rectangle(0, 0, w, h), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, edges);
                    }
                    return o;
                }
        }
    }
}
