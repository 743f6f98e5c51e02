namespace TelvoMex {
    /// <summary>One page's image as PdfWriter.Write puts it into the PDF.</summary>
    internal sealed class PdfImage {
        public byte[] Data;
        public bool Jpeg;      // DCTDecode as it is; otherwise zlib-compressed RGB rows
        public int Width;
        public int Height;
        public string ColorSpace = "/DeviceRGB";
    }
}
