/*
 * Wraps a Windows.Data.Pdf document behind IDoc and makes it synchronous by blocking on each WinRT
 * async call through the private Wait helpers. Open loads the file, with or without a password,
 * and turns two specific HRESULTs into WrongPasswordException. ReadSizes and Render both take the
 * gate lock, so calls on the shared document are serialized. Render has WinRT encode a page as BMP
 * in memory, then decodes those bytes into a GDI+ bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

using WindowsPdfDocument = Windows.Data.Pdf.PdfDocument;
using WindowsPdfPage = Windows.Data.Pdf.PdfPage;

namespace TelvoMex
{
 internal sealed class WrongPasswordException : Exception
 {
   public WrongPasswordException() { }
 }

 internal sealed class PdfFile : IDoc
 {
   private readonly WindowsPdfDocument doc;
   private readonly object gate = new object();

   public string FilePath { get; private set; }
   public int PageCount { get; private set; }
   public bool IsImage { get { return false; } }
   public int PixelWidth(int page) { return 0; }   // PDF is vectors: scale freely = sharp

   private PdfFile(WindowsPdfDocument d, string path)
   {
     doc = d;
     FilePath = path;
     PageCount = (int)d.PageCount;
   }

   public static PdfFile Open(string path, string password)
   {
     StorageFile file = Wait(StorageFile.GetFileFromPathAsync(path));
     WindowsPdfDocument d;
     try
     {
       // A null or empty password takes the overload without one, so "" means no password.
       d = string.IsNullOrEmpty(password)
         ? Wait(WindowsPdfDocument.LoadFromFileAsync(file))
         : Wait(WindowsPdfDocument.LoadFromFileAsync(file, password));
       return new PdfFile(d, path);
     }
     catch (Exception ex)
     {
       int h = ex.HResult;
       // Only these two HRESULTs are reported as a wrong password; every other failure is rethrown
       // unchanged by throw;.
       if (h == unchecked((int)0x8007052B) || h == unchecked((int)0x80070056))
         throw new WrongPasswordException();
       throw;
     }
   }

   // первый запуск тормозит на обвязке WinRT: греем её до открытия окна, чтобы
   // первый документ загружался так же быстро, как второй
   public static void Warm(string anyFile)
   {
     try
     {
       StorageFile file = Wait(StorageFile.GetFileFromPathAsync(anyFile));
       // The loaded document is discarded, and any failure, such as a missing file, is swallowed
       // so warming cannot stop startup.
       Wait(WindowsPdfDocument.LoadFromFileAsync(file));
     }
     catch { }
   }

   // размер каждой страницы
   public SizeF[] ReadSizes()
   {
     SizeF[] sizes = new SizeF[PageCount];
     lock (gate)
       for (int i = 0; i < PageCount; i++)
         using (WindowsPdfPage p = doc.GetPage((uint)i))
         {
           Windows.Foundation.Size s = p.Size;
           // Each side is clamped to at least 1, so a degenerate page still reports a nonzero
           // size, e.g. 0×842 becomes 1×842.
           sizes[i] = new SizeF((float)Math.Max(1, s.Width), (float)Math.Max(1, s.Height));
         }
     return sizes;
   }

   public Bitmap Render(int i, int widthPx)
   {
     byte[] bytes;
     lock (gate)
     {
       using (WindowsPdfPage p = doc.GetPage((uint)i))
       using (InMemoryRandomAccessStream ms = new InMemoryRandomAccessStream())
       {
         PdfPageRenderOptions o = new PdfPageRenderOptions();
         // Only the width is set, so zero or negative requests become 1 pixel and the renderer
         // picks the height.
         o.DestinationWidth = (uint)Math.Max(1, widthPx);
         o.BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId;
         Wait(p.RenderToStreamAsync(ms, o));
         // Rewind so the DataReader reads the encoded BMP from its start.
         ms.Seek(0);
         DataReader r = new DataReader(ms);
         uint n = Wait<uint>(r.LoadAsync((uint)ms.Size));
         bytes = new byte[n];
         r.ReadBytes(bytes);
         // Detaching first keeps the reader's Dispose from closing ms, which its own using block
         // disposes.
         r.DetachStream();
         r.Dispose();
       }
     }

     // Decoding runs outside the lock, so only the WinRT work is serialized.
     using (MemoryStream ms = new MemoryStream(bytes))
     using (Bitmap b = new Bitmap(ms))
     {
       // 32bppArgb: Mono's libgdiplus crashes rotating a PArgb bitmap that has been drawn on
       Bitmap o = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
       using (Graphics g = Graphics.FromImage(o))
       {
         // SourceCopy writes pixels, alpha included, straight into the new bitmap instead of
         // blending them.
         g.CompositingMode = CompositingMode.SourceCopy;
         g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height));
       }
       return o;
     }
   }

   private static T Wait<T>(IAsyncOperation<T> op)
   {
     using (ManualResetEvent ev = new ManualResetEvent(false))
     {
       op.Completed = delegate { ev.Set(); };
       ev.WaitOne();
     }
     // An errored operation throws the exception WinRT recorded, whose HResult Open inspects.
     if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
     if (op.Status == AsyncStatus.Canceled) throw new OperationCanceledException();
     return op.GetResults();
   }

   private static void Wait(IAsyncAction op)
   {
     using (ManualResetEvent ev = new ManualResetEvent(false))
     {
       op.Completed = delegate { ev.Set(); };
       ev.WaitOne();
     }
     if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
     if (op.Status == AsyncStatus.Canceled) throw new OperationCanceledException();
   }
 }
}
