/*
 * Writes a PDF 1.4 document in which each page shows one image, and builds that image from an
 * ImageDoc. Write asks a callback for each page's PdfImage and writes the page, image and drawing
 * objects straight to the file, noting the byte offset of each object as it goes. It then ends the
 * file with a cross-reference table built from those offsets. FromPicture supplies the images: a
 * qualifying JPEG is embedded byte for byte, and anything else is drawn onto white and re-encoded
 * through Jpeg or FlateRgb. ReadJpeg and ExifOrientation read only enough of the JPEG markers and
 * the EXIF block to make that choice.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace TelvoMex
{
    // Writes a multi-page PDF from pages of images. The image bytes are written straight from
    // the existing file when the source is a plain 8-bit JPEG without EXIF rotation, so such a
    // scan is not recompressed or altered at all. Anything else (PNG, WebP, BMP, TIFF, HEIC, JP2,
    // multi-frame pictures) is rendered as it is displayed.
    internal static class PdfWriter
    {
        /// <summary>
        /// Used by N so that numbers always use '.' as the decimal point, whatever the machine's
        /// culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The page callback is called once per page, in order, so only one page's image needs to
        /// be held at a time. Progress is reported with the page index before that page is built.
        /// </summary>
        public static void Write(string path, int count, Func<int, PdfImage> page, PdfPageSize size, Action<int> progress)
        {
            // objects: 1 = catalogue, 2 = pages, then per page: the page, its image, its content.
            int objects = 2 + 3 * count;
            // Indexed by object number. Slot 0 stays unused because object 0 is the free entry of
            // the xref table. For count = 2 there are 8 objects, and the array has 9 slots.
            long[] offsets = new long[objects + 1];

            // FileMode.Create truncates an existing file, and the 64 KB buffer lets the many small
            // string writes be grouped together.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                // Text is written as single-byte ISO-8859-1.
                W(fs, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                // Each offset is taken just before its object is written, because the xref table
                // must give the exact byte position of every "N 0 obj".
                offsets[1] = fs.Position;
                W(fs, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets[2] = fs.Position;
                var kids = new StringBuilder();
                // Page objects are numbered 3, 6, 9 and so on, matching pageObj below.
                for (int i = 0; i < count; i++) kids.Append(3 + 3 * i).Append(" 0 R ");
                W(fs, "2 0 obj\n<< /Type /Pages /Kids [" + kids + "] /Count " + count + " >>\nendobj\n");

                for (int i = 0; i < count; i++)
                {
                    // The progress call happens before page(i), so the callback runs before the
                    // possibly slow image preparation.
                    if (progress != null) progress(i);
                    PdfImage img = page(i);
                    int pageObj = 3 + 3 * i, imgObj = pageObj + 1, contentObj = pageObj + 2;

                    double pw, ph, margin;
                    if (size == PdfPageSize.Picture)
                    {
                        // 96 dpi pixels become points, with the longest edge held to the PDF limit of 14400 points.
                        double scale = Math.Min(0.75, 14400.0 / Math.Max(img.Width, img.Height));
                        pw = img.Width * scale; ph = img.Height * scale; margin = 0;
                    }
                    else
                    {
                        // The A4 and Letter page sizes are in points, and the margin of 28.35
                        // points is 1 cm.
                        pw = size == PdfPageSize.A4 ? 595.28 : 612;
                        ph = size == PdfPageSize.A4 ? 841.89 : 792;
                        margin = 28.35;
                        if (img.Width > img.Height) { double t = pw; pw = ph; ph = t; } // landscape page
                    }
                    double avW = pw - 2 * margin, avH = ph - 2 * margin;
                    // Picks the smaller ratio so that both sides of the image fit. Example on
                    // Letter with a 400×300 image: the page turns landscape (792×612), so the
                    // ratio is min(735.3/400, 555.3/300) ≈ 1.84. It is then capped at 1.5, giving
                    // 600×450 at x = 96, y = 81.
                    double fit = Math.Min(avW / img.Width, avH / img.Height);
                    // small images are enlarged at most 1.5 times on a paper page
                    if (size != PdfPageSize.Picture) fit = Math.Min(fit, 1.5);
                    double w = img.Width * fit, h = img.Height * fit;
                    // Centres the image. PDF coordinates start at the bottom-left corner.
                    double x = (pw - w) / 2, y = (ph - h) / 2;

                    offsets[pageObj] = fs.Position;
                    // The page refers to its image and content objects before they are written,
                    // which PDF allows because the xref table resolves them.
                    W(fs, pageObj + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pw) + " " + N(ph) +
                        "] /Resources << /XObject << /Im0 " + imgObj + " 0 R >> >> /Contents " + contentObj + " 0 R >>\nendobj\n");

                    offsets[imgObj] = fs.Position;
                    // For DCTDecode the embedded bytes are the JPEG itself. For FlateDecode they
                    // are a zlib stream of raw 8-bit RGB rows.
                    W(fs, imgObj + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + img.Width + " /Height " + img.Height +
                        " /ColorSpace " + img.ColorSpace + " /BitsPerComponent 8 /Filter " +
                        (img.Jpeg ? "/DCTDecode" : "/FlateDecode") + " /Length " + img.Data.Length + " >>\nstream\n");
                    fs.Write(img.Data, 0, img.Data.Length);
                    W(fs, "\nendstream\nendobj\n");

                    // The cm matrix maps the image's unit square onto a w×h box at (x, y). The q/Q
                    // pair keeps that transform from outliving the image.
                    string content = "q " + N(w) + " 0 0 " + N(h) + " " + N(x) + " " + N(y) + " cm /Im0 Do Q\n";
                    offsets[contentObj] = fs.Position;
                    // content.Length counts characters, and it equals the byte count because the
                    // string is plain ASCII.
                    W(fs, contentObj + " 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
                }

                long xref = fs.Position;
                var xr = new StringBuilder();
                xr.Append("xref\n0 ").Append(objects + 1).Append("\n");
                xr.Append("0000000000 65535 f \n");
                // D10 zero-pads the offset, so each entry is exactly 20 bytes including the
                // trailing space and newline, as the xref format requires.
                for (int i = 1; i <= objects; i++) xr.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
                xr.Append("trailer\n<< /Size ").Append(objects + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                W(fs, xr.ToString());
            }
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros: 612 gives "612" and 595.28 gives
        /// "595.28".
        /// </summary>
        static string N(double v) { return Math.Round(v, 2).ToString("0.##", Inv); }

        static void W(Stream s, string t)
        {
            // Code page 28591 is ISO-8859-1, so each character up to U+00FF becomes exactly one
            // byte. That is how the four high characters in the header come out as single binary
            // bytes.
            byte[] b = Encoding.GetEncoding(28591).GetBytes(t);
            s.Write(b, 0, b.Length);
        }

        // ------- making one page worth of image out of the document --------

        public static PdfImage FromPicture(ImageDoc doc, int frame)
        {
            // The raw-copy path is chosen by extension and then confirmed by parsing the file's
            // markers. Multi-page documents always take the render path.
            string ext = Path.GetExtension(doc.FilePath).ToLowerInvariant();
            bool jpegLike = ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif";

            // An 8-bit JPEG with one or three channels and no EXIF rotation goes in untouched.
            // CMYK and rotated JPEGs are rendered below instead.
            if (jpegLike && doc.PageCount == 1)
            {
                byte[] d = File.ReadAllBytes(doc.FilePath);
                int w, h, comps, orient, bits;
                if (ReadJpeg(d, out w, out h, out comps, out orient, out bits) && (comps == 1 || comps == 3)
                    && orient <= 1 && bits == 8)
                    return new PdfImage { Data = d, Jpeg = true, Width = w, Height = h, ColorSpace = comps == 1 ? "/DeviceGray" : "/DeviceRGB" };
            }

            // Everything is rendered at its own pixel size (never upscaled) on a white base.
            Size sz = doc.PixelSize(frame);
            // The pixel count is computed in long, so very large sizes cannot overflow the limit
            // check.
            if ((long)sz.Width * sz.Height > MainForm.MaxEditPixels) throw new InvalidOperationException(Path.GetFileName(doc.FilePath) + " is too large (" + sz.Width + " × " + sz.Height + ").");
            using (Bitmap src = doc.Render(frame, sz.Width))
            using (Bitmap rgb = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
            {
                // Clearing to white before drawing turns any transparency into white, since the
                // target format has no alpha.
                using (var g = Graphics.FromImage(rgb)) { g.Clear(Color.White); g.DrawImage(src, 0, 0, src.Width, src.Height); }

                // Photographic formats are stored as JPEG at a high quality;
                // anything else is stored losslessly, which keeps crisp edges.
                bool photoLike = jpegLike || ext == ".webp" || ext == ".heic" || ext == ".heif" || ext == ".jxr" || ext == ".wdp";
                if (photoLike)
                    return new PdfImage { Data = Jpeg(rgb, 92), Jpeg = true, Width = rgb.Width, Height = rgb.Height };
                else
                    return new PdfImage { Data = FlateRgb(rgb), Jpeg = false, Width = rgb.Width, Height = rgb.Height };
            }
        }

        /// <summary>
        /// The last encoder whose FormatID matches JPEG is used. The quality is passed as a long to
        /// pick the Int64 EncoderParameter overload.
        /// </summary>
        internal static byte[] Jpeg(Bitmap b, long quality)
        {
            ImageCodecInfo codec = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.FormatID == ImageFormat.Jpeg.Guid) codec = c;
            using (var ms = new MemoryStream())
            using (var pr = new EncoderParameters(1))
            {
                pr.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                b.Save(ms, codec, pr);
                return ms.ToArray();
            }
        }

        // A zlib stream (header, deflated RGB rows, Adler-32 checksum) as /FlateDecode expects.
        static byte[] FlateRgb(Bitmap b)
        {
            // The bitmap stays locked until the finally block, and only the pixel pointer is read
            // while it is locked.
            int w = b.Width, h = b.Height;
            BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                using (var ms = new MemoryStream())
                {
                    // zlib header
                    ms.WriteByte(0x78); ms.WriteByte(0x9C);
                    // Adler-32 running sums: s1 starts at 1 and s2 at 0. Both are reduced modulo
                    // 65521 after every byte, so a uint never overflows.
                    uint s1 = 1, s2 = 0;
                    byte[] row = new byte[d.Stride];
                    byte[] line = new byte[w * 3];
                    // leaveOpen is true, so disposing the DeflateStream flushes its final block
                    // without closing ms. The checksum is then appended after it.
                    using (var df = new DeflateStream(ms, CompressionMode.Compress, true))
                    {
                        for (int y = 0; y < h; y++)
                        {
                            // Only w*3 bytes are copied per row, so stride padding at the end of
                            // each row is skipped.
                            Marshal.Copy(d.Scan0 + y * d.Stride, row, 0, w * 3);
                            // The 24bpp locked data is in B, G, R order. The bytes are swapped
                            // here into the R, G, B order that /DeviceRGB expects.
                            for (int x = 0; x < w; x++) { line[x * 3] = row[x * 3 + 2]; line[x * 3 + 1] = row[x * 3 + 1]; line[x * 3 + 2] = row[x * 3]; }
                            df.Write(line, 0, line.Length);
                            foreach (byte v in line) { s1 = (s1 + v) % 65521; s2 = (s2 + s1) % 65521; }
                        }
                    }
                    // The checksum covers the uncompressed bytes and is written big-endian, as
                    // zlib requires.
                    uint adler = (s2 << 16) | s1;
                    ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                    return ms.ToArray();
                }
            }
            finally { b.UnlockBits(d); }
        }

        // Read width/height, the channel count, the EXIF orientation and the bit depth from a JPEG.
        static bool ReadJpeg(byte[] d, out int w, out int h, out int comps, out int orient, out int bits)
        {
            w = h = comps = bits = 0; orient = 1;
            // A JPEG must begin with the SOI marker FF D8.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 4 <= d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte m = d[i + 1];
                // SOI, TEM and RST0–RST7 carry no length field, so only their two marker bytes are
                // skipped.
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                // FF fill bytes before a marker are stepped over one at a time.
                if (m == 0xFF) { i++; continue; }
                // The length includes its own two bytes. For example, a marker at i = 2 with len =
                // 16 puts the next marker at 20.
                int len = (d[i + 2] << 8) | d[i + 3], data = i + 4;
                // APP1 holds "Exif" plus two more bytes, then the TIFF header. The search end is
                // clamped to both the segment and the array.
                if (m == 0xE1 && len > 14 && data + 6 <= d.Length && d[data] == 'E' && d[data + 1] == 'x' && d[data + 2] == 'i' && d[data + 3] == 'f')
                    orient = ExifOrientation(d, data + 6, Math.Min(d.Length, i + 2 + len));
                // C4, C8 and CC fall inside the C0–CF range but are not frame headers.
                bool sof = m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC;
                if (sof && data + 6 <= d.Length)
                {
                    // The frame header holds precision, then height and width (big-endian), then
                    // the component count. An EXIF orientation is seen only if its APP1 comes
                    // before this frame header.
                    bits = d[data];
                    h = (d[data + 1] << 8) | d[data + 2];
                    w = (d[data + 3] << 8) | d[data + 4];
                    comps = d[data + 5];
                    return w > 0 && h > 0;
                }
                // Entropy-coded data follows the scan marker, so a missing frame header by then
                // means failure.
                if (m == 0xDA) break;
                i += 2 + len;
            }
            return false;
        }

        // Read orientation tag only (tags: 274). Returns 1 (normal) if not found.
        static int ExifOrientation(byte[] d, int tiff, int end)
        {
            try
            {
                // "II" means little-endian. Anything else is read as big-endian.
                bool le = d[tiff] == (byte)'I';
                Func<int, int> g16 = o => le ? d[o] | (d[o + 1] << 8) : (d[o] << 8) | d[o + 1];
                Func<int, int> g32 = o => le ? d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24)
                                           : (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
                // The IFD0 offset is measured from the start of the TIFF header.
                int ifd = tiff + g32(tiff + 4);
                int n = g16(ifd);
                for (int k = 0; k < n; k++)
                {
                    // Each directory entry is 12 bytes: tag, type, count, then the value. A short
                    // value sits in the first two bytes of the value field, at e+8.
                    int e = ifd + 2 + k * 12; if (e + 12 > end) break;
                    if (g16(e) == 274) return g16(e + 8);
                }
            }
            catch { }
            // A truncated or malformed block throws inside the try and falls through to here,
            // giving normal orientation.
            return 1;
        }
    }
}
