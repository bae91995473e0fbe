namespace PrinterService.Core.Config;

/// <summary>
/// Configuration file structure for printer agent settings
/// </summary>
public class PrinterConfiguration
{
    public string BaseUrl { get; set; } = "https://printer-api.example/api/printer";
    public string PrinterAuth { get; set; } = string.Empty;
    public string PrinterPwd { get; set; } = string.Empty;
    public string? AccountId { get; set; }
    /// <summary>
    /// Polling period in seconds; the default of 3 means about twenty polls a minute.
    /// </summary>
    public int PollingIntervalSeconds { get; set; } = 3;
    
    // Virtual printer mapping: Type -> Physical Printer Name
    public Dictionary<string, string> PrinterMap { get; set; } = new()
    {
        { "BAR", "Bar Yazıcı" },
        { "KITCHEN", "Mutfak Yazıcı" },
        { "BILL", "Hesap Yazıcı" }
    };
}
