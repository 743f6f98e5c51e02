/*
 * Each public method rereads the whole file with Load, changes the returned Stored and writes all
 * of it back with Save, so nothing is cached between calls and the file is the only shared state.
 * The file holds tab-separated lines: at most one "window" line with bounds and a maximized flag,
 * then one "recent" line per document, newest first. Load skips lines it does not recognise, while
 * any parse failure discards the whole file. Save builds the full text, writes it to a temporary
 * file and swaps that into place through FileSafe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelvoMex {
    /// <summary>
    /// What TelvoMex remembers between starts: the window's place and, for each recent PDF (newest
    /// first), the page, fit and zoom it was left at. One small text file under the user's
    /// application data folder; a missing or damaged file reads as empty.
    /// </summary>
    static class Settings {
        /// <summary>
        /// Remember keeps the list at this many entries by cutting from the end, so the oldest
        /// documents go first.
        /// </summary>
        const int MaxItems = 100;

        /// <summary>
        /// Matches one "recent" line: Page and Zoom are stored as plain integers and Fit by its
        /// enum name.
        /// </summary>
        internal sealed class Item {
            public string Path;
            public int Page;
            public FitMode Fit;
            public int Zoom;
        }

        /// <summary>
        /// Bounds stays empty when no "window" line was read, and Save then writes no such line.
        /// </summary>
        internal sealed class Stored {
            public Rectangle Bounds;
            public bool Maximized;
            public List<Item> Items = new List<Item>();
        }

        static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelvoMex", "settings.txt"); }
        }

        public static Stored Load() {
            var s = new Stored();
            try {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    string[] f = line.Split('\t');
                    // Split always returns at least one element, so f[0] exists even for an empty
                    // line; lines with another tag or field count are skipped.
                    if (f[0] == "window" && f.Length == 6) {
                        s.Bounds = new Rectangle(Int(f[1]), Int(f[2]), Int(f[3]), Int(f[4]));
                        // Any value but "1" reads as not maximized.
                        s.Maximized = f[5] == "1";
                    } else if (f[0] == "recent" && f.Length == 5)
                        s.Items.Add(new Item { Page = Int(f[1]), Fit = (FitMode)Enum.Parse(typeof(FitMode), f[2]), Zoom = Int(f[3]), Path = f[4] });
                }
            } catch { return new Stored(); }
            return s;
        }

        public static void Remember(string path, int page, FitMode fit, int zoom) {
            var s = Load();
            // Any earlier entry for the same path, compared without case, is dropped so the
            // document appears once, at the front.
            s.Items.RemoveAll(i => Same(i.Path, path));
            s.Items.Insert(0, new Item { Path = path, Page = page, Fit = fit, Zoom = zoom });
            // For example, 100 stored items plus the new one make 101, so one item is removed from
            // index 100.
            if (s.Items.Count > MaxItems) s.Items.RemoveRange(MaxItems, s.Items.Count - MaxItems);
            Save(s);
        }

        public static Item Recall(string path) {
            // Gives null when the path was never remembered.
            return Load().Items.Find(i => Same(i.Path, path));
        }

        /// <summary>Drops that file's item; null drops them all.</summary>
        public static void Forget(string path) {
            var s = Load();
            // A null path matches every item and empties the list.
            s.Items.RemoveAll(i => path == null || Same(i.Path, path));
            Save(s);
        }

        public static void SaveWindow(Rectangle bounds, bool maximized) {
            var s = Load();
            s.Bounds = bounds;
            s.Maximized = maximized;
            Save(s);
        }

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }

        static void Save(Stored s) {
            string tmp = null;
            try {
                var text = new StringBuilder();
                // A Rectangle is empty only when all four values are zero.
                if (!s.Bounds.IsEmpty)
                    text.AppendFormat(CultureInfo.InvariantCulture, "window\t{0}\t{1}\t{2}\t{3}\t{4}\n",
                        s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Maximized ? 1 : 0);
                foreach (var i in s.Items)
                    text.AppendFormat(CultureInfo.InvariantCulture, "recent\t{0}\t{1}\t{2}\t{3}\n", i.Page, i.Fit, i.Zoom, i.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                tmp = FileSafe.TempNear(FilePath);
                // UTF-8 without a byte order mark; Load reads the file back as UTF-8.
                File.WriteAllText(tmp, text.ToString(), new UTF8Encoding(false));
                FileSafe.Replace(tmp, FilePath);
            } catch { FileSafe.TryDelete(tmp); }   // not remembering is no reason to stop the program
        }
    }
}
