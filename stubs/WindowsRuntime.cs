/*
 * Stand-in for the Windows Runtime PDF API, which Mono lacks: only the types and members that
 * src/PdfEngine.cs calls (Windows.Data.Pdf, Windows.Storage, Windows.Storage.Streams,
 * Windows.Foundation, Windows.Graphics.Imaging). Pages are drawn by PDFium. PDFium is not
 * thread-safe and TextSource calls its own pdfium.dll from other threads under its own lock, so
 * this stand-in loads a copy of its own, libpdfium.so, and holds one lock of its own around every
 * call into it. Operations run at once; a finished operation calls its Completed handler as soon
 * as the handler is set.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation {
  public enum AsyncStatus { Started, Completed, Canceled, Error }

  public struct Size {
    public Size(double width, double height) { Width = width; Height = height; }
    public double Width { get; set; }
    public double Height { get; set; }
  }

  public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);
  public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

  public interface IAsyncOperation<T> {
    AsyncOperationCompletedHandler<T> Completed { get; set; }
    AsyncStatus Status { get; }
    Exception ErrorCode { get; }
    T GetResults();
  }

  public interface IAsyncAction {
    AsyncActionCompletedHandler Completed { get; set; }
    AsyncStatus Status { get; }
    Exception ErrorCode { get; }
  }

  /// <summary>An operation done on the spot: its outcome is known before anyone waits for it.</summary>
  internal sealed class Finished<T> : IAsyncOperation<T>, IAsyncAction {
    readonly T result;
    AsyncOperationCompletedHandler<T> opDone;
    AsyncActionCompletedHandler actionDone;

    public Finished(Func<T> work) {
      try { result = work(); Status = AsyncStatus.Completed; }
      catch (Exception x) { ErrorCode = x; Status = AsyncStatus.Error; }
    }

    public AsyncStatus Status { get; private set; }
    public Exception ErrorCode { get; private set; }
    public T GetResults() { if (ErrorCode != null) throw ErrorCode; return result; }

    AsyncOperationCompletedHandler<T> IAsyncOperation<T>.Completed {
      get { return opDone; }
      set { opDone = value; if (value != null) value(this, Status); }
    }
    AsyncActionCompletedHandler IAsyncAction.Completed {
      get { return actionDone; }
      set { actionDone = value; if (value != null) value(this, Status); }
    }
  }
}

namespace Windows.Graphics.Imaging {
  public static class BitmapEncoder {
    // The stand-in encodes through System.Drawing, so an encoder is named by its image format.
    public static Guid BmpEncoderId { get { return ImageFormat.Bmp.Guid; } }
  }
}

namespace Windows.Storage {
  public sealed class StorageFile {
    internal string Path;

    public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) {
      return new Finished<StorageFile>(() => {
        if (!File.Exists(path)) throw new FileNotFoundException("The file was not found.", path);
        return new StorageFile { Path = System.IO.Path.GetFullPath(path) };
      });
    }
  }
}

namespace Windows.Storage.Streams {
  public sealed class InMemoryRandomAccessStream : IDisposable {
    internal readonly MemoryStream Data = new MemoryStream();
    public ulong Size { get { return (ulong)Data.Length; } }
    public void Seek(ulong position) { Data.Position = (long)position; }
    public void Dispose() { Data.Dispose(); }
  }

  public sealed class DataReader : IDisposable {
    InMemoryRandomAccessStream stream;
    byte[] loaded = new byte[0];
    int read;

    public DataReader(InMemoryRandomAccessStream inputStream) { stream = inputStream; }

    public IAsyncOperation<uint> LoadAsync(uint count) {
      return new Finished<uint>(() => {
        byte[] b = new byte[count];
        int n = 0, k;
        while (n < b.Length && (k = stream.Data.Read(b, n, b.Length - n)) > 0) n += k;
        Array.Resize(ref b, n);
        loaded = b;
        read = 0;
        return (uint)n;
      });
    }

    public void ReadBytes(byte[] value) {
      if (value.Length > loaded.Length - read) throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
      Array.Copy(loaded, read, value, 0, value.Length);
      read += value.Length;
    }

    public InMemoryRandomAccessStream DetachStream() { var s = stream; stream = null; return s; }
    public void Dispose() { if (stream != null) stream.Dispose(); stream = null; }
  }
}

namespace Windows.Data.Pdf {
  /// <summary>
  /// Carries only a width and an encoder; the real class also has DestinationHeight, SourceRect and
  /// BackgroundColor, so in this stub a page is always drawn whole, on white, with its height taken
  /// from the aspect ratio.
  /// </summary>
  public sealed class PdfPageRenderOptions {
    public uint DestinationWidth { get; set; }
    public Guid BitmapEncoderId { get; set; }
  }

  public sealed class PdfDocument {
    IntPtr doc;
    public uint PageCount { get; private set; }

    public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) { return LoadFromFileAsync(file, null); }

    public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file, string password) {
      return new Finished<PdfDocument>(() => {
        var d = new PdfDocument();
        lock (Pdfium.Gate) {
          byte[] pw = password == null ? null : Encoding.UTF8.GetBytes(password + "\0");
          d.doc = Pdfium.FPDF_LoadDocument(Encoding.UTF8.GetBytes(file.Path + "\0"), pw);
          if (d.doc == IntPtr.Zero) {
            switch (Pdfium.FPDF_GetLastError()) {
              case 4: throw new COMException("The password is wrong or missing.", unchecked((int)0x8007052B));
              case 3: throw new InvalidDataException("This is not a PDF file, or it is damaged.");
              case 5: throw new NotSupportedException("This PDF is protected in a way that can't be opened.");
              default: throw new IOException("The file can't be read.");
            }
          }
          d.PageCount = (uint)Math.Max(0, Pdfium.FPDF_GetPageCount(d.doc));
        }
        return d;
      });
    }

    public PdfPage GetPage(uint pageIndex) {
      lock (Pdfium.Gate) {
        IntPtr p = pageIndex < PageCount ? Pdfium.FPDF_LoadPage(doc, (int)pageIndex) : IntPtr.Zero;
        if (p == IntPtr.Zero) throw new ArgumentOutOfRangeException("pageIndex", "The page can't be read.");
        // PDFium measures in points; WinRT gives device-independent pixels, 96 to the inch.
        return new PdfPage(p, new Windows.Foundation.Size(Pdfium.FPDF_GetPageWidthF(p) * 96.0 / 72.0, Pdfium.FPDF_GetPageHeightF(p) * 96.0 / 72.0));
      }
    }

    ~PdfDocument() { lock (Pdfium.Gate) if (doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(doc); }
  }

  public sealed class PdfPage : IDisposable {
    IntPtr page;

    internal PdfPage(IntPtr p, Windows.Foundation.Size size) { page = p; Size = size; }

    public Windows.Foundation.Size Size { get; private set; }

    /// <summary>Draws the page DestinationWidth pixels wide (height by its aspect) on white and writes
    /// it into the stream in the chosen encoder's format.</summary>
    public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options) {
      return new Finished<bool>(() => {
        int w = options.DestinationWidth > 0 ? (int)options.DestinationWidth : (int)Math.Round(Size.Width);
        int h = Math.Max(1, (int)Math.Round(w * Size.Height / Size.Width));
        lock (Pdfium.Gate) {
          if (page == IntPtr.Zero) throw new ObjectDisposedException("PdfPage");
          IntPtr bmp = Pdfium.FPDFBitmap_Create(w, h, 0);
          if (bmp == IntPtr.Zero) throw new OutOfMemoryException("The page is too large to draw at " + w + " × " + h + ".");
          try {
            Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
            Pdfium.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, 0, 0x01);   // 0x01: with annotations
            using (var b = new Bitmap(w, h, Pdfium.FPDFBitmap_GetStride(bmp), PixelFormat.Format32bppRgb, Pdfium.FPDFBitmap_GetBuffer(bmp)))
              b.Save(outputStream.Data, new ImageFormat(options.BitmapEncoderId));
          } finally { Pdfium.FPDFBitmap_Destroy(bmp); }
        }
        return true;
      });
    }

    public void Dispose() {
      lock (Pdfium.Gate) if (page != IntPtr.Zero) { Pdfium.FPDF_ClosePage(page); page = IntPtr.Zero; }
    }
  }

  internal static class Pdfium {
    const string Dll = "libpdfium.so";
    internal static readonly object Gate = new object();

    static Pdfium() { FPDF_InitLibrary(); }

    [DllImport(Dll)] static extern void FPDF_InitLibrary();
    [DllImport(Dll)] internal static extern IntPtr FPDF_LoadDocument(byte[] path, byte[] password);
    [DllImport(Dll)] internal static extern uint FPDF_GetLastError();
    [DllImport(Dll)] internal static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport(Dll)] internal static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport(Dll)] internal static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport(Dll)] internal static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Dll)] internal static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport(Dll)] internal static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport(Dll)] internal static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Dll)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Dll)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Dll)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Dll)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport(Dll)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
  }
}
