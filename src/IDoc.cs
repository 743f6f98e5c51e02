using System.Drawing;

namespace TelvoMex {
    enum FitMode { Width, Page, None }

    /// <summary>
    /// A readable sequence of pages backed by a file.
    /// </summary>
    interface IDoc {
        string FilePath { get; }
        int PageCount { get; }
        bool IsImage { get; }
        SizeF[] ReadSizes();
        Bitmap Render(int page, int widthPx);
        int PixelWidth(int page);
    }
}
