using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace TelvoMex
{
 /// <summary>
 /// Фоновая очередь рендера. Один поток на все окна и все документы.
 ///
 /// Want() = последнее слово: очередь не копится, страницы, которые пользователь успел
 /// пролистнуть, уходят навстречу новым.
 /// </summary>
 internal sealed class RenderQueue
 {
   private readonly object gate = new object();
   private readonly AutoResetEvent wake = new AutoResetEvent(false);
   private RenderJob busy;                    // страница, которая рендерится сейчас: её не ставим в очередь повторно
   private List<RenderJob> todo = new List<RenderJob>();
   private Action<RenderJob, Bitmap> done;
   private Thread thread;
   private volatile bool stopped;

   public event Action<RenderJob, Bitmap> Done
   {
     add   { done += value; }
     remove { done -= value; }
   }

   public void Want(List<RenderJob> jobs)
   {
     if (jobs.Count == 0 && thread == null) return;   // незачем поднимать поток ради пустой очереди
     lock (gate)
     {
       if (thread == null)
       {
         thread = new Thread(Loop);
         thread.IsBackground = true;                  // фоновый поток не держит выход из программы
         thread.Name = "TelvoMex render";
         thread.Start();
       }
       RenderJob b = busy;
       todo = jobs.FindAll(delegate(RenderJob j) { return !j.Same(b); });
     }
     wake.Set();
   }

   public void Clear() { lock (gate) todo = new List<RenderJob>(); }

   public void Stop()
   {
     stopped = true;
     done = null;
     lock (gate) todo = new List<RenderJob>();
     wake.Set();
   }

   private void Loop()
   {
     while (!stopped)
     {
       RenderJob j = null;
       lock (gate)
       {
         if (todo.Count > 0) { j = todo[0]; todo.RemoveAt(0); busy = j; }
       }
       if (j == null) { wake.WaitOne(); continue; }
       if (stopped) return;

       Bitmap r = null;
       try
       {
         r = j.File.Render(j.Page, j.Width);
         if      (j.Rot == 1) r.RotateFlip(RotateFlipType.Rotate90FlipNone);
         else if (j.Rot == 2) r.RotateFlip(RotateFlipType.Rotate180FlipNone);
         else if (j.Rot == 3) r.RotateFlip(RotateFlipType.Rotate270FlipNone);
       }
       catch                { if (r != null) { r.Dispose(); r = null; } }
       Action<RenderJob, Bitmap> b = done;
       if (b != null) b(j, r);
       else if (r != null) r.Dispose();
       lock (gate) busy = null;
     }
   }
 }
}
