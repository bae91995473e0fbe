using System.IO;
using System.Text.Json;
using PrinterService.Core.Config;

namespace PrinterService.Console.Services
{
    /// <summary>
    /// Reads and writes the printer configuration as a JSON file.
    /// </summary>
    public class ConfigService : IConfigService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
        private readonly string _path;

        public ConfigService(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A missing file gives the default configuration.
        /// </summary>
        public PrinterConfiguration LoadConfig()
        {
            if (!File.Exists(_path))
            {
                return new PrinterConfiguration();
            }
            return JsonSerializer.Deserialize<PrinterConfiguration>(File.ReadAllText(_path), JsonOptions) ?? new PrinterConfiguration();
        }

        public void SaveConfig(PrinterConfiguration config)
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(config, JsonOptions));
        }
    }
}
