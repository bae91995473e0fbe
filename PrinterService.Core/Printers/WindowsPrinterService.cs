/*
 * Prints PDF bytes on a named Windows printer by writing them to a uniquely named temporary file,
 * loading that file with PdfiumViewer and sending it through a System.Drawing print document.
 * PrintPdfAsync confirms the target through IsPrinterAvailable, which searches the list
 * GetAvailablePrinters builds from the installed printers, so the printers are enumerated again on
 * every print call. Failures are logged when a logger was supplied and are reported as false
 * rather than thrown, and the temporary file is removed in a finally block once it may exist.
 */
using Microsoft.Extensions.Logging;
using System.Drawing.Printing;
using PdfiumViewer;

namespace PrinterService.Core.Printers;

/// <summary>
/// Windows printer operations using PdfiumViewer
/// </summary>
public class WindowsPrinterService : IPrinterService
{
    /// <summary>
    /// Optional logger; every log call goes through ?. so the service also works with no logger at
    /// all.
    /// </summary>
    private readonly ILogger<WindowsPrinterService>? _logger;

    public WindowsPrinterService(ILogger<WindowsPrinterService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Print PDF using PdfiumViewer
    /// </summary>
    public async Task<bool> PrintPdfAsync(byte[] pdfData, string printerName, CancellationToken cancellationToken = default)
    {
        // Validate input
        if (pdfData == null || pdfData.Length == 0)
        {
            _logger?.LogWarning("PDF data is null or empty");
            // This return comes before the try, so no file has been created and no cleanup is
            // needed.
            return false;
        }

        // Save PDF to temporary file
        var tempDir = Path.Combine(Path.GetTempPath(), "PrinterService");
        // A fresh GUID per call keeps concurrent jobs from writing to the same file in the shared
        // temp folder.
        var tempFile = Path.Combine(tempDir, $"print_{Guid.NewGuid()}.pdf");
        
        // From here on, the finally below deletes the temp file on every exit, including the early
        // returns for a missing printer or failed load.
        try
        {
            // Create temp directory if it doesn't exist
            Directory.CreateDirectory(tempDir);
            
            // Write PDF to file
            await File.WriteAllBytesAsync(tempFile, pdfData, cancellationToken);
            
            // Verify file was created and is not empty
            if (!File.Exists(tempFile))
            {
                _logger?.LogError("PDF file was not created: {TempFile}", tempFile);
                return false;
            }
            
            var fileInfo = new FileInfo(tempFile);
            if (fileInfo.Length == 0)
            {
                _logger?.LogError("PDF file is empty: {TempFile}", tempFile);
                return false;
            }

            // Check printer availability
            if (!IsPrinterAvailable(printerName))
            {
                _logger?.LogWarning("Printer not available: {PrinterName}", printerName);
                return false;
            }

            // Run printing on background thread (PdfiumViewer is blocking)
            return await Task.Run(() =>
            {
                // Declared outside the inner try blocks so the finally can dispose the loaded PDF
                // whichever later step fails.
                PdfDocument? document = null;
                try
                {
                    // Load PDF document
                    try
                    {
                        document = PdfDocument.Load(tempFile);
                        if (document == null)
                        {
                            _logger?.LogError("PDF document is null after loading from {TempFile}", tempFile);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to load PDF document from {TempFile}", tempFile);
                        return false;
                    }

                    // Create print document
                    PrintDocument? printDocument = null;
                    try
                    {
                        // The print document draws its pages from this loaded PDF, so the using
                        // below disposes printDocument first and the outer finally disposes
                        // document only after printing ends.
                        printDocument = document.CreatePrintDocument();
                        if (printDocument == null)
                        {
                            _logger?.LogError("Print document is null after creation");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to create print document from PDF");
                        return false;
                    }

                    // Configure printer
                    try
                    {
                        using (printDocument)
                        {
                            printDocument.PrinterSettings.PrinterName = printerName;
                            // StandardPrintController prints without the progress dialog that the
                            // default controller shows.
                            printDocument.PrintController = new StandardPrintController();
                            printDocument.Print();
                        }
                        
                        _logger?.LogInformation("PDF printed successfully to {PrinterName}", printerName);
                        // True only means Print returned without throwing; it does not confirm
                        // that paper came out of the printer.
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to print PDF to {PrinterName}", printerName);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Unexpected error during PDF printing to {PrinterName}", printerName);
                    return false;
                }
                finally
                {
                    // Always dispose PDF document
                    document?.Dispose();
                }
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Reached when the token cancels the file write or cancels Task.Run before the
            // delegate starts; a print already running does not observe the token.
            _logger?.LogInformation("PDF printing cancelled");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error printing PDF to {PrinterName}", printerName);
            return false;
        }
        finally
        {
            // Clean up temporary file
            try
            {
                // A delete failure is only logged as a warning, so cleanup problems never change
                // the print result already chosen.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                    _logger?.LogDebug("Temporary PDF file deleted: {TempFile}", tempFile);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not delete temp file {TempFile}", tempFile);
            }
        }
    }

    /// <summary>
    /// Check if printer is available/installed
    /// </summary>
    public bool IsPrinterAvailable(string printerName)
    {
        try
        {
            var installedPrinters = GetAvailablePrinters();
            // Names match case-insensitively, for example "kitchen printer" matches an installed
            // "Kitchen Printer". If enumeration fails, GetAvailablePrinters returns an empty list
            // and the printer reads as unavailable.
            return installedPrinters.Contains(printerName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error checking printer availability for {PrinterName}", printerName);
            return false;
        }
    }

    /// <summary>
    /// Get list of available printers
    /// </summary>
    public List<string> GetAvailablePrinters()
    {
        var printers = new List<string>();
        
        try
        {
            // If enumeration throws part-way, the names already added are still returned, because
            // the list is returned after the catch.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                printers.Add(printer);
            }
            
            // Logged at Information level on every call, which includes each availability check
            // that PrintPdfAsync makes.
            _logger?.LogInformation("Found {Count} installed printers", printers.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting available printers");
        }
        
        return printers;
    }
}
