/*
 * RenderJob describes one page render, and Same compares jobs while ignoring Target.
 */
namespace TelvoMex
{
 internal sealed class RenderJob
 {
   public IDoc File;
   public int Page;
   public int Width;
   public int Rot;
   public int Target;
   public bool Same(RenderJob o)
   {
     return o != null && ReferenceEquals(o.File, File) && o.Page == Page && o.Width == Width && o.Rot == Rot;
   }
 }
}
