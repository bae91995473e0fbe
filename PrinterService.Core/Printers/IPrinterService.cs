namespace PrinterService.Core.Printers;

/// <summary>
/// Printer service interface
/// </summary>
public interface IPrinterService
{
    /// <summary>
    /// Print PDF data to specified printer
    /// </summary>
    /// <param name="pdfData">PDF file content as byte array</param>
    /// <param name="printerName">Target printer name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if print successful, false otherwise</returns>
    Task<bool> PrintPdfAsync(byte[] pdfData, string printerName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if printer is available/installed
    /// </summary>
    /// <param name="printerName">Printer name to check</param>
    /// <returns>True if printer is available</returns>
    bool IsPrinterAvailable(string printerName);
    
    /// <summary>
    /// Get list of available printers
    /// </summary>
    /// <returns>List of printer names</returns>
    List<string> GetAvailablePrinters();
    
}
