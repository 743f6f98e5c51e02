/*
 * Lists the page sizes a PDF can be given: A4, Letter or Picture.
 */
using System.Windows.Forms;

namespace TelvoMex {
    enum PdfPageSize { A4, Letter, Picture }
}
