/*
 * ToPdfForm writes a list of pictures into one PDF. The tests check page order and sizes under the
 * page-size choices, that a JPEG goes in without re-encoding, that no file is left when a picture
 * cannot be read, and the switch between the given pictures and the whole folder. Results are read
 * back through PdfFile.ReadSizes.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace TelvoMex.Tests {
    public class ToPdfTests {
        [Fact]
        public void PicturesBecomeOnePdfInOrderAtThePageSizeChosen() {
            string dir = Make.Dir();
            string jpg = Make.Picture(Path.Combine(dir, "photo.jpg"), 320, 240, Color.Red);
            string tif = Path.Combine(dir, "scan.tif");
            File.Copy(Make.Data("two-pages.tif"), tif);                  // 300 × 200, then 150 × 250
            string png = Make.Picture(Path.Combine(dir, "chart.png"), 100, 400, Color.Green);
            string pdf = Path.Combine(dir, "made.pdf");
            using (var f = new ToPdfForm(new[] { jpg, tif, png }, null, true)) {
                f.PageSize = PdfPageSize.Picture;
                f.Write(pdf);
                Assert.Equal(pdf, f.CreatedPdf);
            }
            // Three files give four pages because each page of the TIFF becomes its own page.
            SizeF[] sizes = PdfFile.Open(pdf, null).ReadSizes();
            // The picture's own size: one pixel a DIP.
            Assert.Equal(new[] { new SizeF(320, 240), new SizeF(300, 200), new SizeF(150, 250), new SizeF(100, 400) }, sizes);
            // Reading both files with the same encoding turns the JPEG's bytes into a string that
            // can be searched for inside the PDF.
            Assert.Contains(File.ReadAllText(jpg, System.Text.Encoding.GetEncoding(28591)),
                File.ReadAllText(pdf, System.Text.Encoding.GetEncoding(28591)));   // the JPEG went in untouched

            using (var f = new ToPdfForm(new[] { jpg }, null, true)) {
                f.Write(pdf);                                                // A4 by default, landscape for a wide picture
                SizeF a4 = PdfFile.Open(pdf, null).ReadSizes()[0];
                // The width follows from 96 DIPs an inch: 297 mm / 25.4 × 96 ≈ 1122.5, and 210 mm
                // gives ≈ 793.7.
                Assert.Equal(1122.5, a4.Width, 1);                              // 297 × 210 mm
                Assert.Equal(793.7, a4.Height, 1);
            }
        }

        [Fact]
        public void PictureThatCannotBeReadLeavesNoFile() {
            string dir = Make.Dir();
            string good = Make.Picture(Path.Combine(dir, "good.png"), 50, 50, Color.Blue);
            string bad = Path.Combine(dir, "bad.jpg");
            File.WriteAllText(bad, "not a picture");
            using (var f = new ToPdfForm(new[] { good, bad }, null, true)) {
                // The error message starts with the failing file's name.
                var x = Assert.ThrowsAny<System.Exception>(() => f.Write(Path.Combine(dir, "out.pdf")));
                Assert.StartsWith("bad.jpg: ", x.Message);
                Assert.Null(f.CreatedPdf);
            }
            // Only the two inputs remain, with no out.pdf or partial file beside them.
            Assert.Equal(new[] { bad, good }, Directory.GetFiles(dir).OrderBy(p => p).ToArray());
        }

        [Fact]
        public void FolderChoiceTakesTheWholeGallery() {
            string dir = Make.Dir();
            string a = Make.Picture(Path.Combine(dir, "a.png"), 30, 30, Color.Red), b = Make.Picture(Path.Combine(dir, "b.png"), 30, 30, Color.Blue);
            // The second argument is the folder's list. Pictures starts as only the given b and
            // switches to the folder's list, in its order, once "whole" is checked.
            using (var f = new ToPdfForm(new[] { b }, new System.Collections.Generic.List<string> { a, b }, true)) {
                Assert.Equal(new[] { b }, f.Pictures);
                Ui.Get<System.Windows.Forms.RadioButton>(f, "whole").Checked = true;
                Assert.Equal(new[] { a, b }, f.Pictures);
            }
        }
    }
}
