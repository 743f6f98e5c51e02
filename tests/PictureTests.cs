/*
 * Picture viewing is tested through the real main window. Each test writes fresh files into a
 * temporary folder with Make and drives MainForm through Ui's key presses, reflection reads of
 * private fields and message pumping. The tests cover a photo turned by EXIF, stepping through a
 * folder in natural order past a file that cannot be decoded, reordering and removing pictures in
 * a set shown in the thumbnail strip, and cropping. Loads happen between pumped messages, so each
 * change of picture is awaited with Ui.Pump rather than checked at once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TelvoMex.Tests {
    public class PictureTests {
        [Fact]
        public void SidewaysStoredPhotoShowsTallWithItsTruePixelSize() {
            // The file is stored 300 × 200 and marked as turned a quarter, so the page must report
            // the upright 200 × 300.
            string jpg = Make.SidewaysJpeg(Path.Combine(Make.Dir(), "photo.jpg"), 300, 200);
            using (MainForm f = Ui.Open(jpg)) {
                PageView v = Ui.View(f);
                Assert.Equal(new SizeF(200, 300), v.PageSize(0));
                Assert.Equal(100, v.ZoomPercent);                  // fits, never above 100 %
                Assert.StartsWith("photo.jpg  (200 × 300)", f.Text);
                // Rendering page 0 with 100 as the second argument yields 100 × 150, half of the
                // 200 × 300 page and taller than wide, so the bitmap arrives already upright.
                using (Bitmap b = v.File.Render(0, 100)) {
                    Assert.Equal(new Size(100, 150), b.Size);
                    b.RotateFlip(RotateFlipType.Rotate90FlipNone);      // Ctrl+R, as the render queue does it
                    Assert.Equal(new Size(150, 100), b.Size);
                }
            }
        }

        [Fact]
        public void FolderFlipsInNaturalOrderPastABrokenPicture() {
            string dir = Make.Dir();
            string one = Make.Picture(Path.Combine(dir, "img1.png"), 40, 30, Color.Red);
            string two = Make.Picture(Path.Combine(dir, "IMG2.jpg"), 40, 30, Color.Green);
            // This file holds text under a picture extension, so it cannot be decoded.
            string three = Path.Combine(dir, "img3.jpg");
            File.WriteAllText(three, "broken");
            string ten = Make.Picture(Path.Combine(dir, "img10.bmp"), 40, 30, Color.Blue);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a picture");
            using (MainForm f = Ui.Open(two)) {
                // Natural order puts img10 after img3 and keeps IMG2 between img1 and img3 despite
                // its case. The undecodable img3 is listed, while notes.txt is left out.
                Assert.Equal(new[] { one, two, three, ten }, Ui.Get<List<string>>(f, "folder"));
                Ui.Key(f, Keys.Right);
                // Right from IMG2 lands on the broken img3, and the view must carry on to img10
                // instead of stopping there.
                Ui.Pump(() => Ui.View(f).File.FilePath == ten, "img10 past the broken img3");
                // Having failed, img3 is dropped from the folder list.
                Assert.Equal(new[] { one, two, ten }, Ui.Get<List<string>>(f, "folder"));
                Ui.Key(f, Keys.Home);
                Ui.Pump(() => Ui.View(f).File.FilePath == one, "the first picture");
            }
        }

        [Fact]
        public void SetOfPicturesReordersAndLosesOne() {
            string dir = Make.Dir();
            // The set is given as c, a, b, unsorted, so every later order check shows the set
            // keeps the order it was handed.
            var set = new List<string> { Make.Picture(Path.Combine(dir, "c.png"), 40, 30, Color.Red),
                Make.Picture(Path.Combine(dir, "a.png"), 40, 30, Color.Green), Make.Picture(Path.Combine(dir, "b.png"), 40, 30, Color.Blue) };
            using (MainForm f = Ui.Window()) {
                f.StartSet(set);
                Ui.Pump(() => Ui.View(f).File != null, "the set");
                Assert.True(Ui.Get<ThumbStrip>(f, "side").Visible);
                // The first picture, c, is the one shown and is counted as 1 of 3.
                Assert.EndsWith("selected 1 of 3 — TelvoMex", f.Text);
                // MoveInSet(0, 1) swaps c with a, giving [a, c, b], and the title follows c to
                // position 2.
                Ui.Call(f, "MoveInSet", 0, 1);                     // the strip's "Move down"
                Assert.Equal(new[] { set[1], set[0], set[2] }, Ui.Get<List<string>>(f, "folder"));
                Assert.EndsWith("selected 2 of 3 — TelvoMex", f.Text);
                // DragInSet(2, 0) lifts b from the end and inserts it in front: [a, c, b] becomes
                // [b, a, c].
                Ui.Call(f, "DragInSet", 2, 0);                     // dragging b to the top
                Assert.Equal(new[] { set[2], set[1], set[0] }, Ui.Get<List<string>>(f, "folder"));
                Ui.Key(f, Keys.Delete);                            // takes the shown one, c, out
                // Once c is removed, the view moves to a, which stood just before it. In [b, a], a
                // is second, hence "2 of 2".
                Ui.Pump(() => Ui.View(f).File.FilePath == set[1], "the neighbour");
                Assert.Equal(new[] { set[2], set[1] }, Ui.Get<List<string>>(f, "folder"));
                Assert.EndsWith("selected 2 of 2 — TelvoMex", f.Text);
            }
        }

        [Fact]
        public void CropIsSavedAsACopyOfTheBoxSize() {
            string dir = Make.Dir();
            string png = Make.Picture(Path.Combine(dir, "wide.png"), 200, 100, Color.Orange);
            using (MainForm f = Ui.Open(png)) {
                PageView v = Ui.View(f);
                // C switches the view into crop mode.
                Ui.Key(f, Keys.C);
                Assert.True(v.Cropping);
                // The box is in fractions of the picture, so 0.5 × 0.5 of 200 × 100 keeps a 100 ×
                // 50 area whose corner is at 50, 20.
                typeof(PageView).GetField("crop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(v, new RectangleF(0.25f, 0.2f, 0.5f, 0.5f));
                // Return commits the crop. The result goes next to the source under an "(edited)"
                // name, and the view switches to that copy.
                Ui.Key(f, Keys.Return);
                string copy = Path.Combine(dir, "wide (edited).png");
                Ui.Pump(() => v.File.FilePath == copy, "the cropped copy");
                Assert.False(v.Cropping);
                using (var b = new Bitmap(copy)) Assert.Equal(new Size(100, 50), b.Size);
                // The source keeps its full 200 × 100.
                using (var b = new Bitmap(png)) Assert.Equal(new Size(200, 100), b.Size);
            }
        }

        [Fact]
        public void CropOfAGifIsSavedAsAPngCopy() {
            string dir = Make.Dir();
            string gif = Make.Picture(Path.Combine(dir, "anim.gif"), 80, 60, Color.Purple);
            using (MainForm f = Ui.Open(gif)) {
                // The crop is committed without moving the box, and the copy gets a .png name
                // rather than .gif.
                Ui.Key(f, Keys.C);
                Ui.Key(f, Keys.Return);
                Ui.Pump(() => Ui.View(f).File.FilePath == Path.Combine(dir, "anim (edited).png"), "the PNG copy");
            }
        }
    }
}
