namespace PrinterService.Core.Models;

/// <summary>
/// Print job information from API
/// </summary>
public class PrintJob
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when the API payload omits a copy count.
    /// </summary>
    public int CopyCount { get; set; } = 1;
}

/// <summary>
/// Failed print job for retry logic
/// </summary>
public class FailedPrintJob
{
    public PrintJob Job { get; set; }
    /// <summary>
    /// Counts failed attempts; LastRetryTime and LastError record the most recent one.
    /// </summary>
    public int ErrorCount { get; set; }
    public DateTime LastRetryTime { get; set; }
    public string LastError { get; set; } = string.Empty;
}
