/*
 * Runs the WPF program: at startup it reads config.json from the program folder, sets up a log
 * collector that receives every entry from loggers made by the shared factory, and opens the login
 * window. After a successful login it loads the saved credentials, builds the API client, printer
 * service and main window, and starts job polling on a thread-pool task. Logout cancels that
 * polling, disposes the client and goes back to the login window. Each login cycle replaces
 * _apiClient and _pollingCts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using PrinterService.Console.Services;
using PrinterService.Console.ViewModels;
using PrinterService.Console.Views;
using PrinterService.Core;
using PrinterService.Core.Printers;

namespace PrinterService.Console
{
    public partial class App : Application
    {
        /// <summary>
        /// These four are assigned in OnStartup, before any window exists, hence the null!
        /// initialisers.
        /// </summary>
        private ConfigService _configService = null!;
        private LogCollectionService _logCollectionService = null!;
        private ILoggerFactory _loggerFactory = null!;
        private AuthService _authService = null!;
        /// <summary>
        /// These stay null until the first successful login reaches ShowMain.
        /// </summary>
        private PrinterApiClient? _apiClient;
        private CancellationTokenSource? _pollingCts;
        private MainWindow? _mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _configService = new ConfigService(Path.Combine(AppContext.BaseDirectory, "config.json"));
            _logCollectionService = new LogCollectionService();
            // Debug is the minimum level, so debug entries also reach the Log tab.
            _loggerFactory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Debug).AddProvider(_logCollectionService));
            // The logger has the PrinterApiClient category because AuthService hands it to the
            // short-lived client it builds for each login.
            _authService = new AuthService(_configService, _loggerFactory.CreateLogger<PrinterApiClient>());
            ShowLogin();
        }

        private void ShowLogin()
        {
            var viewModel = new LoginViewModel(_authService, _configService);
            var loginWindow = new LoginWindow(viewModel);
            viewModel.LoginSuccessful += (s, e) =>
            {
                // The main window is shown before the login window closes, so the App never
                // runs out of windows in between.
                ShowMain();
                loginWindow.Close();
            };
            loginWindow.Show();
        }

        private void ShowMain()
        {
            // The configuration is read after login, so it includes the credentials AuthService
            // has just saved.
            var config = _configService.LoadConfig();
            _apiClient = new PrinterApiClient(config.BaseUrl, config.PrinterAuth, config.PrinterPwd, _loggerFactory.CreateLogger<PrinterApiClient>());
            var printerService = new Core.PrinterService(_apiClient, new WindowsPrinterService(_loggerFactory.CreateLogger<WindowsPrinterService>()),
                config, _loggerFactory.CreateLogger<Core.PrinterService>());

            _mainWindow = new MainWindow(_configService, _authService, _logCollectionService, printerService);
            _mainWindow.LogoutRequested += (s, e) => Logout();
            _mainWindow.Show();

            _pollingCts = new CancellationTokenSource();
            var token = _pollingCts.Token;
            // Polling runs off the UI thread. Its only stop signal is the token cancelled in
            // Logout.
            _ = Task.Run(() => printerService.StartPollingAsync(token));
        }

        private void Logout()
        {
            // This stops the polling started in ShowMain and releases its client. The next login
            // builds new ones.
            _pollingCts?.Cancel();
            _apiClient?.Dispose();
            ShowLogin();
            _mainWindow?.Close();
        }
    }
}
