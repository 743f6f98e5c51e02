/*
 * Extracts each PDF page's characters and their positions through PDFium for search and copy. Open
 * loads the native library once per process, reads the whole file into a pinned array and opens a
 * document from that memory. Page then builds one PageText per page and caches it, and Close frees
 * the document and the pin. Every PDFium call from every instance runs under one static lock. A
 * failure to load the engine or the document makes Open return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TelvoMex {
  /// <summary>Text layer and character boxes for search and copy, read through a
  /// separate PDFium document handle on an in-memory copy of the file.</summary>
  internal sealed class TextSource {
    const string Dll = "pdfium.dll";
    /// <summary>
    /// One lock shared by all instances, so PDFium is never entered from two threads at once;
    /// inited and loadFailed are only read and written under it.
    /// </summary>
    static readonly object gate = new object();
    static bool inited;
    /// <summary>
    /// Remembers a failed load so later opens return at once without probing the disk again.
    /// </summary>
    static bool loadFailed;

    [DllImport(Dll)] static extern void FPDF_InitLibrary();
    [DllImport(Dll)] static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, byte[] password);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
    [DllImport(Dll)] static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport(Dll)] static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport(Dll)] static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport(Dll)] static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Dll)] static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport(Dll)] static extern void FPDFText_ClosePage(IntPtr textPage);
    [DllImport(Dll)] static extern int FPDFText_CountChars(IntPtr textPage);
    [DllImport(Dll)] static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);
    [DllImport(Dll)] static extern int FPDFText_GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(Dll)] static extern int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    static bool LoadEngine() {
      if (inited) return true;
      if (loadFailed) return false;
      // The DLL is loaded by full path from the exe's folder before the first PDFium call, so the
      // imports below bind to that copy.
      string pdfium = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), Dll);
      if (!File.Exists(pdfium) || LoadLibraryExW(pdfium, IntPtr.Zero, 0x8) == IntPtr.Zero) {
        loadFailed = true;
        return false;
      }
      FPDF_InitLibrary();
      inited = true;
      return true;
    }
    IntPtr doc;
    /// <summary>
    /// The file bytes stay pinned for the document's whole life because PDFium reads from this
    /// buffer rather than copying it.
    /// </summary>
    GCHandle pin;
    byte[] data;

    public int PageCount { get; private set; }

    public static TextSource Open(string path, string password) {
      try {
        TextSource s = new TextSource();
        s.data = File.ReadAllBytes(path);
        lock (gate) {
          if (!LoadEngine()) return null;
          s.pin = GCHandle.Alloc(s.data, GCHandleType.Pinned);
          // The password goes as null-terminated UTF-8; null or empty means no password.
          byte[] pw = string.IsNullOrEmpty(password) ? null : Encoding.UTF8.GetBytes(password + "\0");
          s.doc = FPDF_LoadMemDocument64(s.pin.AddrOfPinnedObject(), (UIntPtr)(ulong)s.data.Length, pw);
          // On failure the pin is freed here so the array can be collected.
          if (s.doc == IntPtr.Zero) { s.pin.Free(); return null; }
          s.PageCount = FPDF_GetPageCount(s.doc);
        }
        return s;
      } catch (DllNotFoundException) { // no engine DLL at all: plenty still works without it
        return null;
      } catch (EntryPointNotFoundException) {
        return null;
      } catch (BadImageFormatException) {
        return null;
      } catch {
        return null; // encrypted or odd: the app simply has no text or copy for this file
      }
    }

    /// <summary>
    /// Close can be repeated because doc is zeroed and the pin is checked; afterwards Page returns
    /// an empty PageText for any page.
    /// </summary>
    public void Close() {
      lock (gate) {
        if (doc != IntPtr.Zero) { FPDF_CloseDocument(doc); doc = IntPtr.Zero; }
        if (pin.IsAllocated) pin.Free();
        data = null;
        cache.Clear();
      }
    }

    /// <summary>
    /// Pages with no text, out of range or unreadable are cached as empty PageText too, so they are
    /// not retried.
    /// </summary>
    readonly Dictionary<int, PageText> cache = new Dictionary<int, PageText>();

    public PageText Page(int index) {
      lock (gate) {
        PageText r;
        if (cache.TryGetValue(index, out r)) return r;   // search repeats are common
        r = new PageText();
        if (doc != IntPtr.Zero && index >= 0 && index < PageCount) {
          IntPtr p = FPDF_LoadPage(doc, index);
          if (p != IntPtr.Zero) {
            IntPtr tp = FPDFText_LoadPage(p);
            if (tp != IntPtr.Zero) {
              // A negative count from PDFium is clamped to zero, giving an empty page.
              int n = Math.Max(0, FPDFText_CountChars(tp));
              char[] chars = new char[n];
              RectangleF[] boxes = new RectangleF[n];
              for (int i = 0; i < n; i++) {
                uint u = FPDFText_GetUnicode(tp, i);
                // Chars and Boxes always have the same length, so index i of Chars matches
                // Boxes[i].
                chars[i] = u == 0 || u > 0xffff ? ' ' : (char)u;   // non-BMP shows as a space rather than a half
                double l, rr, b, t;
                // A character with no box, or a box of near-zero width or height, keeps an empty
                // rectangle but still holds its index.
                if (FPDFText_GetCharBox(tp, i, out l, out rr, out b, out t) == 0 || rr - l <= 0.001 || t - b <= 0.001) continue;
                int x0, y0, x1, y1;
                // Mapping onto a 1,000,000-unit square and dividing by 1e6 gives fractions of page
                // width and height from the top-left corner; a left edge at 72 on a 612-point-wide
                // page maps to 117647, about 0.118.
                FPDF_PageToDevice(p, 0, 0, 1000000, 1000000, 0, l, t, out x0, out y0);
                FPDF_PageToDevice(p, 0, 0, 1000000, 1000000, 0, rr, b, out x1, out y1);
                // Device y grows downward, so the page top maps to the smaller y; Min and Max
                // order the corners either way.
                float left = Math.Min(x0, x1) / 1e6f, right = Math.Max(x0, x1) / 1e6f, top = Math.Min(y0, y1) / 1e6f, bottom = Math.Max(y0, y1) / 1e6f;
                boxes[i] = RectangleF.FromLTRB(left, top, right, bottom);
              }
              r.Chars = new string(chars);
              r.Boxes = boxes;
              FPDFText_ClosePage(tp);
            }
            FPDF_ClosePage(p);
          }
        }
        cache[index] = r;
        return r;
      }
    }
  }

  /// <summary>
  /// Chars and Boxes are parallel arrays indexed by character; both start empty, never null, so an
  /// unreadable page reads as zero characters.
  /// </summary>
  internal sealed class PageText {
    public string Chars = "";
    public RectangleF[] Boxes = new RectangleF[0];
    public int Count { get { return Chars.Length; } }
  }
}
