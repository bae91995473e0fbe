/*
 * Loads and saves the printer configuration for AuthService and the view models.
 */
using PrinterService.Core.Config;

namespace PrinterService.Console.Services
{
    public interface IConfigService
    {
        PrinterConfiguration LoadConfig();
        void SaveConfig(PrinterConfiguration config);
    }
}
