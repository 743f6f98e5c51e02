/*
 * These xUnit tests drive ExportForm directly, without its dialogs. The first exports pages 2 and
 * 3 of a three-page PDF as JPEGs at 150 dpi, then checks the file names, pixel sizes and rejected
 * page ranges. The second saves a JPEG picture as a PNG.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace TelvoMex.Tests {
    public class ExportTests {
        [Fact]
        public void PagesTwoToThreeAt150DpiGiveTwoJpegsOfTheirSize() {
            string dir = Make.Dir();
            string pdf = Make.Pdf(Path.Combine(dir, "report.pdf"), new Size(612, 792), new Size(612, 792), new Size(792, 612));
            using (MainForm f = Ui.Open(pdf))
            using (var e = new ExportForm(Ui.View(f).File, new[] { Ui.View(f).PageSize(0), Ui.View(f).PageSize(1), Ui.View(f).PageSize(2) }, 0)) {
                var files = e.WritePages(Path.Combine(dir, "report.jpg"), 2, 3, 150);
                // Page numbers count from 1 and are added to the file name.
                Assert.Equal(new[] { Path.Combine(dir, "report-2.jpg"), Path.Combine(dir, "report-3.jpg") }, files);
                using (var b = new Bitmap(files[0])) Assert.Equal(new Size(1275, 1650), b.Size);   // 8.5 × 11 in at 150 dpi
                // The third page is 792 × 612 pt, so it comes out landscape at 1650 × 1275.
                using (var b = new Bitmap(files[1])) Assert.Equal(new Size(1650, 1275), b.Size);
                // A first page after the last, or a last page beyond the page count, is rejected.
                Assert.Throws<ArgumentException>(() => e.WritePages(Path.Combine(dir, "none.jpg"), 3, 2, 150));
                Assert.Throws<ArgumentException>(() => e.WritePages(Path.Combine(dir, "none.jpg"), 2, 4, 150));
                // The PDF and the two JPEGs are the only files, so the rejected calls wrote
                // nothing.
                Assert.Equal(3, Directory.GetFiles(dir).Length);
            }
        }

        [Fact]
        public void PictureSavedAsPngKeepsItsPixelSize() {
            string dir = Make.Dir();
            string jpg = Make.Picture(Path.Combine(dir, "shot.jpg"), 333, 222, Color.Teal);
            using (var e = new ExportForm(ImageDoc.Open(jpg), null, 0)) {
                e.WritePicture(Path.Combine(dir, "shot.png"));
                using (var b = Image.FromFile(Path.Combine(dir, "shot.png"))) {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, b.RawFormat.Guid);
                    Assert.Equal(new Size(333, 222), b.Size);
                }
            }
        }
    }
}
