// Stand-in for PdfiumViewer's PdfDocument, a PDF renderer that NuGet does not serve. It holds only
// what WindowsPrinterService calls: it checks that a file is a PDF and hands out a print document,
// but renders nothing, so a printer given that document prints blank pages.
using System.Drawing.Printing;
using System.Text;

namespace PdfiumViewer;

public sealed class PdfDocument : IDisposable
{
    private PdfDocument()
    {
    }

    /// <summary>
    /// Opens a PDF file; throws when the file does not start with the "%PDF-" header.
    /// </summary>
    public static PdfDocument Load(string path)
    {
        var header = new byte[5];
        using (var stream = File.OpenRead(path))
        {
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || Encoding.ASCII.GetString(header) != "%PDF-")
            {
                throw new InvalidDataException($"Not a PDF file: {path}");
            }
        }
        return new PdfDocument();
    }

    public PrintDocument CreatePrintDocument() => new PrintDocument();

    public void Dispose()
    {
    }
}
