/*
 * These tests open PDFs through MainForm and check the page count, page sizes in
 * device-independent pixels, drawn pixels and the text layer. They also check that a protected PDF
 * opens only with its password and that a file that is not a PDF fails with a readable message.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace TelvoMex.Tests {
    public class PdfTests {
        [Fact]
        public void PdfOpensWithItsPagesAndDrawsThem() {
            string pdf = Make.Pdf(Path.Combine(Make.Dir(), "three.pdf"), new Size(612, 792), new Size(792, 612), new Size(612, 792));
            using (MainForm f = Ui.Open(pdf)) {
                PageView v = Ui.View(f);
                Assert.Equal(3, v.PageCount);
                Assert.Equal(new SizeF(816, 1056), v.PageSize(0));   // points × 96 / 72
                Assert.Equal(new SizeF(1056, 816), v.PageSize(1));
                using (Bitmap b = v.File.Render(0, 612)) {             // one pixel a point
                    Assert.Equal(792, b.Height);
                    // The blue square sits at the lower left: y = 792 - 100 is 100 pixels above
                    // the bottom edge, while (300, 400) lies on blank paper.
                    Color ink = b.GetPixel(100, 792 - 100), paper = b.GetPixel(300, 400);
                    Assert.True(ink.B > 200 && ink.R < 60, "the blue square: " + ink);
                    Assert.True(paper.R > 240 && paper.G > 240 && paper.B > 240, "white paper: " + paper);
                    b.RotateFlip(RotateFlipType.Rotate90FlipNone);      // as the render queue turns a rotated page
                    Assert.Equal(new Size(792, 612), b.Size);
                    // A quarter turn clockwise moves the lower-left corner to the top left.
                    Assert.True(b.GetPixel(100, 100).B > 200, "the square turned to the top left");
                }
            }
        }

        [Fact]
        public void TextLayerGivesCharactersInsideThePage() {
            string pdf = Make.Pdf(Path.Combine(Make.Dir(), "text.pdf"), new Size(612, 792), new Size(612, 792));
            using (MainForm f = Ui.Open(pdf)) {
                PageView v = Ui.View(f);
                v.SelectAll();                                          // asks MainForm for the text layer
                // The first SelectAll only requests the text layer; Pump waits until it has
                // arrived, and the second SelectAll then selects real text.
                Ui.Pump(() => v.HasText, "the text layer");
                v.SelectAll();
                // The text of the two pages is joined with CRLF.
                Assert.Equal("Page 1\r\nPage 2", v.SelectedText());
                PageText t = v.TextLayer.Page(0);
                // Boxes are fractions of the page size, so each must lie between 0 and 1; empty
                // boxes are skipped.
                foreach (RectangleF box in t.Boxes)
                    if (!box.IsEmpty) Assert.True(box.Left >= 0 && box.Right <= 1 && box.Top >= 0 && box.Bottom <= 1, box.ToString());
                // "Page 1" sits at 72 pt from the left of a 612 pt page, 100 pt below its top.
                Assert.Equal(72 / 612f, t.Boxes[0].Left, 2);
                // 100 pt down a 792 pt page is about 0.126.
                Assert.InRange(t.Boxes[0].Bottom, 0.1f, 0.14f);
            }
        }

        [Fact]
        public void ProtectedPdfOpensWithItsPasswordOnly() {
            string pdf = Make.Data("locked.pdf");
            Assert.Throws<WrongPasswordException>(() => PdfFile.Open(pdf, null));
            // No password and a wrong password both give WrongPasswordException.
            Assert.Throws<WrongPasswordException>(() => PdfFile.Open(pdf, "wrong"));
            using (MainForm f = Ui.Open(pdf, "secret"))
                Assert.Equal(2, Ui.View(f).PageCount);
        }

        [Fact]
        public void FileThatIsNoPdfFailsWithAMessage() {
            string bad = Path.Combine(Make.Dir(), "bad.pdf");
            File.WriteAllText(bad, "no pdf here");
            var x = Assert.ThrowsAny<System.Exception>(() => PdfFile.Open(bad, null));
            // The failure must come from the not-a-PDF case, not from the password check.
            Assert.IsNotType<WrongPasswordException>(x);
            Assert.Contains("not a PDF", x.Message);
        }
    }
}
