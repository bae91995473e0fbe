/*
 * xUnit tests of login and the Log tab, run against an in-process job server. Each test instance
 * gets its own temporary config file, which InitializeAsync points at that server, and a log
 * collector fed by a Debug-level logger factory. The login tests run LoginViewModel's command
 * through a real AuthService, then check the view model, the saved configuration and the collected
 * log. The log test writes entries and then checks LogViewModel's filtering and clearing. xUnit
 * creates a new instance for each test, so none of these fields are shared between tests.
 */
using Microsoft.Extensions.Logging;
using PrinterService.Console.Services;
using PrinterService.Console.ViewModels;
using PrinterService.Core;
using PrinterService.Core.Tests;

namespace PrinterService.Console.Tests;

public class ConsoleTests : IAsyncLifetime, IDisposable
{
    private readonly StubServer _server = new();
    /// <summary>
    /// A GUID in the name stops tests from sharing a file. The file only exists once
    /// InitializeAsync saves it.
    /// </summary>
    private readonly string _configPath = Path.Combine(Path.GetTempPath(), $"config_{Guid.NewGuid()}.json");
    private readonly ConfigService _configService;
    private readonly LogCollectionService _logs = new();
    private readonly ILoggerFactory _loggerFactory;

    public ConsoleTests()
    {
        _configService = new ConfigService(_configPath);
        _loggerFactory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Debug).AddProvider(_logs));
    }

    public async Task InitializeAsync()
    {
        await _server.InitializeAsync();
        var config = _configService.LoadConfig();
        // The file does not exist yet, so these are the defaults. The assert fixes the default
        // base URL before it is replaced with the local server's.
        Assert.Equal("https://printer-api.example/api/printer", config.BaseUrl);
        config.BaseUrl = _server.BaseUrl;
        _configService.SaveConfig(config);
    }

    public Task DisposeAsync() => _server.DisposeAsync();

    public void Dispose() => File.Delete(_configPath);

    /// <summary>
    /// Builds the view model as if the user had typed both fields; PrinterPwd is set the way the
    /// PasswordBox handler sets it.
    /// </summary>
    private LoginViewModel Login(string printerAuth, string printerPwd) =>
        new(new AuthService(_configService, _loggerFactory.CreateLogger<PrinterApiClient>()), _configService)
        {
            PrinterAuth = printerAuth,
            PrinterPwd = printerPwd
        };

    [Fact]
    public async Task Login_WithRightCredentials_SucceedsAndSavesThem()
    {
        var viewModel = Login(StubServer.Auth, StubServer.Pwd);
        var succeeded = false;
        viewModel.LoginSuccessful += (s, e) => succeeded = true;

        await viewModel.LoginCommand.ExecuteAsync(null);

        Assert.True(succeeded);
        Assert.False(viewModel.HasError);
        var config = _configService.LoadConfig();
        // The account id equals the login name because the server returns printerAuth when no
        // accountId is configured: "agent" gives AccountId "agent".
        Assert.Equal((StubServer.Auth, StubServer.Pwd, StubServer.Auth), (config.PrinterAuth, config.PrinterPwd, config.AccountId));
        Assert.Equal(_server.BaseUrl, config.BaseUrl);
        // The next login window offers the saved name, but not the password.
        var next = new LoginViewModel(new AuthService(_configService), _configService);
        Assert.Equal((StubServer.Auth, ""), (next.PrinterAuth, next.PrinterPwd));
    }

    [Fact]
    public async Task Login_WithWrongPassword_ShowsAnError()
    {
        var viewModel = Login(StubServer.Auth, "wrong");
        var succeeded = false;
        viewModel.LoginSuccessful += (s, e) => succeeded = true;

        await viewModel.LoginCommand.ExecuteAsync(null);

        Assert.False(succeeded);
        Assert.True(viewModel.HasError);
        // This is the exact text the view model shows when the server refuses the login.
        Assert.Equal("Giriş başarısız.", viewModel.ErrorMessage);
        Assert.False(viewModel.IsLoading);
        // A refused login saves nothing, so PrinterAuth keeps its empty default.
        Assert.Equal("", _configService.LoadConfig().PrinterAuth);
        // This warning comes from PrinterApiClient through the shared logger factory.
        Assert.Contains(_logs.Logs, l => l.Level == "Warning" && l.Message.StartsWith("Authentication failed"));
    }

    [Fact]
    public async Task Login_WithAnEmptyField_ShowsItsMessage()
    {
        // A name of only whitespace counts as empty. Both checks fail before any server call, so
        // nothing is logged, as the last assert confirms.
        var viewModel = Login(" ", "pwd");
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Printer Auth boş olamaz.", viewModel.ErrorMessage);

        viewModel = Login(StubServer.Auth, "");
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Printer Password boş olamaz.", viewModel.ErrorMessage);
        Assert.True(viewModel.HasError);
        Assert.Empty(_logs.Logs);
    }

    [Fact]
    public void LogTab_ShowsLoggedEntries_FiltersByLevel_AndClears()
    {
        var logger = _loggerFactory.CreateLogger<Core.PrinterService>();
        logger.LogInformation("Polling started");
        logger.LogWarning("Printer not available: {PrinterName}", "Bar Yazıcı");
        // LogCollectionService appends the exception message in parentheses, giving "Printing
        // failed (jam)".
        logger.LogError(new InvalidOperationException("jam"), "Printing failed");
        logger.LogDebug("Temporary PDF file deleted");

        // Created after logging: its change handler needs a running WPF application.
        var viewModel = new LogViewModel(_logs);
        // All four entries appear, including the Debug one, because the factory's minimum level is
        // Debug.
        Assert.Equal(4, viewModel.FilteredLogs.Count);

        viewModel.SelectedLogLevel = "Warning";
        Assert.Equal("Printer not available: Bar Yazıcı", Assert.Single(viewModel.FilteredLogs).Message);
        viewModel.SelectedLogLevel = "Error";
        Assert.Equal("Printing failed (jam)", Assert.Single(viewModel.FilteredLogs).Message);
        viewModel.SelectedLogLevel = "All";
        // "All" shows every entry again, oldest first.
        Assert.Equal(["Information", "Warning", "Error", "Debug"], viewModel.FilteredLogs.Select(l => l.Level));

        // Clearing empties both the view's list and the collector behind it.
        viewModel.ClearLogsCommand.Execute(null);
        Assert.Empty(viewModel.FilteredLogs);
        Assert.Empty(_logs.Logs);
    }
}
