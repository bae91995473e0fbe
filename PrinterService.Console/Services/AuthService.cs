/*
 * Checks the typed credentials by authenticating through a temporary API client that uses the
 * saved base URL. Only when the server reports success are the credentials and account id written
 * back to the configuration, so later clients can reuse them.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterService.Core;
using PrinterService.Core.Models;

namespace PrinterService.Console.Services
{
    public class AuthService : IAuthService
    {
        private readonly IConfigService _configService;
        /// <summary>
        /// Optional logger. It is passed to each temporary client as is, including when it is null.
        /// </summary>
        private readonly ILogger<PrinterApiClient>? _logger;

        public AuthService(IConfigService configService, ILogger<PrinterApiClient>? logger = null)
        {
            _configService = configService;
            _logger = logger;
        }

        /// <summary>
        /// Signs in to the configured server with the typed credentials and, on success, saves
        /// them with the account id into the configuration.
        /// </summary>
        public async Task<AuthResponse?> LoginAsync(string printerAuth, string printerPwd)
        {
            var config = _configService.LoadConfig();
            // The client is disposed when the method returns.
            using var client = new PrinterApiClient(config.BaseUrl, printerAuth, printerPwd, _logger);
            var result = await client.AuthenticateAsync();

            // A null answer or Success false leaves the configuration unchanged. The result is
            // still returned so the caller can show an error.
            if (result?.Success == true)
            {
                config.PrinterAuth = printerAuth;
                config.PrinterPwd = printerPwd;
                config.AccountId = result.AccountId;
                _configService.SaveConfig(config);
            }
            return result;
        }
    }
}
